/*
 * Routes Yarn dialogue callbacks to one of two dialogue UIs, a large box and a bubble, so dialogue
 * scripts can switch presentation mid-conversation. The `useSmallDialogueUI` flag picks which UI
 * is current. Line, option and command calls and per-line actions such as portraits and option
 * selection go only to the current UI. Setup calls such as read delay, input flags, registered
 * characters and supplementary images go to both UIs, so a switch does not lose that state. Start
 * and end of dialogue update `isVisible` and raise the serialized events.
 */
using UnityEngine.Events;
using Yarn;
using Yarn.Unity;
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

public class YarnDialogueUIRouter : DialogueUIBehaviour
{
  [Header("Components")]
  [SerializeField] private DialogueUI _bigDialogueUI;
  [SerializeField] private DialogueBubble _dialogueBubble;
  [SerializeField] private DialogueUI _laifuBattleDialogueUI;

  [Header("Settings")]
  public float textSpeed = 0.025f;

  [Inject] private StoryModeManager _storyModeManager;

  public DialogueUI bigDialogueUI => _bigDialogueUI;
  /// <summary>
  /// Setting true makes the bubble current and false makes the big UI current; reading compares the
  /// current reference to the bubble, so it reads false whenever the big UI is current.
  /// </summary>
  public bool useSmallDialogueUI
  {
    get => currentDialogueUI == _dialogueBubble;
    set
    {
      if (value)
      {
        currentDialogueUI = _dialogueBubble;
        return;
      }

      currentDialogueUI = _bigDialogueUI;
    }
  }
  /// <summary>
  /// Changed only through `useSmallDialogueUI`, so it is either the big UI or the bubble.
  /// </summary>
  public DialogueUI currentDialogueUI { get; private set; }

  // Reroute all get and set calls to the current DialogueUI
  public float readDelay
  {
    get => currentDialogueUI.readDelay;
    // Writes both UIs, unlike the getter, so a later switch keeps the same delay.
    set
    {
      _dialogueBubble.readDelay = value;
      _bigDialogueUI.readDelay = value;
    }
  }
  public bool shouldWaitForInput
  {
    get => currentDialogueUI.shouldWaitForInput;
    set
    {
      _dialogueBubble.shouldWaitForInput = value;
      _bigDialogueUI.shouldWaitForInput = value;
    }
  }
  public bool enableDialogueInput
  {
    get => currentDialogueUI.enableDialogueInput;
    set
    {
      _dialogueBubble.enableDialogueInput = value;
      _bigDialogueUI.enableDialogueInput = value;
    }
  }
  public bool appendDialogueOnNewLine
  {
    get => currentDialogueUI.appendDialogueOnNewLine;
    // Unlike the properties above, this reads and writes only the current UI, so a value set
    // before a switch does not carry over to the other UI.
    set => currentDialogueUI.appendDialogueOnNewLine = value;
  }

  public string displayedText => currentDialogueUI.displayedText;

  [Header("Events")]
  public UnityEvent onDialogueStart;
  public UnityEvent onDialogueEnd;
  public UnityEvent onDialogueEndDesktop;
  public bool isVisible { get; private set; }

  public DialogueBubble dialogueBubble => _dialogueBubble;
  
  public Transform bubbleTransformToFollow
  {
    get => _dialogueBubble.transformToFollow;
    set => _dialogueBubble.transformToFollow = value;
  }

  private void Awake()
  {
    // Makes the big box the default before any dialogue runs, so `currentDialogueUI` is not null
    // when Yarn first calls in.
    useSmallDialogueUI = false;
  }

  public override Dialogue.HandlerExecutionType RunLine(Line line, ILineLocalisationProvider localisationProvider, System.Action onLineComplete)
  {
    return currentDialogueUI.RunLine(line, localisationProvider, onLineComplete);
  }

