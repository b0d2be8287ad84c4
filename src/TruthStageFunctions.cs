/*
 * Runs a chain of scripted story scenes, in order: a classroom, a coin room, a food fight, a walk
 * home, a maze reveal, quick time skips and a glitch ending. InitializeStage registers named Yarn
 * commands on the parent Stage. The public Enter and setup methods freeze the player and start a
 * dialogue node on classDialogue. That dialogue then calls the registered commands, which animate
 * characters with DOTween and ShinobiUtility; commands that take an Action call it when their
 * animation ends. Each section ends by invoking one of the UnityEvent fields. Some fields carry
 * state between commands: the thrown-food set and loop flag, the eating and glitch audio channels,
 * and the time-skip queue.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;
using Yarn.Unity;
using Zenject;

/// <summary>
/// _player, _audioManager, _screenEffectsManager, _dialogueRouter, _storyModeManager, _jumpSFX and
/// _landSFX are used throughout but are not declared in this class, so they come from
/// StageFunctions.
/// </summary>
public class TruthStageFunctions : StageFunctions
{
    /// <summary>
    /// Every dialogue node started here (Class_Start, ReverseFall, MirrorRoom_1, LumiOfelia_Coins,
    /// LumiOfelia_Food, LumiOfelia_WalkHome, TruthReveal) runs through this one StartDialogue.
    /// </summary>
    public StartDialogue classDialogue;
    public AnimationSystem ofeliaAnimator;
    /// <summary>
    /// A second character controller, separate from _player. The cutscenes move it, reparent it
    /// under scene points, hide it and, in OfeliaReveal, reuse its renderer for the ofelia
    /// animations.
    /// </summary>
    public PlayerInputController _smallLumi;
    /// <summary>
    /// Only its x position is used, as the run target in MoveSmallLumiToCoinsSpawn.
    /// </summary>
    public Transform _coinsMiddleSpawn;

    [Header("Coins scene")]
    [SerializeField] private Transform[] _coinSceneLumiPoints;
    /// <summary>
    /// Index 0 and index 1 are faded in and out around the matching coin bursts in CoinsSpawn.
    /// </summary>
    [SerializeField] private SpriteRenderer[] _rockSpawnerRenderers;
    /// <summary>
    /// Spawn positions for coins, paired by index with _rockSpawnerRenderers.
    /// </summary>
    [SerializeField] private Transform[] _rockSpawnerPoints;
    [SerializeField] private Transform _coinPrefab;
    [SerializeField] private AnimationCurve _coinAnimationCurve;
    /// <summary>
    /// CoinScenePanCameraToOfelia shifts this camera 3.7 units along x, relative to wherever it is.
    /// </summary>
    [SerializeField] private CinemachineVirtualCamera _coinSceneVirtualCamera;
    [SerializeField] private Transform _snowmanRock;
    [SerializeField] private AnimationCurve _snowmanRockFallAnimationCurve;
    /// <summary>
    /// Switched off two seconds into MoveSmallLumiToCoinsSpawn.
    /// </summary>
    public CinemachineVirtualCamera _coinStatueVCam;

    [Header("Food scene")]
    [SerializeField] private Transform _smallLumiPointFood;
    [SerializeField] private Transform _bigLumiPointFood;
    /// <summary>
    /// ThrowFood reads indices up to 11, so at least twelve animators are needed. Each needs "sit"
    /// and "eat1" to "eat4" states. The go-home scene resets this same array to "sit".
    /// </summary>
    [SerializeField] private Animator[] _eatingPeopleAnimators;
    [SerializeField] private Transform _foodToThrowPrefab;
    [SerializeField] private AnimationCurve _foodThrowAnimationCurve;
    [SerializeField] private ParticleSystem _foodParticleSystemPrefab;

    [Header("Go home scene")]
    [SerializeField] private Transform _goHomeSmallLumiSpawnPoint;
    [SerializeField] private Transform _goHomeWalkPoint;
    [SerializeField] private Transform _goHomeExitPoint;
    [SerializeField] private Transform _goHomeComfortPoint;
    /// <summary>
    /// ShowPerson plays a "front" state on the Animator on the same object as the chosen renderer.
    /// </summary>
    [SerializeField] private SpriteRenderer[] _goHomeUndergroundPeople;
    [SerializeField] private GameObject _shortHugObject;
    /// <summary>
    /// Faded to full opacity in OfeliaReveal before the center camera is switched on.
    /// </summary>
    [SerializeField] private SpriteRenderer _darkener;
    [SerializeField] private CinemachineVirtualCamera _goHomeCenterVcam;
    /// <summary>
    /// Shown for half a second during the static burst in OfeliaReveal.
    /// </summary>
    [SerializeField] private GameObject _static;

    [Header("Lumi room")]
    [SerializeField] private Transform lumiRoomBedPoint;

    [Header("World above")]
    [SerializeField] private DialogueCharacter _worldAboveLaifu;

    /// <summary>
    /// LockDeadEnd writes `tile` into two fixed cells of this tilemap.
    /// </summary>
    public Tilemap mazeTilemap;
    public TileBase tile;
    public SpriteRenderer mazeDarkener;
    public GameObject mazeSection;
    public GameObject worldAboveSection;
    public ParticleSystem voidParticles;

    /// <summary>
    /// Entries are picked by the integers queued in QuickTimeSkip, so each queued number must be a
    /// valid index here.
    /// </summary>
    public MonoEvent[] miniLoops;
    /// <summary>
    /// LumiBreakingApart keeps at most one of these active. TransformToGlitch turns off the last
    /// entry.
    /// </summary>
    public GameObject[] glitchParticles;
    public GameObject glitchTransformEffect;
    public GameObject finalLumiGlitch;
    public UIFadeable mainMenu;

    [Header("SFX")]
    [SerializeField] private AudioClip _coinSpawnStartSFX;
    [SerializeField] private AudioClip _coinSpawnFlySFX;
    [SerializeField] private AudioClip _coinStatueFallSFX;
    [SerializeField] private AudioClip _coinStatueSlasmsGroundSFX;

    [SerializeField] private AudioClip _eatSFX;
    [SerializeField] private AudioClip _foodFaceplantSFX;
    [SerializeField] private AudioClip _foodTakeOutFaceSFX;
    [SerializeField] private AudioClip _throwFood;

    [SerializeField] private AudioClip _staticSFX;

    [SerializeField] private AudioClip _glitchBubbleSFX;
    [SerializeField] private AudioClip _glitchExplosionSFX;

    [SerializeField] private AudioClip _jumpEchoSFX;

    [SerializeField] private ChangeBackgroundMusic _classroomMusic;
    [SerializeField] private ChangeBackgroundMusic _schoolMusic;
    [SerializeField] private AudioClip _voidMusic;
    [SerializeField] private ChangeBackgroundMusic _bitterTruthMusic;

    public PlayerCommands playerCommands;

    public GameObject mirrorRoom;

    /// <summary>
    /// Holds every food object ThrowFood spawns, including ones that have already landed.
    /// FinishFoodScene destroys whatever it holds and then clears it.
    /// </summary>
    private HashSet<GameObject> _thrownFoods = new HashSet<GameObject>();
    /// <summary>
    /// Set to false only in FinishFoodScene and never back to true in this class.
    /// </summary>
    private bool _shouldFoodWarLoop = true;

    public UnityEvent TeleportToBootyBattleEvent;
    public UnityEvent ReverseFallEndEvent;
    public UnityEvent coinsToMirrorRoom2Event;
    public UnityEvent foodToMirrorRoom3Event;
    public UnityEvent goHomeToMirrors4Event;
    public UnityEvent miniLoopsOverEvent;
    public UnityEvent finishFuckedUpPart;

    /// <summary>
    /// Injected by Zenject. Coins are instantiated through it so the coin prefab's components
    /// receive their injections.
    /// </summary>
    [Inject] private DiContainer _diContainer;

    /// <summary>
    /// Created only when PeopleStartEating gets non-null parameters, and destroyed in
    /// FinishFoodScene.
    /// </summary>
    private AudioManager.Channel _eatChannel;
    /// <summary>
    /// Written and read only inside EnterGoHomeScene.
    /// </summary>
    private Vector3 bigLumiGoHomePos;

    /// <summary>
    /// Binds each Yarn command name to a handler on this component. The stage must run this before
    /// any dialogue uses the commands. Handlers differ in shape: some take no arguments, some take
    /// the string parameters, and some take a completion Action they call when done. entryIndex is
    /// not used, and the coroutine ends on its first step.
    /// </summary>
    public override IEnumerator InitializeStage(int entryIndex)
    {
        Stage stage = GetComponentInParent<Stage>();

        stage.AddYarnCommand("IntroRoomStart", IntroRoomStart);
        stage.AddYarnCommand("TeleportToBootyBattle", TeleportToBootyBattle);
        stage.AddYarnCommand("FinishReverseFall", FinishReverseFall);

        stage.AddYarnCommand("OfeliaRunOff", OfeliaRunOff);

        stage.AddYarnCommand("MoveSmallLumiToCoinsSpawn", MoveSmallLumiToCoinsSpawn);
        stage.AddYarnCommand("CoinsSpawn", CoinsSpawn);
        stage.AddYarnCommand("CoinScenePanCameraToOfelia", CoinScenePanCameraToOfelia);
        stage.AddYarnCommand("SnowmanRockFallDown", SnowmanRockFallDown);
        stage.AddYarnCommand("FinishCoinsCutscene", FinishCoinsCutscene);

        stage.AddYarnCommand("LookIntoFood", LookIntoFood);
        stage.AddYarnCommand("ThrowFood", ThrowFood);
        stage.AddYarnCommand("PeopleStartEating", PeopleStartEating);
        stage.AddYarnCommand("FoodWarLoop", FoodWarLoop);
        stage.AddYarnCommand("FinishFoodScene", FinishFoodScene);

        stage.AddYarnCommand("GoHomeTransition", GoHomeTransition);
        stage.AddYarnCommand("GoHomeSceneLumiHug", GoHomeSceneLumiHug);
        stage.AddYarnCommand("LumiFlip", LumiFlip);
        stage.AddYarnCommand("ShowPerson", ShowPerson);
        stage.AddYarnCommand("OfeliaReveal", OfeliaReveal);

        stage.AddYarnCommand("PlayVoidParticles", PlayVoidParticles);
        stage.AddYarnCommand("LumiJumpsIntoTheVoid", LumiJumpsIntoTheVoid);

        stage.AddYarnCommand("FadeInToBlack", FadeInToBlack);
        stage.AddYarnCommand("FadeOutToBlack", FadeOutToBlack);
        stage.AddYarnCommand("StaticForSeconds", StaticForSeconds);

        stage.AddYarnCommand("QuickTimeSkip", QuickTimeSkip);

        stage.AddYarnCommand("LumiBreakingApart", LumiBreakingApart);
        stage.AddYarnCommand("TransformToGlitch", TransformToGlitch);
        stage.AddYarnCommand("StopGlitchBubbleSFX", StopGlitchBubbleSFX);

        yield break;
    }

    /// <summary>
    /// Created lazily on the first LumiBreakingApart and reused after that. StopGlitchBubbleSFX
    /// only mutes it, so OnDestroy is where it is released.
    /// </summary>
    private AudioManager.Channel _glitchBubbleChannel;

    /// <summary>
    /// The null-conditional skips the call when no glitch command ever ran.
    /// </summary>
    private void OnDestroy()
    {
        _glitchBubbleChannel?.Destroy();
    }

    #region Class Room
    /// <summary>
    /// Stops player physics and animation, puts the character face down and clears the rotation on
    /// both the player and the sprite's parent. It then fades the black screen toward transparent,
    /// passing a callback that starts the Class_Start node.
    /// </summary>
    public void EnterToIntroClass()
    {
        _player.TogglePlayerPhysicsAndAnimation(false);
        _player.animationSystem.SetAnimationByName("facePlant");
        _player.transform.eulerAngles = Vector3.zero;
        _player.spriteRenderer.transform.parent.localEulerAngles = Vector3.zero;
        _screenEffectsManager.SetFadeColor(Color.black);
        _screenEffectsManager.FadeOut(new Color(0, 0, 0, 0), 2f, 1f, () =>
        {
            classDialogue.RunDialogueFromNode("Class_Start");
        });
    }
    /// <summary>
    /// A three-second get-up, then a spin jump in place, then the player is left standing seriously
    /// with physics restored before the dialogue is told to continue.
    /// </summary>
    public IEnumerator IntroRoomStart(string[] parameters, System.Action onComplete)
    {
        _player.transform.eulerAngles = Vector3.zero;
        _player.animationSystem.SetAnimationByName("getUpFromFaceplant");
        yield return new WaitForSeconds(3f);
        _audioManager.PlaySoundOneShot(_jumpSFX, 0.7f);
        _player.animationSystem.SetAnimationByName("spin");
        // The jump targets the player's current position, so it rises 2 units and lands in the
        // same spot after 1 second. SetLink kills the tween if the player object is destroyed,
        // which also ends the wait.
        yield return _player.transform.DOJump(_player.transform.position, 2, 1, 1f, false).SetEase(Ease.Linear).SetLink(_player.gameObject).WaitForCompletion();
        _audioManager.PlaySoundOneShot(_landSFX, 0.7f);
        _player.animationSystem.SetAnimationByName("standSerious");
        // Waits one frame after setting standSerious before making it the idle animation and
        // giving control back.
        yield return null;
        _player.characterRenderer.idleAnimationName = "standSerious";
        _player.TogglePlayerPhysicsAndAnimation(true);
        onComplete();
    }
    /// <summary>
    /// True clears the camera to a solid colour each frame. False uses CameraClearFlags.Nothing,
    /// which leaves the previous frame's pixels in place.
    /// </summary>
    public void ToggleCameraShouldClear(bool toggle)
    {
        Camera.main.clearFlags = toggle ? CameraClearFlags.SolidColor : CameraClearFlags.Nothing;
    }
    void TeleportToBootyBattle()
    {
        // Physics and animation are switched back on before the event fires.
        _player.TogglePlayerPhysicsAndAnimation(true);
        TeleportToBootyBattleEvent.Invoke();
    }

    public void SetUpReverseFall()
    {
        StartCoroutine(_SetUpReverseFall());
    }

    /// <summary>
    /// Freezes the player floating in the void with input off, then turns the big dialogue box
    /// upside down. The y-scale of -1 flips it, the pivot at the top edge makes it flip about that
    /// edge, and it is placed at (15, 515). After 4 seconds it registers the player's
    /// DialogueCharacter and runs the ReverseFall node.
    /// </summary>
    public IEnumerator _SetUpReverseFall()
    {
        _player.rigidbody.isKinematic = true;
        _player.rigidbody.velocity = Vector2.zero;
        _player.characterMovementController.enabled = false;
        _player.characterRenderer.ForceSetAnimation("floatInVoid");
        _player.inputEnabled = false;

        _dialogueRouter.bigDialogueUI.transform.localScale = new Vector3(1, -1, 1);
        _dialogueRouter.bigDialogueUI.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 1);
        _dialogueRouter.bigDialogueUI.GetComponent<RectTransform>().anchoredPosition = new Vector2(15, 515);

        yield return new WaitForSeconds(4f);
        _player.entity.properties.GetObjectOfType<DialogueCharacter>().AddDialogueCharacter();
        classDialogue.RunDialogueFromNode("ReverseFall");
    }

    private void FinishReverseFall()
    {
        ReverseFallEndEvent.Invoke();
    }

    /// <summary>
    /// Restores scale and moves the box to (15, 200). The pivot stays at (0.5, 1), as
    /// _SetUpReverseFall left it.
    /// </summary>
    public void RevertReverseDialogue()
    {
        _dialogueRouter.bigDialogueUI.transform.localScale = Vector3.one;
        _dialogueRouter.bigDialogueUI.GetComponent<RectTransform>().anchoredPosition = new Vector2(15, 200);
    }

    public void EnterMirrorRoom()
    {
        // With canSetAnimations off, the renderer does not replace the eye-shadow pose set below.
        // OfeliaRunOff turns it back on, together with input.
        _player.characterRenderer.canSetAnimations = false;
        SetLumiMoodToNoEyes();
        _player.animationSystem.SetAnimationByName("standEyeShadow");
        _player.inputEnabled = false;
        _screenEffectsManager.SetFadeColor(Color.black);
        _screenEffectsManager.FadeOut(new Color(0, 0, 0, 0), 2f, 1f, () =>
        {
            classDialogue.RunDialogueFromNode("MirrorRoom_1");
        });
    }

    /// <summary>
    /// Sets the idle, run and jump-end animation names the character renderer picks from, so normal
    /// movement keeps the shadowed-eyes look.
    /// </summary>
    public void SetLumiMoodToNoEyes()
    {
        _player.characterRenderer.idleAnimationName = "standEyeShadow";
        _player.characterRenderer.runAnimationName = "runEyesShadow";
        _player.characterRenderer.jumpEndAnimationName = "jumpEyeShadow";
    }

    void OfeliaRunOff(System.Action complete)
    {
        // Runs the Ofelia animator 3 units to the right at speed 5, which takes about 0.6 seconds.
        // Its callback gives control back to the player and then completes the command.
        ShinobiUtility.RunCharacterToSpeedBased(ofeliaAnimator.transform, ofeliaAnimator.spriteRenderers[0], ofeliaAnimator.transform.position.x + 3, true, 5f, "run", "run", Ease.Linear, () =>
        {
            _player.inputEnabled = true;
            _player.characterRenderer.canSetAnimations = true;
            complete();
        });
    }
    #endregion

    #region Coin Room

    /// <summary>
    /// Freezes the player in place (kinematic, zero velocity, movement and input off) before the
    /// coin dialogue starts.
    /// </summary>
    public void EnterCoinScene()
    {
        _player.rigidbody.isKinematic = true;
        _player.rigidbody.velocity = Vector2.zero;
        _player.characterMovementController.enabled = false;
        _player.inputEnabled = false;
        classDialogue.RunDialogueFromNode("LumiOfelia_Coins");
    }

    /// <summary>
    /// Takes about 2 seconds of eye-shadow pose, then a run at speed 5 to the middle spawn x, then
    /// 2 more seconds. The empty callback is there because the call needs one; the coroutine waits
    /// on the returned value instead.
    /// </summary>
    IEnumerator MoveSmallLumiToCoinsSpawn(System.Action complete)
    {
        _smallLumi.characterMovementController.enabled = false;
        _smallLumi.characterRenderer.canSetAnimations = false;
        _smallLumi.animationSystem.SetAnimationByName("standEyeShadow");
        yield return new WaitForSeconds(2);
        _coinStatueVCam.gameObject.SetActive(false);
        yield return ShinobiUtility.RunCharacterToSpeedBased(_smallLumi.transform, _smallLumi.spriteRenderer, _coinsMiddleSpawn.transform.position.x, false, 5f, "run_eyesShadow", "standEyeShadow", Ease.Linear, () =>
        {
        });
        yield return new WaitForSeconds(1);
        _smallLumi.animationSystem.SetAnimationByName("stand");
        yield return new WaitForSeconds(1);
        // Clears flipX so the sprite faces its default way for the coin bursts that follow.
        _smallLumi.spriteRenderer.flipX = false;
        complete();
    }

    /// <summary>
    /// parameters[0] picks a burst and must parse as an int. 0 fades in spawner 0, arcs three coins
    /// at small Lumi and runs it to point 1, about 4.75 seconds in all. 1 does the same with one
    /// coin and point 2, about 3.25 seconds. 2 drops four coins from above, about 2.85 seconds. Any
    /// other number matches no case and completes at once.
    /// </summary>
    IEnumerator CoinsSpawn(string[] parameters, System.Action complete)
    {
        int parameter = int.Parse(parameters[0]);
        switch (parameter)
        {
            case 0:
                _audioManager.PlaySoundOneShot(_coinSpawnStartSFX, 0.7f);
                yield return _rockSpawnerRenderers[0].DOFade(1, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                for (int i = 0; i < 3; i++)
                {
                    _audioManager.PlaySoundOneShot(_coinSpawnFlySFX, 0.6f);
                    // Each coin aims at small Lumi's position at the moment it spawns. A later
                    // move of the character does not change its landing spot.
                    Transform coin = _diContainer.InstantiatePrefab(_coinPrefab).transform;
                    coin.transform.position = _rockSpawnerPoints[0].position;
                    coin.transform.localScale = Vector3.one;
                    ShinobiUtility.JumpObjectInArc(coin, _smallLumi.transform.position, 6, 1.5f, _coinAnimationCurve);
                    yield return new WaitForSeconds(0.75f);
                }
                yield return new WaitForSeconds(0.5f);
                yield return _rockSpawnerRenderers[0].DOFade(0, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                yield return ShinobiUtility.RunCharacterToTimeBased(_smallLumi.transform, _smallLumi.spriteRenderer, _coinSceneLumiPoints[1].position.x, false, 1f, "Run", "stand", Ease.InOutSine);
                break;
            case 1:
                _audioManager.PlaySoundOneShot(_coinSpawnStartSFX, 0.7f);
                yield return _rockSpawnerRenderers[1].DOFade(1, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                for (int i = 0; i < 1; i++)
                {
                    _audioManager.PlaySoundOneShot(_coinSpawnFlySFX, 0.6f);
                    Transform coin = _diContainer.InstantiatePrefab(_coinPrefab).transform;
                    coin.transform.position = _rockSpawnerPoints[1].position;
                    coin.transform.localScale = Vector3.one;
                    ShinobiUtility.JumpObjectInArc(coin, _smallLumi.transform.position, 6, 1.5f, _coinAnimationCurve);
                    yield return new WaitForSeconds(0.75f);
                }
                yield return new WaitForSeconds(0.5f);
                yield return _rockSpawnerRenderers[1].DOFade(0, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                yield return ShinobiUtility.RunCharacterToTimeBased(_smallLumi.transform, _smallLumi.spriteRenderer, _coinSceneLumiPoints[2].position.x, false, 1f, "Run", "stand", Ease.InOutSine);
                break;
            case 2:
                for (int i = 0; i < 4; i++)
                {
                    _audioManager.PlaySoundOneShot(_coinSpawnFlySFX, 0.6f);
                    Transform coin = _diContainer.InstantiatePrefab(_coinPrefab).transform;
                    // The coin starts 10 units above small Lumi and gets a Rigidbody2D with an
                    // initial downward velocity of 1, so physics, not a tween, carries its fall.
                    coin.transform.position = _smallLumi.transform.position + new Vector3(0, 10, 0);
                    coin.transform.localScale = Vector3.one;
                    coin.gameObject.AddComponent<Rigidbody2D>().velocity = Vector2.down;
                    yield return new WaitForSeconds(0.4f);
                }
                yield return new WaitForSeconds(1.25f);
                break;
        }
        complete();
    }

    /// <summary>
    /// Puts the player at point 3 facing flipped, then runs small Lumi to point 4 and slides the
    /// coin camera +3.7 along x over the same 2 seconds. For example, a camera at x 10 ends at
    /// 13.7. The command completes when the camera tween ends, not the run.
    /// </summary>
    void CoinScenePanCameraToOfelia(System.Action complete)
    {
        _coinSceneLumiPoints[3].GetComponent<SetSpawnPointCommand>().PlacePlayerAtSpawn();
        _player.characterRenderer.canSetAnimations = false;
        _player.animationSystem.SetAnimationByName("standEyeShadow");
        _player.characterRenderer.Flip(true);

        float duration = 2f;
        ShinobiUtility.RunCharacterToTimeBased(_smallLumi.transform, _smallLumi.spriteRenderer, _coinSceneLumiPoints[4].transform.position.x, false, duration, "Run", "stand", Ease.InOutSine);
        _coinSceneVirtualCamera.transform.DOMoveX(3.7f, duration).SetEase(Ease.InOutSine).SetId(this).SetRelative(true).OnComplete(() =>
        {
            complete();
        });
    }

    /// <summary>
    /// Tips the rock a further 62 degrees about z over 2.5 seconds along the given curve. On
    /// landing it plays the impact sound and sets the fade colour to black before completing.
    /// </summary>
    void SnowmanRockFallDown(System.Action complete)
    {
        _audioManager.PlaySoundOneShot(_coinStatueFallSFX, 0.7f);
        _snowmanRock.transform.DORotate(new Vector3(0, 0, 62), 2.5f).SetEase(_snowmanRockFallAnimationCurve).SetId(this).SetRelative(true).OnComplete(() =>
        {
            _audioManager.PlaySoundOneShot(_coinStatueSlasmsGroundSFX, 0.7f);
            _screenEffectsManager.SetFadeColor(Color.black);
            complete();
        });
    }

    /// <summary>
    /// Registered without a completion Action: half a second of screen static, then the event that
    /// moves on to the second mirror room.
    /// </summary>
    IEnumerator FinishCoinsCutscene()
    {
        _screenEffectsManager.ToggleStatic(true);
        yield return new WaitForSeconds(0.5f);
        _screenEffectsManager.ToggleStatic(false);
        coinsToMirrorRoom2Event.Invoke();
    }

    /// <summary>
    /// Parses with the invariant culture so "0.75" means 0.75 seconds whatever the machine's
    /// locale.
    /// </summary>
    IEnumerator StaticForSeconds(string[] parameters, System.Action complete)
    {
        _screenEffectsManager.ToggleStatic(true);
        yield return new WaitForSeconds(float.Parse(parameters[0], CultureInfo.InvariantCulture));
        _screenEffectsManager.ToggleStatic(false);
        complete();
    }

    #endregion

    #region Food Scene

    /// <summary>
    /// Small Lumi is parented to its food point and made kinematic, so it stays on that point while
    /// sitting. The player is placed at the big point and frozen in the eye-shadow pose. Every
    /// eater is reset to "sit" right after the fade starts.
    /// </summary>
    public void EnterFoodRoom()
    {
        _smallLumi.gameObject.SetActive(true);
        _smallLumi.transform.position = _smallLumiPointFood.position;
        _smallLumi.transform.parent = _smallLumiPointFood;
        _smallLumi.rigidbody.isKinematic = true;
        _smallLumi.rigidbody.velocity = Vector2.zero;
        _smallLumi.animationSystem.SetAnimationByName("sit");
        _player.transform.position = _bigLumiPointFood.position;
        _player.characterRenderer.canSetAnimations = false;
        SetLumiMoodToNoEyes();
        _player.animationSystem.SetAnimationByName("standEyeShadow");
        _player.inputEnabled = false;
        _screenEffectsManager.SetFadeColor(Color.black);
        _screenEffectsManager.FadeOut(new Color(0, 0, 0, 0), 2f, 1f, () =>
        {
            classDialogue.RunDialogueFromNode("LumiOfelia_Food");
        });
        foreach (Animator anim in _eatingPeopleAnimators)
        {
            anim.Play("sit");
        }
    }

    void PeopleStartEating(string[] parameters)
    {
        // The looping eating sound is created only when parameters are supplied. With null
        // parameters only the animations change.
        if (parameters != null)
        {
            _eatChannel = _audioManager.CreateNewChannel(_eatSFX, true, true, false);
            _eatChannel.audioSource.loop = true;
            _eatChannel.FadeVolume(0.25f, 6, null);
        }
        // Gives the eaters eat1 to eat4 in turn and wraps after eat4. With ten animators, for
        // example, the states are eat1, eat2, eat3, eat4, eat1, eat2, eat3, eat4, eat1, eat2.
        int initIndex = 1;
        foreach (Animator anim in _eatingPeopleAnimators)
        {
            anim.Play("eat" + initIndex);
            initIndex++;
            if (initIndex == 5)
            {
                initIndex = 1;
            }
        }
    }

    /// <summary>
    /// 0 sets "sit3" and 1 sets "sit4" with the faceplant sound. Any other index changes nothing,
    /// but the command still completes.
    /// </summary>
    void LookIntoFood(string[] parameters, System.Action onComplete)
    {
        int personIndex = int.Parse(parameters[0]);
        switch (personIndex)
        {
            case 0:
                _smallLumi.animationSystem.SetAnimationByName("sit3");
                break;
            case 1:
                _audioManager.PlaySoundOneShot(_foodFaceplantSFX, 0.7f);
                _smallLumi.animationSystem.SetAnimationByName("sit4");
                break;
        }
        onComplete();
    }

    /// <summary>
    /// parameters[0] picks a fixed thrower and target pair. 0, and any number not listed, throws
    /// from small Lumi at eater 7. The rest run 7→3, 3→8, 6→1, 0→4, 9→11, 4→10, 10→5 and 2→9. Both
    /// ends sit 1 unit above the characters.
    /// </summary>
    void ThrowFood(string[] parameters, System.Action onComplete)
    {
        int personIndex = int.Parse(parameters[0]);

        Transform food = Instantiate(_foodToThrowPrefab);

        Vector3 startPos;
        Vector3 endPos;
        int personThrownAtIndex;

        // The default arc magnitude, which cases 0 and 5 also use. The other cases raise it to
        // 0.65 or 0.75.
        float magnitude = 0.5f;
        switch (personIndex)
        {
            case 0:
            default:
                startPos = _smallLumi.transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 7;
                endPos = _eatingPeopleAnimators[7].transform.position + new Vector3(0, 1, 0);
                break;
            case 1:
                startPos = _eatingPeopleAnimators[7].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 3;
                endPos = _eatingPeopleAnimators[3].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.65f;
                break;
            case 2:
                startPos = _eatingPeopleAnimators[3].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 8;
                endPos = _eatingPeopleAnimators[8].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.75f;
                break;
            case 3:
                startPos = _eatingPeopleAnimators[6].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 1;
                endPos = _eatingPeopleAnimators[1].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.75f;
                break;
            case 4:
                startPos = _eatingPeopleAnimators[0].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 4;
                endPos = _eatingPeopleAnimators[4].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.75f;
                break;
            case 5:
                startPos = _eatingPeopleAnimators[9].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 11;
                endPos = _eatingPeopleAnimators[11].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.5f;
                break;
            case 6:
                startPos = _eatingPeopleAnimators[4].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 10;
                endPos = _eatingPeopleAnimators[10].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.75f;
                break;
            case 7:
                startPos = _eatingPeopleAnimators[10].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 5;
                endPos = _eatingPeopleAnimators[5].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.75f;
                break;
            case 8:
                startPos = _eatingPeopleAnimators[2].transform.position + new Vector3(0, 1, 0);
                personThrownAtIndex = 9;
                endPos = _eatingPeopleAnimators[9].transform.position + new Vector3(0, 1, 0);
                magnitude = 0.75f;
                break;
        }
        food.position = startPos;
        // Turns the food to point along its flight: +90 degrees when the thrower is to the right
        // of the target, -90 otherwise. For example, a start x of 5 and an end x of 2 gives 90.
        food.eulerAngles = new Vector3(0, 0, 90 * (startPos.x > endPos.x ? 1 : -1));
        _thrownFoods.Add(food.gameObject);
        _audioManager.PlaySoundOneShot(_throwFood, 0.5f);
        // On landing it plays the hit sound, returns the target to "sit", destroys the food and
        // spawns particles at the target's x with the prefab's own y and z. onComplete may be null
        // because the loop passes none.
        ShinobiUtility.JumpObjectInArc(food, endPos, 0.5f, magnitude, _foodThrowAnimationCurve, () =>
            {
                _audioManager.PlaySoundOneShot(_foodTakeOutFaceSFX, 0.5f);
                _eatingPeopleAnimators[personThrownAtIndex].Play("sit");
                Destroy(food.gameObject);
                ParticleSystem particles = Instantiate(_foodParticleSystemPrefab);
                particles.transform.position = new Vector3(_eatingPeopleAnimators[personThrownAtIndex].transform.position.x, particles.transform.position.y, particles.transform.position.z);
                onComplete?.Invoke();
            }
        );
    }

    /// <summary>
    /// Starts the loop and returns straight away. The command takes no completion Action, so the
    /// dialogue is not held while food flies.
    /// </summary>
    private void FoodWarLoop(string[] parameters)
    {
        StartCoroutine(_FoodWarLoop());
    }

    /// <summary>
    /// Throws with cases 1 to 8 in turn, never case 0 (small Lumi's throw), waiting 0.25 to 0.5
    /// seconds after each, so one round takes about 2 to 4 seconds. The flag is checked before
    /// every throw. Once FinishFoodScene clears it, the round breaks and the outer while ends.
    /// </summary>
    IEnumerator _FoodWarLoop()
    {
        while (_shouldFoodWarLoop)
        {
            for (int i = 1; i < 9; i++)
            {
                if (!_shouldFoodWarLoop)
                {
                    break;
                }
                ThrowFood(new string[] { i.ToString() }, null);
                yield return new WaitForSeconds(Random.Range(0.25f, 0.5f));
            }
        }
    }

    IEnumerator FinishFoodScene()
    {
        _screenEffectsManager.ToggleStatic(true);
        // The flag is cleared before the foods are destroyed. When the loop wakes from its wait,
        // it sees the flag and stops without throwing again.
        _shouldFoodWarLoop = false;
        _eatChannel.Destroy();
        foreach (GameObject obj in _thrownFoods)
        {
            Destroy(obj);
        }
        _thrownFoods.Clear();
        yield return new WaitForSeconds(1);
        _screenEffectsManager.ToggleStatic(false);
        foodToMirrorRoom3Event.Invoke();
    }

    #endregion

    #region GoHome Scene

    /// <summary>
    /// Same setup pattern as the food room. The player stands 1 unit left of the walk point, so a
    /// walk point at x 8 puts the player at x 7. The eaters array is reset to "sit" here too.
    /// </summary>
    public void EnterGoHomeScene()
    {
        _smallLumi.gameObject.SetActive(true);
        _smallLumi.transform.position = _goHomeSmallLumiSpawnPoint.position;
        _smallLumi.transform.parent = _goHomeSmallLumiSpawnPoint;
        _smallLumi.rigidbody.isKinematic = true;
        _smallLumi.rigidbody.velocity = Vector2.zero;
        bigLumiGoHomePos = _goHomeWalkPoint.position + new Vector3(-1, 0, 0);
        _player.transform.position = bigLumiGoHomePos;
        _player.characterRenderer.canSetAnimations = false;
        SetLumiMoodToNoEyes();
        _player.animationSystem.SetAnimationByName("standEyeShadow");
        _player.inputEnabled = false;

        classDialogue.RunDialogueFromNode("LumiOfelia_WalkHome");
        foreach (Animator anim in _eatingPeopleAnimators)
        {
            anim.Play("sit");
        }
    }

    void GoHomeTransition(System.Action onComplete)
    {
        float duration = 2.75f;
        // onComplete is called as soon as the 2.75-second run ends. The flip happens one second
        // later in DelayFlip while the dialogue has already moved on.
        ShinobiUtility.RunCharacterToTimeBased(_smallLumi.transform, _smallLumi.spriteRenderer, _goHomeWalkPoint.transform.position.x, false, duration, "Run", "stand", Ease.Linear, () =>
        {
            StartCoroutine(DelayFlip());
            onComplete();
        });
    }

    IEnumerator DelayFlip()
    {
        yield return new WaitForSeconds(1);
        _smallLumi.spriteRenderer.flipX = !_smallLumi.spriteRenderer.flipX;
    }

    /// <summary>
    /// Plays "front" on the chosen underground person. Index 1 is also mirrored.
    /// </summary>
    void ShowPerson(string[] parameters)
    {
        int personIndex = int.Parse(parameters[0]);
        _goHomeUndergroundPeople[personIndex].GetComponent<Animator>().Play("front");
        if (personIndex == 1) _goHomeUndergroundPeople[1].flipX = !_goHomeUndergroundPeople[1].flipX;
    }

    /// <summary>
    /// Flips the sprite and negates the DirectionComponent's x together so facing and direction
    /// stay matched. For example, (1, 0) becomes (-1, 0).
    /// </summary>
    void LumiFlip(string[] parameters)
    {
        _smallLumi.spriteRenderer.flipX = !_smallLumi.spriteRenderer.flipX;
        DirectionComponent direction = _smallLumi.entity.properties.GetObjectOfType<DirectionComponent>();
        direction.direction = new Vector2(direction.direction.x * -1, direction.direction.y);
    }

    void GoHomeSceneLumiHug(string[] parameters, System.Action onComplete)
    {
        StartCoroutine(_GoHomeSceneLumiHug(onComplete));
    }

    /// <summary>
    /// Runs small Lumi 0.9 units forward in 0.25 seconds. It then swaps its sprite for the hug
    /// object for one second and turns around to run back to the walk point. Finally it flips
    /// again, so it ends facing the way it started.
    /// </summary>
    IEnumerator _GoHomeSceneLumiHug(System.Action onComplete)
    {
        _player.animationSystem.SetAnimationByName("depressedCry");
        yield return ShinobiUtility.RunCharacterToTimeBased(_smallLumi.transform, _smallLumi.spriteRenderer, _smallLumi.transform.position.x + 0.9f, false, 0.25f, "Run", "stand", Ease.InOutSine);
        _smallLumi.spriteRenderer.gameObject.SetActive(false);
        _shortHugObject.SetActive(true);
        yield return new WaitForSeconds(1);
        _smallLumi.spriteRenderer.gameObject.SetActive(true);
        _shortHugObject.SetActive(false);
        _smallLumi.spriteRenderer.flipX = !_smallLumi.spriteRenderer.flipX;
        yield return ShinobiUtility.RunCharacterToTimeBased(_smallLumi.transform, _smallLumi.spriteRenderer, _goHomeWalkPoint.transform.position.x, false, 0.5f, "runHappy", "standHappy", Ease.InSine);
        _smallLumi.spriteRenderer.flipX = !_smallLumi.spriteRenderer.flipX;
        onComplete();
    }

    /// <summary>
    /// Small Lumi's object is reused for the reveal. It runs off, is hidden instantly, the screen
    /// darkens and the center camera takes over. It is then moved to the comfort point, turned and
    /// faded back in playing ofelia animations. A half-second static burst follows, then a fade to
    /// black. The run adds up to about 16 seconds, and the completion Action fires before the
    /// event.
    /// </summary>
    IEnumerator OfeliaReveal(System.Action complete)
    {
        yield return ShinobiUtility.RunCharacterToTimeBased(_smallLumi.transform, _smallLumi.spriteRenderer, _goHomeExitPoint.transform.position.x, false, 1.5f, "runHappy", "standHappy", Ease.InSine);
        // A zero-duration fade sets the alpha at once.
        _smallLumi.spriteRenderer.DOFade(0, 0);
        yield return _darkener.DOFade(1, 1f).SetLink(_darkener.gameObject).WaitForCompletion();
        _goHomeCenterVcam.gameObject.SetActive(true);
        yield return new WaitForSeconds(2);
        // The second sprite renderer is hidden for the ofelia part and shown again when "comfort"
        // plays.
        _smallLumi.characterRenderer.spriteRenderers[1].DOFade(0, 0);
        _smallLumi.transform.position = _goHomeComfortPoint.position;
        _smallLumi.spriteRenderer.flipX = !_smallLumi.spriteRenderer.flipX;
        _smallLumi.animationSystem.SetAnimationByName("ofeliaStand");
        yield return _smallLumi.spriteRenderer.DOFade(1, 2).SetLink(_smallLumi.gameObject).WaitForCompletion();
        yield return new WaitForSeconds(2);
        _smallLumi.animationSystem.SetAnimationByName("ofeliaStandSmile");
        yield return new WaitForSeconds(1);
        _smallLumi.animationSystem.SetAnimationByName("ofeliaComfort");
        yield return new WaitForSeconds(2);
        _audioManager.StopMusic(0);
        _static.SetActive(true);
        // The static sound channel is local and destroyed half a second later, together with the
        // static object and the camera volume switch.
        AudioManager.Channel staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true, false);
        // Switches the camera to volume 1 for the burst and back to 0 afterwards.
        Camera.main.GetComponent<CameraController>().SetActiveVolume(1);
        _smallLumi.animationSystem.SetAnimationByName("comfort");
        _smallLumi.characterRenderer.spriteRenderers[1].DOFade(1, 0);
        yield return new WaitForSeconds(0.5f);
        _static.SetActive(false);
        staticChannel.Destroy();
        Camera.main.GetComponent<CameraController>().SetActiveVolume(0);
        yield return new WaitForSeconds(3);
        yield return _screenEffectsManager.FadeIn(Color.black, 1f).WaitForCompletion();
        complete.Invoke();
        goHomeToMirrors4Event.Invoke();
    }

    /// <summary>
    /// Lets callers outside dialogue switch the screen static.
    /// </summary>
    public void ToggleScreenEffectsStatic(bool toggle)
    {
        _screenEffectsManager.ToggleStatic(toggle);
    }

    #endregion

    #region Truth Reveal

    /// <summary>
    /// Writes `tile` into two tilemap cells at fixed coordinates.
    /// </summary>
    public void LockDeadEnd()
    {
        mazeTilemap.SetTile(new Vector3Int(26, 37, 0), tile);
        mazeTilemap.SetTile(new Vector3Int(27, 37, 0), tile);
    }
    public void RevealTruthCutscene()
    {
        StartCoroutine(_RevealTruthCutscene());
    }

    /// <summary>
    /// Over 5 seconds it lowers the weight of camera volume 2 and rotates the active virtual camera
    /// back to zero. The getter always returns 1, so the weight tween starts from 1 whatever the
    /// current weight is.
    /// </summary>
    public IEnumerator _RevealTruthCutscene()
    {
        _player.inputEnabled = false;
        float duration = 5f;
        DOTween.
            To(() => 1, value => Camera.main.GetComponent<CameraController>().volumes[2].GetComponent<Volume>().weight = value, 0, duration).
            SetLink(this.gameObject);
        Camera.main.GetComponent<CinemachineBrain>().ActiveVirtualCamera.VirtualCameraGameObject.transform.DORotate(Vector3.zero, duration).SetLink(this.gameObject);
        yield return new WaitForSeconds(duration);
        _player.animationSystem.SetAnimationByName("kneelDepressed");
        _player.characterRenderer.canSetAnimations = false;
        _player.characterMovementController.enabled = false;
        _player.rigidbody.isKinematic = true;
        yield return new WaitForSeconds(2);

        _bitterTruthMusic.ChangeMusicWithFadein(1f);
        _screenEffectsManager.SetFullscreenTextColor(Color.red);
        _screenEffectsManager.SetFullscreenText("ItIsADeadEnd", new Vector2(0, 1.8f));
        _player.animationSystem.SetAnimationByName("kneelDepressedLookUp");
        yield return new WaitForSeconds(3);
        _screenEffectsManager.HideFullscreenText(2f);
        // This fade is not awaited. The following two-second wait matches its length, so the scene
        // swap happens under full darkness.
        mazeDarkener.DOFade(1, 2f).SetLink(mazeDarkener.gameObject);
        yield return new WaitForSeconds(2);
        // Makes later virtual camera switches blend over 2 seconds.
        Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time = 2f;
        worldAboveSection.gameObject.SetActive(true);
        _worldAboveLaifu.characterAnimationSystem.SetAnimationByName("grin");
        // Reparenting before the maze is switched off means the player no longer depends on
        // mazeSection's active state.
        _player.transform.parent = worldAboveSection.transform;
        mazeSection.gameObject.SetActive(false);
        yield return new WaitForSeconds(2);
        yield return mazeDarkener.DOFade(0, 3f).SetLink(mazeDarkener.gameObject).WaitForCompletion();
        // Resets the text colour to white after the red dead-end text.
        _screenEffectsManager.SetFullscreenTextColor(Color.white);
        _player.entity.properties.GetObjectOfType<DialogueCharacter>().AddDialogueCharacter();
        classDialogue.RunDialogueFromNode("TruthReveal");
    }

    /// <summary>
    /// Completes while the player is still rising. The 30-unit, one-second upward move is not
    /// awaited, and only half of it has passed when the confiner is switched off.
    /// </summary>
    IEnumerator LumiJumpsIntoTheVoid(System.Action complete)
    {
        _player.animationSystem.SetAnimationByName("despairJump");
        yield return new WaitForSeconds(1.5f);
        _audioManager.PlaySoundOneShot(_jumpEchoSFX, 0.7f);
        _audioManager.ChangeMusic(_voidMusic, 1f, 5f);
        _player.animationSystem.SetAnimationByName("spin");
        _player.transform.DOMoveY(30f, 1).SetLink(_player.gameObject).SetEase(Ease.OutSine).SetRelative(true);
        yield return new WaitForSeconds(0.5f);
        // Turning off the active camera's CinemachineConfiner2D lets it follow the player past its
        // bounds.
        Camera.main.GetComponent<CinemachineBrain>().ActiveVirtualCamera.VirtualCameraGameObject.GetComponent<CinemachineConfiner2D>().enabled = false;
        complete.Invoke();
    }

    void PlayVoidParticles()
    {
        voidParticles.Play();
    }

    /// <summary>
    /// The duration is parsed with the invariant culture. The 0 argument and the completion Action
    /// are passed straight to FadeIn.
    /// </summary>
    void FadeInToBlack(string[] parameters, System.Action complete)
    {
        float time = float.Parse(parameters[0], CultureInfo.InvariantCulture);
        _screenEffectsManager.FadeIn(Color.black, time, 0, complete);
    }

    void FadeOutToBlack(string[] parameters, System.Action complete)
    {
        float time = float.Parse(parameters[0], CultureInfo.InvariantCulture);
        _screenEffectsManager.FadeOut(Color.black, time, 0, complete);
    }

    /// <summary>
    /// Overload that takes a float directly and has no completion callback.
    /// </summary>
    public void FadeOutToBlack(float time)
    {
        _screenEffectsManager.FadeOut(Color.black, time, 0);
    }

    public void ThisIsHowTheStoryBegins()
    {
        StartCoroutine(_ThisIsHowTheStoryBegins());
    }

    /// <summary>
    /// The screen goes black at once. One second later the player is re-enabled, detached from any
    /// parent and placed asleep on the bed point with physics and animation control off. The text
    /// fade is awaited before the black is lifted over 1 second.
    /// </summary>
    IEnumerator _ThisIsHowTheStoryBegins()
    {
        Color backgroundColor = new Color(0, 0, 0, 1);
        _screenEffectsManager.FadeIn(backgroundColor, 0f);
        yield return new WaitForSeconds(1f);
        _player.gameObject.SetActive(true);
        _player.rigidbody.isKinematic = true;
        _player.rigidbody.velocity = Vector2.zero;
        _player.transform.parent = null;
        // The position is set on the rigidbody, which has just been made kinematic, rather than on
        // the transform.
        _player.rigidbody.position = lumiRoomBedPoint.position;
        _player.characterMovementController.enabled = false;
        _player.characterRenderer.canSetAnimations = false;
        _player.animationSystem.SetAnimationByName("sleep");
        _player.characterRenderer.Flip(true);
        yield return _screenEffectsManager.SetFullscreenTextFade("thisIsHowMyStoryBegins", 3f, Vector3.zero, 52);
        _screenEffectsManager.FadeOut(backgroundColor, 1f);
    }

    #endregion

    #region MiniLoops

    /// <summary>
    /// Mini loop indices still to play, consumed front first.
    /// </summary>
    private Queue<int> _timeSkipIndices = new Queue<int>();
    /// <summary>
    /// Kept so the final ExecuteNextMiniLoopSection call, which happens after this command has
    /// returned, can finish the dialogue command.
    /// </summary>
    private System.Action _quickTimeSkipComplete;
    /// <summary>
    /// Queues every parameter as an int and plays the first section. For example, "2 0" queues 2
    /// then 0: miniLoops[2] runs now, the next call runs miniLoops[0], and the call after that
    /// ends. With no parameters it ends at once.
    /// </summary>
    public void QuickTimeSkip(string[] parameters, System.Action complete)
    {
        _quickTimeSkipComplete = complete;
        foreach (string parameter in parameters)
        {
            _timeSkipIndices.Enqueue(int.Parse(parameter));
        }
        ExecuteNextMiniLoopSection();
    }

    /// <summary>
    /// Each call plays one queued section. A section has to call this again to advance. With the
    /// queue empty it fires miniLoopsOverEvent and then the stored completion.
    /// </summary>
    public void ExecuteNextMiniLoopSection()
    {
        if (_timeSkipIndices.Count == 0)
        {
            miniLoopsOverEvent.Invoke();
            _quickTimeSkipComplete();
            return;
        }
        miniLoops[_timeSkipIndices.Dequeue()].InvokeEvent();
    }

    #endregion

    #region Ending

    /// <summary>
    /// Keeps only the particle object at the given index active; an index outside the array leaves
    /// all of them off. The bubble volume goes from 0.2 at index 0 to 0.7 at index 4. For example,
    /// index 2 gives 0.2 + 0.5 × 0.5 = 0.45, and index 5 would give 0.825.
    /// </summary>
    void LumiBreakingApart(string[] parameters)
    {
        int particleIndex = int.Parse(parameters[0]);
        for (int i = 0; i < glitchParticles.Length; i++)
        {
            glitchParticles[i].SetActive(i == particleIndex);
        }
        if (_glitchBubbleChannel == null)
        {
            _glitchBubbleChannel = _audioManager.CreateNewChannel(_glitchBubbleSFX, true, true, false);
            _glitchBubbleChannel.audioSource.loop = true;
        }
        float minVolume = 0.2f;
        float percentage = particleIndex / 4f;
        float VolumeScale = 0.7f - minVolume;
        float finalVolume = minVolume + (percentage * VolumeScale);
        _glitchBubbleChannel.UpdateCurrentVolume(finalVolume);
    }

    /// <summary>
    /// Mutes the channel without destroying it. It stays alive until OnDestroy.
    /// </summary>
    void StopGlitchBubbleSFX()
    {
        _glitchBubbleChannel.UpdateCurrentVolume(0);
    }

    /// <summary>
    /// Shows the glitch effects, places the player at (0, 100, 0), turns off the last glitch
    /// particle and plays the explosion. After 4 seconds it completes the command, then saves entry
    /// point 19, opens the main menu and fires the event.
    /// </summary>
    IEnumerator TransformToGlitch(System.Action complete)
    {
        glitchTransformEffect.gameObject.SetActive(true);
        finalLumiGlitch.gameObject.SetActive(true);
        _player.transform.position = new Vector3(0, 100, 0);
        glitchParticles[glitchParticles.Length - 1].gameObject.SetActive(false);
        _audioManager.PlaySoundOneShot(_glitchExplosionSFX, 0.7f);
        yield return new WaitForSeconds(4);
        complete();
        GetComponentInParent<Stage>().SetAndSaveEntryPoint(19);
        EnableMainMenu();
        finishFuckedUpPart.Invoke();
    }

    /// <summary>
    /// Fades the menu in over 0.3 seconds. It also switches player input to the "UI" map so the
    /// menu gets input, and disables pausing.
    /// </summary>
    public void EnableMainMenu()
    {
        mainMenu.gameObject.SetActive(true);
        mainMenu.Show(0.3f);
        playerCommands.SetPlayerInputMap("UI");
        _storyModeManager.DisablePausing();
    }

    #endregion

    /// <summary>
    /// Moves the mirror room to (-500, -500, 0) without deactivating it.
    /// </summary>
    public void MoveMirrorRoomTheFuckOut()
    {
        mirrorRoom.transform.position = new Vector3(-500, -500, 0);
    }
}
