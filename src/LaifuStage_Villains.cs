/*
 * Runs a scripted cutscene in a villains' lair, driven step by step from Yarn dialogue. Initialize
 * registers named commands on the parent Stage, freezes the player at a start point during a fade
 * from black, then starts the "VillainsRoom" node so the script can call those commands in order.
 * Commands that take an Action hold the dialogue until they invoke it, usually after their tweens
 * finish. Fields link the commands: the scroll tweens, the static and laser audio channels and the
 * copied materials. For example, an attack creates the static channel, ScreenUp fades it and
 * TurnOffStatic destroys it. VillainCutsceneEnd hands control back to the player through a room
 * portal.
 */
using Cinemachine;
using DG.Tweening;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Tilemaps;
using UnityEngine.Video;
using Zenject;

public class LaifuStage_Villains : MonoBehaviour
{
    [Inject] private ScreenEffectsManager _screenEffectsManager;

    [Inject] private PlayerInputController _player;

    [Inject] private AudioManager _audioManager;

    [Inject] private StoryModeManager _storyModeManager;

    [Header("Components")]
    public StartDialogue startDialogue;

    /// <summary>
    /// The player is teleported here when the opening fade starts.
    /// </summary>
    [SerializeField] private Transform _lumiStartPos;

    [SerializeField] private Transform _screen;

    /// <summary>
    /// HeroAlarm flattens this to Z scale 0 and then tweens it to 0.1, which is timed with the
    /// screen-opening sound.
    /// </summary>
    [SerializeField] private MeshRenderer _screenImage;

    /// <summary>
    /// Its material is copied in Initialize, so the endless offset scroll changes only this
    /// renderer, not the shared asset.
    /// </summary>
    [SerializeField] private MeshRenderer _battleBackground;

    [SerializeField] private MeshRenderer _battleFloor;

    /// <summary>
    /// PlayVideo sets this renderer's material colour to white and writes video frames into its
    /// base map.
    /// </summary>
    [SerializeField] private MeshRenderer _greenScreen;

    [SerializeField] private DialogueCharacter _laifu;

    [SerializeField] private DialogueCharacter _hero;

    [SerializeField] private DialogueCharacter _tesse;

    [SerializeField] private DialogueCharacter _aiChan;


    [SerializeField] private DialogueCharacter _greenScreenMan;

    [SerializeField] private DialogueCharacter _cardman;

    [SerializeField] private DialogueCharacter _milkman;

    [SerializeField] private DialogueCharacter _leader;

    [SerializeField] private DialogueCharacter _cyclops;

    [SerializeField] private CinemachineVirtualCamera _meetingCamera;

    [SerializeField] private CinemachineVirtualCamera _battleCamera;

    /// <summary>
    /// Bosses drop onto this point. Its X is also where the hero dashes when he attacks Cardman or
    /// Milkman.
    /// </summary>
    [SerializeField] private Transform _bossLandingPoint;

    [SerializeField] private VideoPlayer _greenScreenVideoPlayer;

    [SerializeField] private VideoClip _bigBugBunnyClip;

    [SerializeField] private VideoClip _trailerClip;

    [SerializeField] private GameObject _staticNoise;

    /// <summary>
    /// These are thrown in array order. Each card is destroyed when it reaches the hero.
    /// </summary>
    [SerializeField] private GameObject[] _cards;

    /// <summary>
    /// HeroArrivesAtVillainLeader clears two cells of this tilemap to open a hole in the wall.
    /// </summary>
    [SerializeField] private Tilemap _tilemap;

    [SerializeField] private GameObject _wallExplosion;

    [SerializeField] private Transform _heroMeetingPoint;

    [SerializeField] private Animator _tableAnimator;

    [SerializeField] private SpriteRenderer _laifuRope;

    [SerializeField] private GameObject _door;

    [SerializeField] private RoomPortal _outOfVillainsPortal;

    /// <summary>
    /// Two lambda commands move this between local Y 5.5 (down) and 14.25 (up).
    /// </summary>
    [SerializeField] private Transform _cardsHealthUI;

    [SerializeField] private ParticleSystem _milkmanCrystalParticles;


    [Header("SFX")]
    [SerializeField] private AudioClip _laughSFX;
    [SerializeField] private AudioClip _tableFlip;
    [SerializeField] private AudioClip _explosionSFX;
    [SerializeField] private AudioClip _staticSFX;
    [SerializeField] private AudioClip _greenScreenEnterSFX;
    [SerializeField] private AudioClip _milkmanTransformSFX;
    [SerializeField] private AudioClip _laserSFX;
    [SerializeField] private AudioClip _cardThrowSFX;
    [SerializeField] private AudioClip _cardHitSFX;
    [SerializeField] private AudioClip _swordRevealSFX;
    [SerializeField] private AudioClip _villainRisingSFX;
    [SerializeField] private AudioClip _screenMoveSFX;
    [SerializeField] private AudioClip _screenOpensSFX;
    [SerializeField] private AudioClip _summonSFX;
    [SerializeField] private AudioClip _laifuMove;
    [SerializeField] private AudioClip _alertSFX;

