/*
 * Drives the scripted story sequences around the Booty boss stage, from the fall after the Lumi
 * Ofelia cutscene to the demo end screen. AddAllCommands maps Yarn command names to handler
 * methods, so dialogue scripts trigger most steps. Other steps start from scene events or from
 * inspector-wired callbacks. The player is moved through these steps in order: vortex fall, room 1
 * wake-up, room 2 dialogue, boss reveal, battle start, and finally a stage load. Each step locks
 * or unlocks player input and animation for the next one. Timing comes from DOTween sequences,
 * coroutines and screen-fade completion callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using DG.Tweening;
using Cinemachine;
using UnityEngine.Playables;
using TMPro;
public class BootyDialogueEvents : StageFunctions
{
    #region PostLumiOfelia
    [Header("Post Lumi Ofelia cutscene")]
    [SerializeField] private LumiOfelia1stCutscene _lumiOfelia1stCutscene;
    [SerializeField] private GameObject _vortexScene;
    [SerializeField] private StartDialogue postLumiOfeliaStartDialogue;
    [SerializeField] private SpriteRenderer _crack;
    [SerializeField] private SpriteRenderer _crackGradient;
    [SerializeField] private ParticleSystem _floorBreakParticleSystem;
    /// <summary>
    /// The player is parented here while _fallTimeline plays, so the timeline's animation of this
    /// proxy carries the player down.
    /// </summary>
    [SerializeField] private Transform _fallPlayerProxy;
    [SerializeField] private PlayableDirector _fallTimeline;

    [SerializeField] private AudioClip blinkSFX;
    [SerializeField] private AudioClip fallDownSFX;
    [SerializeField] private AudioClip tremorSFX;
    [SerializeField] private AudioClip hitFloorSFX;
    #endregion

    #region Prebooty
    [Header("Prebooty")]
    public GameObject smallBooty;
    /// <summary>
    /// stateA and stateB are the two scene versions that the transition coroutines flicker between
    /// before the swap.
    /// </summary>
    public GameObject stateA;
    public GameObject stateB;
    public Transform roomOneFloorPoint;
    public Animator shurikensAnimator;
    public GameObject bootyRoot;
    public GameObject bossWorldRoot;
    /// <summary>
    /// bootyAIRunner is not referenced in this class.
    /// </summary>
    public MonoStateRunner bootyAIRunner;

    public SpriteRenderer background;
    public BootyHead bootyHead;
    /// <summary>
    /// The reveal coroutine uses bootyMouths[0] and [1] and rotates them in opposite directions, so
    /// at least two entries are expected.
    /// </summary>
    [SerializeField] private Transform[] bootyMouths;
    [SerializeField]private AudioClip cashRegisterSound;
    [SerializeField]private TextMeshPro scoreText;

    [SerializeField] private GameObject pimpSuit;
    [SerializeField] private GameObject car;

    [SerializeField] private DialogueCharacter normalDialogueCharacter;

    [SerializeField] private GameObject room1;
    [SerializeField] private GameObject room2;

    [SerializeField] private StartDialogue room1StartDialogue;
    [SerializeField] private StartDialogue room2StartDialogue;
    /// <summary>
    /// These letters pop in one by one during the reveal, then vibrate and shrink away.
    /// </summary>
    [SerializeField] private TextMeshPro[] bigBootyLetters;
    [SerializeField] private PlaySoundMonoCommand longLaugh;
    [SerializeField] private AudioClip bootyRiser;

    #region SFX
    [Header("SFX")]
    [SerializeField] private AudioClip stateAtoBSwitchSound;
    [SerializeField] private AudioClip shurikensFlyBySound;
    [SerializeField] private AudioClip shurikensChainsawSound;
    [SerializeField] private AudioClip windLoopSFX;
    [SerializeField] private PlaySoundMonoCommand carEnterAudioSource;
    [SerializeField] private PlaySoundMonoCommand carEngineLoopAudioSource;
    [SerializeField] private PlaySoundMonoCommand carExitAudioSource;
    #endregion
    #endregion

    #region Battle
    [Header("Battle")]
    [SerializeField] private Transform _verticalBackground;
    #endregion

    #region PostBattle
    [Header("Post battle")]
    public UIFadeable endScreen;
    public PlayerCommands playerCommands;
    public ChangeBackgroundMusic demoEndsceneMusic;
    #endregion

    #region Zenject
    [Inject] DiContainer diContainer;
    [Inject] private ScreenEffectsManager screenEffectsManager;
    [Inject] private ScoreService _scoreManager;
    #endregion

    /// <summary>
    /// Set only by PlayWindLoop and cleared after the end-screen fade, so it is null before the
    /// wind starts and after it ends.
    /// </summary>
    private AudioManager.Channel _windChannel;

    public override IEnumerator InitializeStage(int entryIndex)
    {
        // Seeds a balance when there is none, so the score text always holds a number that
        // PayMoneyToBooty can parse back.
        if(_scoreManager.score <= 0)
        {
            _scoreManager.score = 5000;
        }
        scoreText.text = _scoreManager.score.ToString();

        yield break;
    }

    private void OnDestroy()
    {
        // The null check covers the cases where PlayWindLoop never ran or _TurnOnDemoEndscreen
        // already cleared the channel.
        _windChannel?.Destroy();
    }
    #region Commands

    /// <summary>
    /// Must run before dialogue reaches any of these commands. The strings are the command names
    /// that Yarn scripts use. GetComponentInParent also searches this object, so the Stage may sit
    /// here or on an ancestor.
    /// </summary>
    public void AddAllCommands()
    {
        Stage _stage = GetComponentInParent<Stage>();

        // This registers the overload that takes a completion callback, so the dialogue waits
        // until the flicker coroutine calls onComplete.
        _stage.AddYarnCommand("BootyDialogueTransition1", BootyDialogueTransition1);

        _stage.AddYarnCommand("FloorRumble", FloorRumble);
        _stage.AddYarnCommand("FloorBreaks", FloorBreak);
        _stage.AddYarnCommand("AfterFloorBreak", AfterFloorBreak);
        _stage.AddYarnCommand("Room1DialogueEnd", Room1DialogueEnd);

        _stage.AddYarnCommand("PayMoneyToBooty", PayMoneyToBooty);

        _stage.AddYarnCommand("SummonShurikens", SummonShurikens);
        _stage.AddYarnCommand("ShootShurikens", ShootShurikens);

        _stage.AddYarnCommand("StartBootyBattle", StartBootyBattle);

        _stage.AddYarnCommand("TurnOnPimp", TurnOnPimp);
        _stage.AddYarnCommand("TurnOnCar", TurnOnCar);

        _stage.AddYarnCommand("DriveCarOut", DriveCarOut);

        _stage.AddYarnCommand("TurnOnDemoEndscreen", TurnOnDemoEndscreen);

        _stage.AddYarnCommand("StartBattleNow", StartBattleNow);

        _stage.AddYarnCommand("PlayWindLoop", PlayWindLoop);
    }

    #endregion

    #region PostLumiFunctions
    /// <summary>
    /// Hands control back from the cutscene to a still player. Rendering is re-enabled, but input
    /// and automatic animation stay off while the posed player waits for dialogue.
    /// </summary>
    public void PostLumiOfeliaCutscene()
    {
        _lumiOfelia1stCutscene.RestoreLumiSprites();

        _player.transform.SetParent(null);
        _lumiOfelia1stCutscene.gameObject.SetActive(false);

        _player.characterRenderer.animationSystem.enabled = true;
        _player.characterRenderer.animationSystem.animator.enabled = true;
        _player.enabled = true;
        _player.canSetAnimations = false;
        _player.inputEnabled = false;
        _player.characterRenderer.animationSystem.SetAnimationByName("standSerious");
        _player.transform.position = new Vector3(0, -5.618f, 0);

        // Passing true finds the virtual camera even if its object is inactive, and the camera
        // cuts to it instead of blending.
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_lumiOfelia1stCutscene.GetComponentInChildren<CinemachineVirtualCamera>(true));

        _vortexScene.SetActive(true);

        // The fade colour is set to opaque black first, so the fade-out starts from a fully black
        // screen. The dialogue starts only when the fade finishes.
        _screenEffectsManager.SetFadeColor(new Color(0, 0, 0, 1));
        _screenEffectsManager.FadeOut(Color.black, 3, 0, () =>
        {
            postLumiOfeliaStartDialogue.RunDialogue();
        }
        );
    }

    public void OnBossFightBegins()
    {
        // The numbers 4 and 7 are passed straight through to the Stage.
        GetComponentInParent<Stage>().EnableResetBossButton(4, 7);
    }
    
    public void FloorRumble(string[] parameters)
    {
        _audioManager.PlaySoundOneShot(tremorSFX, 0.5f);
        Camera.main.GetComponent<CameraController>().ShakeScreenWeak();
        _crack.gameObject.SetActive(true);
    }

    /// <summary>
    /// The crack sprite is replaced by the gradient and debris particles, and the player is handed
    /// over to the fall timeline.
    /// </summary>
    public void FloorBreak(string[] parameters)
    {
        _crack.gameObject.SetActive(false);
        _crackGradient.gameObject.SetActive(true);
        _floorBreakParticleSystem.gameObject.SetActive(true);
        _audioManager.PlaySoundOneShot(tremorSFX, 0.5f);
        _audioManager.PlaySoundOneShot(fallDownSFX, 0.5f);
        // Parenting to the proxy at local zero lets the timeline move the player. Making the
        // rigidbody kinematic stops physics from pulling the player away from the proxy.
        _player.transform.parent = _fallPlayerProxy;
        _player.transform.localPosition = Vector2.zero;
        _player.characterMovementController.rigidbody.isKinematic = true;
        // The controller is switched off while emitting is forced on, so the trail keeps drawing
        // during the scripted fall.
        _player.characterRenderer.trailRendererController.enabled = false;
        _player.characterRenderer.trailRendererController.trailRenderer.emitting = true;
        _fallTimeline.enabled = true;

        _audioManager.StopMusic(3);

        // The landing thud plays 4 seconds after the break. SetLink kills this delay if this
        // object is destroyed first.
        DOTween.Sequence().AppendInterval(4).AppendCallback(() => {
            _audioManager.PlaySoundOneShot(hitFloorSFX, 0.5f);
        }).SetLink(gameObject);
    }

    public void AfterFloorBreak(string[] parameters)
    {
        StartRoom1Dialogue();
    }
    #endregion

    /// <summary>
    /// Lands the player in room 1 after the fall and plays a scripted wake-up. The reverse of
    /// FloorBreak happens first: the player is unparented and physics comes back on. Movement and
    /// collision stay off until the sequence ends.
    /// </summary>
    public void StartRoom1Dialogue()
    {
        _vortexScene.SetActive(false);

        room1.SetActive(true);
        // Unlike PostLumiOfeliaCutscene, this search finds only active cameras, so room1 must be
        // activated first.
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(room1.GetComponentInChildren<CinemachineVirtualCamera>());

        _player.transform.parent = null;
        _player.transform.position = roomOneFloorPoint.position;
        _player.characterMovementController.rigidbody.isKinematic = false;
        _player.characterRenderer.trailRendererController.enabled = true;
        _player.inputEnabled = false;
        _player.characterRenderer.animationSystem.enabled = true;
        _player.canSetAnimations = false;
        _player.characterMovementController.enabled = false;
        _player.characterMovementController.canProcessCollision = false;
        _player.characterRenderer.animationSystem.SetAnimationByName("facePlant");

        _screenEffectsManager.SetFadeColor(Color.black);

        _screenEffectsManager.FadeOut(Color.black, 3, 0f, () =>
        {
            // The player component stays off for the whole scripted sequence and is switched back
            // on only at its end.
            _player.enabled = false;
            Sequence sequence = DOTween.Sequence();
            // Using this object as the id lets other code find or kill the sequence through
            // DOTween by id.
            sequence.SetId(this);
            sequence.SetLink(gameObject);

            sequence.AppendInterval(0.5f);
            sequence.AppendCallback(()=> {
                _player.characterRenderer.animationSystem.SetAnimationByName("get up from faceplant");
            });
            // The dialogue starts 5.383 seconds after the fade ends: 0.5 + 3.0833 + 0.3833 +
            // 0.6167 + 0.7 + 0.1.
            sequence.AppendInterval(3.0833333f);
            sequence.AppendCallback(() =>
            {
                _audioManager.PlaySoundOneShot(blinkSFX, 0.5f);
            });
            sequence.AppendInterval(0.38333333f);
            sequence.AppendCallback(() =>
            {
                _audioManager.PlaySoundOneShot(blinkSFX, 0.5f);
            });
            sequence.AppendInterval(0.6166667f);

            sequence.AppendCallback(() =>
            {
                _player.characterRenderer.animationSystem.SetAnimationByName("jump");
                _audioManager.PlaySoundOneShot(_jumpSFX, 0.5f);

                // The hop rises 1.5 units in 0.35 s and falls back in 0.35 s. This 0.7 s total
                // matches the interval appended after this callback, so the player is re-enabled
                // once the hop has landed.
                Sequence sequence = DOTween.Sequence();
                sequence.Append(_player.transform.DOLocalMoveY(1.5f, 0.35f).SetEase(Ease.OutSine).SetRelative());
                sequence.Append(_player.transform.DOLocalMoveY(-1.5f, 0.35f).SetEase(Ease.InSine).SetRelative());
            });

            sequence.AppendInterval(0.7f);
            sequence.AppendCallback(()=>
            {
                _player.enabled = true;
                // The tween moved the transform directly, so the rigidbody is moved to the same
                // spot before physics resumes.
                _player.characterMovementController.rigidbody.MovePosition(_player.transform.position);
                _player.characterRenderer.idleAnimationName = "standSerious";
                _audioManager.PlaySoundOneShot(_landSFX, 0.5f);
                _player.characterRenderer.canSetAnimations = true;
                _player.characterMovementController.canProcessCollision = true;
                _player.characterMovementController.enabled = true;
                _player.characterRenderer.SetIdleAnimation();
            });
            sequence.AppendInterval(0.1f);
            sequence.AppendCallback(() =>
            {
                room1StartDialogue.RunDialogue();
            });
        });
    }

    private void Room1DialogueEnd(string[] parameters)
    {
        // Gives control back to the player once the room 1 dialogue ends.
        _player.canSetAnimations = true;
        _player.inputEnabled = true;
    }

    /// <summary>
    /// The collider belongs to the player, so the input controller is looked up on it or its
    /// parents. The room swap runs inside the fade-in callback, while the screen is fully covered.
    /// </summary>
    public void TransitionToRoom2(Collider2D playerCollider)
    {
        PlayerInputController player = playerCollider.GetComponentInParent<PlayerInputController>();

        screenEffectsManager.FadeIn(Color.black, 1, 0, ()=> {

            // The player is detached from any platform before room1 is deactivated, so the player
            // is not left parented to an object that is turned off.
            player.platformAttachable.DeattachPlatform();

            room1.SetActive(false);
            room2.SetActive(true);

            player.transform.position = new Vector2(0, -5.620001f);
            player.transform.eulerAngles = Vector3.zero;
            player.canSetAnimations = false;
            _player.inputEnabled = false;
            _player.characterRenderer.idleAnimationName = "standSerious";
            _player.characterRenderer.animationSystem.SetAnimationByName("standSerious");

            screenEffectsManager.FadeOut(Color.black, 1, 0.5f, () => {
                room2StartDialogue.RunDialogue();
            });
        });
    }

    public void BootyDialogueTransition1(string[] parameters, System.Action onComplete)
    {
        StartCoroutine(_BootyDialogueTransition1(onComplete));
    }

    /// <summary>
    /// Flickers stateA off and on with a switch sound. There are five 0.09 s waits, 0.45 s in
    /// total. Then stateB replaces it, and the dialogue resumes through onComplete.
    /// </summary>
    private IEnumerator _BootyDialogueTransition1(System.Action onComplete)
    {
        PlayerInputController player = diContainer.Resolve<PlayerInputController>();
        player.characterMovementController.enabled = false;
        // Movement is turned off so the 0.6 s slide to (0, -4) is not fought by the movement
        // controller.
        player.transform.DOMove(new Vector3(0, -4, player.transform.position.z), 0.6f);

        stateA.SetActive(false);
        _audioManager.PlaySoundOneShot(stateAtoBSwitchSound, 0.5f);
        yield return new WaitForSeconds(0.09f);
        stateA.SetActive(true);
        yield return new WaitForSeconds(0.09f);
        stateA.SetActive(false);
        _audioManager.PlaySoundOneShot(stateAtoBSwitchSound, 0.5f);
        yield return new WaitForSeconds(0.09f);
        stateA.SetActive(true);
        yield return new WaitForSeconds(0.09f);
        stateA.SetActive(false);
        _audioManager.PlaySoundOneShot(stateAtoBSwitchSound, 0.5f);
        yield return new WaitForSeconds(0.09f);
        // smallBooty is reparented under stateB before stateB is shown, so it stays visible after
        // stateA is left off.
        smallBooty.transform.SetParent(stateB.transform);
        stateB.SetActive(true);
        player.characterMovementController.enabled = true;
        onComplete.Invoke();
    }

    /// <summary>
    /// The current balance is read from the displayed text, not from the score service. A parameter
    /// ending in % takes that share of the balance. Any other value subtracts that amount. For
    /// example, with 5000, "20%" gives 5000 - 5000*20/100 = 4000, and "1500" gives 3500.
    /// </summary>
    public void PayMoneyToBooty(string[] parameters)
    {
        int score = int.Parse(scoreText.text) ;
        _audioManager.PlaySoundOneShot(cashRegisterSound, 0.4f);

        int finalValue = 0;
        if (parameters[0].Contains("%"))
        {
            // The multiplication happens before the integer division, so for 999 at "10%" the cut
            // is 9990/100 = 99.
            finalValue = score - score * int.Parse(parameters[0].Replace("%", "")) / 100;
        }
        else
        {
            finalValue = score - int.Parse(parameters[0]);
        }

        // The local score counts down over 1 second and the text is refreshed on each update. The
        // service is only written once, when the tween completes.
        DOTween.To(()=>score, (value)=> score = value, finalValue, 1f)
            .OnUpdate(()=> scoreText.text = score.ToString())
            .OnComplete(()=> { _scoreManager.score = finalValue; })
            .SetLink(gameObject);
    }

    public void SummonShurikens(string[] parameters)
    {
        _audioManager.PlaySoundOneShot(shurikensChainsawSound, 0.4f);
        shurikensAnimator.gameObject.SetActive(true);
        shurikensAnimator.Play("Patron shurikens enter");
    }

    public void ShootShurikens(string[] parameters)
    {
        _audioManager.PlaySoundOneShot(shurikensFlyBySound, 0.4f);
        shurikensAnimator.gameObject.SetActive(true);
        shurikensAnimator.Play("Patron shurikens attack");
    }

    public void StartBootyBattle(string[] parameters)
    {
        // This calls the parameterless overload, which is the boss reveal, not the
        // stateA-to-stateB flicker used by BootyDialogueTransition1.
        StartCoroutine(_BootyDialogueTransition1());
    }

    public void TurnOnPimp(string[] parameters)
    {
        normalDialogueCharacter.RemoveDialogueCharacter();
        pimpSuit.SetActive(true);
    }

    public void TurnOnCar(string[] parameters)
    {
        car.SetActive(true);
        carEnterAudioSource.CreateChannel();
        // The engine loop is delayed by the length of the enter clip, so it begins as the enter
        // sound ends.
        carEngineLoopAudioSource.CreateChannelLoopedDelay(carEnterAudioSource.clip.length);
    }

    public void DriveCarOut(string[] parameters)
    {
        car.transform.SetParent(null);
        car.GetComponent<Animator>().enabled = true;

        carEnterAudioSource.DestroyChannel();
        // Stopping the loop's coroutines cancels a delayed start that has not fired yet, before
        // its channel is destroyed.
        carEngineLoopAudioSource.StopAllCoroutines();
        carEngineLoopAudioSource.DestroyChannel();
        carExitAudioSource.PlaySound();

        // The Animator is paused so that its animation does not override the 360° spin and the
        // 4-unit hop, up and back down. It is re-enabled when the fall completes.
        smallBooty.GetComponent<Animator>().enabled = false;
        smallBooty.transform.DORotate(new Vector3(0,0,360), 1.5f, RotateMode.LocalAxisAdd).SetEase(Ease.OutSine);
        smallBooty.transform.DOMoveY(4, 0.75f).SetRelative().SetEase(Ease.OutSine).OnComplete(() => {
            smallBooty.transform.DOMoveY(-4, 0.75f).SetRelative().SetEase(Ease.InSine).OnComplete(() => {
                smallBooty.GetComponent<Animator>().enabled = true;
            });
        });
    }

    #region BootyFight
    
    /// <summary>
    /// Runs the boss reveal. After a stateB flicker, the boss world appears in black silhouette and
    /// slides down for 15 seconds while the background pulses. It then regains its colours and the
    /// head laughs with the title letters. Finally it fires prebattleDialogueEvent.
    /// </summary>
    private IEnumerator _BootyDialogueTransition1()
    {
        shurikensAnimator.gameObject.SetActive(false);
        _player.characterRenderer.idleAnimationName = "standEyeShadow";
        PlayerInputController player = diContainer.Resolve<PlayerInputController>();

        player.characterMovementController.platformAttachable.DeattachPlatform();
        player.transform.DOMove(new Vector3(0, -4, player.transform.position.z), 0.6f);

        stateA.SetActive(false);
        stateB.SetActive(false);
        _audioManager.PlaySoundOneShot(stateAtoBSwitchSound, 0.4f);
        yield return new WaitForSeconds(0.09f);

        stateB.SetActive(true);
        yield return new WaitForSeconds(0.09f);

        stateB.SetActive(false);
        _audioManager.PlaySoundOneShot(stateAtoBSwitchSound, 0.4f);
        yield return new WaitForSeconds(0.09f);

        stateB.SetActive(true);
        yield return new WaitForSeconds(0.09f);

        stateB.SetActive(false);
        _audioManager.PlaySoundOneShot(stateAtoBSwitchSound, 0.4f);
        yield return new WaitForSeconds(0.09f);

        // Both swaps go through the parents: the object holding bootyRoot is shown and the object
        // holding stateB is hidden.
        bootyRoot.transform.parent.gameObject.SetActive(true);
        stateB.transform.parent.gameObject.SetActive(false);

        List<OriginalColorData> renderers = new List<OriginalColorData>();
        // Only this first search includes inactive children. The sprite-shape and boss-world
        // searches collect active renderers only, so those inactive objects keep their own
        // colours.
        SpriteRenderer[] rendererArray = bootyRoot.GetComponentsInChildren<SpriteRenderer>(true);
        UnityEngine.U2D.SpriteShapeRenderer[] spriteSahepArray = bootyRoot.GetComponentsInChildren<UnityEngine.U2D.SpriteShapeRenderer>();
        SpriteRenderer[] rendererArray2 = bossWorldRoot.GetComponentsInChildren<SpriteRenderer>();
        foreach (SpriteRenderer renderer in rendererArray)
        {
            renderers.Add(new OriginalColorData() { renderer = renderer, originalColor = renderer.color });
        }
        foreach (UnityEngine.U2D.SpriteShapeRenderer renderer in spriteSahepArray)
        {
            renderers.Add(new OriginalColorData() { renderer = renderer, originalColor = renderer.color });
        }
        foreach (SpriteRenderer renderer in rendererArray2)
        {
            renderers.Add(new OriginalColorData() { renderer = renderer, originalColor = renderer.color });
        }

        foreach (var rendererData in renderers)
        {
            // OriginalColorData stores the base Renderer, which has no colour property, so each
            // entry is cast to its concrete type before tinting.
            SpriteRenderer s = rendererData.renderer as SpriteRenderer;

            if(s!= null)
            {
                s.color = Color.black;
            }
            else
            {
                (rendererData.renderer as UnityEngine.U2D.SpriteShapeRenderer).color = Color.black;
            }
        }

        int duration = 15;

        // The boss starts 11.5 units up and reaches y = 0 after the 15-second duration.
        bootyRoot.transform.position = new Vector3(0, 11.5f, bootyRoot.transform.position.z);
        bootyRoot.transform.DOMoveY(0, duration);

        var riserSound = _audioManager.CreateNewChannel(bootyRiser, loop: true, destroyAfter: true);
        riserSound.UpdateCurrentVolume(0.3f);

        // Each yoyo loop lasts 1 second, and 16 loops cover the 15-second descent plus one. An
        // even loop count ends the yoyo back on the original background colour.
        background.DOColor(new Color(0.6627451f, 0.12941177f, 0.48235294f), 1).SetLoops(duration+1, LoopType.Yoyo);
        // The wait is 17 seconds, so the descent and the pulsing have both finished before the
        // colours return.
        yield return new WaitForSeconds(duration+2);

        float duration2 = 1;

        foreach (var rendererData in renderers)
        {
            SpriteRenderer s = rendererData.renderer as SpriteRenderer;
            if (s != null)
            {
                s.DOColor(rendererData.originalColor, duration2);
            }
            else
            {
                // Sprite-shape renderers get a generic tween through getter and setter delegates,
                // because the colour shortcut used above is only called on SpriteRenderer.
                DOTween.To(() => (rendererData.renderer as UnityEngine.U2D.SpriteShapeRenderer).color, value => (rendererData.renderer as UnityEngine.U2D.SpriteShapeRenderer).color = value, rendererData.originalColor, duration2);
            }
        }

        bootyHead.currentFrameIndex = 0;
        yield return new WaitForSeconds(duration2+1);
        bootyHead.currentFrameIndex = 1;

        // Each swing lasts 1/6 s and there are 42 yoyo loops, so the mouths flap for 7 seconds.
        // The even loop count leaves them at their starting rotation.
        bootyMouths[0].DOLocalRotate(new Vector3(0, 0, -60), 1.0f / 6.0f).SetLoops(6 * 7, LoopType.Yoyo).SetEase(Ease.OutSine);
        bootyMouths[1].DOLocalRotate(new Vector3(0, 0, 60), 1.0f / 6.0f).SetLoops(6 * 7, LoopType.Yoyo).SetEase(Ease.OutSine);

        longLaugh.PlaySound();

        TextMeshPro[] bigBootysShown = bigBootyLetters;
        for (int x = 0; x < bigBootysShown.Length; x++)
        {
            var letter = bigBootysShown[x];
            letter.gameObject.SetActive(true);
            // Each letter pops from 1.5 times its own x-scale down to that scale in 0.2 s. A new
            // letter starts every 0.25 s, so n letters take n × 0.25 s.
            letter.transform.DOScale(letter.transform.localScale.x, 1.0f / 5f).From(letter.transform.localScale.x * 1.5f, true).SetEase(Ease.OutSine);
            yield return new WaitForSeconds(1.0f / 4.0f);
        }

        bigBootysShown = null;

        yield return new WaitForSeconds(2);

        foreach (TextMeshPro letter in bigBootyLetters)
        {
            Vibrator vibrator = letter.GetComponent<Vibrator>();
            // Vector2 is a struct, so the setter edits this local copy and assigns it back whole.
            // Both axes ramp to 0.5 over 1 second while the getter reads only x.
            Vector2 vibrationStrengh = default(Vector2);

            DOTween.To(() => vibrator.vibrationStrengh.x, value => {
                vibrationStrengh.x = value;
                vibrationStrengh.y = value;
                vibrator.vibrationStrengh = vibrationStrengh;
            }, 0.5f, 1);

            letter.transform.DOScale(0, 1).OnComplete(() => { letter.gameObject.SetActive(false); });
        }

        yield return new WaitForSeconds(2.75f);

        bootyHead.currentFrameIndex = 0;
        riserSound.Destroy();
        yield return new WaitForSeconds(1);

        // The dialogue wired to this event is expected to end with StartBattleNow.
        prebattleDialogueEvent.Invoke();
    }

    #endregion

    #region AfterBossBattle
    
    /// <summary>
    /// Ends the pre-battle lock. The camera follows the player, input and automatic animation come
    /// back, the head starts cycling frames, and listeners start the fight.
    /// </summary>
    public void StartBattleNow(string[] parameters)
    {
        Camera.main.GetComponent<CameraController>().AddCameraTarget(_player.transform);
        playerCommands.ToggleInput(true);
        _player.characterRenderer.idleAnimationName = "stand";
        _player.canSetAnimations = true;
        bootyHead.StartChangingHeadFrames();
        startBattleEvent.Invoke();
    }
    public UnityEvent prebattleDialogueEvent;
    public UnityEvent startBattleEvent;

    public void AttachVerticalBackgroundToCamera()
    {
        _verticalBackground.gameObject.SetActive(true);
        _verticalBackground.transform.parent = Camera.main.transform;
        // As a child of the camera, the background follows it at a fixed local z of 30.
        _verticalBackground.transform.localPosition = new Vector3(0, 0, 30);
    }

    private void TurnOnDemoEndscreen(string[] parameters)
    {
        StartCoroutine(_TurnOnDemoEndscreen());
    }

    /// <summary>
    /// Expects PlayWindLoop to have run, since _windChannel is dereferenced without a null check.
    /// Clearing the field afterwards keeps OnDestroy from using the fading channel again.
    /// </summary>
    private IEnumerator _TurnOnDemoEndscreen()
    {
        _audioManager.FadeVMusicVolume(0, 3);
        _windChannel.FadeVolumeAndDestroy(0, 3);
        _windChannel = null;

        screenEffectsManager.FadeIn(Color.black, 4, 0, () =>
        {
            StoryModeManager.StoryModeData data = new StoryModeManager.StoryModeData();
            // The stage load happens only inside the fade callback, after the screen is black. It
            // loads stage index 6, entry 0, for one player.
            data.stageIndex = 6; data.entryIndex = 0; data.numberOfPlayers = 1;
            _storyModeManager.LoadStage(data);
        });

        yield return new WaitForSeconds(3);
    }
    #endregion

    public void PlayWindLoop()
    {
        _audioManager.StopMusic(3);

        // The channel starts at its initial volume and fades to 0.2 over 3 seconds, and looping is
        // set on its audio source directly.
        _windChannel = _audioManager.CreateNewChannel(windLoopSFX);
        _windChannel.FadeVolume(0.2f, 3f);
        _windChannel.audioSource.loop = true;
    }

    /// <summary>
    /// Pairs each renderer with the colour it had before the blackout, so the reveal can tween it
    /// back.
    /// </summary>
    private class OriginalColorData
    {
        public Renderer renderer;
        public Color originalColor;
    }

    /// <summary>
    /// Lets the boss reveal run from the component's context menu. room1 is hidden first so it does
    /// not show over the reveal.
    /// </summary>
    [ContextMenu("_BootyDialogueTransition1")]
    public void DEBUG()
    {
        room1.gameObject.SetActive(false);
        StartCoroutine(_BootyDialogueTransition1());
    }
}
