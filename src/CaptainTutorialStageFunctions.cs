/*
 * Runs a scripted story chapter by registering named Yarn commands on the parent Stage and
 * carrying each one out as a coroutine, a DOTween sequence or a plain call. The chapter moves from
 * a bedroom wake-up through walk and jump prompts, band entrances, an obstacle course, a
 * sales-channel room with video and pinball, and a hero-fight setup, to a final cutscene. Most
 * handlers receive the dialogue's onComplete callback and call it only when their step has
 * finished. Handlers share state through player flags (inputEnabled, canSetAnimations,
 * canProcessCollision), audio channels kept in fields and talk sounds saved and restored in pairs.
 * Several commands depend on an earlier one having run first.
 */
using System.Collections;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.Playables;
using Yarn.Unity;
using Zenject;

/// <summary>
/// Stage-specific handler set. It uses _player, _audioManager, _screenEffectsManager, dialogueUI,
/// _dialogueRunner and _storyModeManager, which it inherits from StageFunctions.
/// </summary>
public class CaptainTutorialStageFunctions : StageFunctions
{
    #region INSPECTOR_FIELDS

    [SerializeField]
    private StartDialogue _startDialogue;

    [SerializeField]
    private PlayerCommands _playerCommands;

    /// <summary>
    /// Activated one by one at the end of InitializeStage, after all commands are registered.
    /// </summary>
    [SerializeField]
    private GameObject[] _objectsToTurnOnWhenInitialized;

    [SerializeField]
    private Transform _aboveBedPoint;

    [SerializeField]
    private DialogueCharacter _captainTutorial;

    [SerializeField]
    private GameObject _creditsScreen;

    /// <summary>
    /// GetComponent&lt;CreditsScreen&gt; is called on this in ThankYouForPlaying, so the object
    /// must carry that component.
    /// </summary>
    [SerializeField]
    private Transform _creditsScreenMoveableObject;

    [SerializeField]
    private GameObject _lumiRoom;

    [SerializeField]
    private GameObject _obstacleCourse;

    [SerializeField]
    private GameObject _salesChannel;

    [SerializeField]
    private GameObject _salesChannelRoom;

    [SerializeField]
    private CaptainTutorialFight _heroFight;

    [SerializeField]
    private PlayableDirector _obstacleCourseEntranceTimeline;

    [SerializeField]
    private PlayableDirector _ctBandTimeline1;

    /// <summary>
    /// Besides its band entrance, this timeline's child AudioSource clip is the music that
    /// PlayCaptainTutorialTheme starts.
    /// </summary>
    [SerializeField]
    private PlayableDirector _ctBandTimeline2;

    [SerializeField]
    private AshmedaiKeybindingScreen _ashmedaiKeybindingScreen;

    [SerializeField]
    private CinemachineVirtualCamera obstacleCourseTransitionCamera;

    [SerializeField]
    private CinemachineVirtualCamera _salesChannelTutorialHatCamera;

    [SerializeField]
    private CinemachineVirtualCamera _salesChannelDemonstrationCamera;

    [SerializeField]
    private CinemachineVirtualCamera _salesChannelRoomCamera;

    [SerializeField]
    private CinemachineVirtualCamera _salesChannelRoomPriceCamera;

    [SerializeField]
    private CinemachineVirtualCamera _pinballVcam;

    [SerializeField]
    private CinemachineVirtualCamera _heroFightCamera;

    [SerializeField]
    private Transform _salesChannelRoomCTPos;

    [SerializeField]
    private Transform _salesChannelRoomPlayerPos;

    [SerializeField]
    private PinballSectionManager _pinballSectionManager;

    /// <summary>
    /// Toggled by SetCameraConfinerIndex so that at most one entry is active.
    /// </summary>
    [SerializeField]
    private GameObject[] _virtualCameras;

    [SerializeField]
    private Transform lumiFinalPos;

    [SerializeField]
    private Transform lumiFightPos;

    [SerializeField]
    private Transform ctFinalPos;

    /// <summary>
    /// Repositioned through TeleportObjectUsingDefaultData in SetupPreheroFight rather than by
    /// setting a transform.
    /// </summary>
    [SerializeField]
    private TeleportObject ctFightPos;

    [SerializeField]
    private Transform captainTutorial;

    [SerializeField]
    private Transform ruins;

    [SerializeField]
    private AnimationCurve jumpAnimationCurve;

    [SerializeField]
    private PlayableDirector hugTimeline;

    [SerializeField]
    private PlayableDirector hugFinishTimeline;

    [SerializeField]
    private Transform photo;

    [SerializeField]
    private Transform rightScreenCollider;

    [SerializeField]
    private GameObject hatPricePanel;

    /// <summary>
    /// Indexed by the ShowHatPrice parameter. Index 3 also reads element 4 for the camera's x
    /// position, so that step needs at least five entries.
    /// </summary>
    [SerializeField]
    private GameObject[] hatPriceTexts;

    [SerializeField]
    private GameObject pinballMachine;

    [SerializeField]
    private GameObject lumiRoomConfetti;

    [SerializeField]
    private GameObject lumiRoomExplosion;

    [SerializeField]
    private GameObject lumiRoomCTEntrancePosition;

    [SerializeField]
    private GameObject lumiRoomDoor;

    [SerializeField]
    private GameObject lumiRoomDoorBlownUp;

    /// <summary>
    /// Needs a ParticleSystem in its children, which ObstacleCourseTransform stops before the wall
    /// rotates.
    /// </summary>
    [SerializeField]
    private GameObject lumiRoomWall;

    [SerializeField]
    private GameObject lumiRoomWallDust;

    [SerializeField]
    private GameObject lumiRoomFloor;

    [SerializeField]
    private Transform obstacleCourseRope;

    [SerializeField]
    private PlayVideo playRotatingHatVideo;

    [SerializeField]
    private PlayVideo playVideo;

    [SerializeField]
    private GameObject salesChannelFakeUI;

    [SerializeField]
    private PlayableDirector transformationTimeline;

    [SerializeField]
    private DialogueCharacter burningManDialogueCharacter;

    [Header("SFX")]
    [SerializeField]
    private AudioClip drumRollSFX;

    [SerializeField]
    private AudioClip wallFallSFX;

    [SerializeField]
    private AudioClip wakeUpSFX;

    [SerializeField]
    private AudioClip dramaticTextSFX;