    [Header("Music")]
    [SerializeField] private ChangeBackgroundMusic _villainsMusic;
    [SerializeField] private ChangeBackgroundMusic _villainEnterMusic;

    public UnityEvent onCutsceneStart;
    public UnityEvent onCutsceneEnd;

    /// <summary>
    /// A non-null _floorScrollTween is the "already scrolling" flag checked by
    /// StartScrollingBattleBackground.
    /// </summary>
    private Tween _backgroundScrollTween, _floorScrollTween;

    /// <summary>
    /// Holds the green screen colour before PlayVideo turns it white.
    /// </summary>
    private Color _greenScreenColor;

    /// <summary>
    /// Each hero or Milkman attack creates this channel. ScreenUp fades it and TurnOffStatic
    /// destroys it, and both use ?. because it is null until the first attack.
    /// </summary>
    private AudioManager.Channel _staticChannel;
    /// <summary>
    /// Created only when Milkman takes the laser form (index 2). HeroAttacksMilkman destroys it.
    /// </summary>
    private AudioManager.Channel _laserChannel;

    /// <summary>
    /// Commands are registered before the fade ends, so the dialogue started in the fade callback
    /// can call all of them.
    /// </summary>
    public void Initialize()
    {
        // Needs a Stage on this object or on one of its ancestors. Without one, stage is null and
        // the first AddYarnCommand throws.
        Stage stage = this.GetComponentInParent<Stage>();

        stage.AddYarnCommand("PlayVillainsMusic", PlayVillainsMusic);

        stage.AddYarnCommand("EvilLaugh", EvilLaugh);
        stage.AddYarnCommand("ReelDownLaifu", ReelDownLaifu);
        stage.AddYarnCommand("ReelUpLaifu", ReelUpLaifu);
        stage.AddYarnCommand("HeroAlarm", HeroAlarm);

        stage.AddYarnCommand("GreenScreenManBattleTransition", GreenScreenManBattleTransition);
        stage.AddYarnCommand("GreenScreenManBattleTransition2", GreenScreenManBattleTransition2);
        stage.AddYarnCommand("MeetingRoomCamera", MeetingRoomCamera);
        stage.AddYarnCommand("BattleRoomCamera", BattleRoomCamera);
        stage.AddYarnCommand("PlayBigBugBunny", PlayBigBugBunny);
        stage.AddYarnCommand("PlayTrailer", PlayTrailer);
        stage.AddYarnCommand("HeroAttacksGreenScreenMan", HeroAttacksGreenScreenMan);
        stage.AddYarnCommand("TurnOffStatic", TurnOffStatic);

        stage.AddYarnCommand("StartScrollingBattleBackground", StartScrollingBattleBackground);
        stage.AddYarnCommand("CardmanBattleTransition", CardmanBattleTransition);
        stage.AddYarnCommand("CardmanBattleTransition2", CardmanBattleTransition2);

        stage.AddYarnCommand("SummonGreenScreenMan", SummonGreenScreenMan);
        stage.AddYarnCommand("SummonCyclops", SummonCyclops);
        stage.AddYarnCommand("MonstersLeave", MonstersLeave);

        stage.AddYarnCommand("HeroAttacksCardman", HeroAttacksCardman);
        stage.AddYarnCommand("ThrowCardsAtHero", ThrowCardsAtHero);

        stage.AddYarnCommand("MilkmanBattleTransition", MilkmanBattleTransition);
        stage.AddYarnCommand("MilkmanBattleTransition2", MilkmanBattleTransition2);
        stage.AddYarnCommand("MilkmanEntersMachine", MilkmanEntersMachine);
        stage.AddYarnCommand("HeroAttacksMilkman", HeroAttacksMilkman);
        stage.AddYarnCommand("MilkmanAttacksHero", MilkmanAttacksHero);

        stage.AddYarnCommand("HeroArrivesAtVillainLeader", HeroArrivesAtVillainLeader);
        stage.AddYarnCommand("TableFlip", TableFlip);
        stage.AddYarnCommand("ReleaseLaifu", ReleaseLaifu);
        stage.AddYarnCommand("VillainsDoorOpen", VillainsDoorOpen);
        // Plays only a sound and has no completion callback.
        stage.AddYarnCommand("RevealSword", () => { _audioManager.PlaySoundOneShot(_swordRevealSFX); });

        stage.AddYarnCommand("VillainCutsceneEnd", VillainCutsceneEnd);

        stage.AddYarnCommand("ScreenUp", ScreenUp);
        // Moves the card health panel to local Y 5.5 over 1.5 s. The next command moves it back up
        // to 14.25.
        stage.AddYarnCommand("CardsHealthGoDown", (() => _cardsHealthUI.DOLocalMoveY(5.5f, 1.5f).SetLink(_cardsHealthUI.gameObject).SetEase(Ease.InOutSine)));
        stage.AddYarnCommand("CardsHealthGoUp", (() => _cardsHealthUI.DOLocalMoveY(14.25f, 1.5f).SetLink(_cardsHealthUI.gameObject).SetEase(Ease.InOutSine)));

        // After the copy is assigned, sharedMaterial returns the copy. That is why the later
        // sharedMaterial tweens and colour changes stay on these renderers.
        _battleBackground.material = new Material(_battleBackground.sharedMaterial);
        _battleFloor.material = new Material(_battleFloor.sharedMaterial);
        _greenScreen.material = new Material(_greenScreen.sharedMaterial);
        // Read from the fresh copy, so this is still the untouched asset colour.
        _greenScreenColor = _greenScreen.sharedMaterial.color;

        _screenEffectsManager.SetFadeColor(Color.black);
        // The callback starts the dialogue and raises onCutsceneStart only when the fade finishes.
        // OnStart runs when the fade tween begins.
        _screenEffectsManager.FadeOut(Color.black, 2f, 1f, () =>
        {
            startDialogue.RunDialogueFromNode("VillainsRoom");
            onCutsceneStart.Invoke();
        })
        .OnStart(() =>
        {
            _player.transform.position = _lumiStartPos.position;
            // Kinematic body, zeroed velocity, disabled input and a cleared input direction
            // together keep the player frozen. VillainCutsceneEnd undoes the body and input
            // settings.
            _player.rigidbody.isKinematic = true;
            _player.rigidbody.velocity = Vector2.zero;
            _player.animationSystem.SetAnimationByName("standSerious");
            _player.inputEnabled = false;
            _player.characterMovementController.ForceInputDirectionNone();
            _player.characterRenderer.Flip(false);
            _player.characterRenderer.ResetRotationObject();

            _villainsMusic.ChangeMusic();
        });
    }

