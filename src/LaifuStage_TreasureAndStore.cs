/*
 * Handles the dialogue commands for the treasure and store section. These cover Laifu and Booty
 * character fades, white-flash flashbacks into a classroom scene, camera switches, shop UI
 * toggling, the treasure chest electrocution and explosion sequence, and score and Yarn variable
 * updates. TreasureBoxFlashback saves the player's position and the music volume into fields.
 * TreasureBoxFlashbackExit reads them back, so an enter must come before its matching exit. Camera
 * moves go through the CameraController on the main camera. Sequences with a completion callback
 * call it when their timed steps end, or in KickBootyImposter straight away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Zenject;

public class LaifuStage_TreasureAndStore : MonoBehaviour
{
    // ---------------------- Serialized Fields ---------------------- //
    [SerializeField] private SpriteRenderer _laifuSpriteRenderer;

    [SerializeField] private DialogueCharacter _nearBootyDialogueCharacter;


    [SerializeField] private DialogueCharacter _introClassroomLaifu;
    [SerializeField] private Transform _classroomPlayerSpawnPoint;
    [SerializeField] private Transform _classroomScreenFeed;
    [SerializeField] private GameObject _classroomScene;
    [SerializeField] private GameObject _mastermindScreen;
    [SerializeField] private CinemachineVirtualCamera _classroomVirtualCamera;
    [SerializeField] private CinemachineVirtualCamera _treasureCamera;
    [SerializeField] private CinemachineVirtualCamera _bootyStoreCamera;
    [SerializeField] private CinemachineVirtualCamera _bootyZoominCamera;
    [SerializeField] private GameObject oldFlashbackEffect;
    [SerializeField] private DialogueCharacter _Fakeooty;
    [SerializeField] private DialogueCharacter _booty;
    [SerializeField] private Animator _storeAnimator;
    [SerializeField] private GameObject _bootyStoreUI;
    [SerializeField] private Animator _treasureChest;
    [SerializeField] private Animator _electricGhost;
    [SerializeField] private Animator _doorEngineerComputer;
    [SerializeField] private GameObject _treasureBoxExplosion;
    [SerializeField] private GameObject _compooterStaticScreen;
    [SerializeField] private GameObject _compooterPassword;
    [SerializeField] private DialogueCharacter _basementLakeFairy;
    [SerializeField] private LaifuStage_ShopAnimationEvents _bootyShopAnimationsEvents;

    [Header("SFX")]
    [SerializeField] private AudioClip _bootyFallSFX;
    [SerializeField] private AudioClip _bootyLandSFX;
    [SerializeField] private AudioClip _bootyKickSFX;
    [SerializeField] private AudioClip _flashbackSFX;
    [SerializeField] private AudioClip _electrecuteSFX;
    [SerializeField] private AudioClip _lumiFlipsInTheAirSFX;
    [SerializeField] private AudioClip _lumiLandSFX;
    [SerializeField] private AudioClip _getItemFromBootySFX;
    [SerializeField] private AudioClip _explosionSFX;
    
    [Header("Music")]
    [SerializeField] private ChangeBackgroundMusic _mastermindMusic;
    [SerializeField] private ChangeBackgroundMusic _classroomMusic;
    [SerializeField] private ChangeBackgroundMusic _hackerMusic;
    [SerializeField] private ChangeBackgroundMusic _schoolMusic;

    public UnityEvent onFirstBootyStoreCutsceneComplete;

    public UnityEvent onPlayFakeBootyTheme;

    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private VariableStorageBehaviour variableStorage;
    [Inject] private ScoreService _scoreManager;
    [Inject] private PlayerInputController _player;
    [Inject] private AudioManager _audioManager;

    /// <summary>
    /// Saved when a flashback starts and restored on exit, so the player returns to where they
    /// stood before the teleport.
    /// </summary>
    private Vector3 _playerPositionOutsideFlashback;
    /// <summary>
    /// Music volume captured before the flashback fades music to 0. If the exit runs without a
    /// prior enter, this is still 0 and the music stays silent.
    /// </summary>
    private float _musicVolumeBeforeFade;

    // ---------------------- Methods ---------------------- //
    public void Initialize()
    {
        // Must be called before the dialogue uses these names. The Stage is looked up on this
        // object or a parent.
        var stage = GetComponentInParent<Stage>();

        stage.AddYarnCommand("NearBooty_LaifuFadeIn", NearBooty_LaifuFadeIn);
        stage.AddYarnCommand("NearBooty_LaifuFadeOut", NearBooty_LaifuFadeOut);
        stage.AddYarnCommand("Treasure_LaifuFadeIn", Treasure_LaifuFadeIn);
        stage.AddYarnCommand("Treasure_LaifuFadeOut", Treasure_LaifuFadeOut);
        stage.AddYarnCommand("TreasureBoxFlashbackEnter", TreasureBoxFlashback);
        stage.AddYarnCommand("TreasureBoxFlashbackExit", TreasureBoxFlashbackExit);
        stage.AddYarnCommand("FocusOnBootyStore", FocusOnBootyStore);
        stage.AddYarnCommand("UnfocusOnBootyStore", UnfocusOnBootyStore);
        stage.AddYarnCommand("OpenShop", OpenShop);
        stage.AddYarnCommand("CloseShop", CloseShop);
        stage.AddYarnCommand("RealBootyEnter", RealBootyEnter);
        stage.AddYarnCommand("KickBootyImposter", KickBootyImposter);
        stage.AddYarnCommand("SetScorePointsNeededVariable", SetScorePointsNeededVariable);
        stage.AddYarnCommand("GetTreasureKey", GetTreasureKey);
        stage.AddYarnCommand("MoveToTreasurePoint", MoveToTreasurePoint);
        stage.AddYarnCommand("ElectrifyLumi", ElectrifyLumi);
        stage.AddYarnCommand("FlyAwayFromTreasure", FlyAwayFromTreasure);
        stage.AddYarnCommand("Grant4970ScorePoints", Grant4970ScorePoints);
        // Two EnterDoorEngineer overloads exist, so the method group alone is ambiguous. The
        // explicit Func<Action, IEnumerator> selects the coroutine overload.
        stage.AddYarnCommand("EnterDoorEngineer", new Func<Action, IEnumerator>(EnterDoorEngineer));
        stage.AddYarnCommand("BootyHacksComputer", BootyHacksComputer);
        stage.AddYarnCommand("DisplayMastermindDoorPassword", DisplayMastermindDoorPassword);
        stage.AddYarnCommand("BootyZoomIn", BootyZoomIn);
        stage.AddYarnCommand("BootyZoomOut", BootyZoomOut);
        stage.AddYarnCommand("ToggleFairyRegistered", ToggleFairyRegistered);
        stage.AddYarnCommand("HackerMusicFadeOut", () =>
        {
            // Despite the command name, this crossfades to the school music over 3 seconds rather
            // than only fading the hacker track.
            _schoolMusic.ChangeMusicWithCrossfade(3f);
        });
    }

    private void BootyZoomIn()
    {
        _hackerMusic.ChangeMusic();
        _bootyZoominCamera.gameObject.SetActive(true);
        var cameraController = Camera.main.GetComponent<CameraController>();
        // The zoom camera is activated first, then the camera is forced onto it immediately, so
        // there is no blend from the previous view.
        cameraController.ForceMoveToVirtualCameraImmeadietly(_bootyZoominCamera);
        cameraController.SetZoomLevel(4);
    }

    private void BootyZoomOut()
    {
        _bootyZoominCamera.gameObject.SetActive(false);
        var cameraController = Camera.main.GetComponent<CameraController>();
        cameraController.ForceMoveToPlayerPosition();
        // Zoom level is reset to 1, undoing the 4 that BootyZoomIn set.
        cameraController.SetZoomLevel(1);
    }

    private void ToggleFairyRegistered(string[] parameters)
    {
        // bool.Parse accepts "true" or "false" in any letter case and throws for anything else. A
        // missing first parameter throws as well.
        if(bool.Parse(parameters[0]))
        {
            _basementLakeFairy.AddDialogueCharacter();
            return;
        }
        _basementLakeFairy.RemoveDialogueCharacter();
    }

    public void Treasure_LaifuFadeIn(string[] parameters)
    {
        // The parent is activated in both fade methods so the fade can play even if Laifu was
        // hidden. Neither method deactivates it afterwards.
        _laifuSpriteRenderer.transform.parent.gameObject.SetActive(true);
        _laifuSpriteRenderer.GetComponentInParent<AnimationSystem>().Fadein(0.5f);
    }

    public void Treasure_LaifuFadeOut(string[] parameters)
    {
        _laifuSpriteRenderer.transform.parent.gameObject.SetActive(true);
        _laifuSpriteRenderer.GetComponentInParent<AnimationSystem>().Fadeout(0.5f);
    }

    public void NearBooty_LaifuFadeIn(string[] parameters)
    {
        _nearBootyDialogueCharacter.gameObject.SetActive(true);
        _nearBootyDialogueCharacter.characterAnimationSystem.Fadein(0.5f);
    }

    public void NearBooty_LaifuFadeOut(string[] parameters)
    {
        _nearBootyDialogueCharacter.gameObject.SetActive(true);
        _nearBootyDialogueCharacter.characterAnimationSystem.Fadeout(0.5f);
    }

    public void TreasureBoxFlashback(string[] parameters, System.Action onComplete)
    {
        // Position and volume are stored before anything changes, because TreasureBoxFlashbackExit
        // restores both from these fields.
        _playerPositionOutsideFlashback = _player.transform.position;
        _audioManager.PlaySoundOneShot(_flashbackSFX, 0.7f);
        _musicVolumeBeforeFade = _audioManager.baseMusicVolume;
        _audioManager.FadeVMusicVolume(0, 0.5f);
        // All scene changes happen inside the FadeIn callback, so the swap is hidden behind the
        // white screen.
        _screenEffectsManager.FadeIn(Color.white, 0.5f, 0, delegate
        {
            _classroomMusic.StopMusicAndRememberTime();
            // The first parameter selects the variant. Cases 0 and 1 run the same steps and
            // teleport into the classroom. Case 2 stays at the treasure with classroom music. Any
            // other value changes nothing and leaves the music volume at 0, but still fades out
            // and calls onComplete.
            switch (int.Parse(parameters[0]))
            {
                case 0:
                    _audioManager.FadeVMusicVolume(_musicVolumeBeforeFade, 0.5f);
                    _mastermindMusic.ChangeMusic();
                    _classroomScene.SetActive(true);
                    _mastermindScreen.SetActive(true);
                    _introClassroomLaifu.characterAnimationSystem.Fadein(0);
                    _mastermindScreen.transform.localScale = Vector3.one;
                    _treasureCamera.gameObject.SetActive(false);
                    _classroomScreenFeed.localScale = Vector3.one;
                    // The player is detached from any platform before the teleport, so platform
                    // motion cannot carry them away from the spawn point.
                    _player.characterMovementController.platformAttachable.DeattachPlatform();
                    _player.transform.position = _classroomPlayerSpawnPoint.position;
                    // The dash trail is cleared so no streak is drawn across the teleport
                    // distance.
                    _player.entity.properties.GetObjectOfType<DashTrailRenderer>().GetComponent<TrailRenderer>().Clear();
                    _player.characterRenderer.Flip(true);
                    Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(
                        _classroomVirtualCamera);
                    oldFlashbackEffect.SetActive(true);
                    break;
                case 1:
                    _audioManager.FadeVMusicVolume(_musicVolumeBeforeFade, 0.5f);
                    _mastermindMusic.ChangeMusic();
                    _classroomScene.SetActive(true);
                    _mastermindScreen.SetActive(true);
                    _introClassroomLaifu.characterAnimationSystem.Fadein(0);
                    _mastermindScreen.transform.localScale = Vector3.one;
                    _treasureCamera.gameObject.SetActive(false);
                    _classroomScreenFeed.localScale = Vector3.one;
                    _player.characterMovementController.platformAttachable.DeattachPlatform();
                    _player.transform.position = _classroomPlayerSpawnPoint.position;
                    _player.entity.properties.GetObjectOfType<DashTrailRenderer>().GetComponent<TrailRenderer>().Clear();
                    _player.characterRenderer.Flip(true);
                    Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(
                        _classroomVirtualCamera);
                    oldFlashbackEffect.SetActive(true);
                    break;
                case 2:
                    _audioManager.FadeVMusicVolume(_musicVolumeBeforeFade, 0.5f);
                    _classroomMusic.ChangeMusic();
                    Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(
                        _treasureCamera);
                    oldFlashbackEffect.SetActive(true);
                    break;
            }
            // onComplete is passed to the fade-out, so the dialogue callback fires only once the
            // screen has cleared.
            _screenEffectsManager.FadeOut(Color.white, 0.5f, 0, onComplete);
        });
    }

    public void TreasureBoxFlashbackExit(string[] parameters, System.Action onComplete)
    {
        _audioManager.PlaySoundOneShot(_flashbackSFX, 0.7f);
        _audioManager.FadeVMusicVolume(0, 0.5f);
        _screenEffectsManager.FadeIn(Color.white, 0.5f, 0, delegate
        {
            _classroomMusic.ChangeMusic();
            _audioManager.FadeVMusicVolume(_musicVolumeBeforeFade, 0.5f);
            _player.characterMovementController.platformAttachable.DeattachPlatform();
            // Returns the player to the position saved on entry. The platform detach and trail
            // clear above mirror the entry steps for the same reasons.
            _player.transform.position = _playerPositionOutsideFlashback;
            _player.entity.properties.GetObjectOfType<DashTrailRenderer>().GetComponent<TrailRenderer>().Clear();
            _player.characterRenderer.Flip(false);
            _classroomScene.SetActive(false);
            _mastermindScreen.SetActive(false);
            Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(
                _treasureCamera);
            oldFlashbackEffect.SetActive(false);
            _treasureCamera.gameObject.SetActive(true);
            _screenEffectsManager.FadeOut(Color.white, 0.5f, 0, onComplete);
            // Laifu is registered as a dialogue character only after the flashback ends.
            _laifuSpriteRenderer.GetComponentInParent<DialogueCharacter>().AddDialogueCharacter();
        });
    }

    public void FocusOnBootyStore(string[] parameters)
    {
        // Unfocusing only turns off the store camera. It does not turn the treasure camera back
        // on.
        _audioManager.StopMusic(0.5f);
        _treasureCamera.gameObject.SetActive(false);
        _bootyStoreCamera.gameObject.SetActive(true);
    }
    
    public void UnfocusOnBootyStore(string[] parameters)
    {
        _bootyStoreCamera.gameObject.SetActive(false);
    }

    public void OpenShop(string[] parameters)
    {
        _bootyStoreUI.gameObject.SetActive(true);
    }

    public void CloseShop(string[] parameters)
    {
        _bootyStoreUI.gameObject.SetActive(false);
    }

    public IEnumerator RealBootyEnter(string[] parameters, System.Action complete)
    {
        _booty.gameObject.SetActive(true);
        // The animator is enabled before Play, since a disabled Animator would not advance the
        // clip.
        _storeAnimator.enabled = true;
        _storeAnimator.Play("RealBootyEnterScene");

        _audioManager.PlaySoundOneShot(_bootyFallSFX, 0.7f);
        // One second separates the fall and land sounds, and complete is called after the landing.
        yield return new WaitForSeconds(1f);
        _audioManager.PlaySoundOneShot(_bootyLandSFX, 0.7f);
        complete();
    }

    public IEnumerator KickBootyImposter(string[] parameters, System.Action complete)
    {
        _storeAnimator.Play("RealBootyKicksFakeBooty");
        // complete runs right away, so the dialogue can continue while the kick sound is still
        // pending.
        complete();
        // The kick sound and the 1 s music stop are delayed by this fixed time after the kick
        // animation starts.
        yield return new WaitForSeconds(0.5833333f);
        _audioManager.PlaySoundOneShot(_bootyKickSFX, 0.7f);
        _audioManager.StopMusic(1f);
    }

    public void SetScorePointsNeededVariable(string[] parameters) 
    {
        // Stores how many points are still missing, for example 20000 - 4970 = 15030. A score
        // above 20000 gives a negative value.
        variableStorage.SetValue("$scorePointsNeededForTreasure", 20000 - _scoreManager.score);
    }

    private void GetTreasureKey()
    {
        _audioManager.PlaySoundOneShot(_getItemFromBootySFX, 0.7f);
    }

    public void MoveToTreasurePoint(string[] parameters, System.Action complete)
    {
        StartCoroutine(_MoveToTreasurePoint(complete));
    }

    public IEnumerator _MoveToTreasurePoint(System.Action complete)
    {
        _audioManager.StopMusic(1);
        // Mathf.Sign returns 1 for 0, so sign is -1 when the player is left of or level with the
        // chest. For example, with the chest at x 10 and the player at x 7, sign is -1 and the run
        // target is 9.5, half a unit short on the player's side.
        float sign = -Mathf.Sign(_treasureChest.transform.position.x - _player.transform.position.x);
        yield return ShinobiUtility.RunCharacterToTimeBased(
            _player.transform, 
            _player.spriteRenderer, 
            _treasureChest.transform.position.x + sign * 0.5f, 
            false, 
            0.3f, 
            "runSerious", "curious2");
        // The facing is set from the side the player approached from, after the run ends.
        _player.characterRenderer.Flip(sign > 0);
        yield return new WaitForSeconds(1f);
        complete();
    }

    public void ElectrifyLumi(string[] parameters, System.Action complete)
    {
        StartCoroutine(_ElectrifyLumi(complete));
    }

    public IEnumerator _ElectrifyLumi(System.Action complete)
    {
        _player.animationSystem.SetAnimationByName("electrocute");
        // A looping channel keeps the buzz going for the 2-second hold. It is faded to 0 over 0.25
        // s and destroyed before complete is called.
        var channel = _audioManager.CreateNewChannel(_electrecuteSFX, true, true, false);
        channel.audioSource.loop = true;
        yield return new WaitForSeconds(2);
        channel.FadeVolumeAndDestroy(0, 0.25f);
        complete();
    }

    public void FlyAwayFromTreasure(string[] parameters, System.Action complete)
    {
        StartCoroutine(_FlyAwayFromTreasure(complete));
    }

    public IEnumerator _FlyAwayFromTreasure(System.Action complete)
    {
        // Same side test as _MoveToTreasurePoint: sign points from the chest toward the player, so
        // the jump carries the player away from the chest.
        float sign = -Mathf.Sign(_treasureChest.transform.position.x - _player.transform.position.x);
        
        var channel = _audioManager.CreateNewChannel(_lumiFlipsInTheAirSFX, true, true, false);
        // Animation changes from the character renderer are blocked so "death2" stays in place
        // during the flip. They are re-enabled after the 1 s pause below.
        _player.characterRenderer.canSetAnimations = false;

        _player.animationSystem.SetAnimationByName("death2");
        // A relative 1080-degree spin is three full turns. It uses the same 0.75 s linear timing
        // as the jump, so the two finish together. For a player left of the chest, sign -1 gives
        // +1080 degrees and a jump to x minus 2.
        _player.transform.DORotate(new Vector3(0, 0, 1080 * -sign),  0.75f).SetRelative(true).SetLink(_player.gameObject).SetEase(Ease.Linear);
        yield return _player.transform.DOJump(_player.transform.position + new Vector3(sign * 2, 0, 0), 2, 1, 0.75f).SetLink(_player.gameObject).SetEase(Ease.Linear).WaitForCompletion();

        channel.Destroy();
        _player.animationSystem.SetAnimationByName("surprised");
        yield return new WaitForSeconds(1);
        _player.characterRenderer.canSetAnimations = true;
        _electricGhost.gameObject.SetActive(true);
        complete();
    }

    public void Grant4970ScorePoints(string[] parameters)
    {
        // Assigns the score outright rather than adding to it.
        _scoreManager.score = 4970;
        _audioManager.PlaySoundOneShot(_getItemFromBootySFX, 0.7f);
    }

    public void EnterDoorEngineer(string[] parameters, System.Action complete)
    {
        StartCoroutine(EnterDoorEngineer(complete));
    }

    public IEnumerator EnterDoorEngineer(System.Action complete)
    {
        // Timeline is about 6.5 seconds: the ghost disappears, 2.5 s later the chest opens, 2 s
        // after that it is swapped for the explosion and computer, then a 2 s wait before
        // complete.
        _electricGhost.SetTrigger("disappear");
        yield return new WaitForSeconds(2.5f);
        _treasureChest.Play("open");
        yield return new WaitForSeconds(2f);
        _treasureChest.gameObject.SetActive(false);
        _treasureBoxExplosion.SetActive(true);
        _doorEngineerComputer.gameObject.SetActive(true);
        _audioManager.PlaySoundOneShot(_explosionSFX, 0.7f);
        yield return new WaitForSeconds(2);
        complete();
    }

    IEnumerator BootyHacksComputer(System.Action complete)
    {
        // Enabled before Play, as in RealBootyEnter. complete is called after a fixed 4-second
        // wait rather than at the end of the clip.
        _storeAnimator.enabled = true;
        _storeAnimator.Play("BootyHack");
        yield return new WaitForSeconds(4);
        complete();
    }

    void DisplayMastermindDoorPassword()
    {
        _compooterStaticScreen.gameObject.SetActive(false);
        _bootyShopAnimationsEvents.StopStatic();
        _compooterPassword.gameObject.SetActive(true);
        // The entry point is saved only if it is higher than the current one, so a player who is
        // further along keeps their progress.
        GetComponentInParent<Stage>().SetAndSaveEntryPointIfBiggerThanCurrent(22);
    }
}