    [SerializeField]
    private AudioClip tutorialHatShotSFX;

    [SerializeField]
    private AudioClip tutorialHatPriceShotSFX;

    [SerializeField]
    private AudioClip tutorialHatPriceShotEchoSFX;

    [SerializeField]
    private AudioClip fireLoopSFX;

    [SerializeField]
    private AudioClip ctJumpSFX;

    [SerializeField]
    private AudioClip ctLandSFX;

    [SerializeField]
    private AudioClip captainTutorialLaughSFX;

    [SerializeField]
    private AudioClip captainTutorialTalkSFX;

    [SerializeField]
    private AudioClip lumiLaughSFX;

    [SerializeField]
    private AudioClip surpriseCreditsMusic;

    [SerializeField]
    private AudioClip transformationMusic;

    [SerializeField]
    private AudioClip burningManScreamFadeSFX;

    [Header("Settings")]
    [SerializeField]
    private bool _skipIntroCard;
    #endregion

    /// <summary>
    /// Invoked as the last step of StartObstacleCourse.
    /// </summary>
    public UnityEvent onObstacleCourseStart;

    /// <summary>
    /// Filled by Zenject injection and used only to unlock achievements.
    /// </summary>
    [Inject]
    private IGameStoreService _gameStore;

    /// <summary>
    /// Created as a looping channel in SetupPreheroFight and destroyed in
    /// OnTutorialFireStartedCallback, so that callback needs the setup to have run first.
    /// </summary>
    private AudioManager.Channel _fireLoopChannel;

    [SerializeField]
    private GameObject ctBandHider1;

    /// <summary>
    /// Created in EnterSalesChannel and destroyed in EnterSalesChannel2, so the second command
    /// depends on the first.
    /// </summary>
    private AudioManager.Channel _tutorialHatShotSFXChannel;

    /// <summary>
    /// Holds the talk sound from before a laugh so the matching "finish laughing" command can put
    /// it back.
    /// </summary>
    private AudioClip _ctTalkSound;
    private AudioClip _lumiTalkSound;

    /// <summary>
    /// Registers every command on the Stage found among this object's parents. Handlers that take
    /// onComplete start a coroutine and let the dialogue resume when it is called. The routine ends
    /// without waiting a frame.
    /// </summary>
    public override IEnumerator InitializeStage(int entryIndex)
    {
        Stage stage = GetComponentInParent<Stage>();
        stage.AddYarnCommand("ThisIsHowTheStoryBegins", ThisIsHowTheStoryBegins);
        stage.AddYarnCommand("LumiWakeUp", (string[] parameters, System.Action onComplete) => StartCoroutine(LumiWakeUp(onComplete)));
        stage.AddYarnCommand("LumiWaveAtCamera", (string[] parameters, System.Action onComplete) => StartCoroutine(LumiWaveAtCamera(onComplete)));
        // Registered without a completion callback. It only turns the confetti object on.
        stage.AddYarnCommand("Confetti", () => lumiRoomConfetti.SetActive(true));
        stage.AddYarnCommand("DramaticTitle", (string[] parameters, System.Action onComplete) => StartCoroutine(DramaticTitle(parameters, onComplete)));
        stage.AddYarnCommand("WaitForPlayerToMove", (string[] parameters, System.Action onComplete) => StartCoroutine(WaitForPlayerToMove(onComplete)));
        stage.AddYarnCommand("WaitForPlayerToJump", (string[] parameters, System.Action onComplete) => StartCoroutine(WaitForPlayerToJump(onComplete)));
        stage.AddYarnCommand("ThankYouForPlaying", (string[] parameters, System.Action onComplete) => StartCoroutine(ThankYouForPlaying(onComplete)));
        stage.AddYarnCommand("CaptainTutorialEntrance1", (string[] parameters, System.Action onComplete) => StartCoroutine(CaptainTutorialEntrance1(onComplete)));
        stage.AddYarnCommand("ObstacleCourseTransform", (string[] parameters, System.Action onComplete) => StartCoroutine(ObstacleCourseTransform(onComplete)));
        stage.AddYarnCommand("BandEntrance1", (string[] parameters, System.Action onComplete) => StartCoroutine(BandEntrance1(onComplete)));
        stage.AddYarnCommand("BandEntrance2", (string[] parameters, System.Action onComplete) => StartCoroutine(BandEntrance2(onComplete)));
        stage.AddYarnCommand("CaptainPrototypeExit1",(string[] parameters, System.Action onComplete) => StartCoroutine(CaptainPrototypeExit1(onComplete)));
        stage.AddYarnCommand("StartObstacleCourse",() => StartObstacleCourse());
        stage.AddYarnCommand("EnterSalesChannel", (string[] parameters, System.Action onComplete) => StartCoroutine(EnterSalesChannel(onComplete)));
        stage.AddYarnCommand("EnterSalesChannel2", (string[] parameters, System.Action onComplete) => StartCoroutine(EnterSalesChannel2(onComplete)));
        stage.AddYarnCommand("SalesChannelCommercial", (string[] parameters, System.Action onComplete) => StartCoroutine(SalesChannelCommercial(onComplete)));
        stage.AddYarnCommand("ShowPinballMachine", (string[] parameters, System.Action onComplete) => StartCoroutine(ShowPinballMachine(onComplete)));
        stage.AddYarnCommand("StartSalesChannelFight", (string[] parameters, System.Action onComplete) => StartCoroutine(StartSalesChannelFight(onComplete)));
        stage.AddYarnCommand("ShowHatPrice", (string[] parameters, System.Action onComplete) => StartCoroutine(ShowHatPrice(parameters, onComplete)));
        stage.AddYarnCommand("FinishShowingHatPrice", (string[] parameters, System.Action onComplete) => StartCoroutine(FinishShowingHatPrice(parameters, onComplete)));
        stage.AddYarnCommand("CaptainTutorialSalesExit", (string[] parameters, System.Action onComplete) => StartCoroutine(CaptainTutorialSalesExit(parameters, onComplete)));
        stage.AddYarnCommand("CaptainTutorialTransformation", (string[] parameters, System.Action onComplete) => StartCoroutine(CaptainTutorialTransformation(parameters, onComplete)));
        stage.AddYarnCommand("LoadEndOfDemoScreen", (string[] parameters, System.Action onComplete) => StartCoroutine(LoadEndOfDemoScreen(parameters, onComplete)));
        stage.AddYarnCommand("StartHeroFight", (string[] parameters) => StartHeroFight(parameters));
        stage.AddYarnCommand("PlayCaptainTutorialTheme", () => PlayCaptainTutorialTheme());
        stage.AddYarnCommand("SetBurningManSFX", () => { burningManDialogueCharacter.talkSound = null; _audioManager.PlaySoundOneShot(burningManScreamFadeSFX, 0.7f); } );
        stage.AddYarnCommand("FinalCutscene_Start", FinalCutscene_Start);
        stage.AddYarnCommand("HugDad", HugDad);
        stage.AddYarnCommand("LumiLeaves", (string[] parameters, System.Action onComplete) => StartCoroutine(LumiLeaves(onComplete)));
        stage.AddYarnCommand("FinishHug", FinishHug);
        stage.AddYarnCommand("PrepareToLaugh", PrepareToLaugh);
        stage.AddYarnCommand("ThrowPhotoAtLumi", ThrowPhotoAtLumi);
        stage.AddYarnCommand("CaptainTutorialLaugh", CaptainTutorialLaugh);
        stage.AddYarnCommand("CaptainTutorialFinishLaughing", CaptainTutorialFinishLaughing);
        stage.AddYarnCommand("LumiLaugh", LumiLaugh);
        stage.AddYarnCommand("LumiFinishLaughing", LumiFinishLaughing);

        // Runs after registration, so these objects are active before any command that might use
        // them can be issued.
        foreach(var gameObject in _objectsToTurnOnWhenInitialized) {
            gameObject.gameObject.SetActive(true);
        }
        yield break;
    }