    #region Cutscene

    /// <summary>
    /// Plays the laugh and sets all four villains to "laugh", waits 2 s, sets them back to
    /// "normal", then lets the dialogue continue.
    /// </summary>
    private IEnumerator EvilLaugh(Action complete)
    {
        _audioManager.PlaySoundOneShot(_laughSFX);

        _leader.SetCharacterAnimation("laugh");
        _greenScreenMan.SetCharacterAnimation("laugh");
        _cardman.SetCharacterAnimation("laugh");
        _milkman.SetCharacterAnimation("laugh");

        yield return new WaitForSeconds(2f);

        _leader.SetCharacterAnimation("normal");
        _greenScreenMan.SetCharacterAnimation("normal");
        _cardman.SetCharacterAnimation("normal");
        _milkman.SetCharacterAnimation("normal");

        complete.Invoke();
    }

    /// <summary>
    /// The dialogue waits in OnComplete until Laifu reaches local Y 3 after 2 s. SetLink ties the
    /// tween to Laifu's object.
    /// </summary>
    private void ReelDownLaifu(Action complete)
    {
        _audioManager.PlaySoundOneShot(_laifuMove);
        _laifu.transform.DOLocalMoveY(3f, 2f)
            .SetEase(Ease.InOutSine)
            .SetLink(_laifu.gameObject)
            .OnComplete(() =>
            {
                complete.Invoke();
            });
    }

    /// <summary>
    /// Takes no callback, so the dialogue goes on while Laifu rises to local Y 9.25.
    /// </summary>
    private void ReelUpLaifu()
    {
        _laifu.transform.DOLocalMoveY(9.25f, 2f)
            .SetEase(Ease.InOutSine)
            .SetLink(_laifu.gameObject);
    }

