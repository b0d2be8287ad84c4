/*
 * Runs a boss fight in which Yarn dialogue drives the action and the player builds sentences by
 * collecting word objects. _StartBossBattle registers the fight's Yarn commands on the parent
 * Stage, swaps the dialogue runner's UI for the battle UI, records each phase's word slot
 * positions, attaches a WordCollector to the player, and starts the AI runner and the first fight
 * node. SetPhase chooses the active PhaseData and points the root MonoState at its sequence. Each
 * collected word comes in through CollectWord, and once enough are gathered the collected indices
 * are matched against the registered options. The chosen index goes back through
 * optionsSelectedCallback, and FinishBossBattle restores the normal dialogue UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Yarn.Unity.Example;
using Zenject;

public class LaifuBossBattle : MonoBehaviour
{
    /// <summary>
    /// Index reported when no option matches; -1 means none is set, and ValidateCollectedWords only
    /// falls back to it when it is not -1.
    /// </summary>
    public int wrongOptionIndex { get; set; } = -1;
    /// <summary>
    /// Number of collected words that completes a sentence; compared against
    /// _collectedWordIndices.Count both when validating and in CollectWord's UI callback.
    /// </summary>
    public int wordsToFillCount { get; set; } = -1;

    [SerializeField] private StartDialogue _bossDialogue;

    /// <summary>
    /// Per-phase configuration, chosen by index through the SetPhase command.
    /// </summary>
    [Serializable]
    public class PhaseData
    {
        public string name;
        public MonoState phaseMonoState;
        public MonoState hardModePhaseMonoState;
        /// <summary>
        /// One slot per word position; InjectWords indexes this by word position, so it needs at
        /// least as many entries as injected words.
        /// </summary>
        public Transform[] wordsContainer;
        public bool hideWordsOnCollect;
        public UnityEvent onWordsFilled;
        /// <summary>
        /// Zero-based word positions that InjectWords passes to the word as locked.
        /// </summary>
        public int[] lockedWordsIndices;
        /// <summary>
        /// Filled in _StartBossBattle from each slot's localPosition so InjectWords can put moved
        /// slots back before placing new words.
        /// </summary>
        public Vector2[] wordLocalPositions { get; set; }
    }

    /// <summary>
    /// An expected answer, stored as a sequence of word indices.
    /// </summary>
    public class OptionData
    {
        /// <summary>
        /// Compares only the first wordIndices.Count collected entries, position by position, so
        /// later entries are ignored and an empty option matches anything. Example: wordIndices
        /// {2,1} matches collected {2,1,3} but not {1,2}. The collected list must hold at least
        /// that many entries.
        /// </summary>
        public bool Validate(List<int> words)
        {
            for (int i = 0; i < wordIndices.Count; i++)
            {
                if (words[i] != wordIndices[i])
                {
                    return false;
                }
            }

            return true;
        }

        public List<int> wordIndices = new List<int>();
    }

    [SerializeField] private PhaseData[] _phasesData;
    /// <summary>
    /// Candidate answers, checked in insertion order; the first match wins.
    /// </summary>
    private List<OptionData> _options = new List<OptionData>();

    /// <summary>
    /// Null until the first SetPhase command; InjectWords, CollectWord and validation all read it.
    /// </summary>
    public PhaseData currentPhase { get; private set; }

    [SerializeField] private MonoStateRunner _aiRunner;
    [SerializeField] private MonoState _normalDifficultyMonoState;
    [SerializeField] private MonoState _hardDifficultyMonoState;
    [SerializeField] private MonoState _rootMonoState;
    [SerializeField] private MonoState _wrongAnswerState;

    [SerializeField] private LaifuBattleDialogueUI _laifuBattleDialogueUI;

    [SerializeField] private LaifuBoss_Word _wordPrefab;

    [SerializeField] private WordCollector _wordCollectorPrefab;

    [SerializeField] private DialogueCharacter _laifu;

    [SerializeField] private StartDialogue _startDialogue;

    [SerializeField] private SuperTextMesh _routeChangedText;

    [SerializeField] private Collider2D _bigTextboxCollider;

    [SerializeField] private SetSpawnPointCommand _lowerSpawnPoint;
    [SerializeField] private SetSpawnPointCommand _upperSpawnPoint;

    [SerializeField] private Animator _danceAnimator;

    [Header("Love confession")]
    [SerializeField] private GameObject _confessionPhaseContainer;
    [SerializeField] private DialogueCharacter _admirer;
    [SerializeField] private Transform _admirerRightEntrancePos;
    [SerializeField] private Transform _admirerLeftEntrancePos;
    [SerializeField] private GameObject _admirerHeart;
    [SerializeField] private FollowTarget _admirerFollowTarget;
    [SerializeField] private MassToggler _loveConfessionMassToggler;

    [Header("Horizontal phase")]
    [SerializeField] private Transform _wallSpikes;

    [Header("Demon ending cutscene")]
    [SerializeField] private Animator _demonSceneBooty;
    [SerializeField] private CinemachineVirtualCamera _bootyStoreZoomInVCam;
    [SerializeField] private Transform _charm;

    [Header("SFX")] [SerializeField] private AudioClip _heartTransformSFX;
    [SerializeField] private AudioClip _wrongAnswerSFX;
    [SerializeField] private AudioClip _routeSFX;
    [Header("Music")]
    [SerializeField] private ChangeBackgroundMusic _laifuBossMusic;

    [Inject] private PlayerInputController _player;
    [Inject] private PlayerCommands _playerCommands;
    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private YarnDialogueUIRouter _dialogueRouter;
    [Inject] private VariableStorageBehaviour _variableStorage;
    [Inject] private YarnStaticCommands _yarnStaticCommands;
    [Inject] private AudioManager _audioManager;
    [Inject] private StoryModeManager _storyModeManager;
    [Inject] private LocalizationService _localizationManager;
    [Inject] private IGameStoreService _gameStore;

    public bool isHardMode { get; private set; }

    public UnityEvent onFightOver;

    private List<string> _words;
    /// <summary>
    /// Node stored by WrongAnswer and resumed by RestoreLastPhase.
    /// </summary>
    private string _nodeToReturnTo;

    /// <summary>
    /// Captured in Awake, and replaced in AdmirerEnter when the admirer enters from the left;
    /// ToggleLoveConfessionPhaseRunning moves the follow target here.
    /// </summary>
    private Vector2 _initialAdmirerPos;

    /// <summary>
    /// One-based indices of collected words, in the order they were collected.
    /// </summary>
    private List<int> _collectedWordIndices = new List<int>();

    /// <summary>
    /// The UI the runner used before the fight; FinishBossBattle and OnDestroy put it back.
    /// </summary>
    private YarnDialogueUIRouter _normalDialogueUI;

    private void Awake()
    {
        _initialAdmirerPos = _admirerFollowTarget.transform.position;
    }

    public void StartBossBattle(string initialFightNode)
    {
        StartCoroutine(_StartBossBattle(initialFightNode));
    }

    /// <summary>
    /// Registers the fight's commands first, so dialogue started at the end can call them.
    /// </summary>
    public IEnumerator _StartBossBattle(string initialFightNode)
    {
        Stage i = GetComponentInParent<Stage>();
        i.AddYarnCommand("SetSavePoint", SetSavePoint);
        i.AddYarnCommand("SetPhase", SetPhase);
        i.AddYarnCommand("AdmirerEnter", AdmirerEnter);
        i.AddYarnCommand("ToggleLoveConfessionPhaseRunning", ToggleLoveConfessionPhaseRunning);
        // The explicit Func casts decide which AddYarnCommand overload receives each coroutine
        // method.
        i.AddYarnCommand("AdmirerTransform", (Func<Action, IEnumerator>)AdmirerTransform);
        i.AddYarnCommand("SetRouteTo", (Func<string[], Action, IEnumerator>)SetRouteTo);
        i.AddYarnCommand("ShowRouteUnlockedText", (Func<Action, IEnumerator>)ShowRouteUnlockedText);
        i.AddYarnCommand("WrongAnswer", WrongAnswer);
        i.AddYarnCommand("StartWrongAnswerPhase", StartWrongAnswerPhase);
        i.AddYarnCommand("ShowCurrentLine", () => { _laifuBattleDialogueUI.ShowCurrentLine(_collectedWordIndices); });
        i.AddYarnCommand("ShowWords", ShowWords);
        i.AddYarnCommand("WaitForWordToBeCollected", WaitForWordToBeCollected);
        i.AddYarnCommand("SuddenBootyStoreEntrance", (Func<Action, IEnumerator>)SuddenBootyStoreEntrance);
        i.AddYarnCommand("RevealDemonCharm", RevealDemonCharm);
        i.AddYarnCommand("LaifuBuysCharm", (Func<Action, IEnumerator>)LaifuBuysCharm);
        i.AddYarnCommand("BootyLeavesScreen", (Func<Action, IEnumerator>)BootyLeavesScreen);
        i.AddYarnCommand("DemonBanish", (Func<Action, IEnumerator>)DemonBanish);
        i.AddYarnCommand("FinishBossBattle", (Func<Action, IEnumerator>)FinishBossBattle);
        i.AddYarnCommand("ToggleDancer", parameters => { ToggleDancer(bool.Parse(parameters[0])); });
        i.AddYarnCommand("ToggleBigTextBoxCollider", ToggleBigTextBoxCollider);
        i.AddYarnCommand("SetSpawnPointToUpper", SetSpawnPointToUpper);

        // Stops the current dialogue and yields one frame before the battle UI takes over from the
        // router's current UI.
        _dialogueRunner.Stop();
        yield return null;
        _laifuBattleDialogueUI.Initialize(_dialogueRouter.currentDialogueUI);
        _normalDialogueUI = (YarnDialogueUIRouter)_dialogueRunner.dialogueUI;
        _normalDialogueUI.Hide(0);
        _dialogueRunner.dialogueUI = _laifuBattleDialogueUI;
        // Snapshots every phase's slot positions once; InjectWords restores slot i from this array
        // before placing word i.
        foreach (PhaseData p in _phasesData)
        {
            p.wordLocalPositions = new Vector2[p.wordsContainer.Length];
            for (int j = 0; j < p.wordsContainer.Length; j++)
            {
                p.wordLocalPositions[j] = p.wordsContainer[j].localPosition;
            }
        }

        // The collector is parented to the player at zero offset and rotation, takes the player's
        // layer, and is handed this battle to report collected words to.
        WordCollector wordCollector = Instantiate(_wordCollectorPrefab, _player.transform);
        wordCollector.transform.localPosition = Vector3.zero;
        wordCollector.transform.localEulerAngles = Vector3.zero;
        wordCollector.Initialize(this);
        wordCollector.gameObject.layer = _player.gameObject.layer;
        _storyModeManager.ResetPlayerLives();
        GetComponentInParent<Stage>().EnableResetBossButton(27, 44);


        _laifuBossMusic.ChangeMusic();

        _aiRunner.Run();
        _player.inputEnabled = true;
        _playerCommands.SetPlayerInputMap("Player");
        _danceAnimator.enabled = true;
        _bossDialogue.RunDialogueFromNode(initialFightNode);
    }


    /// <summary>
    /// Puts the normal UI back if the fight object is destroyed while the battle UI is still
    /// active; the null check skips the case where _StartBossBattle never reached the swap.
    /// </summary>
    private void OnDestroy()
    {
        if (_dialogueRunner.dialogueUI != _normalDialogueUI && _normalDialogueUI != null)
        {
            _dialogueRunner.dialogueUI = _normalDialogueUI;
        }
    }

    /// <summary>
    /// Disabling stops the animator and tweens rotation to zero and scale to one over 0.3 s;
    /// SetLink ties the tweens to the animator's GameObject.
    /// </summary>
    private void ToggleDancer(bool enabled)
    {
        _danceAnimator.enabled = enabled;
        if (!enabled)
        {
            _danceAnimator.transform.DORotate(Vector3.zero, 0.3f).SetLink(_danceAnimator.gameObject).SetEase(Ease.InOutSine);
            _danceAnimator.transform.DOScale(Vector3.one, 0.3f).SetLink(_danceAnimator.gameObject).SetEase(Ease.InOutSine);
        }
    }

    /// <summary>
    /// parameters[0] is the integer stage entry index handed to the story mode manager.
    /// </summary>
    private void SetSavePoint(string[] parameters)
    {
        int index = int.Parse(parameters[0]);
        _storyModeManager.SetStageEntryForCurrentStageData(index, true);
    }

    /// <summary>
    /// Disables input, and if the player is at x 24.45 or less, runs them to x 25.2 at speed 6
    /// first. It then hides the battle dialogue container, restores and shows the normal UI,
    /// removes the reset button, fires onFightOver, and only then completes the command.
    /// </summary>
    public IEnumerator FinishBossBattle(Action complete)
    {
        ToggleDancer(false);
        _yarnStaticCommands.EnablePlayerInput(false);
        _player.animationSystem.ForceSetAnimation("standSerious");
        if (_player.transform.position.x <= 24.45f)
        {
            yield return ShinobiUtility.RunCharacterToSpeedBased(_player.transform, _player.spriteRenderer, 25.2f, false, 6,
                "runSerious",
                "standSerious", Ease.Linear);
        }
        ((DialogueUI)_dialogueRunner.dialogueUI).dialogueContainer.Hide(0);
        _dialogueRunner.dialogueUI = _normalDialogueUI;
        _normalDialogueUI.currentDialogueUI.GetComponent<UIFadeable>().Show(0);
        GetComponentInParent<Stage>().DisableResetBossButton();
        onFightOver.Invoke();
        
        complete?.Invoke();
    }



    /// <summary>
    /// Reads $route again each call, so a route change made through SetRouteTo takes effect on the
    /// next phase. The nested starting point of the root state selects which sequence the AI runs.
    /// The hard variant is used only when the route is "Hate" and that phase has one, so a phase
    /// without a hard state falls back to phaseMonoState. Phase 0 also marks the stage eligible for
    /// the master achievement.
    /// </summary>
    private void SetPhase(string[] parameters)
    {
        int index = int.Parse(parameters[0]);
        currentPhase = _phasesData[index];
        isHardMode = _variableStorage.GetValue("$route").AsString == "Hate";
        if (index == 0)
        {
            GetComponentInParent<Stage>().isEligibleForMasterAchievement = true;
        }
        _rootMonoState.currentSequenceStartingPoint.currentSequenceStartingPoint = isHardMode && currentPhase.hardModePhaseMonoState != null ? currentPhase.hardModePhaseMonoState : currentPhase.phaseMonoState;
    }

    /// <summary>
    /// The admirer enters from the right by default. If the player stands right of Laifu, the
    /// admirer's local x is mirrored, its sprite flipped, and the heart moved to the left entrance,
    /// which becomes the new start position. It then slides to the chosen x over 1 s.
    /// </summary>
    private void AdmirerEnter()
    {
        _confessionPhaseContainer.gameObject.SetActive(true);
        float x = _admirerRightEntrancePos.transform.position.x;
        if (_player.transform.position.x > _laifu.transform.position.x)
        {
            _admirer.transform.localPosition = new Vector3(-_admirer.transform.localPosition.x, _admirer.transform.localPosition.y, _admirer.transform.localPosition.z);
            x = _admirerLeftEntrancePos.transform.position.x;
            _admirer.characterAnimationSystem.spriteRenderers[0].flipX = true;
            _admirerHeart.transform.position = new Vector3(_admirerLeftEntrancePos.position.x, _admirerHeart.transform.position.y, _admirerHeart.transform.position.z);
            _initialAdmirerPos = _admirerHeart.transform.position;
        }
        _admirer.transform.DOMoveX(x, 1).SetEase(Ease.OutSine).SetLink(_admirer.gameObject);
    }

    /// <summary>
    /// true resets the follow target to its start, turns its colliders off for 1 s, shows the
    /// toggler, and starts following. It also hooks the death sequence so following pauses on death
    /// and resumes if lives remain. false stops following and removes those two listeners.
    /// </summary>
    private void ToggleLoveConfessionPhaseRunning(string[] parameters)
    {
        bool running = bool.Parse(parameters[0]);
        Collider2D[] admirerColliders = _admirerFollowTarget.GetComponentsInChildren<Collider2D>();
        if (running)
        {
            _admirerFollowTarget.transform.position = _initialAdmirerPos;
            foreach (Collider2D col in admirerColliders)
            {
                col.enabled = false;
            }
            StartCoroutine(DelayedAdmirerColliderTurnOn());
            _loveConfessionMassToggler.Show();
            EnableAdmirerFollow();
            _player.playerDeathSequence.onSequenceStart.AddListener(DisableAdmirerFollow);
            _player.playerDeathSequence.onSequenceEndAndHasLivesLeft.AddListener(EnableAdmirerFollow);
        }
        else
        {
            DisableAdmirerFollow();
            _player.playerDeathSequence.onSequenceStart.RemoveListener(DisableAdmirerFollow);
            _player.playerDeathSequence.onSequenceEndAndHasLivesLeft.RemoveListener(EnableAdmirerFollow);
        }
    }

    public void DisableAdmirerFollow()
    {
        _admirerFollowTarget.StopFollowing();
    }

    public void EnableAdmirerFollow()
    {
        _admirerFollowTarget.StartFollowing();
    }

    /// <summary>
    /// Turns the follow target's colliders back on one second after the confession phase starts.
    /// </summary>
    private IEnumerator DelayedAdmirerColliderTurnOn()
    {
        yield return new WaitForSeconds(1);
        foreach (Collider2D col in _admirerFollowTarget.GetComponentsInChildren<Collider2D>())
        {
            col.enabled = true;
        }
    }

    /// <summary>
    /// Swaps the admirer and heart five times at 0.15 s intervals, playing the sound on each of six
    /// swaps, about 0.75 s in all. The admirer shrinks from 0.9 to 0.8 to 0.7 on the way, and the
    /// sequence ends on the heart. The follow target is then aimed at the parent of the player's
    /// sprite before the command completes.
    /// </summary>
    private IEnumerator AdmirerTransform(Action onComplete)
    {
        _admirer.gameObject.SetActive(false);
        _admirerHeart.SetActive(true);
        _audioManager.PlaySoundOneShot(_heartTransformSFX, 0.7f);
        yield return new WaitForSeconds(0.15f);
        _admirer.transform.localScale = new Vector3(0.9f, 0.9f, 0.9f);
        _admirer.gameObject.SetActive(true);
        _admirerHeart.SetActive(false);
        _audioManager.PlaySoundOneShot(_heartTransformSFX, 0.7f);
        yield return new WaitForSeconds(0.15f);
        _admirer.gameObject.SetActive(false);
        _admirerHeart.SetActive(true);
        _audioManager.PlaySoundOneShot(_heartTransformSFX, 0.7f);
        yield return new WaitForSeconds(0.15f);
        _admirer.transform.localScale = new Vector3(0.8f, 0.8f, 0.8f);
        _admirer.gameObject.SetActive(true);
        _admirerHeart.SetActive(false);
        _audioManager.PlaySoundOneShot(_heartTransformSFX, 0.7f);
        yield return new WaitForSeconds(0.15f);
        _admirer.gameObject.SetActive(false);
        _admirerHeart.SetActive(true);
        _audioManager.PlaySoundOneShot(_heartTransformSFX, 0.7f);
        yield return new WaitForSeconds(0.15f);
        _admirer.transform.localScale = new Vector3(0.7f, 0.7f, 0.7f);
        _admirer.gameObject.SetActive(true);
        _admirerHeart.SetActive(false);
        _audioManager.PlaySoundOneShot(_heartTransformSFX, 0.7f);
        yield return new WaitForSeconds(0.15f);
        _admirer.gameObject.SetActive(false);
        _admirerHeart.SetActive(true);
        _audioManager.PlaySoundOneShot(_heartTransformSFX, 0.7f);

        _admirerFollowTarget.targetToFollow = _player.spriteRenderer.transform.parent;

        onComplete();
    }

    /// <summary>
    /// For each word i, restores slot i to its saved position and instantiates a word under it at
    /// the slot's origin. The word is flagged locked when i appears in lockedWordsIndices, and it
    /// is tracked for later show, hide and destroy calls. Needs currentPhase to be set.
    /// </summary>
    public void InjectWords(List<string> words)
    {
        _words = words;
        for (int i = 0; i < words.Count; i++)
        {
            currentPhase.wordsContainer[i].localPosition = currentPhase.wordLocalPositions[i];
            LaifuBoss_Word word = Instantiate(_wordPrefab);
            word.transform.parent = currentPhase.wordsContainer[i];
            word.transform.localPosition = Vector3.zero;
            
            bool locked = false;
            foreach (int l in currentPhase.lockedWordsIndices)
            {
                if (l == i)
                {
                    locked = true;
                    break;
                }
            }
            word.Initialize(i, words[i], _wordPrefab.transform.localScale, locked);
            _wordObjects.Add(word);
        }
    }
    
    private List<LaifuBoss_Word> _wordObjects = new List<LaifuBoss_Word>();
    /// <summary>
    /// Collection is allowed only while the player's Damageable is not dying.
    /// </summary>
    public bool CanCollectWord(LaifuBoss_Word word)
    {
        return !_player.entity.properties.GetObjectOfType<Damageable>().isDying;
    }

    /// <summary>
    /// A pending WaitForWordToBeCollected callback fires first and is cleared, so it runs at most
    /// once per wait. In the UI's completion callback, a sentence that is not yet full hides all
    /// words when the phase asks for it; a full sentence clears the word, text and index lists.
    /// </summary>
    public void CollectWord(LaifuBoss_Word word)
    {
        if (onWordCollectedCallback != null)
        {
            onWordCollectedCallback();
            onWordCollectedCallback = null;
        }
        // The +1 makes stored indices one-based, so OptionData.wordIndices must use one-based
        // numbers. Example: collecting the first injected word adds 1.
        _collectedWordIndices.Add(word.wordIndex + 1);
        _laifuBattleDialogueUI.AddWordToSentence(_collectedWordIndices, () =>
        {
            if (_collectedWordIndices.Count < wordsToFillCount)
            {
                if (currentPhase.hideWordsOnCollect)
                {
                    foreach (LaifuBoss_Word w in _wordObjects)
                    {
                        if (w != null)
                        {
                            w.Hide();
                        }
                    }
                }
            }
            else
            {
                _wordObjects.Clear();
                _words.Clear();
                _collectedWordIndices.Clear();
            }
        });
        ValidateCollectedWords();
    }

    public void AddOption(OptionData optionData)
    {
        _options.Add(optionData);
    }

    public void ClearOptions()
    {
        _options.Clear();
    }

    public Action<int> optionsSelectedCallback { get; set; }

    /// <summary>
    /// Does nothing until wordsToFillCount words are collected. Example: with a count of 3,
    /// collected {2,3,1} and options [{1,2,3},{2,3,1}], option 1 is chosen. A match stops the
    /// active phase state and destroys the words. With no match, the words are only hidden and
    /// wrongOptionIndex is reported instead.
    /// </summary>
    private void ValidateCollectedWords()
    {
        if (_collectedWordIndices.Count < wordsToFillCount)
        {
            return;
        }
        currentPhase.onWordsFilled.Invoke();
        for (int i = 0; i < _options.Count; i++)
        {
            if (_options[i].Validate(_collectedWordIndices))
            {
                (isHardMode && currentPhase.hardModePhaseMonoState != null ? currentPhase.hardModePhaseMonoState : currentPhase.phaseMonoState).StopCommand();
                foreach (LaifuBoss_Word w in _wordObjects)
                {
                    w.DestroyWord();
                }
                StartCoroutine(WaitBeforeContinuingDialogue(i));
                return;
            }
        }
        if (wrongOptionIndex != -1)
        {
            (isHardMode && currentPhase.hardModePhaseMonoState != null ? currentPhase.hardModePhaseMonoState : currentPhase.phaseMonoState).StopCommand();
            foreach (LaifuBoss_Word w in _wordObjects)
            {
                if (w != null)
                {
                    w.Hide();
                }
            }
            StartCoroutine(WaitBeforeContinuingDialogue(wrongOptionIndex));
            return;
        }
        throw new Exception("This line should not execute");
    }

    /// <summary>
    /// Waits until the player is on the ground, then three more seconds, before reporting the
    /// option index; optionsSelectedCallback must be set by then.
    /// </summary>
    private IEnumerator WaitBeforeContinuingDialogue(int i)
    {
        while (!_player.platformAttachable.isOnGround)
        {
            yield return null;
        }

        string[] phrases = _laifuBattleDialogueUI.mainText.text.Split(' ');
        yield return new WaitForSeconds(3);
        optionsSelectedCallback(i);
    }

    /// <summary>
    /// Slides the wall spikes to local x -9.5 over 1 s and waits another second before enabling
    /// their collider, so they can only hurt once in place.
    /// </summary>
    public void EnterHorizontalScene()
    {
        Sequence s = DOTween.Sequence();
        s.SetLink(_wallSpikes.gameObject);
        s.Append(_wallSpikes.DOLocalMoveX(-9.5f, 1).SetEase(Ease.OutSine).SetLink(_wallSpikes.gameObject));
        s.AppendInterval(1);
        s.AppendCallback(()=> {
            _wallSpikes.GetComponent<Collider2D>().enabled = true;
        });
    }
    
    /// <summary>
    /// Snaps the spikes back to local x -11.5 with no tween.
    /// </summary>
    public void ExitHorizontalPhase()
    {
        _wallSpikes.localPosition = new Vector3(-11.5f, _wallSpikes.localPosition.y, _wallSpikes.localPosition.z);
    }

    /// <summary>
    /// Stores the route in $route and sets hard mode when it is "Hate". The popup runs on its own
    /// coroutine, so the command completes after 1 s while the roughly 3 s popup is still showing.
    /// </summary>
    private IEnumerator SetRouteTo(string[] parameters, Action complete)
    {
        string route = parameters[0];
        isHardMode = route == "Hate";
        _variableStorage.SetValue("$route", route);
        _audioManager.PlaySoundOneShot(_routeSFX, 0.7f);
        StartCoroutine(RouteChangedText());
        yield return new WaitForSeconds(1f);
        complete();
    }

    /// <summary>
    /// Maps the stored route to its localization key; any route other than the four listed throws.
    /// LocalizeText components on the popup are disabled before the translated text is written to
    /// it and to its first child, the outline.
    /// </summary>
    private IEnumerator ShowRouteUnlockedText(Action complete)
    {
        _audioManager.PlaySoundOneShot(_routeSFX, 0.7f);
        string route = _variableStorage.GetValue("$route").AsString;
        string localizationTerm;
        switch (route)
        {
            case "Love":
                localizationTerm = "LoveRouteUnlocked";
                break;
            case "Hate":
                localizationTerm = "HateRouteUnlocked";
                break;
            case "Demon":
                localizationTerm = "DemonRouteUnlocked";
                break;
            case "Friendship":
                localizationTerm = "FriendshipRouteUnlocked";
                break;
            default:
                throw new Exception("No route set for some reason. This shouldn't happen");
        }
        string text = _localizationManager.GetTranslation(localizationTerm, false);
        
        foreach (LocalizeText t in _routeChangedText.GetComponentsInChildren<LocalizeText>(true))
        {
            t.enabled = false;
        }
        _routeChangedText.text = text;
        _routeChangedText.transform.GetChild(0).GetComponent<SuperTextMesh>().text = text; // The outline
        // Started on the parent LaifuStage_Vortex, so the popup coroutine belongs to that
        // component rather than to this one.
        GetComponentInParent<LaifuStage_Vortex>().StartCoroutine(RouteChangedText());
        _gameStore.UnlockAchievement("LaifuRoute" + route, true);
        _gameStore.UnlockAchievement("CompletedChapter3", true);

        // The master achievement is only granted when eligibility was set, which SetPhase does for
        // phase 0.
        if (route == "Hate")
        {
            GetComponentInParent<Stage>().GrantBossMasterAchievementIfEligible("LoveMaster");
        }
        
        yield return new WaitForSeconds(1);
        complete();
    }

    /// <summary>
    /// Pops the text in with an elastic 0.5 s scale, holds it for 2 s, shrinks it over 0.5 s, then
    /// deactivates it.
    /// </summary>
    private IEnumerator RouteChangedText()
    {
        _routeChangedText.gameObject.SetActive(true);
        _routeChangedText.transform.localScale = Vector3.zero;
        yield return _routeChangedText.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutElastic).SetLink(_routeChangedText.gameObject).WaitForCompletion();
        yield return new WaitForSeconds(2f);
        yield return _routeChangedText.transform.DOScale(Vector3.zero, 0.5f).SetEase(Ease.InOutSine).SetLink(_routeChangedText.gameObject).WaitForCompletion();
        _routeChangedText.gameObject.SetActive(false);
    }

    /// <summary>
    /// parameters[0] is the node to resume later through RestoreLastPhase.
    /// </summary>
    private void WrongAnswer(string[] parameters)
    {
        _nodeToReturnTo = parameters[0];
        _startDialogue.RunDialogueFromNode("WrongAnswer");
        _audioManager.PlaySoundOneShot(_wrongAnswerSFX, 0.7f);
    }

    private Action wrongPhaseCallback;

    /// <summary>
    /// Keeps complete instead of calling it, so the Yarn command stays pending while the AI runs
    /// the wrong-answer state. RestoreLastPhase releases it.
    /// </summary>
    public void StartWrongAnswerPhase(Action complete)
    {
        wrongPhaseCallback = complete;
        _rootMonoState.currentSequenceStartingPoint.currentSequenceStartingPoint = _wrongAnswerState;
    }

    /// <summary>
    /// Requires StartWrongAnswerPhase and WrongAnswer to have run first, so that the callback and
    /// the return node are set.
    /// </summary>
    public void RestoreLastPhase()
    {
        wrongPhaseCallback();
        _startDialogue.RunDialogueFromNode(_nodeToReturnTo);
    }

    private Action onWordCollectedCallback;

    /// <summary>
    /// Calling this again before a word is collected replaces the earlier callback.
    /// </summary>
    private void WaitForWordToBeCollected(Action complete)
    {
        onWordCollectedCallback = complete;
    }

    /// <summary>
    /// Entries for destroyed words are skipped by Unity's null check.
    /// </summary>
    private void ShowWords()
    {
        foreach (LaifuBoss_Word w in _wordObjects)
        {
            if (w != null)
            {
                w.Show();
            }
        }
    }

    /// <summary>
    /// Completes after 0.5 s while the entrance animation keeps playing.
    /// </summary>
    private IEnumerator SuddenBootyStoreEntrance(Action complete)
    {
        _demonSceneBooty.gameObject.SetActive(true);
        _demonSceneBooty.enabled = true;
        _demonSceneBooty.Play("demonCutscene_enter");
        yield return new WaitForSeconds(0.5f);
        complete();
    }

    /// <summary>
    /// Pops the charm in with an elastic scale over 0.5 s.
    /// </summary>
    private void RevealDemonCharm()
    {
        _charm.gameObject.SetActive(true);
        _charm.localScale = Vector3.zero;
        _charm.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutElastic).SetLink(_charm.gameObject);
        Camera.main.GetComponent<CameraController>();
    }

    /// <summary>
    /// Turns off the zoom-in camera, sets the main camera's zoom level to 1, and starts the charm's
    /// move animation, completing after 0.75 s.
    /// </summary>
    private IEnumerator LaifuBuysCharm(Action complete)
    {
        _bootyStoreZoomInVCam.gameObject.SetActive(false);
        _charm.GetComponent<Animator>().enabled = true;
        _charm.GetComponent<Animator>().Play("demonCharmMoveToLaifu");
        Camera.main.GetComponent<CameraController>().SetZoomLevel(1);
        yield return new WaitForSeconds(0.75f);
        complete();
    }

    private IEnumerator BootyLeavesScreen(Action complete)
    {
        _demonSceneBooty.Play("demonCutscene_exit");
        yield return new WaitForSeconds(0.5f);
        complete();
    }

    /// <summary>
    /// The charm's animator is disabled so the tween to the player's position controls it. The
    /// command completes on arrival, but the coroutine continues: it plays particles, fades the
    /// text, hides the sprite, and deactivates the charm 2.5 s later.
    /// </summary>
    private IEnumerator DemonBanish(Action complete)
    {
        _charm.GetComponent<Animator>().enabled = false;
        _charm.DOMove(_player.transform.position, 1).SetEase(Ease.InOutSine).SetLink(_charm.gameObject);
        yield return new WaitForSeconds(1);
        complete();
        _charm.GetComponentInChildren<ParticleSystem>().Play();
        _charm.GetComponentInChildren<SuperTextMesh>().fade = 0;
        _charm.GetComponent<SpriteRenderer>().enabled = false;
        _player.animationSystem.SetAnimationByName("standSerious");
        yield return new WaitForSeconds(2.5f);
        _charm.gameObject.SetActive(false);
    }

    /// <summary>
    /// Before disabling, any player found under the collider is detached from its platform, then
    /// the collider's object is switched off.
    /// </summary>
    private void ToggleBigTextBoxCollider(string[] parameters)
    {
        bool enable = bool.Parse(parameters[0]);
        if (!enable)
        {
            PlayerInputController input = _bigTextboxCollider.GetComponentInChildren<PlayerInputController>();
            if (input != null)
            {
                input.characterMovementController.platformAttachable.DeattachPlatform();
            }
        }
        _bigTextboxCollider.gameObject.SetActive(enable);
    }

    /// <summary>
    /// true selects the upper spawn point and false the lower one.
    /// </summary>
    private void SetSpawnPointToUpper(string[] parameters)
    {
        bool enable = bool.Parse(parameters[0]);
        if (enable)
        {
            _upperSpawnPoint.SetSpawnPoint();
        }
        else
        {
            _lowerSpawnPoint.SetSpawnPoint();
        }
    }
}