    /// <summary>
    /// Adapts the (parameters, onComplete) command signature to a coroutine by starting
    /// _ThisIsHowTheStoryBegins.
    /// </summary>
    private void ThisIsHowTheStoryBegins(string[] parameters, System.Action onComplete)
    {
        StartCoroutine(_ThisIsHowTheStoryBegins(onComplete));
    }
    private IEnumerator _ThisIsHowTheStoryBegins(System.Action onComplete)
    {
        // One colour is kept in a local so the zero-timing FadeIn here and the later FadeOut use
        // the same value.
        Color backgroundColor = new Color(0.1372549f, 0.1215686f, 0.1254902f, 1f);
        _screenEffectsManager.FadeIn(backgroundColor, 0, 0, null);

        yield return new WaitForSeconds(1);

        // The keybinding screen's onChosen listener clears this flag, and the loop below polls it
        // once per frame until a choice is made.
        bool wait = true;
        _ashmedaiKeybindingScreen.onChosen.AddListener(() => { wait = false; });
        _ashmedaiKeybindingScreen.Show();
        while (wait)
        {
            yield return null;
        }

        // On the normal path, onComplete is handed to FadeOut, which calls it once the fade ends.
        // With _skipIntroCard set, it is called directly after one frame.
        if (!_skipIntroCard)
        {
            yield return new WaitForSeconds(1);
            yield return _screenEffectsManager.SetFullscreenTextFade("thisIsHowMyStoryBegins", 3, Vector3.zero, 52);
            _screenEffectsManager.FadeOut(backgroundColor, 1, 0, onComplete);
        }
        else
        {
            yield return null;
            onComplete();
        }
    }
    private IEnumerator LumiWakeUp(System.Action onComplete)
    {
        // Plays the wake-up animation and sound, waits two seconds, then restores player control
        // flags before the scripted jump.
        _player.animationSystem.SetAnimationByName("wake up");
        _audioManager.PlaySoundOneShot(wakeUpSFX, 0.7f);
        yield return new WaitForSeconds(2);
        _player.inputEnabled = true;
        _player.enabled = true;
        _player.canProcessCollision = true;
        _player.canSetAnimations = true;

        // Horizontal speed is scaled to 0.9 only for this jump and reset to Vector2.one after
        // landing.
        _player.speedMultiplier = new Vector2(0.9f, 1);

        _player.Jump();

        bool waitingToLand = true;
        // The single-use landing callback ends the loop. Until then, the input direction (0.5, 1)
        // is rewritten every frame, so the jump drifts right for its whole length.
        _player.platformAttachable.AddOnLandCallbackSingleUse((Platform collison) => {waitingToLand = false;});
        while(waitingToLand) {
            _player.characterMovementController.inputDirection = new Vector2(0.5f, 1);

            yield return null;
        }
        _player.characterMovementController.inputDirection = Vector2.zero;
        // Input is turned off again after landing, so the player stays still until a later command
        // hands back control.
        _player.inputEnabled = false;
        _player.speedMultiplier = Vector2.one;

        onComplete();
    }
    private IEnumerator LumiWaveAtCamera(System.Action onComplete)
    {
        // Animation updates are disabled before the wave is set directly on the animation system,
        // the same pattern this class uses wherever a scripted pose must stay.
        _player.canSetAnimations = false;
        _player.animationSystem.SetAnimationByName("waveAtPlayer");
        yield return new WaitForSeconds(1);
        onComplete();
    }
    private IEnumerator CaptainTutorialEntrance1(System.Action onComplete)
    {
        // The character appears at the entrance marker while the door is swapped for its blown-up
        // version and the explosion plays. A 0.1 s wait follows before the dialogue continues.
        _captainTutorial.gameObject.SetActive(true);
        _captainTutorial.transform.position = lumiRoomCTEntrancePosition.transform.position;
        lumiRoomExplosion.SetActive(true);
        lumiRoomDoor.SetActive(false);
        lumiRoomDoorBlownUp.SetActive(true);

        yield return new WaitForSeconds(0.1f);

        onComplete();
    }
    private IEnumerator WaitForPlayerToMove(System.Action onComplete)
    {
        _screenEffectsManager.SetFullscreenText("moveForwardTutorialText", new Vector2(0, 4), 22, 0);

        _player.inputEnabled = true;
        _player.canSetAnimations = true;
       _playerCommands.SetPlayerInputMap("Player");

        // Completes once the player has moved at least 0.2 units either way. Starting at x = 3.0,
        // the loop exits at x ≤ 2.8 or x ≥ 3.2.
        float playerX = _player.transform.position.x;
        while(Mathf.Abs(playerX - _player.transform.position.x) < 0.2f) {
            yield return null;
        }
        // Control is taken back at once. The input map returns to "UI", the player faces forward
        // in the stand pose, and the achievement is unlocked.
        _player.inputEnabled = false;
        _player.canSetAnimations = false;
       _playerCommands.SetPlayerInputMap("UI");
        _player.characterRenderer.Flip(false);
        _player.animationSystem.SetAnimationByName("stand");
        _gameStore.UnlockAchievement("LearnedToWalk", true);
        _screenEffectsManager.HideFullscreenText(0);

        onComplete();
    }
    private IEnumerator WaitForPlayerToJump(System.Action onComplete)
    {
        // The jump key is read from the Yarn variable $jumpKey and passed into the prompt text.
        string key = _dialogueRunner.variableStorage.GetValue("$jumpKey").AsString;
        _screenEffectsManager.SetFullscreenText("jumpTutorialText", new Vector2(0, 4), 22, 0, key);

        _player.inputEnabled = true;
        _player.canSetAnimations = true;
       _playerCommands.SetPlayerInputMap("Player");
        // Horizontal input is blocked, so jumping is the only thing the player can do at this
        // prompt.
        _player.blockHorizontalInput = true;

        bool wait = true;

        // Declared as null first so the lambda can refer to itself and remove its own listener
        // after the first jump.
        UnityAction onJumpCallback = null;

        onJumpCallback = () => {
            // On the first jump, input is disabled mid-air. A single-use landing callback then
            // ends the wait, restores horizontal input and sets the stand pose.
            _player.inputEnabled = false;
            _player.characterMovementController.onJump.RemoveListener(onJumpCallback);
            _player.platformAttachable.AddOnLandCallbackSingleUse((Platform platform) => {
                wait = false;
                _player.characterRenderer.Flip(false);
                _player.canSetAnimations = false;
                _player.blockHorizontalInput = false;
                _player.animationSystem.SetAnimationByName("stand");
            });
        };
        _player.characterMovementController.onJump.AddListener(onJumpCallback);


        while(wait) {
            yield return null;
        }

       _playerCommands.SetPlayerInputMap("UI");
        _gameStore.UnlockAchievement("LearnedToJump", true);
        _screenEffectsManager.HideFullscreenText(0);
        onComplete();
    }
    private IEnumerator ObstacleCourseTransform(System.Action onComplete)
    {
        _obstacleCourse.SetActive(true);
        _obstacleCourseEntranceTimeline.gameObject.SetActive(true);
        // Fades music volume to 0 over 1.5 s, matching the wall rotation below.
        _audioManager.FadeVMusicVolume(0, 1.5f);
        _player.platformAttachable.DeattachPlatform();
        // The player is detached from its platform and made kinematic while the wall falls.
        // Physics and animation are turned back on only after the tween completes.
        _player.rigidbody.isKinematic = true;
        _player.canSetAnimations = false;

        lumiRoomWall.GetComponentInChildren<ParticleSystem>().Stop();

        _audioManager.PlaySoundOneShot(wallFallSFX, 0.7f);

        // Rotates the wall 90 degrees about x over 1.5 s with an InSine ease. The coroutine waits
        // for the tween before switching to the transition camera and the dust.
        yield return lumiRoomWall.transform.DORotate(new Vector3(90.0f, 0.0f, 0.0f), 1.5f).SetEase(Ease.InSine).WaitForCompletion();

        _player.rigidbody.isKinematic = false;
        _player.canSetAnimations = true;

        obstacleCourseTransitionCamera.gameObject.SetActive(true);
        lumiRoomWallDust.SetActive(true);


        onComplete();
    }
    private IEnumerator BandEntrance1(System.Action onComplete)
    {
        // Passes ctBandHider1, which is deactivated after the timeline. BandEntrance2 passes null,
        // so nothing is hidden there.
        yield return BandEntrance(_ctBandTimeline1, ctBandHider1, onComplete);
    }
    private IEnumerator BandEntrance2(System.Action onComplete)
    {
        yield return BandEntrance(_ctBandTimeline2, null, onComplete);
    }
    private IEnumerator BandEntrance(PlayableDirector timeline, GameObject hider, System.Action onComplete)
    {
        // Waits until the player is grounded before starting, so the band is never placed relative
        // to a mid-jump position.
        while(!_player.platformAttachable.isOnGround) {
            yield return null;
        }
        
        timeline.gameObject.SetActive(true);
        float timePassed = 0;
        PlayCaptainTutorialTheme();
        // For about 6.33 seconds of scaled time, the timeline object follows the player's x and z
        // and the character's y, plus a fixed offset. Time is added after each yield, so the
        // position is set before the first frame is counted.
        while(timePassed < 6.333333f)
        {
            timeline.transform.position = new Vector3(_player.transform.position.x, _captainTutorial.transform.position.y, _player.transform.position.z) + new Vector3(1.170756f, 0.6190009f, 0);
            yield return null;
            timePassed += Time.deltaTime;
        }
        timeline.gameObject.SetActive(false);
        hider?.gameObject.SetActive(false);

        onComplete();
    }
    private IEnumerator ThankYouForPlaying(System.Action onComplete)
    {
        // Shows the credits scroll with its own music for 5 s while the dialogue UI is hidden.
        // Afterwards the music stops and the UI and screen state are restored.
        _creditsScreen.gameObject.SetActive(true);
        _creditsScreenMoveableObject.GetComponent<CreditsScreen>().SurpriseCredditsScrollUp();
        dialogueUI.Hide(0);
        _audioManager.ChangeMusic(surpriseCreditsMusic, 0.7f, 0, 0);

        yield return new WaitForSeconds(5);

        _audioManager.StopMusic(0);
        dialogueUI.Show(0);

        _creditsScreen.gameObject.SetActive(false);

        onComplete();
    }
    private IEnumerator DramaticTitle(string[] parameters, System.Action onComplete)
    {
        // Expects the title text as the first command parameter. A command with no parameters
        // would fail here.
        string text = parameters[0];
        int duration = 2;
        _screenEffectsManager.DramaticText(text, duration, new Vector2(0, 2), null, (int wordIndex) => 
        { 
            // For each revealed word, two one-shot channels play with rising pitch 1 + wordIndex ×
            // 0.2. Word 0 plays at 1.0 and word 2 at 1.4.
            _audioManager.CreateNewChannel(dramaticTextSFX, true, true, true).audioSource.pitch = 1 + wordIndex * 0.2f;
            _audioManager.CreateNewChannel(captainTutorialTalkSFX, true, true, true).audioSource.pitch = 1 + wordIndex * 0.2f;
        });
        // Waits the 2 s text duration plus 1 s before hiding the fullscreen text.
        yield return new WaitForSeconds(duration + 1);
        _screenEffectsManager.fullscreenTextVisibility = false; 

        onComplete();
    }
    private IEnumerator CaptainPrototypeExit1(System.Action onComplete)
    {
        obstacleCourseRope.gameObject.SetActive(true);
        // The drum roll starts on its own channel. Its pitch is raised and it fades out over 2 s
        // while the rope carries the character up.
        AudioManager.Channel drumRoll = _audioManager.CreateNewChannel(drumRollSFX, true, true);
        captainTutorial.GetComponentInChildren<AnimationSystem>().SetAnimationByName("laugh");
        // The rope lowers to y = 8 over 2 s. After a 0.5 s pause, the character is parented to it,
        // keeping world position, so it rides the rope to y = 20.
        yield return obstacleCourseRope.DOMoveY(8, 2).WaitForCompletion();
        yield return new WaitForSeconds(0.5f);
        captainTutorial.transform.SetParent(obstacleCourseRope, true);
        drumRoll.audioSource.pitch = 1.05f;
        drumRoll.audioSource.DOFade(0, 2).SetEase(Ease.OutSine);
        yield return obstacleCourseRope.DOMoveY(20, 2).SetEase(Ease.InSine).WaitForCompletion();
        // Once the rope is out of view, the character is unparented and both it and the rope are
        // deactivated.
        captainTutorial.transform.parent = null;
        captainTutorial.gameObject.SetActive(false);
        obstacleCourseRope.gameObject.SetActive(false);
        onComplete();
    }
    /// <summary>
    /// Public as well as registered as a command. It hands full control back, swaps the bedroom for
    /// the obstacle course and attaches the player to the platform beneath it.
    /// </summary>
    public void StartObstacleCourse()
    {
        _player.enabled = true;
        _player.inputEnabled = true;
        _player.canProcessCollision = true;
        _player.canSetAnimations = true;
        _player.platformAttachable.DeattachPlatform();
        _lumiRoom.SetActive(false);
        _obstacleCourse.SetActive(true);

        // The ray starts one unit above the player so a platform at foot level is still hit.
        // Physics2D.RaycastAll returns hits sorted by distance, so the nearest Platform wins.
        RaycastHit2D[] raycastHits = Physics2D.RaycastAll(_player.transform.position + new Vector3(0, 1), Vector2.down);

        foreach(var raycastHit in raycastHits)
        {
            if(raycastHit.collider.GetComponent<Platform>() != null) {
                _player.characterMovementController.SetPlatform(raycastHit.collider.GetComponent<Platform>());
                break;
            }
        }

        obstacleCourseTransitionCamera.gameObject.SetActive(false);
        onObstacleCourseStart.Invoke();
    }
    private IEnumerator EnterSalesChannel(System.Action onComplete)
    {
        // The rotating-hat video loops, and its shot sound is stored in a field as a looping
        // channel at 0.6 volume until EnterSalesChannel2 destroys it.
        playRotatingHatVideo.loop = true;
        playRotatingHatVideo.Play();

        _tutorialHatShotSFXChannel = _audioManager.CreateNewChannel(tutorialHatShotSFX, true, true);
        _tutorialHatShotSFXChannel.audioSource.volume = 0.6f;
        _tutorialHatShotSFXChannel.audioSource.loop = true;
        _player.enabled = true;
        _player.inputEnabled = true;
        _player.canProcessCollision = true;
        _player.canSetAnimations = true;
        _player.platformAttachable.DeattachPlatform();
        _salesChannel.SetActive(true);
        // The room camera stays off here. EnterSalesChannel2 turns it on after the room is
        // activated.
        _salesChannelRoomCamera.gameObject.SetActive(false);

        onComplete();
        yield break;
    }