  public override void RunOptions(
    OptionSet optionSet,
    ILineLocalisationProvider localisationProvider,
    System.Action<int> onOptionSelected)
  {
    currentDialogueUI.RunOptions(optionSet, localisationProvider, onOptionSelected);
  }

  public override Dialogue.HandlerExecutionType RunCommand(Command command, System.Action onCommandComplete)
  {
    return currentDialogueUI.RunCommand(command, onCommandComplete);
  }

  public void Show(float time = 0.3f)
  {
    currentDialogueUI.GetComponent<UIFadeable>().Show(time);
    (currentDialogueUI == useSmallDialogueUI ? _bigDialogueUI : (DialogueUI)_dialogueBubble).GetComponent<UIFadeable>().Hide(time);
  }

  public void Hide(float time = 0.3f)
  {
    currentDialogueUI.GetComponent<UIFadeable>().Hide(time);

    // Make sure the other dialogue UI's are hidden.
    if (currentDialogueUI == useSmallDialogueUI)
      _bigDialogueUI.GetComponent<UIFadeable>().Hide(time);
    else
      _dialogueBubble.GetComponent<UIFadeable>().Hide(time);
  }


  /// <summary>
  /// The UI is started before `isVisible` is set and listeners are told, so handlers see a UI that
  /// is already running.
  /// </summary>
  public override void DialogueStarted()
  {
    currentDialogueUI.DialogueStarted();
    isVisible = true;

    onDialogueStart?.Invoke();
  }

  /// <summary>
  /// Listeners run while `isVisible` is still true and before the UI's own completion; the desktop
  /// event fires in addition, and only when the current stage is a desktop stage.
  /// </summary>
  public override void DialogueComplete()
  {
    onDialogueEnd?.Invoke();
    if (_storyModeManager.currentStage.isDesktopStage)
    {

      onDialogueEndDesktop.Invoke();
    }
    isVisible = false;

    currentDialogueUI.DialogueComplete();
  }

  public void SetDialogueVerticalPosition(bool placeAtTop)
  {
    currentDialogueUI.SetDialogueVerticalPosition(placeAtTop);
  }

  public void SelectOption(int optionID)
  {
    currentDialogueUI.SelectOption(optionID);
  }

  /// <summary>
  /// A time scale below 1 counts as paused, so slowed time also blocks input; while the bubble is
  /// current, all input is dropped here.
  /// </summary>
  public void HandleInput(InputAction.CallbackContext callbackContext)
  {
    // Don't check for input if the game is paused.
    if (Time.timeScale < 1f)
      return;

    // Cannot really gaurantee the context of the input method, so ignore small UI so the player doesn't accidentally skip the dialogue.
    if (currentDialogueUI != _dialogueBubble)
      currentDialogueUI.HandleInput(callbackContext);
  }

  // Rerouting calls to set ups on both dialogue uis
  public void AddDialogueCharacter(DialogueCharacter set)
  {

    // Characters are registered with both UIs so that either one can use them after a switch.
    _bigDialogueUI.AddDialogueCharacter(set);
    _dialogueBubble.AddDialogueCharacter(set);
  }

  public void RemoveDialogueCharacter(DialogueCharacter set)
  {
    _bigDialogueUI.RemoveDialogueCharacter(set);
    _dialogueBubble.RemoveDialogueCharacter(set);
  }

  public void AddSupplemntaryImage(string key, Sprite image)
  {
    _bigDialogueUI.AddSuplementaryImage(key, image);
    _dialogueBubble.AddSuplementaryImage(key, image);
  }
  public void RemoveSupplemntaryImage(string key)
  {
    _bigDialogueUI.RemoveSuplementaryImage(key);
    _dialogueBubble.RemoveSuplementaryImage(key);
  }
  
  public void SetPortrait(string setName, string portraitName)
  {
    currentDialogueUI.SetPortrait(setName, portraitName);
  }

  public void RefreshDialogueBubblePosition()
  {
    _dialogueBubble.RefreshBubblePosition();
  }
}
