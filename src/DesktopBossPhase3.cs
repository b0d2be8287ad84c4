/*
 * Runs the third boss phase as a chain of brick-wall subphases taken from a parent object's
 * children. When one subphase ends, a short static-and-grayscale flicker plays and the next
 * subphase starts; the last one leads into an ending flicker. Every start resets visuals and fits
 * backgrounds to the screen in BeforePhaseStart, then calls StartBattleShared, which wires the
 * events once through Initialize, arms the cursor and runs a subphase. When the cursor runs out of
 * lives, LosePhase shows a game-over panel that leads to RestartBattle or GiveUpBattle. isRunning
 * decides whether running out of lives still counts as a loss.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

/// <summary>
/// Final phase of boss fight.
/// </summary>
public class DesktopBossPhase3 : MonoBehaviour
{
    /// <summary>
    /// Copied into the cursor's health on every start, so each start or restart begins with this
    /// many lives.
    /// </summary>
    public int initialHealth = 6;

    [SerializeField]
    private SpriteRenderer _glitchBackground;

    [SerializeField]
    private DesktopBossPhase3Cursor _cursor;

    [SerializeField]
    private Animator _phaseAnimator;

    [SerializeField]
    private GameObject _subphasesParent;

    [SerializeField]
    private CircuitShaderController _backgroundController;

    [SerializeField]
    private GameObject _gameOverGameObject;

    [SerializeField]
    private GameObject _transitionGameObject;

    [SerializeField]
    private Desktop4 _desktop4;

    [SerializeField]
    private Color _transitionScreenColor;

    [SerializeField]
    private Transform _blueScreenBackground;

    [SerializeField]
    private Fractal_3 _fractal3Glitch;

    [Header("SFX"), SerializeField]
    private PlaySoundMonoCommand _staticSFX;

    [SerializeField]
    private ChangeBackgroundMusic _phase3Music;

    // dependency injection
    [Inject]
    private VirtualDesktopManager _virtualDesktopManager;

    [Inject]
    private ScreenEffectsManager _screenEffectsManager;

    /// <summary>
    /// Subphases of the desktop phase.
    /// </summary>
    private FirewallSubphase[] _subphases;

    /// <summary>
    /// Current subphase.
    /// </summary>
    private FirewallSubphase _currentPhase;

    /// <summary>
    /// Is phase running.
    /// </summary>
    public bool isRunning { get; private set; }

    /// <summary>
    /// If phase is initialized.
    /// </summary>
    public bool isInitialized { get; private set; }

    /// <summary>
    /// Initializes phase. Executes on game start.
    /// </summary>
    public void Initialize()
    {
        // in case of double initializing
        if (isInitialized)
            return;

        // turn off windows mode
        _virtualDesktopManager.ExitDesktopMode();

        // initialize glitch background
        _glitchBackground.sharedMaterial = _glitchBackground.material;

        // initialize subphases
        _subphases = _subphasesParent.GetComponentsInChildren<FirewallSubphase>(true);
        // Subphases chain in child order: with three, index 0 ends into OnSubphaseEnd(1), index 1
        // into OnSubphaseEnd(2), and index 2 into OnPhaseEnd. Inactive children are included
        // because RunSubphase activates each one itself.
        for (int i = 0; i < _subphases.Length; i++)
        {
            // A per-iteration copy is needed because closures over the for variable share one i,
            // which would equal the array length by the time the events fire.
            var iterator = i;
            if (i < _subphases.Length - 1)
                _subphases[i].onAllBricksDestroyed.AddListener(() => StartCoroutine(OnSubphaseEnd(iterator + 1)));
            else
                _subphases[i].onAllBricksDestroyed.AddListener(OnPhaseEnd);
        }

        // subscribe to event
        _cursor.onLivesDepleted.AddListener(() =>
        {
            StartCoroutine(LosePhase());
        });

        // StartBattleShared calls Initialize on every start, so this flag is what keeps later
        // starts from adding duplicate listeners.
        isInitialized = true;
    }

    private void OnDisable()
    {
        // _OnPhaseEnd leaves the static looping, and GiveUpBattle deactivates this object, so this
        // is where that channel gets stopped.
        _staticSFX.DestroyChannel();
    }

    [ContextMenu("Phase end")]
    private void OnPhaseEnd()
    {
        StartCoroutine(_OnPhaseEnd());
    }

    /// <summary>
    /// Runs when phase 3 ends.
    /// </summary>
    private IEnumerator _OnPhaseEnd()
    {
        // stop box phase
        isRunning = false;

        _phase3Music.StopMusic(0f);

        _transitionGameObject.gameObject.SetActive(true);

        // Static on at grayscale 20, off at 0 after 0.25 s, then on again after 0.15 s; it is left
        // looping at grayscale 20.
        _staticSFX.CreateChannelLooped();
        _backgroundController.SetGrayscaleValue(20f);

        yield return new WaitForSeconds(0.25f);
        _staticSFX.DestroyChannel();

        _backgroundController.SetGrayscaleValue(0f);

        yield return new WaitForSeconds(0.15f);
        _staticSFX.CreateChannelLooped();

        _backgroundController.SetGrayscaleValue(20f);
    }

    /// <summary>
    /// Runs when subphase ends.
    /// </summary>
    private IEnumerator OnSubphaseEnd(int nextPhase)
    {
        // Flicker of about 1.5 s in total (0.25 + 0.125 + 0.125 + 1) with grayscale stepping 2, 0,
        // 20, 0 and the static ending off before the next subphase runs.
        _staticSFX.CreateChannelLooped();
        _backgroundController.SetTime(0f);
        _backgroundController.SetGrayscaleValue(2f);

        yield return new WaitForSeconds(0.25f);
        _staticSFX.DestroyChannel();

        _backgroundController.SetTime(10f);
        _backgroundController.SetGrayscaleValue(0f);

        yield return new WaitForSeconds(0.125f);
        _staticSFX.CreateChannelLooped();

        _backgroundController.SetTime(5f);
        _backgroundController.SetGrayscaleValue(20f);

        yield return new WaitForSeconds(0.125f);
        _staticSFX.DestroyChannel();

        _backgroundController.SetTime(15f);
        _backgroundController.SetGrayscaleValue(0f);

        yield return new WaitForSeconds(1f);
        // start new phase
        RunSubphase(nextPhase);
    }

    /// <summary>
    /// Starts subphase without animation.
    /// </summary>
    public void StartBattleInstant()
    {
        // Switches music here because on the animated path the music change comes from
        // TurnOffAllAnimationEvent instead.
        BeforePhaseStart();
        StartBattleShared(0);

        _phase3Music.ChangeMusic();
    }

    /// <summary>
    /// Starts battle, playing phase start animation.
    /// </summary>
    public void StartBattle()
    {
        BeforePhaseStart();

        gameObject.SetActive(true);

        StartCoroutine(_StartPhase());
    }

    /// <summary>
    /// Runs before phase start. Should set all sizes up.
    /// </summary>
    private void BeforePhaseStart()
    {
        _transitionGameObject.gameObject.SetActive(false);
        _backgroundController.SetGrayscaleValue(0f);
        // Brightness 1 is the value RunSubphase fades down from in the second and later subphases.
        _glitchBackground.sharedMaterial.SetFloat("_Brightness", 1f);

        ScaleToScreen(_glitchBackground.transform);
        ScaleToScreen(_transitionGameObject.transform);
        ScaleToScreen(_blueScreenBackground);
        ScaleToScreen(_fractal3Glitch.transform);
    }

    /// <summary>
    /// Starts battle animation of phase.
    /// </summary>
    public IEnumerator _StartPhase()
    {
        // Toggling the animator off and on resets it, so a repeated start plays the clip from its
        // beginning.
        _phaseAnimator.enabled = false;
        _phaseAnimator.enabled = true;
        _phaseAnimator.Play("Phase 3 start");

        Cursor.visible = false;
        // The battle begins 10 s after the clip starts, whatever the clip's length.
        yield return new WaitForSeconds(10f);

        StartBattleShared(0);
    }

    /// <summary>
    /// Shared initialization of every battle start.
    /// </summary>
    private void StartBattleShared(int initialPhase)
    {
        Initialize();

        _backgroundController.Unfreeze();
        _cursor.health = initialHealth;
        _cursor.canDestroyBricks = true;
        _cursor.Spawn();

        Cursor.visible = false;

        isRunning = true;
        RunSubphase(initialPhase);
    }

    public void RestartBattle()
    {
        StartCoroutine(_RestartBattle());
    }

    public IEnumerator _RestartBattle()
    {
        HideGameOver();
        yield return new WaitForSeconds(1f);

        _phase3Music.ChangeMusic();

        // Restarts at index 1, so the first subphase is not replayed and the background darkens
        // immediately.
        StartBattleShared(1);
    }

    /// <summary>
    /// Scales object according to screen.
    /// </summary>
    private void ScaleToScreen(Transform transformToScale)
    {
        // x is rebuilt from y and the aspect ratio while y is kept, so repeated calls give the
        // same result; y = 2 on 1920x1080 gives x ≈ 3.56.
        var aspectRatio = (float)Screen.width / Screen.height;
        transformToScale.localScale = new Vector3(transformToScale.localScale.y * aspectRatio, transformToScale.localScale.y, 1f);
    }

    /// <summary>
    /// Gives up the battle and returns to desktop.
    /// </summary>
    public void GiveUpBattle()
    {
        HideGameOver();

        // Only after the 3 s fade completes does the callback start the 0.25 s fade back,
        // deactivate this phase (running OnDisable) and return to desktop mode.
        _screenEffectsManager.FadeIn(_transitionScreenColor, 3f, 0f, () =>
        {
            _screenEffectsManager.FadeOut(_transitionScreenColor, 0.25f, 0f, null);
            gameObject.SetActive(false);
            _virtualDesktopManager.EnterDesktopMode();

            _desktop4.ReturnToDesktop(3);

            _screenEffectsManager.DissolveScreen();
        });
    }

    /// <summary>
    /// Runs subphase by index.
    /// </summary>
    private void RunSubphase(int index)
    {
        // LosePhase stops _currentPhase, so it must track the running subphase.
        _subphases[index].gameObject.SetActive(true);
        _subphases[index].RunPhase();
        _currentPhase = _subphases[index];

        // Later subphases tween brightness from 1 to 0.1 over 1 s; SetLink kills the tween if this
        // object is destroyed.
        if (index > 0)
            DOTween.To(() => 1f, value => _glitchBackground.sharedMaterial.SetFloat("_Brightness", value), 0.1f, 1f).SetEase(Ease.InOutSine).SetLink(gameObject);
    }

    /// <summary>
    /// Runs losing screen.
    /// </summary>
    private IEnumerator LosePhase()
    {
        // Running out of lives is ignored once the phase is not running, for example after
        // _OnPhaseEnd has cleared the flag.
        if (!isRunning)
            yield break;

        _phase3Music.StopMusic(3f);

        _currentPhase.StopPhase();
        _backgroundController.Freeze();
        DOTween.To(() => 0.1f, value => _glitchBackground.sharedMaterial.SetFloat("_Brightness", value), 1f, 1f).SetEase(Ease.InOutSine).SetLink(gameObject);

        yield return new WaitForSeconds(2.5f);

        // show losing screen
        _gameOverGameObject.SetActive(true);
        // Fetched after activation, because this call without the include-inactive flag returns
        // only active texts.
        var texts = _gameOverGameObject.GetComponentsInChildren<SuperTextMesh>();

        foreach (var text in texts)
        {
            // Each text keeps its RGB and fades from alpha 0 to 1 over 0.5 s; the buttons are
            // enabled after the 2.5 s wait.
            text.color = new Color(text.color.r, text.color.g, text.color.b, 0f);
            DOTween.To(() => 0f, value => text.color = new Color(text.color.r, text.color.g, text.color.b, value), 1, 0.5f).SetLink(gameObject);
        }

        foreach (var button in _gameOverGameObject.GetComponentsInChildren<Phase3LoseButtons>(true))
            button.enabled = true;
    }

    /// <summary>
    /// Hides game over window.
    /// </summary>
    private void HideGameOver()
    {
        StartCoroutine(_HideGameOver());
    }

    private IEnumerator _HideGameOver()
    {
        var texts = _gameOverGameObject.GetComponentsInChildren<SuperTextMesh>();

        foreach (var text in texts)
        {
            text.color = new Color(text.color.r, text.color.g, text.color.b, 0f);
            DOTween.To(() => 1f, value => text.color = new Color(text.color.r, text.color.g, text.color.b, value), 0, 0.5f).SetLink(gameObject);
        }

        // Buttons are disabled at once, while the panel itself is only deactivated after the 0.5 s
        // fade.
        foreach (var button in _gameOverGameObject.GetComponentsInChildren<Phase3LoseButtons>(true))
            button.enabled = false;

        yield return new WaitForSeconds(0.5f);
        _gameOverGameObject.SetActive(false);
    }

    public void TurnOnStaticAnimationEvent()
    {
        _staticSFX.CreateChannelLooped();
    }

    public void TurnOnBlueScreenAnimationEvent()
    {
        _staticSFX.DestroyChannel();
    }

    public void TurnOffAllAnimationEvent()
    {
        _staticSFX.DestroyChannel();
        // The animated start depends on this call for its music, since neither _StartPhase nor
        // StartBattleShared changes it.
        _phase3Music.ChangeMusic();
    }
}