    /// <summary>
    /// Flashes red three times, each a 0.5 s fade to 0.25 and a 0.5 s fade back, with one alert per
    /// flash (3 s in total). It then lowers the screen, starts the scroll and opens the screen
    /// image.
    /// </summary>
    private IEnumerator HeroAlarm(Action complete)
    {
        _audioManager.PlaySoundOneShot(_alertSFX);
        yield return _screenEffectsManager.Fade(0.25f, Color.red, 0.5f, 0f).WaitForCompletion();
        yield return _screenEffectsManager.Fade(0f, Color.red, 0.5f, 0f).WaitForCompletion();
        _audioManager.PlaySoundOneShot(_alertSFX);
        yield return _screenEffectsManager.Fade(0.25f, Color.red, 0.5f, 0f).WaitForCompletion();
        yield return _screenEffectsManager.Fade(0f, Color.red, 0.5f, 0f).WaitForCompletion();
        _audioManager.PlaySoundOneShot(_alertSFX);
        yield return _screenEffectsManager.Fade(0.25f, Color.red, 0.5f, 0f).WaitForCompletion();
        yield return _screenEffectsManager.Fade(0f, Color.red, 0.5f, 0f).WaitForCompletion();

        // Collapsing Z to 0 before the descent makes the later DOScaleZ(0.1) grow the image from
        // nothing.
        _screenImage.transform.localScale = new Vector3(_screenImage.transform.localScale.x, _screenImage.transform.localScale.y, 0);
        // Runs in parallel, so the move sound plays 0.5 s into the 2 s descent.
        StartCoroutine(_ScreenSFXDelay());
        yield return _screen.DOLocalMoveY(6f, 2f)
        .SetEase(Ease.InOutSine)
        .SetLink(_screen.gameObject)
        .WaitForCompletion();
        // Starts once the screen is in place. A repeat call does nothing because of the guard.
        StartScrollingBattleBackground();
        _audioManager.PlaySoundOneShot(_screenOpensSFX);
        yield return _screenImage.transform.DOScaleZ(0.1f, 0.5f)
        .SetLink(_screenImage.gameObject);

        complete.Invoke();
    }

    /// <summary>
    /// Fades the static channel to 0 over 2 s while the screen rises to local Y 14.75. Nothing is
    /// faded if no attack has happened yet.
    /// </summary>
    private void ScreenUp()
    {
        _staticChannel?.FadeVolume(0, 2f);
        _screen.DOLocalMoveY(14.75f, 2f)
            .SetEase(Ease.InSine)
            .SetLink(_screen.gameObject);
    }

    /// <summary>
    /// Started without being awaited, so only the sound is delayed, not HeroAlarm.
    /// </summary>
    private IEnumerator _ScreenSFXDelay()
    {
        yield return new WaitForSeconds(0.5f);
        _audioManager.PlaySoundOneShot(_screenMoveSFX);
    }

    public void StartScrollingBattleBackground()
    {
        // Without this guard a second call would stack another pair of endless tweens and leave
        // the first pair unreachable.
        if (_floorScrollTween != null)
        {
            return;
        }

        // A relative offset of -1 every 2 s shifts the texture by exactly one tile per loop. With
        // a repeating texture, each restart lines up with where it began, so the scroll looks
        // seamless. SetLoops(-1) repeats it until killed.
        _backgroundScrollTween = _battleBackground.sharedMaterial
            .DOOffset(new Vector2(-1f, 0), 2f)
            .SetEase(Ease.Linear)
            .SetRelative(true).SetLink(_battleBackground.gameObject)
            .SetLoops(-1);

        _floorScrollTween = _battleFloor.sharedMaterial
            .DOOffset(new Vector2(-1f, 0), 2f)
            .SetEase(Ease.Linear)
            .SetRelative(true).SetLink(_battleBackground.gameObject)
            .SetLoops(-1);

        _hero.SetCharacterAnimation("run_normalSword");
        // The three party members bob with 0.5 s jumps forever. AiChan starts 1/12 s (about 0.083
        // s) later and Tesse 1/8 s (0.125 s) later, so they do not land together.
        _hero.Jump(_hero.transform.position, 0.5f, loops: -1);
        _aiChan.Jump(_aiChan.transform.position, 0.5f, loops: -1, startDelay: (1/12f));
        _tesse.Jump(_tesse.transform.position, 0.5f, loops: -1, startDelay: (1/8f));
    }

    /// <summary>
    /// Setting both tweens to null re-arms StartScrollingBattleBackground's guard so scrolling can
    /// start again for the next boss.
    /// </summary>
    public void StopScrollingBattleBackground()
    {
        _backgroundScrollTween.Kill();
        _floorScrollTween.Kill();
        _backgroundScrollTween = null;
        _floorScrollTween = null;
        _hero.SetCharacterAnimation("idle_normalSword");

        _hero.StopJumping();
        _aiChan.StopJumping();
        _tesse.StopJumping();
    }

    /// <summary>
    /// The first half of each boss transition leaves the meeting room. The "2" command drops the
    /// boss into the battle room.
    /// </summary>
    private IEnumerator GreenScreenManBattleTransition(Action complete)
    {
        return BossExitMeeting(_greenScreenMan, complete);
    }

    private IEnumerator GreenScreenManBattleTransition2(Action complete)
    {
        return BossEnterBattle(_greenScreenMan, complete);
    }