    /// <summary>
    /// Places both characters at their room markers with the player facing forward.
    /// EnterSalesChannel2 uses it when it moves into the room.
    /// </summary>
    public void SetupSalesChannelPos()
    {
        _player.characterRenderer.Flip(false);
        _player.transform.position = _salesChannelRoomPlayerPos.position;
        _captainTutorial.transform.position = _salesChannelRoomCTPos.position;
    }

    private void PlayCaptainTutorialTheme()
    {
       // Passing true lets GetComponentInChildren find the AudioSource even while the band
       // timeline is inactive, as it is after BandEntrance.
       _audioManager.ChangeMusic(_ctBandTimeline2.GetComponentInChildren<AudioSource>(true).clip, 0.2f, 0, 0);
    }

    private IEnumerator EnterSalesChannel2(System.Action onComplete)
    {
        playRotatingHatVideo.StopCurrentVideo();
        playVideo.PrepareVideo();

        // Collision processing is off while the obstacle course is swapped for the room, then
        // turned back on.
        _player.canProcessCollision = false;
        _player.platformAttachable.DeattachPlatform();
        _obstacleCourse.SetActive(false);
        _salesChannelRoom.SetActive(true);
        _player.canProcessCollision = true;
        _tutorialHatShotSFXChannel.Destroy();

        SetupSalesChannelPos();

        // The camera switch waits one frame after the room is activated and the positions are set.
        yield return null;

        _salesChannelRoomCamera.gameObject.SetActive(true);
        _salesChannelTutorialHatCamera.gameObject.SetActive(false);
        // Forces the main camera straight to the room's virtual camera instead of blending from
        // the hat camera.
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_salesChannelRoomCamera);
        _player.animationSystem.SetAnimationByName("surprised2");

