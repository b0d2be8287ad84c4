/*
 * Runs the second boss phase as a loop of attacks, each followed by a desktop-breaking break.
 * StartPhase or StartPhaseInstant resets health and builds a damage grid with one slot per attack,
 * then StartAttack enables one attack's lasers and popup windows. AttackOnUpdate then ticks those
 * lasers every physics step. Lasers hitting Lumi drain health, and reaching zero starts the lose
 * sequence. A long enough stretch without hits stops the attack and runs
 * EnterBreakingDesktopSubphase until the break manager's goal is met. Control then returns to
 * StartAttack with the next index, or hands over to phase three after the last attack.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Yarn.Unity;
using Zenject;

public class DesktopBossPhaseTwo : MonoBehaviour
{
    /// <summary>
    /// Holds one attack's parts, collected once by Initialize from one child of the attacks root.
    /// </summary>
    [System.Serializable]
    public class AttackData
    {
        public DesktopPhase2Laser[] lasers;
        public LumiDefenderPopupController[] windows;
    }

    [Header("References")]
    [SerializeField] private DesktopBigLumi _bigLumi;
    [SerializeField] private Transform _attacksRoot;
    [SerializeField] private Image _filledHealthImage;
    [SerializeField] private StartDialogue _dialogueStarter;
    [SerializeField] private DesktopHammer _desktopHammer;
    [SerializeField] private GameObject _energyBall;
    [SerializeField] private DesktopBreakManager _desktopBreakManager;
    [SerializeField] private GameObject _maskedScene;
    [SerializeField] private SpriteRenderer _maskedSpriteRenderer;
    [SerializeField] private DesktopBossPhase3 _phase3;
    [SerializeField] private Material laserMaterial;
    
    [Header("Settings")]
    public float damagePercentPerHit = .01f;
    public float timeWithoutTakingDamageUntilPhaseProgresses = 3;
    public float laserUVSpeed = .5f;
    
    [Header("SFX")]
    [SerializeField] private PlaySoundMonoCommand _handEnterSFX;
    [SerializeField] private PlaySoundMonoCommand _lumiEntersScreenSFX;
    [SerializeField] private PlaySoundMonoCommand _laserLoopSFX;
    [SerializeField] private PlaySoundMonoCommand _hammerEnergyBubbleAppearsSFX;
    [SerializeField] private AudioClip _hittingLaserAudioClip;

    [Header("Music")]
    [SerializeField] private ChangeBackgroundMusic _phase2Music;
    [SerializeField] private ChangeBackgroundMusic _destroyedBackgroundMusic;
    
    public UnityEvent onBattleStart;
    public UnityEvent onLose;
    public UnityEvent onWin;

    [Inject] private VirtualDesktopManager _virtualDesktopManager;
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private VariableStorageBehaviour _variableStorage;
    [Inject] private MetaMenu _metaMenu;
    [Inject] private DebugMenu _debugMenu;

    /// <summary>
    /// Shared hit buffer of 64 entries that every laser reuses through ref, so no new array is
    /// created per tick.
    /// </summary>
    private RaycastHit2D[] _raycastHits;
    private AttackData[] _attacks;

    public float currentHealth { get; private set; }
    public int currentAttackIndex { get; private set; }
    public bool isRunning { get; private set; }

    public YarnDialogueUIRouter dialogueRouter => (YarnDialogueUIRouter)_dialogueRunner.dialogueUI;

    public bool isInitialized { get; private set; }
    public float timeSinceLastDamageTaken { get; private set; }

    /// <summary>
    /// Process IDs of the popup windows opened for the current attack. They are handed to each
    /// laser tick and cleared at each StartAttack.
    /// </summary>
    private HashSet<int> _lumiDeffenderProcessIDs = new HashSet<int>();
    private List<AudioManager.Channel> _hittingLaserChannels = new List<AudioManager.Channel>();
    private Vector3 _initialHammerPos;

    private void Awake()
    {
        _maskedScene.SetActive(false);
        _bigLumi.gameObject.SetActive(false);
        laserMaterial.mainTextureOffset = Vector2.zero;
    }

    /// <summary>
    /// Runs once, guarded by isInitialized, on the first phase start. Each child of _attacksRoot
    /// becomes one AttackData in child order, so the attack index equals the child index. Popup
    /// sprites are hidden here because the real desktop windows opened in StartAttack stand in for
    /// them.
    /// </summary>
    private void Initialize()
    {
        if (isInitialized)
            return;

        _raycastHits = new RaycastHit2D[64];
        _attacks = new AttackData[_attacksRoot.childCount];
        for (int i = 0; i < _attacksRoot.childCount; i++)
        {
            var attackInTheEditor = _attacksRoot.GetChild(i);
            var attack = new AttackData();
            _attacks[i] = attack;
            attack.lasers = attackInTheEditor.GetComponentsInChildren<DesktopPhase2Laser>(true);
            var popups = attackInTheEditor.GetComponentsInChildren<LumiDefenderPopupController>(true);
            for (int popupIndex = 0; popupIndex < popups.Length; popupIndex++)
                popups[popupIndex].GetComponent<SpriteRenderer>().enabled = false;
            attack.windows = popups;
        }

        _bigLumi.transform.position = GetBigLumiPosition();

        _desktopHammer.onHitDesktop.AddListener(OnPlayerHitDesktop);
        _initialHammerPos = _desktopHammer.transform.position;
        
        // Stretches the masked sprite so its width is its height times the screen aspect ratio.
        // For example, a height scale of 10 on a 16:9 screen gives a width of about 17.8.
        var ratio = (float)Screen.width / Screen.height;

        _maskedSpriteRenderer.transform.localScale = new Vector3(_maskedSpriteRenderer.transform.localScale.y * ratio,
            _maskedSpriteRenderer.transform.localScale.y, 1);

        // Yarn commands are registered here, so they exist only once a phase start has called
        // Initialize.
        GetComponentInParent<Stage>().AddYarnCommand("AllowBigLumiToOpenMenu", (DialogueRunner.CommandHandler)AllowBigLumiToOpenMenu);
        GetComponentInParent<Stage>().AddYarnCommand("StartSecondPhase", StartPhase);
        GetComponentInParent<Stage>().AddYarnCommand("StartSecondPhaseInstant", StartPhaseInstant);
        isInitialized = true;
    }

    public void StartPhaseInstant()
    {
        gameObject.SetActive(true);
        StartPhaseShared();
        _bigLumi.gameObject.SetActive(true);
        _virtualDesktopManager.taskbarSpritemaskEnabled = true;
        _phase2Music.ChangeMusic();
        ShowEnergyBall();
        StartAttack(0);
        onBattleStart.Invoke();
    }

    public void StartPhase()
    {
        gameObject.SetActive(true);
        StartCoroutine(_StartPhase());
    }

    /// <summary>
    /// Animated start: it waits out the entrance animation, sound cues and the Phase2 dialogue
    /// before the first attack. The waits add up to about 13 seconds after StartPhaseShared.
    /// </summary>
    private IEnumerator _StartPhase()
    {
        StartPhaseShared();
        yield return new WaitForSeconds(2);
        
        _bigLumi.gameObject.SetActive(true);

        _virtualDesktopManager.taskbarSpritemaskEnabled = true;

        // animate in
        _bigLumi.GetComponent<Animator>().Play("Lumi enters screen");
        _handEnterSFX.CreateChannelLooped();
        _handEnterSFX.DestroyChannelFade(2.75f);
        yield return new WaitForSeconds(3.86f);
        _lumiEntersScreenSFX.PlaySound();
        yield return new WaitForSeconds(1.14f);
        yield return new WaitForSeconds(2);
        
        _dialogueStarter.RunDialogueFromNode("Phase2");
        _phase2Music.ChangeMusic();
        yield return new WaitForSeconds(2);
        ShowEnergyBall();
        StartAttack(0);
        onBattleStart.Invoke();
    }

    public void StopPhase()
    {
    }

    /// <summary>
    /// Shared setup for both start paths. It resets health to full and creates the break grid sized
    /// by the attack count. It also disables Lumi's click menu for the fight.
    /// </summary>
    void StartPhaseShared()
    {
        Initialize();
        
        _variableStorage.SetValue("$currentPhase", 2);

        _virtualDesktopManager.forceSetTopmost = false;
        _windowController.SetTopmost(false);
        
        currentHealth = 1;
        UpdateHealthBar();

        _desktopBreakManager.CreateNewMatrix(_attacks.Length);
        
        AllowBigLumiToOpenMenu(false);
    }

    public void StartAttack(int index)
    {
        // Converts the popup's transform into a real desktop window rectangle. localScale is
        // treated as its world size, so half of it on each side gives the edges. Top adds y
        // because Unity screen y grows upward.
        void SetupWindow(LumiDefenderPopupController window)
        {
            var windowInMatrixPos = new ExtendedWindowController.Rect()
            {
                Left = (int) Camera.main.WorldToScreenPoint(window.transform.position - new Vector3(window.transform.localScale.x, 0, 0) * .5f).x,
                Right = (int) Camera.main.WorldToScreenPoint(window.transform.position + new Vector3(window.transform.localScale.x, 0, 0) * .5f).x,
                Top = (int) Camera.main.WorldToScreenPoint(window.transform.position + new Vector3(0, window.transform.localScale.y, 0) * .5f).y,
                Bottom = (int) Camera.main.WorldToScreenPoint(window.transform.position - new Vector3(0, window.transform.localScale.y, 0) * .5f).y,
            };
            
            var windowInScreenSpace = _windowController.ConvertRectFromUnityScreenSpaceToDesktopSpace(windowInMatrixPos, false);

            var data = new LumiDefenderPopupController.PopupData()
            {
                randomTitleNumber = Random.Range(0, 9999),
                posX = windowInScreenSpace.Left,
                posY = windowInScreenSpace.Top,
                sizeX = windowInScreenSpace.Width,
                sizeY = windowInScreenSpace.Height
            };

            // Once the window exists, its process ID is recorded so the lasers can tell Lumi's
            // defender windows apart.
            window.Open(data, desktopWindow =>
            {
                _lumiDeffenderProcessIDs.Add(desktopWindow.process.Id);
                desktopWindow.ToggleTrigger(true);
            });
        }

        // Resets per-attack state before enabling the attack. The damage timer starts at zero, so
        // the no-damage countdown restarts with each attack.
        isRunning = true;
        currentAttackIndex = index;
        _hittingLaserChannels.Clear();
        _lumiDeffenderProcessIDs.Clear();
        timeSinceLastDamageTaken = 0;
        _attacksRoot.GetChild(currentAttackIndex).gameObject.SetActive(true);
        var attack = _attacks[index];
        foreach (var laser in attack.lasers)
            laser.InitializeLaser(ref _raycastHits);
        
        _laserLoopSFX.CreateChannelLooped();
        foreach (var window in attack.windows)
            SetupWindow(window);

        _bigLumi.PlayHoldEnergyAnimation();
        
        StartCoroutine(AttackOnUpdate(attack));
    }

    /// <summary>
    /// Per-physics-step loop for one attack. Any laser hitting Lumi resets the no-damage timer.
    /// Each laser that misses adds the frame's delta time, and progression triggers once the timer
    /// reaches timeWithoutTakingDamageUntilPhaseProgresses. The loop ends either there, through
    /// yield break, or when isRunning turns false.
    /// </summary>
    IEnumerator AttackOnUpdate(AttackData attack)
    {
        var wait = new WaitForFixedUpdate();
        while (isRunning)
        {
            for (int i = 0; i < attack.lasers.Length; i++)
            {
                var laser = attack.lasers[i];
                laser.Tick(ref _raycastHits, _lumiDeffenderProcessIDs);
                
                if (laser.isHittingLumi)
                {
                    LoseHealth();
                    timeSinceLastDamageTaken = 0;
                }
                else
                {
                    timeSinceLastDamageTaken += Time.deltaTime;
                    if (timeSinceLastDamageTaken >= timeWithoutTakingDamageUntilPhaseProgresses)
                    {
                        StopAttack();
                        StartCoroutine(EnterBreakingDesktopSubphase());
                        yield break;
                    }
                }
            }
            
            // Scrolls the shared laser material horizontally to animate the beams. Awake resets
            // the offset to zero.
            laserMaterial.mainTextureOffset += new Vector2(laserUVSpeed * Time.deltaTime, 0);
            yield return wait;
        }
    }

    /// <summary>
    /// Break between attacks. The hammer re-enters and follows the mouse, while Lumi keeps hitting
    /// the desktop until the break manager reports its goal reached.
    /// </summary>
    IEnumerator EnterBreakingDesktopSubphase()
    {
        yield return new WaitForSeconds(1);
        
        HideEnergyBall();
        
        _desktopHammer.transform.position = _initialHammerPos;
        _desktopHammer.EnterAnimation();

        yield return new WaitForSeconds(2);

        // Tweens a 0 to 1 factor over one second. Each step re-reads the mouse, so the hammer
        // eases from its start toward the cursor even while the cursor moves, then hands off to
        // the hammer loop.
        DOTween.To(() => 0f, lerpValue =>
        {
            Vector3 mousePosOnScreen = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
            mousePosOnScreen.z = _desktopHammer.transform.position.z;
            _desktopHammer.transform.position = Vector3.Lerp(_initialHammerPos, mousePosOnScreen, lerpValue);
        }, 1f, 1).SetEase(Ease.InOutSine).OnComplete(_desktopHammer.ActivateHammerLoop);

        // The hammer instructions play only while the story variable is still false.
        if (_variableStorage.GetValue("$hasBeenInstructedAboutHammer").AsBool == false)
        {
            _dialogueStarter.RunDialogueFromNode("HammerInstructions");
        }

        _maskedScene.SetActive(true);
        _desktopBreakManager.StartBreakSubphase();

        while (_desktopBreakManager.hasReachedNextGoal == false)
        {
            // Each Lumi hit breaks a batch of random points. Lumi flips sides between hits and is
            // reset unflipped once the goal is met.
            yield return _bigLumi.PlayHitDesktopAnimation(() =>
            {
                _desktopBreakManager.DestroyMultipleRandomPoints();
            });

            if (_desktopBreakManager.hasReachedNextGoal == false)
                _bigLumi.Flip();
        }
        _bigLumi.Flip(false);

        yield return new WaitForSeconds(1);
        
        // With three attacks, indices 0 and 1 lead to another attack, and after index 2 the
        // phase-three transition runs.
        if (currentAttackIndex < _attacks.Length - 1)
        {
            _energyBall.SetActive(true);
            ShowEnergyBall();
            StartAttack(currentAttackIndex + 1);
        }
        else
        {
            StartCoroutine(TransitionToPhase3());
        }
    }

    private void ShowEnergyBall()
    {
        _energyBall.SetActive(true);
        _energyBall.transform.localScale = Vector3.zero;
        _energyBall.transform.DOScale(Vector2.one, 1).SetEase(Ease.InElastic).SetLink(_energyBall);
        _hammerEnergyBubbleAppearsSFX.PlaySoundDelayed(.6f);
        
    }
    
    private void HideEnergyBall()
    {
        _energyBall.transform.DOScale(Vector2.zero, 1).SetEase(Ease.InElastic).SetLink(_energyBall).OnComplete(() => _energyBall.SetActive(false));
    }

    /// <summary>
    /// Editor and debug shortcut. It cancels this component's running coroutines, including the
    /// attack loop and break subphase, and jumps to the win sequence.
    /// </summary>
    [ContextMenu("Force win")]
    public void ForceTransition()
    {
        StopAllCoroutines();
        StartCoroutine(TransitionToPhase3());
    }

    /// <summary>
    /// Win sequence. After the final hit it flips the mask interaction to reveal the scene outside
    /// the mask while the desktop shatters. After four seconds it starts phase three, restores the
    /// mask mode and deactivates this object.
    /// </summary>
    IEnumerator TransitionToPhase3()
    {
        _phase2Music.StopMusic(3);
        yield return _bigLumi.PlayFinalHitAnimation();
        
        onWin.Invoke();

        _maskedSpriteRenderer.maskInteraction = SpriteMaskInteraction.VisibleOutsideMask;
        _desktopBreakManager.DestroyEntireDesktop();
        _bigLumi.gameObject.SetActive(false);
        
        _destroyedBackgroundMusic.ChangeMusic();
        _metaMenu.CloseMenu();

        yield return new WaitForSeconds(4);
        
        _destroyedBackgroundMusic.StopMusic(0);
        
        _phase3.StartBattle();
        _maskedSpriteRenderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
        gameObject.SetActive(false);
    }

    void OnPlayerHitDesktop(Vector2 screenPos)
    {
        _desktopBreakManager.DestroyPoint(screenPos);
    }

    /// <summary>
    /// Drains damagePercentPerHit per hitting laser per tick, unless god mode is on. With the
    /// default 0.01, full health lasts 100 such hits. Health is clamped at zero, and the isRunning
    /// check keeps the lose sequence from starting twice.
    /// </summary>
    void LoseHealth()
    {
        if (_debugMenu.isGodModeActive)
        {
            return;
        }
        
        currentHealth = Mathf.Max(0, currentHealth - damagePercentPerHit);
        UpdateHealthBar();

        if (currentHealth == 0 && isRunning)
        {
            StartCoroutine(_LoseFight());
        }
    }

    IEnumerator _LoseFight()
    {
        // Setting this first ends the AttackOnUpdate loop at its next check.
        isRunning = false;

        _phase2Music.StopMusic(3);
        
        onLose.Invoke();
        StopAttack(); // stop current attack

        // destroy the screen
        _desktopBreakManager.ClearExistingScreenDamageAnimated();
        HideEnergyBall();
        
        // play lose animation
        yield return new WaitForSeconds(2);

        // The position read before the defeat animation and vibration start is written back after
        // a quarter second.
        var lumiPos = _bigLumi.transform.position;
        _bigLumi.GetComponent<Animator>().Play("defeated");
        _bigLumi.gameObject.GetComponent<Vibrator>().vibrationStrengh = new Vector2(.05f, .05f);
        yield return new WaitForSeconds(.25f);
        _bigLumi.transform.position = lumiPos;
        yield return new WaitForSeconds(1);

        _dialogueStarter.RunDialogueFromNode("LosePhase2");
    }

    /// <summary>
    /// Disables the current attack's objects, closes its windows and stops the laser loop sound. It
    /// does not change isRunning.
    /// </summary>
    void StopAttack()
    {
        _attacksRoot.GetChild(currentAttackIndex).gameObject.SetActive(false);
        foreach (var window in _attacks[currentAttackIndex].windows)
            window.Close();

        _laserLoopSFX.DestroyChannel();
    }
    
    void UpdateHealthBar()
    {
        _filledHealthImage.fillAmount = currentHealth;
    }

    /// <summary>
    /// Keeps Lumi's x and z and places it 0.625 units below the point above the desktop's bottom
    /// collider.
    /// </summary>
    Vector3 GetBigLumiPosition()
    {
        var howMuchIWantBigLumiToDigDown = .625f;
        return new Vector3(_bigLumi.transform.position.x, _virtualDesktopManager.pointAboveBottomCollider - howMuchIWantBigLumiToDigDown, _bigLumi.transform.position.z);
    }
    
    /// <summary>
    /// Yarn entry point. The first parameter is parsed with bool.Parse, so it must be "true" or
    /// "false" in any letter case.
    /// </summary>
    private void AllowBigLumiToOpenMenu(string[] parameters) =>
        AllowBigLumiToOpenMenu(bool.Parse(parameters[0]));

    private void AllowBigLumiToOpenMenu(bool allow)
    {
        var character = _bigLumi.GetComponent<DesktopCharacter>();
        character.enabled = allow; // enables clicking
        character.canOpenMenu = allow; // enables the dialogue menu
    }
}