    /// <summary>
    /// Makes ten drops from falling heights with ghost clones restarted on each one. Drop i starts
    /// 10 - i units above the landing point and takes 0.1 + 0.5 * (1 - i/10) s: i=0 falls 10 units
    /// in 0.6 s, and i=9 falls 1 unit in 0.15 s. The drops total 3.75 s, then a 1 s hold. The
    /// character needs a GhostClonesEffect component.
    /// </summary>
    private IEnumerator BossEntranceAnimation(DialogueCharacter character)
    {
        for (var i = 0; i < 10; i++)
        {
            character.GetComponent<GhostClonesEffect>().StopClones();
            character.transform.position = _bossLandingPoint.position + new Vector3(0, 10 - i);
            character.GetComponent<GhostClonesEffect>().CreateClones();
            yield return character.transform.DOMoveY(_bossLandingPoint.position.y, 0.1f+0.5f*(1-(i/10f))).SetEase(Ease.OutSine).SetLink(character.gameObject).WaitForCompletion();
        }
        yield return new WaitForSeconds(1);
        character.GetComponent<GhostClonesEffect>().StopClones();
    }

    public void PlayVillainsMusic()
    {
        _villainsMusic.ChangeMusic();
    }

    /// <summary>
    /// Turns off the battle virtual camera and then snaps the main camera to the meeting camera.
    /// </summary>
    private void MeetingRoomCamera()
    {
        _battleCamera.gameObject.SetActive(false);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_meetingCamera);
    }

    private void BattleRoomCamera()
    {
        _battleCamera.gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_battleCamera);
    }

    private IEnumerator PlayBigBugBunny(Action complete)
    {
        return PlayVideo(_bigBugBunnyClip, complete);
    }

    private IEnumerator PlayTrailer(Action complete)
    {
        return PlayVideo(_trailerClip, complete);
    }

    /// <summary>
    /// Prepares the clip first so it can load during the 3 s slide and the 1 s wait. Meanwhile the
    /// music fades out over 3 s.
    /// </summary>
    private IEnumerator PlayVideo(VideoClip video, Action complete)
    {
        _greenScreenVideoPlayer.clip = video;
        _greenScreenVideoPlayer.Prepare();
        _audioManager.PlaySoundOneShot(_greenScreenEnterSFX);
        _audioManager.StopMusic(3f);

        yield return _greenScreen.transform.DOLocalMoveY(6.5f, 3f)
            .SetEase(Ease.Linear)
            .SetLink(_greenScreen.gameObject).WaitForCompletion();

        yield return new WaitForSeconds(1f);

        // Sets the material's colour to white on this renderer's copy, just before the video
        // starts.
        _greenScreen.sharedMaterial.color = Color.white;

        // Keeps the video's audio following the music volume. The direct call applies the current
        // level at once, and the 0 is ignored.
        _audioManager.onMusicVolumeMultiplierChanged.AddListener(_MusicVolumeChanged);
        _MusicVolumeChanged(0);

        // Pausing the story pauses the video too. HeroAttacksGreenScreenMan removes these
        // listeners.
        _storyModeManager.onPause.AddListener(PauseVideo);
        _storyModeManager.onUnpause.AddListener(UnpauseVideo);

        _greenScreenVideoPlayer.isLooping = true;
        // Frames are written into the "_BaseMap" texture of the green screen's material. Looping
        // keeps the video running until the hero stops it.
        _greenScreenVideoPlayer.targetMaterialProperty = "_BaseMap";
        _greenScreenVideoPlayer.Play();
        _greenScreenMan.SetCharacterAnimation("invisible");

        complete.Invoke();
    }

    private void PauseVideo()
    {
        _greenScreenVideoPlayer.Pause();
    }

    private void UnpauseVideo()
    {
        _greenScreenVideoPlayer.Play();
    }

    /// <summary>
    /// Ignores its argument and reads finalMusicVolume directly, scaled by 0.7 on every audio
    /// track. For example, a final volume of 0.5 gives each track 0.35. The index is a ushort
    /// because SetDirectAudioVolume takes one.
    /// </summary>
    private void _MusicVolumeChanged(float volumeMultiplier)
    {
        for (ushort i = 0; i < _greenScreenVideoPlayer.audioTrackCount; i++)
        {
            _greenScreenVideoPlayer.SetDirectAudioVolume(i, _audioManager.finalMusicVolume * 0.7f);
        }
    }

    /// <summary>
    /// Dashes the hero to the boss in 0.5 s, then shows static, hides the boss and snaps the hero
    /// back to his starting X.
    /// </summary>
    private IEnumerator HeroAttacksGreenScreenMan(Action complete)
    {
        _hero.SetCharacterAnimation("run_normalSword");
        var heroOriginalX = _hero.transform.position.x;

        yield return _hero.transform.DOMoveX(_greenScreenMan.transform.position.x,
            0.5f).SetEase(Ease.Linear).SetLink(_hero.gameObject).WaitForCompletion();

        // Pause, unpause and volume hooks are removed before the player is stopped and disabled,
        // so later events no longer reach it.
        _storyModeManager.onPause.RemoveListener(PauseVideo);
        _storyModeManager.onUnpause.RemoveListener(UnpauseVideo);

        _staticNoise.gameObject.SetActive(true);
        _audioManager.onMusicVolumeMultiplierChanged.RemoveListener(_MusicVolumeChanged);
        _greenScreenVideoPlayer.Stop();
        _greenScreenVideoPlayer.gameObject.SetActive(false);
        _audioManager.PlaySoundOneShot(_explosionSFX);
        _staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true, false);
        // Fades the new static channel to 0.15 over 1 s.
        _staticChannel.FadeVolume(0.15f, 1f);
        _hero.SetCharacterAnimation("idle_normalSword");
        _hero.transform.position = new Vector3(heroOriginalX, _hero.transform.position.y, _hero.transform.position.z);

        _greenScreenMan.gameObject.SetActive(false);
        // The boss object is disabled here, just before AddDialogueCharacter.
        _greenScreenMan.AddDialogueCharacter();

        complete.Invoke();
    }

    private void TurnOffStatic()
    {
        _staticNoise.SetActive(false);
        // The ?. skips the destroy when no attack has created a channel.
        _staticChannel?.Destroy();
    }

    private IEnumerator CardmanBattleTransition(Action complete)
    {
        return BossExitMeeting(_cardman, complete);
    }

    private IEnumerator CardmanBattleTransition2(Action complete)
    {
        return BossEnterBattle(_cardman, complete);
    }

    /// <summary>
    /// The boss rises to local Y 15 in 1 s and the screen fades to black. The camera cut and the
    /// start of scrolling happen under the black, then the music stops over 1 s and the screen
    /// fades back in.
    /// </summary>
    private IEnumerator BossExitMeeting(DialogueCharacter character, Action complete)
    {

        _audioManager.PlaySoundOneShot(_villainRisingSFX);
        yield return character.transform
            .DOLocalMoveY(15f, 1f)
            .SetEase(Ease.Linear)
            .SetLink(character.gameObject)
            .WaitForCompletion();
        yield return _screenEffectsManager.FadeIn(Color.black, 1f, 0f).WaitForCompletion();
        _battleCamera.gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_battleCamera);
        StartScrollingBattleBackground();
        _audioManager.StopMusic(1f);
        yield return _screenEffectsManager.FadeOut(Color.black, 1f, 0f).WaitForCompletion();
        complete.Invoke();
    }

    /// <summary>
    /// Scrolling stops before the fade from black, so the boss lands on a still background. The
    /// entrance music starts before the drop.
    /// </summary>
    private IEnumerator BossEnterBattle(DialogueCharacter character, Action complete)
    {
        StopScrollingBattleBackground();
        yield return _screenEffectsManager.FadeOut(Color.black, 1f, 0f).WaitForCompletion();
        _villainEnterMusic.ChangeMusic();
        yield return BossEntranceAnimation(character);
        complete.Invoke();
    }

    private IEnumerator SummonGreenScreenMan(Action complete)
    {
        // Green Screen Man appears 2 units right of the landing point. The Cyclops appears 2 units
        // left of the hero.
        return Summon(_greenScreenMan, _bossLandingPoint.position + new Vector3(2, 0, 0), complete);
    }

    private IEnumerator SummonCyclops(Action complete)
    {
        return Summon(_cyclops, _hero.transform.position + new Vector3(-2, 0, 0), complete);
    }

    /// <summary>
    /// Shows the character, fades the first child SpriteRenderer found from alpha 0 to 1 over 1 s
    /// with the summon sound, then lets the dialogue continue.
    /// </summary>
    private IEnumerator Summon(DialogueCharacter character, Vector3 position, Action complete)
    {
        character.gameObject.SetActive(true);
        character.transform.position = position;
        var spriteRenderer = character.GetComponentInChildren<SpriteRenderer>();
        spriteRenderer.color = new Color(1f, 1f, 1f, 0);
        _audioManager.PlaySoundOneShot(_summonSFX);
        yield return spriteRenderer.DOFade(1f, 1f).SetLink(character.gameObject).WaitForCompletion();
        complete.Invoke();
    }

    private IEnumerator MonstersLeave(Action complete)
    {
        // Both monsters head 13 units left. Only the Cyclops's move is awaited, through Item1 of
        // the returned tuple.
        _greenScreenMan.MoveCharacter(_greenScreenMan.transform.position.x - 13, false, 5);
        yield return _cyclops.MoveCharacter(_cyclops.transform.position.x - 13, true, 5).Item1.WaitForCompletion();
        complete.Invoke();
    }

    /// <summary>
    /// Same sequence as the Green Screen Man attack, but the hero dashes to the landing point's X
    /// and there is no video to stop.
    /// </summary>
    private IEnumerator HeroAttacksCardman(Action complete)
    {
        _hero.SetCharacterAnimation("run_normalSword");
        float heroOriginalX = _hero.transform.position.x;

        yield return _hero.transform.DOMoveX(_bossLandingPoint.transform.position.x,
            0.5f).SetEase(Ease.Linear).SetLink(_hero.gameObject).WaitForCompletion();

        _staticNoise.gameObject.SetActive(true);
        _audioManager.PlaySoundOneShot(_explosionSFX);
        _staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true, false);
        _staticChannel.FadeVolume(0.15f, 1f);
        _hero.SetCharacterAnimation("idle_normalSword");
        _hero.transform.position = new Vector3(heroOriginalX, _hero.transform.position.y, _hero.transform.position.z);

        _cardman.gameObject.SetActive(false);
        _cardman.AddDialogueCharacter();

        complete.Invoke();
    }

    /// <summary>
    /// Cards launch 0.25 s apart, and each flies for 0.35 s to the hero's X as read at launch. The
    /// callback runs after the last launch's wait, so the last card lands 0.1 s later.
    /// </summary>
    private IEnumerator ThrowCardsAtHero(Action complete)
    {
        for (int i = 0; i < _cards.Length; i++)
        {
            var card = _cards[i];
            card.gameObject.SetActive(true);
            card.transform.DOMoveX(_hero.transform.position.x, 0.35f).SetEase(Ease.Linear).SetLink(card.gameObject)
                .OnComplete(() =>
                {
                    // The true argument finds the particle child while it is inactive. Unparenting
                    // it first lets the burst survive the Destroy of its card.
                    var particleSystem = card.GetComponentInChildren<ParticleSystem>(true);
                    particleSystem.transform.parent = null;
                    particleSystem.gameObject.SetActive(true);
                    Destroy(card.gameObject);
                    _audioManager.PlaySoundOneShot(_cardHitSFX);
                });
            _audioManager.PlaySoundOneShot(_cardThrowSFX);
            yield return new WaitForSeconds(0.25f);
        }
        complete.Invoke();
    }

    private IEnumerator MilkmanBattleTransition(Action complete)
    {
        return BossExitMeeting(_milkman, complete);
    }

    private IEnumerator MilkmanBattleTransition2(Action complete)
    {
        return BossEnterBattle(_milkman, complete);
    }

    /// <summary>
    /// parameters[0] chooses the form: 0 is base, 1 is self-destruct and 2 is laser. A non-number
    /// makes int.Parse throw at once, and any other number throws inside the fade callback. The
    /// swap happens under a 0.25 s white flash, and complete runs after the 2 s fade back.
    /// </summary>
    private void MilkmanEntersMachine(string[] parameters, Action complete)
    {
        var variableIndex = int.Parse(parameters[0]);

        _screenEffectsManager.FadeIn(Color.white, 0.25f, 0, () =>
        {
            var animationName = variableIndex switch
            {
                0 => "machineBase",
                1 => "machineSelfDestruct",
                2 => "machineLaser",
                _ => throw new ArgumentOutOfRangeException(nameof(parameters))
            };
            // Only the laser form adds crystal particles and a looping laser channel.
            // HeroAttacksMilkman removes both.
            if (variableIndex == 2)
            {
                _milkmanCrystalParticles.gameObject.SetActive(true);
                _laserChannel = _audioManager.CreateNewChannel(_laserSFX, true, true, false);
                _laserChannel.audioSource.loop = true;
            }
            _milkman.SetCharacterAnimation(animationName);
            _screenEffectsManager.FadeOut(Color.white, 2f, 0, complete);

        });
        // The transform sound plays as soon as the flash starts, not after it.
        _audioManager.PlaySoundOneShot(_milkmanTransformSFX);
    }

    /// <summary>
    /// Same as the Cardman attack, plus clearing the laser particles. The ?. skips the destroy when
    /// Milkman never took the laser form.
    /// </summary>
    private IEnumerator HeroAttacksMilkman(Action complete)
    {
        _hero.SetCharacterAnimation("run_normalSword");
        float heroOriginalX = _hero.transform.position.x;

        yield return _hero.transform.DOMoveX(_bossLandingPoint.transform.position.x,
            0.5f).SetEase(Ease.Linear).SetLink(_hero.gameObject).WaitForCompletion();

        _staticNoise.gameObject.SetActive(true);
        _audioManager.PlaySoundOneShot(_explosionSFX);
        _staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true, false);
        _staticChannel.FadeVolume(0.15f, 1f);
        _hero.SetCharacterAnimation("idle_normalSword");
        _hero.transform.position = new Vector3(heroOriginalX, _hero.transform.position.y, _hero.transform.position.z);

        _milkman.gameObject.SetActive(false);
        _milkman.AddDialogueCharacter();
        _milkmanCrystalParticles.gameObject.SetActive(false);
        _laserChannel?.Destroy();

        complete.Invoke();
    }

    /// <summary>
    /// Milkman dashes to the hero's X in 0.5 s. There the static starts and Milkman is disabled,
    /// just before AddDialogueCharacter.
    /// </summary>
    private IEnumerator MilkmanAttacksHero(Action complete)
    {
        yield return _milkman.transform.DOMoveX(_hero.transform.position.x,
            0.5f).SetEase(Ease.Linear).SetLink(_milkman.gameObject).WaitForCompletion();

        _staticNoise.gameObject.SetActive(true);
        _audioManager.PlaySoundOneShot(_explosionSFX);
        _staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true, false);
        _staticChannel.FadeVolume(0.15f, 1f);

        _milkman.gameObject.SetActive(false);
        _milkman.AddDialogueCharacter();

        complete.Invoke();
    }

    /// <summary>
    /// Shows the explosion, clears tile cells (-1,1,0) and (-1,2,0) and waits 1.5 s. The hero is
    /// then placed 5 units right of the meeting point and walks to it.
    /// </summary>
    private IEnumerator HeroArrivesAtVillainLeader(Action complete)
    {
        _wallExplosion.gameObject.SetActive(true);
        _tilemap.SetTiles(new Vector3Int[2] { new(-1, 1, 0), new(-1, 2, 0) }, new TileBase[2] { null, null });
        _audioManager.PlaySoundOneShot(_explosionSFX);
        yield return new WaitForSeconds(1.5f);

        _hero.transform.position = _heroMeetingPoint.position + new Vector3(5, 0, 0);
        yield return _hero.MoveCharacter(_heroMeetingPoint.position.x, false, 7);

        complete.Invoke();
    }

    /// <summary>
    /// Turns on the table animator and drops the player 0.75 units and the leader 0.5 units over
    /// 0.25 s, without holding the dialogue.
    /// </summary>
    private void TableFlip()
    {
        _audioManager.PlaySoundOneShot(_tableFlip);
        _tableAnimator.enabled = true;
        _player.transform.DOMoveY(_player.transform.position.y - 0.75f, 0.25f).SetEase(Ease.InSine).SetLink(_player.gameObject);
        _leader.transform.DOMoveY(_leader.transform.position.y - 0.5f, 0.25f).SetEase(Ease.InSine).SetLink(_leader.gameObject);
    }

    /// <summary>
    /// complete runs first, so the dialogue goes on while Laifu lowers to local Y 1 over 2 s.
    /// </summary>
    private IEnumerator ReleaseLaifu(Action complete)
    {
        complete.Invoke();
        yield return _laifu.transform.DOLocalMoveY(1f, 2f)
            .SetEase(Ease.InOutSine)
            .SetLink(_laifu.gameObject).WaitForCompletion();
        // Moving the rope to Laifu's parent detaches it from Laifu, so it can rise to local Y 17
        // on its own while Laifu rotates back to zero rotation.
        _laifuRope.transform.SetParent(_laifu.transform.parent);
        _laifuRope.transform.DOLocalMoveY(17f, 2f)
            .SetEase(Ease.InSine)
            .SetLink(_laifuRope.gameObject);
        _laifu.transform.DORotate(Vector3.zero, 0.5f, RotateMode.Fast)
            .SetEase(Ease.InOutSine)
            .SetLink(_laifu.gameObject);
    }

    private void VillainsDoorOpen()
    {
        _door.SetActive(false);
    }

    /// <summary>
    /// Stops the music over 1 s, then starts the portal transition with two callbacks. The first
    /// restores physics, input and animation and raises onCutsceneEnd. The second completes the
    /// command, clears any held input direction and enables input again.
    /// </summary>
    private void VillainCutsceneEnd(Action complete)
    {
        _audioManager.StopMusic(1f);
        _outOfVillainsPortal.StartRoomTransition(() =>
        {
            _player.rigidbody.isKinematic = false;
            _player.inputEnabled = true;
            _player.TogglePlayerPhysicsAndAnimation(true);
            onCutsceneEnd.Invoke();
        },
        () =>
        {
            complete.Invoke();
            _player.characterMovementController.ForceInputDirectionNone();
            _player.inputEnabled = true;
        });
    }
    #endregion
}