        onComplete();
    }
    private IEnumerator SalesChannelCommercial(System.Action onComplete)
    {
        // The static effect covers the one-second switch from the dialogue to the commercial
        // video.
        _screenEffectsManager.ToggleStatic(true);

        yield return new WaitForSeconds(1);

        dialogueUI.Hide(0);
        salesChannelFakeUI.SetActive(false);

        _audioManager.StopMusic(0);
        // The first callback only turns the static off. The second restores the fake UI and the
        // theme, and only it completes the command.
        playVideo.Play(() => {
            _screenEffectsManager.ToggleStatic(false);
        }, () => {
            salesChannelFakeUI.SetActive(true);
            PlayCaptainTutorialTheme();
            onComplete();
        });
    }
    private IEnumerator ShowPinballMachine(System.Action onComplete)
    {
        pinballMachine.SetActive(true);
        // The demonstration camera is snapped into place, then its dolly path position is tweened
        // from 0 to 1 over 10 s.
        CameraController cameraController = Camera.main.GetComponent<CameraController>();
        _salesChannelDemonstrationCamera.gameObject.SetActive(true);
        CinemachineTrackedDolly dolly = _salesChannelDemonstrationCamera.GetCinemachineComponent<CinemachineTrackedDolly>();
        cameraController.ForceMoveToPosition(_salesChannelDemonstrationCamera.transform.position);
        _salesChannelRoomCamera.gameObject.SetActive(false);
        _salesChannelDemonstrationCamera.gameObject.SetActive(true);

        // The command completes only in the tween's OnComplete, which also hands back to the room
        // camera. The coroutine itself ends at once.
        DOTween.To(() => {return 0;}, (float value) => { dolly.m_PathPosition = value; }, 1, 10).OnComplete(() => {
            _salesChannelRoomCamera.gameObject.SetActive(true);
            _salesChannelDemonstrationCamera.gameObject.SetActive(false);
            cameraController.ForceMoveToPosition(_salesChannelRoomCamera.transform.position);
            onComplete();
        });

        yield break;
    }
    private IEnumerator StartSalesChannelFight(System.Action onComplete)
    {
        _salesChannelDemonstrationCamera.gameObject.SetActive(false);
        // The camera is snapped to the pinball camera and that camera is forced to its own pose
        // before the pinball section, score UI and lives UI start.
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_pinballVcam);
        _pinballVcam.ForceCameraPosition(_pinballVcam.transform.position, _pinballVcam.transform.rotation);

        _pinballSectionManager.StartPlaying();
        _playerCommands.TogglePlayerScoreUI(true);
        _playerCommands.TogglePlayerUILives(true);

        onComplete();

        yield break;
    }
    private IEnumerator ShowHatPrice(string[] parameters, System.Action onComplete)
    {
        // The first parameter must be an integer index into hatPriceTexts. int.Parse throws on
        // anything else.
        int index = int.Parse(parameters[0]);
        hatPricePanel.SetActive(true);
        hatPriceTexts[index].SetActive(true);

        if(index != 3) {
            // Indices other than 3 play a shot with pitch 1 + index × 0.2. Index 0 plays at 1.0
            // and index 1 at 1.2 with the plain shot, and index 2 plays at 1.4 with the echo.
            _audioManager.CreateNewChannel(index < 2 ? tutorialHatPriceShotSFX : tutorialHatPriceShotEchoSFX, true, true, true).audioSource.pitch = 1 + index * 0.2f;
        }
        // Index 3 moves the price camera to the x position of hatPriceTexts[4], snaps to it and
        // shakes the screen.
        if(index == 3)
        {
            _salesChannelRoomCamera.gameObject.SetActive(false);

            Vector3 pos = _salesChannelRoomPriceCamera.transform.position;
            pos.x = hatPriceTexts[4].transform.position.x;
            _salesChannelRoomPriceCamera.transform.position = pos;

            _salesChannelRoomPriceCamera.gameObject.SetActive(true);
            Camera.main.GetComponent<PixelPerfectCamera>().enabled = false;
            Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_salesChannelRoomPriceCamera);
            Camera.main.GetComponent<CameraController>().ShakeScreen();
        }

        onComplete();
        yield break;
    }
    private IEnumerator FinishShowingHatPrice(string[] parameters, System.Action onComplete)
    {
        
        // Switches back from the price camera to the room camera with a forced, immediate move.
        _salesChannelRoomCamera.gameObject.SetActive(true);
        _salesChannelRoomPriceCamera.gameObject.SetActive(false);
        Camera.main.GetComponent<PixelPerfectCamera>().enabled = false;
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_salesChannelRoomCamera);
        onComplete();

        yield break;
    }
    private IEnumerator CaptainTutorialSalesExit(string[] parameters, System.Action onComplete)
    {
        // The static effect masks the teleport in SetupPreheroFight. It stays on for one second
        // before the setup runs.
        _screenEffectsManager.ToggleStatic(true);
        yield return new WaitForSeconds(1);

        SetupPreheroFight();

        _screenEffectsManager.ToggleStatic(false);

        onComplete();
    }
    private IEnumerator CaptainTutorialTransformation(string[] parameters, System.Action onComplete)
    {
        transformationTimeline.gameObject.SetActive(true);
        // The character's sprite is hidden while the transformation timeline plays, then shown
        // again when the timeline ends.
        _captainTutorial.GetComponentInChildren<SpriteRenderer>().enabled = false;
        _player.canSetAnimations = false;
        _player.animationSystem.SetAnimationByName("standEyeShadow");
        _audioManager.ChangeMusic(transformationMusic, 0.5f, 0, 0);

        StartCoroutine(ChangeTransformationVolume());

        // Waits the timeline asset's full duration, then 2 s more before completing. The music
        // stop is scheduled 2 s after that.
        yield return new WaitForSeconds((float)transformationTimeline.playableAsset.duration);

        transformationTimeline.gameObject.SetActive(false);
        _captainTutorial.GetComponentInChildren<SpriteRenderer>().enabled = true;

        yield return new WaitForSeconds(2);

        StartCoroutine(StopTransformationMusic());
        onComplete();
    }
    private IEnumerator StopTransformationMusic()
    {
        yield return new WaitForSeconds(2);
        // Stops only if the transformation music is still current, so music changed by a later
        // command keeps playing.
        if(_audioManager.currentMusic == transformationMusic) {
            _audioManager.StopMusic(0);
        }
    }
    private IEnumerator ChangeTransformationVolume()
    {
        // Sets the music volume to 0.15 at 3.7 s after the start, then to 0.55 at about 5.58 s
        // (3.7 + 1.8833).
        yield return new WaitForSeconds(3.7f);
        _audioManager.FadeVMusicVolume(0.15f, 0);
        yield return new WaitForSeconds(1.8833333f);
        _audioManager.FadeVMusicVolume(0.55f, 0);
    }
    /// <summary>
    /// Counts only frames where the story mode is not paused. The do-while yields at least one
    /// frame, even for a time of 0.
    /// </summary>
    private IEnumerator WaitForTimeNotIncludingPause(float time)
    {
        float timePassed = 0f;
        do {
            yield return null;
            if(!_storyModeManager.isPaused) {
                timePassed += Time.deltaTime;
            }
        } while(timePassed < time);
    }
    private IEnumerator LoadEndOfDemoScreen(string[] parameters, System.Action onComplete)
    {
        // Fades over 2 s to the camera's background colour and waits the same 2 s before loading.
        _screenEffectsManager.FadeIn(Camera.main.backgroundColor, 2, 0, null);
        yield return new WaitForSeconds(2);

        StoryModeManager.StoryModeData data = _storyModeManager.currentStageData;
        data.entryIndex = 0;
        data.numberOfPlayers = 1;
        // Picks the next stage index from the build type, 3 for Web and 4 for all others. It
        // resets the entry index to 0 and the player count to 1.
        if(_storyModeManager.buildType == StoryModeManager.BuildType.Web) {
            data.stageIndex = 3;
        } else {
            data.stageIndex = 4;
        }
        // The load callback clears the fade once the stage is loaded. onComplete is called right
        // after LoadStage is requested, not after the load ends.
        _storyModeManager.LoadStage(data, false, () => {
            _screenEffectsManager.FadeOut(Color.black, 0, 0);
        });

        onComplete();
    }
    /// <summary>
    /// Registered with parameters only, so the dialogue is not given a completion callback for the
    /// fight.
    /// </summary>
    private void StartHeroFight(string[] parameters)
    {
        _player.canSetAnimations = true;
        _player.animationSystem.SetAnimationByName("stand");
        _heroFight.StartFight();
    }

    public void SetupPreheroFight()
    {
        // Detaches and stops the player before the teleport so no leftover velocity carries into
        // the fight position.
        _player.platformAttachable.DeattachPlatform();
        _player.characterRenderer.Flip(false);
        _player.rigidbody.velocity = Vector2.zero;
        _player.transform.position = lumiFightPos.position;
        ctFightPos.TeleportObjectUsingDefaultData();

        _salesChannel.SetActive(false);
        _heroFight.gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_heroFightCamera);

        PlayCaptainTutorialTheme();

        // Starts the looping fire sound and keeps its channel in _fireLoopChannel for
        // OnTutorialFireStartedCallback.
        _fireLoopChannel = _audioManager.CreateNewChannel(fireLoopSFX, true, true);
        _fireLoopChannel.audioSource.loop = true;
    }

    public void FinalCutscene_Start(string[] parameters, System.Action onComplete)
    {
        AnimationSystem ctAnimationSystem = captainTutorial.GetComponent<AnimationSystem>();
        // The character's collider and the player's control are disabled for the whole cutscene.
        captainTutorial.GetComponentInChildren<Collider2D>().enabled = false;
        _player.canSetAnimations = false;
        _player.inputEnabled = false;

        PlaceLumiAndCtAtFinalCutscenePos();

        // Sequence timing: a 2 s pause, then the jump at 2 s, the sorting-layer switch at 2.5 s,
        // the landing laugh at 3 s and completion at 4 s. The jump animation is set right away,
        // before the pause.
        float jumpTime = 1;

        Sequence sequence = DOTween.Sequence();

        sequence.AppendInterval(2);
        ctAnimationSystem.SetAnimationByName("jump");
        sequence.AppendCallback(() => { 
            // Jumps to 4 units right of the final marker, using the inspector curve over jumpTime.
            ShinobiUtility.JumpObjectInArc(captainTutorial, ctFinalPos.position + new Vector3(4, 0, 0), 5, jumpTime, jumpAnimationCurve); 
            _audioManager.PlaySoundOneShot(ctJumpSFX, 0.7f);
        });
        sequence.AppendInterval(jumpTime * 0.5f);
        sequence.AppendCallback(() => 
        {
            // Halfway through the jump, the sprite moves from the Background layer at order -10
            // (set in PlaceLumiAndCtAtFinalCutscenePos) to Default at order 0.
            ctAnimationSystem.spriteRenderers[0].sortingLayerName = "Default";
            ctAnimationSystem.spriteRenderers[0].sortingOrder = 0;
        });
        sequence.AppendInterval(jumpTime * 0.5f);
        sequence.AppendCallback(() => { 
            ctAnimationSystem.SetAnimationByName("laugh");
            _audioManager.PlaySoundOneShot(ctLandSFX, 0.7f);
        });
        sequence.AppendInterval(1);
        sequence.AppendCallback(() => onComplete());
    }


    public void HugDad(string[] parameters, System.Action onComplete)
    {
        hugTimeline.gameObject.SetActive(true);
        // Both player sprites are hidden, including the SpriteRenderer on the renderer's first
        // child, along with the character's sprite while the hug timeline plays. FinishHug shows
        // them again.
        _player.spriteRenderer.enabled = false;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().enabled = false;
        captainTutorial.GetComponentInChildren<SpriteRenderer>().enabled = false;

        _heroFight.FadeOutFireChannel();

        // Completes after a fixed 2 s and does not wait for the hug timeline to end.
        DOTween.Sequence().AppendInterval(2).AppendCallback(() => onComplete.Invoke());
    }

    public void FinishHug(string[] parameters, System.Action onComplete)
    {
        hugTimeline.gameObject.SetActive(false);
        hugFinishTimeline.gameObject.SetActive(true);
        // After 2/3 s (about 0.667 s), the finish timeline is turned off and the sprites return.
        // The player is moved to the timeline's first child so it appears where the animation
        // ends.
        DOTween.Sequence().AppendInterval(2.0f / 3.0f).AppendCallback(() =>
        {
            hugFinishTimeline.gameObject.SetActive(false);
            _player.spriteRenderer.enabled = true;
            _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().enabled = true;
            _player.transform.position = hugFinishTimeline.transform.GetChild(0).position;
            _player.GetComponent<AnimationSystem>().SetAnimationByName("standEyeShadow");
            _player.characterRenderer.Flip(true);

            captainTutorial.GetComponentInChildren<SpriteRenderer>().enabled = true;
            onComplete();
        });
    }

    public void ThrowPhotoAtLumi(string[] parameters, System.Action onComplete)
    {
        captainTutorial.GetComponent<AnimationSystem>().SetAnimationByName("punch_overshoot");
        photo.gameObject.SetActive(true);
        // The photo starts 1 unit above the character and travels in a straight line to 0.5 above
        // the player at z = 0. It spins 720 degrees relative to its rotation over the same 0.5 s.
        photo.position = captainTutorial.position + new Vector3(0, 1, 0);
        float moveDuration = 0.5f;
        photo.DOMove(new Vector3(_player.transform.position.x, _player.transform.position.y + 0.5f, 0), moveDuration).SetEase(Ease.Linear);
        photo.DOLocalRotate(new Vector3(0, 0, 720), moveDuration, RotateMode.LocalAxisAdd).SetRelative();

        // The interval equals moveDuration, so the photo is hidden and the poses change just as it
        // arrives.
        DOTween.Sequence().AppendInterval(moveDuration).AppendCallback(() => 
        {
            captainTutorial.GetComponent<AnimationSystem>().SetAnimationByName("idle");
            _player.GetComponent<AnimationSystem>().SetAnimationByName("lookAtPhoto");
            photo.gameObject.SetActive(false);
            onComplete();
        });
    }

    public void CaptainTutorialLaugh(string[] parameters, System.Action onComplete)
    {
        DialogueCharacter ctDialogueCharacter = _captainTutorial.GetComponent<DialogueCharacter>();
        // Saves the talk sound and clears it, so lines said during the laugh are silent apart from
        // the one-shot laugh. CaptainTutorialFinishLaughing restores it, so the two must be called
        // as a pair.
        _ctTalkSound = ctDialogueCharacter.talkSound;
        ctDialogueCharacter.talkSound = null;
        _audioManager.PlaySoundOneShot(captainTutorialLaughSFX, 0.65f);
        onComplete.Invoke();
    }
    public void CaptainTutorialFinishLaughing(string[] parameters, System.Action onComplete)
    {
        _captainTutorial.GetComponent<DialogueCharacter>().talkSound = _ctTalkSound;
        onComplete.Invoke();
    }
    public void LumiLaugh(string[] parameters, System.Action onComplete)
    {
        DialogueCharacter lumiDialogueCharacter = _player.GetComponentInChildren<DialogueCharacter>();
        _lumiTalkSound = lumiDialogueCharacter.talkSound;
        // Replaces the talk sound with the laugh until LumiFinishLaughing restores the saved
        // value.
        lumiDialogueCharacter.talkSound = lumiLaughSFX;
        onComplete.Invoke();
    }
    public void LumiFinishLaughing(string[] parameters, System.Action onComplete)
    {
        _player.GetComponentInChildren<DialogueCharacter>().talkSound = _lumiTalkSound;
        // Unlocks the chapter achievement after the final laugh has been restored.
        _gameStore.UnlockAchievement("CompletedChapter1", true);
        onComplete.Invoke();
    }

    /// <summary>
    /// Registered with parameters only. It just turns the player to face forward.
    /// </summary>
    public void PrepareToLaugh(string[] parameters)
    {
        _player.characterRenderer.Flip(false);
    }

    public IEnumerator LumiLeaves(System.Action onComplete)
    {
        _player.GetComponent<AnimationSystem>().SetAnimationByName("run");
        _player.canProcessCollision = false;
        _player.inputEnabled = true;
        // PlayerInput is disabled so device input can't steer during the scripted run. The
        // right-edge collider is turned off so the player can leave the screen.
        _player.GetComponentInChildren<UnityEngine.InputSystem.PlayerInput>().enabled = false;
        rightScreenCollider.gameObject.SetActive(false);
        float timePassed = 0;
        // Runs right for 4 s of scaled time, writing the direction every frame.
        while(timePassed < 4)
        {
            _player.characterMovementController.inputDirection = Vector2.right;
            timePassed += Time.deltaTime;
            yield return null;
        }

        // Afterwards the player is made kinematic, and PlayerInput is re-enabled on the "UI"
        // action map.
        _player.rigidbody.isKinematic = true;
        _player.GetComponentInChildren<UnityEngine.InputSystem.PlayerInput>().enabled = true;
        _player.GetComponentInChildren<UnityEngine.InputSystem.PlayerInput>().SwitchCurrentActionMap("UI");
        _player.inputEnabled = true;
        onComplete.Invoke();
    }

    public void PlaceLumiAndCtAtFinalCutscenePos()
    {
        _player.characterRenderer.Flip(false);
        _player.transform.position = lumiFinalPos.position;
        captainTutorial.position = ctFinalPos.position;

        // The first sprite renderer is re-parented to the character root and reset to local (0, 0,
        // -1) with no rotation and unit scale. It is drawn on the Background layer until
        // FinalCutscene_Start brings it forward mid-jump.
        SpriteRenderer ctSpriteRenderer = captainTutorial.GetComponent<AnimationSystem>().spriteRenderers[0];
        ctSpriteRenderer.transform.parent = captainTutorial.transform;
        ctSpriteRenderer.transform.localPosition = new Vector3(0, 0, -1);
        ctSpriteRenderer.transform.eulerAngles = Vector3.zero;
        ctSpriteRenderer.transform.localScale = Vector3.one;
        ctSpriteRenderer.sortingLayerName = "Background";
        ctSpriteRenderer.sortingOrder = -10;
        ruins.gameObject.SetActive(true);
    }

    public void PositionPlayerOnBed()
    {
        _player.transform.position = _aboveBedPoint.position;
        _player.canSetAnimations = false;
        _player.animationSystem.SetAnimationByName("sleep");
        // Flips to the opposite of the sprite's current flipX, so the facing depends on the state
        // before the call.
        _player.characterRenderer.Flip(!_player.spriteRenderer.flipX);
        _player.rigidbody.velocity = Vector2.zero;
    }

    /// <summary>
    /// Activates only the camera at index. An out-of-range index such as -1 deactivates all of
    /// them.
    /// </summary>
    public void SetCameraConfinerIndex(int index) {
        for(int i = 0; i < _virtualCameras.Length; i++) {
            _virtualCameras[i].SetActive(i == index);
        }
    }

    public void OnTutorialFireStartedCallback()
    {
        // Destroys the fire loop from SetupPreheroFight.
        _fireLoopChannel.Destroy();
    }
}
