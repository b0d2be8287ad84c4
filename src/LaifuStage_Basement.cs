/*
 * Registers Yarn dialogue commands on a Stage that play the basement cutscenes: a character
 * leaving and returning while a screen drops and lifts, a photo thrown into a lake that raises a
 * fairy, characters landing for a boss encounter, and a demon transformation and charge. Most
 * commands take a completion callback and invoke it only after their tweens or coroutine waits
 * finish, so the dialogue resumes once the staged action ends. Initialize must run before the
 * dialogue uses these commands, and a flag turns repeated calls into no-ops. The charge-loop audio
 * channel is shared between HeroDemonChargeAttack, which creates it, and StopChargeAttack, which
 * fades and destroys it, so the stop must come after the start.
 */
using System;
using System.Collections;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class LaifuStage_Basement : MonoBehaviour
{
    [SerializeField]
    private Stage _stage;

    [SerializeField]
    private DialogueCharacter _mistermind;

    [SerializeField]
    private GameObject _screen;

    [SerializeField]
    private Transform _screenImage;

    /// <summary>
    /// Read by index 0 and 1 in the photo-throw cutscene, so it needs at least two entries.
    /// </summary>
    [SerializeField]
    private ParticleSystem[] _prepareThrowParticles;

    [SerializeField]
    private SpriteRenderer _darkner;

    [SerializeField]
    private SpriteRenderer _water;

    [SerializeField]
    private CinemachineVirtualCamera _fairyCutsceneVirtualCamera;

    [SerializeField]
    private SpriteRenderer _photo;

    /// <summary>
    /// Its y is the landing height for the thrown photo and for every character dropped in during
    /// the boss scenes.
    /// </summary>
    [SerializeField]
    private Transform _topOfWater;

    [SerializeField]
    private DialogueCharacter _bulliesLaifu;

    [SerializeField]
    private DialogueCharacter _lakeFairy;

    [SerializeField]
    private DialogueCharacter _lakeLaifu;

    [SerializeField]
    private RoomPortal _teleportToRace;

    [SerializeField]
    private CinemachineVirtualCamera _hero2Camera;

    [SerializeField]
    private CinemachineVirtualCamera _hero2BossCamera;

    [SerializeField]
    private DialogueCharacter _hero2;

    [SerializeField]
    private DialogueCharacter _aiChan2;

    [SerializeField]
    private DialogueCharacter _tesse2;

    [SerializeField]
    private HeroBossBattle _heroBossBattle;

    [SerializeField]
    private Instantiator _heroDustSpawner;

    [SerializeField]
    private ParticleSystem _demonTransformParticles;

    /// <summary>
    /// Indexed 0 and 1 in HeroDemonAwakens, so at least two cameras are required.
    /// </summary>
    [SerializeField]
    private CinemachineVirtualCamera[] _bunnyCameras;

    [SerializeField]
    private ParticleSystem _demonChargeParticles;

    [SerializeField]
    private GameObject _afterRace;

    [SerializeField]
    private PlayVideo _hartstronkCloseup;

    [SerializeField]
    private Animator _fairyInAJarAnimator;

    [Header("SFX")]

    [SerializeField]
    private AudioClip _fallSFX;

    [SerializeField]
    private AudioClip _landSFX;

    [SerializeField]
    private AudioClip _chargeStartSFX;

    [SerializeField]
    private AudioClip _chargeLoopSFX;

    [SerializeField]
    private AudioClip _demonTransformSFX;

    [SerializeField]
    private AudioClip _preparePhotoThrowSFX;

    [SerializeField]
    private AudioClip _throwPhoto;

    [SerializeField]
    private AudioClip _waterSplashSFX;

    [SerializeField]
    private AudioClip _waterSinkSFX;

    [SerializeField]
    private AudioClip _tremorSFX;

    [SerializeField]
    private AudioClip _fairyRiseSFX;

    [SerializeField]
    private AudioClip _fairyLOVESFX;

    [SerializeField]
    private AudioClip _getFairyInAJarSFX;

    [SerializeField]
    private AudioClip _screenOpenCloseSFX;

    [Header("Music")]

    [SerializeField]
    private ChangeBackgroundMusic _mastermindMusic;

    [SerializeField]
    private ChangeBackgroundMusic _basementMusic;

    [SerializeField]
    private ChangeBackgroundMusic _fairyTheme;

    [Inject]
    private PlayerInputController _player;
    /// <summary>
    /// Guards Initialize so the commands are registered once even if it is called again.
    /// </summary>
    private bool isInitialized;

    [Inject]
    private ScreenEffectsManager _screenEffectsManager;

    [Inject]
    private AudioManager _audioManager;
    /// <summary>
    /// Set by HeroDemonChargeAttack and consumed by StopChargeAttack; a second charge before a stop
    /// overwrites it and loses the first channel reference.
    /// </summary>
    private AudioManager.Channel _chargeLoopChannel;

    public void Initialize()
    {
        if (isInitialized)
            return;

        // Handlers come in several shapes: some take the command's string parameters, some a
        // completion callback, some both or neither, and several are coroutines.
        _stage.AddYarnCommand("MistermindTakesANap", MistermindTakesANap);
        _stage.AddYarnCommand("MistermindReturnsFromNap", MistermindReturnsFromNap);
        _stage.AddYarnCommand("DropPhotoIntoLake", DropPhotoIntoLake);
        _stage.AddYarnCommand("PrepareCloseup", PrepareCloseup);
        _stage.AddYarnCommand("PlayCloseup", PlayCloseup);
        _stage.AddYarnCommand("BulliesLaifuFadein", BulliesLaifuFadein);
        _stage.AddYarnCommand("BulliesLaifuFadeOut", BulliesLaifuFadeOut);
        _stage.AddYarnCommand("LakeFairyIntro_LaifuFadein", LakeFairyIntro_LaifuFadein);
        _stage.AddYarnCommand("TransitionToRace", TransitionToRace);
        _stage.AddYarnCommand("GetFairyInAJarItem", GetFairyInAJarItem);
        // Fires the sound and takes no completion callback, so nothing waits on it.
        _stage.AddYarnCommand("PlayLoveSound", () =>
        {
            _audioManager.PlaySoundOneShot(_fairyLOVESFX);
        });

        _stage.AddYarnCommand("HeroDemonAwakens", HeroDemonAwakens);
        _stage.AddYarnCommand("AichanRunToHero", AichanRunToHero);
        _stage.AddYarnCommand("FinishHeroCutscene", FinishHeroCutscene);
        _stage.AddYarnCommand("Hero2BossStart", Hero2BossStart);
        _stage.AddYarnCommand("Hero2Enter", Hero2Enter);
        _stage.AddYarnCommand("Hero2FriendsEnter", Hero2FriendsEnter);
        _stage.AddYarnCommand("HeroDemonChargeAttack", HeroDemonChargeAttack);
        _stage.AddYarnCommand("StopChargeAttack", StopChargeAttack);
        _stage.AddYarnCommand("RevertDemon", RevertDemon);

        isInitialized = true;
    }

    private void MistermindTakesANap(string[] parameters, Action complete)
    {
        // Walks the character 16 units right of where it stands; the screen sequence starts only
        // from the move's completion callback.
        _mistermind.MoveCharacter(_mistermind.transform.position.x + 16f, false, 9f, 0.25f, () =>
        {
            StartCoroutine(AfterMistermindExit(complete));
        });
    }

    private IEnumerator AfterMistermindExit(Action complete)
    {
        // Music fades over 2 seconds while the screen is being lowered, before the mastermind
        // theme takes over.
        _audioManager.StopMusic(2f);
        yield return new WaitForSeconds(0.5f);

        _screen.gameObject.SetActive(true);
        // Collapses the image height to zero so it can unfold once the screen has arrived.
        _screenImage.localScale = new Vector3(_screenImage.localScale.x, 0f, 1f);

        // Waits for the 2-second linear drop to local y 3.5 before opening the image.
        yield return _screen.transform
            .DOLocalMoveY(3.5f, 2f)
            .SetEase(Ease.Linear)
            .SetLink(_screen.gameObject).WaitForCompletion();

        yield return new WaitForSeconds(1f);

        // Not awaited: the dialogue is released while the image is still unfolding over half a
        // second.
        _screenImage.DOScaleY(1f, 0.5f)
            .SetLink(_screen.gameObject);

        _audioManager.PlaySoundOneShot(_screenOpenCloseSFX);

        _mastermindMusic.ChangeMusic();

        complete.Invoke();
    }

    private void MistermindReturnsFromNap(string[] parameters, Action complete)
    {
        StartCoroutine(_MistermindReturnsFromNap(complete));
    }

    private IEnumerator _MistermindReturnsFromNap(Action complete)
    {
        _audioManager.StopMusic(.5f);
        _audioManager.PlaySoundOneShot(_screenOpenCloseSFX);

        // Collapses the image at the same moment the screen starts moving, so it closes during the
        // lift.
        _screenImage.DOScaleY(0f, 0.5f)
            .SetLink(_screen.gameObject);

        // SetRelative makes this a lift of 8.75 units above the current position rather than to
        // world y 8.75.
        yield return _screen.transform
            .DOMoveY(8.75f, 2f)
            .SetRelative()
            .SetEase(Ease.Linear)
            .SetLink(_screen.gameObject).WaitForCompletion();

        _screen.gameObject.SetActive(false);

        yield return new WaitForSeconds(1f);

        // The basement music crossfades in over 3 seconds while the character hops back.
        _basementMusic.ChangeMusicWithCrossfade(3f);

        // Walks 16 units left, undoing the 16-unit exit from MistermindTakesANap, and completes
        // only when the hop walk finishes.
        yield return _mistermind.transform.HopWalkSpeedBased(
            _mistermind.GetComponentInChildren<SpriteRenderer>(),
            _mistermind.transform.position.x - 16f, false, 9f, 0.25f, Ease.Linear);

        complete.Invoke();
    }

    private void DropPhotoIntoLake(string[] parameters, Action complete)
    {
        StartCoroutine(_DropPhotoIntoLake(complete));
    }

    private IEnumerator _DropPhotoIntoLake(Action complete)
    {
        // This channel plays through the 5 seconds of charge-up and is destroyed just before the
        // throw.
        var prepareThrowChannel = _audioManager.CreateNewChannel(_preparePhotoThrowSFX, true, true, false);

        _player.animationSystem.SetAnimationByName("throwPhotoPrepare");

        // The 5-second fade spans the 2-second and 3-second waits below, so the scene is dark when
        // the throw happens.
        _darkner.DOFade(0.95f, 5f).SetEase(Ease.Linear).SetLink(_darkner.gameObject);

        var waterColor = _water.color;
        // Halves each colour channel over 5 seconds; the saved original is assigned back directly
        // after the charge-up.
        _water.DOColor(new Color(waterColor.r * 0.5f, waterColor.g * 0.5f, waterColor.b * 0.5f), 5f);

        // The fairy stays invisible until it rises after the tremor.
        _lakeFairy.GetComponentInChildren<SpriteRenderer>().enabled = false;

        // The brain and pixel-perfect component are disabled so the manual orthographic-size tween
        // below is not overwritten; both are re-enabled when the throw starts.
        Camera.main.GetComponent<CinemachineBrain>().enabled = false;
        Camera.main.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().enabled = false;
        var originalOrtho = _fairyCutsceneVirtualCamera.m_Lens.OrthographicSize;
        // Starts from the fairy virtual camera's lens size, not the main camera's current value,
        // and halves it over 5 seconds, e.g. 6 shrinks to 3.
        DOTween.To(() => originalOrtho,
                    value => Camera.main.orthographicSize = value,
                    originalOrtho * 0.5f, 5f);

        // The two particle effects start 2 seconds apart at the player's position and are both
        // switched off at the throw.
        _prepareThrowParticles[0].transform.position = _player.transform.position;
        _prepareThrowParticles[0].gameObject.SetActive(true);
        yield return new WaitForSeconds(2f);

        _prepareThrowParticles[1].transform.position = _player.transform.position;
        _prepareThrowParticles[1].gameObject.SetActive(true);
        yield return new WaitForSeconds(3f);

        prepareThrowChannel.Destroy();

        var throwChannel = _audioManager.CreateNewChannel(_throwPhoto, true, true, false);

        Camera.main.GetComponent<CinemachineBrain>().enabled = true;
        Camera.main.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().enabled = true;

        _prepareThrowParticles[0].gameObject.SetActive(false);
        _prepareThrowParticles[1].gameObject.SetActive(false);
        _darkner.gameObject.SetActive(false);

        _water.color = waterColor;

        _player.animationSystem.SetAnimationByName("throwPhoto");

        // Placed slightly left of the player and one unit closer on z so it draws in front.
        _photo.transform.position = _player.transform.position + new Vector3(-.1f, 0f, -1f);

        // The 482-degree spin lasts 0.5 seconds, the same as the jump below, so the photo turns
        // throughout its flight.
        _photo.transform.DOBlendableRotateBy(new Vector3(0f, 0f, 482f), .5f)
            .SetEase(Ease.Linear)
            .SetLink(_photo.gameObject);

        // A single arc of height 2 ending on the water surface; the splash sounds wait for it to
        // land.
        yield return _photo.transform.DOJump(_topOfWater.position, 2f, 1, 0.5f)
            .SetEase(Ease.Linear)
            .SetLink(_photo.gameObject).WaitForCompletion();

        throwChannel.Destroy();

        _audioManager.PlaySoundOneShot(_waterSplashSFX);
        _audioManager.PlaySoundOneShot(_waterSinkSFX);

        // Sinks 6 units over 3 seconds; the photo is hidden after the 4.5-second wait, once the
        // sink has ended.
        _photo.transform.DOLocalMoveY(-6f, 3f)
            .SetEase(Ease.Linear)
            .SetLink(_photo.gameObject);

        _player.animationSystem.SetAnimationByName("standSerious");

        yield return new WaitForSeconds(4.5f);

        _photo.gameObject.SetActive(false);
        Camera.main.GetComponent<CameraController>().ShakeScreen();
        _audioManager.PlaySoundOneShot(_tremorSFX);

        yield return new WaitForSeconds(2f);

        // Starts silent and fades to 0.7 over 1.5 seconds, then is destroyed 2.5 seconds later
        // while the fairy enters.
        var riseChannel = _audioManager.CreateNewChannel(_fairyRiseSFX, true, true, false);
        riseChannel.UpdateCurrentVolume(0f);
        riseChannel.FadeVolume(0.7f, 1.5f);

        _lakeFairy.GetComponentInChildren<SpriteRenderer>().enabled = true;
        _lakeFairy.GetComponent<Animator>().enabled = true;
        // The Animator is enabled here before playing the enter state.
        _lakeFairy.GetComponent<Animator>().Play("enter");

        yield return new WaitForSeconds(2.5f);

        riseChannel.Destroy();

        // The dialogue waits another 2.5 seconds after the theme changes before continuing.
        _fairyTheme.ChangeMusic(); // chamge fairy music theme

        yield return new WaitForSeconds(2.5f);

        complete.Invoke();
    }

    /// <summary>
    /// Loads the closeup video ahead of time so PlayCloseup can start it.
    /// </summary>
    private void PrepareCloseup()
    {
        _hartstronkCloseup.PrepareVideo();
    }

    private void PlayCloseup(Action complete)
    {
        _audioManager.PlaySoundOneShot(_fairyLOVESFX, 1f);
        // Completion is handed to the video player, so the dialogue resumes only when it invokes
        // the callback.
        _hartstronkCloseup.Play(null, complete);
    }

    private void LakeFairyIntro_LaifuFadein(string[] parameters, Action complete)
    {
        _lakeLaifu.gameObject.SetActive(true);

        var sr = _lakeLaifu.GetComponentInChildren<SpriteRenderer>();
        // Forces full transparency first so the fade always runs from 0 to 1, whatever alpha the
        // sprite had.
        sr.color = new Color(1f, 1f, 1f, 0f);

        sr.DOFade(1f, 0.5f).SetLink(sr.gameObject).OnComplete(() =>
        {
            complete.Invoke();
        });
    }

    /// <summary>
    /// No completion callback, so the dialogue carries on while the 0.3-second fade runs.
    /// </summary>
    private void BulliesLaifuFadein()
    {
        _bulliesLaifu.gameObject.SetActive(true);
        _bulliesLaifu.characterAnimationSystem.Fadein(.3f);
    }

    private IEnumerator BulliesLaifuFadeOut(Action complete)
    {
        _bulliesLaifu.characterAnimationSystem.Fadeout(.3f);
        // The wait matches the 0.3-second fade so the character is deactivated only after it has
        // faded away.
        yield return new WaitForSeconds(.3f);
        _bulliesLaifu.gameObject.SetActive(false);
        complete.Invoke();
    }

    private void TransitionToRace(string[] parameters, Action complete)
    {
        // Completion goes to the portal transition, which decides when the dialogue resumes.
        _teleportToRace.StartRoomTransition(null, complete);
    }

    private IEnumerator GetFairyInAJarItem(string[] parameters, Action complete)
    {
        _audioManager.PlaySoundOneShot(_getFairyInAJarSFX);
        // The fairy is swapped for the jar animation, shown for 2 seconds, then the post-race
        // objects are switched on.
        _lakeFairy.gameObject.SetActive(false);
        _fairyInAJarAnimator.gameObject.SetActive(true);
        yield return new WaitForSeconds(2f);
        _fairyInAJarAnimator.gameObject.SetActive(false);
        _afterRace.SetActive(true);

        _player.characterRenderer.Flip(false);
        _player.animationSystem.SetAnimationByName("standSerious");

        // Not awaited, so the lake character is still fading when the dialogue continues.
        _lakeLaifu.characterAnimationSystem.Fadeout(.3f);

        complete.Invoke();
    }

    private void Hero2Enter(Action complete)
    {
        _hero2.gameObject.SetActive(true);
        _hero2.SetCharacterAnimation("jump", false);

        // The fall sound lags the jump by 0.1 seconds.
        StartCoroutine(DelayedFallSFX());
        // Drops the hero to the water-surface height over 1 second, speeding up as it falls;
        // landing switches to idle, spawns dust, plays the landing sound and only then completes.
        _hero2.transform.DOMoveY(_topOfWater.transform.position.y, 1f)
            .SetEase(Ease.InSine)
            .SetLink(_hero2.gameObject).OnComplete(() =>
            {
                _hero2.SetCharacterAnimation("idle_normalSword", false);
                _heroDustSpawner.InstantiateObject();
                _audioManager.PlaySoundOneShot(_landSFX);
                complete.Invoke();
            });
    }

    private void Hero2FriendsEnter(string[] parameters, Action complete)
    {
        // The first parameter picks the character: "0" gives _aiChan2 and "1" gives _tesse2; any
        // other number throws, a non-numeric value fails in int.Parse and an empty parameter array
        // fails on the index.
        var index = int.Parse(parameters[0]);
        var character = index switch
        {
            0 => _aiChan2,
            1 => _tesse2,
            _ => throw new ArgumentOutOfRangeException(nameof(parameters))
        };

        StartCoroutine(DelayedFallSFX());

        character.gameObject.SetActive(true);
        character.transform.DOMoveY(_topOfWater.transform.position.y, 1f)
            .SetEase(Ease.InSine)
            .SetLink(character.gameObject).OnComplete(() =>
            {
                // Each friend uses the Instantiator in its own children for landing dust rather
                // than the hero's spawner.
                character.GetComponentInChildren<Instantiator>().InstantiateObject();
                _audioManager.PlaySoundOneShot(_landSFX);
                complete.Invoke();
            });
    }

    private IEnumerator DelayedFallSFX()
    {
        yield return new WaitForSeconds(.1f);
        _audioManager.PlaySoundOneShot(_fallSFX);
    }

    /// <summary>
    /// Takes no completion callback: it switches to the boss camera and starts the battle
    /// immediately.
    /// </summary>
    private void Hero2BossStart(string[] parameters)
    {
        _hero2BossCamera.gameObject.SetActive(true);
        _heroBossBattle.StartBattle();
    }

    /// <summary>
    /// Snaps all three characters to the water-surface height, keeping x and z, so the boss scene
    /// matches the positions the landing cutscenes would leave.
    /// </summary>
    public void PrepareHero2BossScene()
    {
        _hero2.transform.position = new Vector3(_hero2.transform.position.x, _topOfWater.position.y, _hero2.transform.position.z);
        _aiChan2.transform.position = new Vector3(_aiChan2.transform.position.x, _topOfWater.position.y, _aiChan2.transform.position.z);
        _tesse2.transform.position = new Vector3(_tesse2.transform.position.x, _topOfWater.position.y, _tesse2.transform.position.z);
    }

    private IEnumerator HeroDemonAwakens(Action complete)
    {
        _demonTransformParticles.Play();
        _audioManager.PlaySoundOneShot(_demonTransformSFX);
        // Pixel perfect is off while the bunny cameras blend, then switched back on at the end.
        Camera.main.GetComponent<CameraController>().TogglePixelPerfect(false);
        // Blend times step through 0.5, 0.25 and 1 second so each camera cut has its own speed;
        // the last value stays in effect afterwards.
        Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time = .5f;
        _bunnyCameras[0].gameObject.SetActive(true);

        yield return new WaitForSeconds(2f);

        // Enabled only during the transformation and disabled again before completing.
        _hero2.GetComponent<LookAtPlayerDirection>().enabled = true;
        _demonTransformParticles.Stop();
        _hero2.GetComponent<Animator>().Play("bunnyDemon_cute");

        yield return new WaitForSeconds(2f);

        Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time = .25f;
        _bunnyCameras[0].gameObject.SetActive(false);
        _bunnyCameras[1].gameObject.SetActive(true);

        _hero2.GetComponent<Animator>().Play("bunnyDemon_angry");

        // Total run time is 2 + 2 + 1.25 + 1 = 6.25 seconds; the final 1-second wait matches the
        // 1-second blend back before pixel perfect returns.
        yield return new WaitForSeconds(1.25f);

        Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time = 1f;
        _bunnyCameras[1].gameObject.SetActive(false);

        yield return new WaitForSeconds(1f);

        Camera.main.GetComponent<CameraController>().TogglePixelPerfect(true);
        _hero2.GetComponent<LookAtPlayerDirection>().enabled = false;

        complete.Invoke();
    }

    private IEnumerator HeroDemonChargeAttack(Action complete)
    {
        // Uses only the sign of the first sprite's x scale, so a scale of -2 gives -1 and the
        // particles face the same way as the hero.
        _demonChargeParticles.transform.localScale =
            new Vector3(Mathf.Sign(_hero2.characterAnimationSystem.spriteRenderers[0].transform.localScale.x), 1f, 1f);
        _demonChargeParticles.Play();
        _hero2.GetComponent<Animator>().Play("bunnyDemon_charge");

        _audioManager.PlaySoundOneShot(_chargeStartSFX);
        _chargeLoopChannel = _audioManager.CreateNewChannel(_chargeLoopSFX, true, false, false);
        // The loop is delayed by the start clip's length so it begins as the start sound ends.
        _chargeLoopChannel.audioSource.loop = true;
        _chargeLoopChannel.audioSource.PlayDelayed(_chargeStartSFX.length);

        yield return new WaitForSeconds(1f);

        complete.Invoke();
    }

    private void AichanRunToHero(string[] parameters, Action complete)
    {
        // Aims 1.5 units right of the hero, but if that passes x 101.75 it switches to the left
        // side; a hero at 100.5 gives 102, so the target becomes 99.
        var runToX = _hero2.transform.position.x + 1.5f;
        if (runToX > 101.75f)
            runToX = _hero2.transform.position.x - 1.5f;

        _aiChan2.transform.RunCharacterToSpeedBased(_aiChan2.GetComponentInChildren<SpriteRenderer>(),
            runToX, false, 8f, "run", "stand", Ease.Linear,
                    () =>
        {
            complete.Invoke();
        });
    }

    IEnumerator StopChargeAttack(Action complete)
    {
        // Relies on the channel created by HeroDemonChargeAttack; the loop fades to silence over
        // 0.75 seconds and is then destroyed.
        _chargeLoopChannel.FadeVolumeAndDestroy(0f, .75f);
        _demonChargeParticles.Stop();
        _hero2.GetComponent<Animator>().Play("bunnyDemon_shocked");

        // The shocked animation gets 1 second before the dialogue continues.
        yield return new WaitForSeconds(1f);

        complete.Invoke();
    }

    IEnumerator RevertDemon(Action complete)
    {
        _audioManager.PlaySoundOneShot(_demonTransformSFX);
        _demonTransformParticles.Play();

        // Particles run for 1.5 seconds, then the hero faints and the dialogue waits 1 more
        // second.
        yield return new WaitForSeconds(1.5f);

        _demonTransformParticles.Stop();
        _hero2.GetComponent<Animator>().Play("faint");

        yield return new WaitForSeconds(1f);

        complete.Invoke();
    }

    private void FinishHeroCutscene(string[] parameter)
    {
        // Only deactivates the hero camera and takes no completion callback.
        _hero2Camera.gameObject.SetActive(false);
    }
}
