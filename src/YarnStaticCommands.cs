/*
 * Registers the general-purpose Yarn commands and functions on the dialogue runner. The commands
 * drive the dialogue router, the player, desktop characters, music, saving and node changes. Most
 * handlers parse string parameters with `bool.Parse` or invariant-culture `float.Parse`.
 * Character-targeting commands look the character up in the current dialogue UI's registry after
 * turning "__" into spaces. Node changes go through one coroutine: it stops the running dialogue,
 * waits a frame and then asks the virtual desktop manager to start the new node. Functions expose
 * counters and flags from the current game save and the story mode manager to dialogue scripts.
 */
using UnityEngine;
using Yarn.Unity;
using System.Collections;
using System.Collections.Generic;
using System;
using Yarn;
using UnityEngine.InputSystem;
using Zenject;

public class YarnStaticCommands : MonoBehaviour
{
  public DialogueRunner dialogueRunner;

  public YarnDialogueUIRouter dialogueUI;
  public AudioManager audioManager;
  [Inject] private DiContainer _diContainer;
  [Inject] private EventMessenger _eventMessenger;
  [Inject] private SaveManager _saveManager;
  [Inject] private PlayerCommands _playerCommands;
  [Inject] private VirtualDesktopManager _virtualDesktopManager;
  [Inject] private IGameStoreService _gameStore;
  [Inject] private StoryModeManager _storyModeManager;
  [Inject] private WindowsUtilityCommunicationManager _windowsUtilityComManager;

  /// <summary>
  /// Registration happens in Awake so the handlers exist before scripts can run them in Start or
  /// later.
  /// </summary>
  public void Awake()
  {
    dialogueRunner.AddCommandHandler("AppendDialogue", AppendDialogue);
    dialogueRunner.AddCommandHandler("EnableDialogueInput", EnableDialogueInput);
    dialogueRunner.AddCommandHandler("SetWaitForPlayerInput", SetWaitForPlayerInput);
    dialogueRunner.AddCommandHandler("EnablePlayerInput", EnablePlayerInput);
    dialogueRunner.AddCommandHandler("SetPortrait", SetPortrait);

    dialogueRunner.AddCommandHandler("SetCharacterName", SetCharacterName);
    dialogueRunner.AddCommandHandler("SetCharacterDirection", SetCharacterDirection);

    dialogueRunner.AddCommandHandler("SetDialoguePositionToTop", SetDialogueVerticalPosition);
    dialogueRunner.AddCommandHandler("ShowDialogue", ShowDialogue);
    dialogueRunner.AddCommandHandler("HideDialogue", HideDialogue);
    dialogueRunner.AddCommandHandler("FadeMusicVolume", FadeMusicVolume);
    dialogueRunner.AddCommandHandler("StopMusic", StopMusic);
    dialogueRunner.AddCommandHandler("UseBubbleDialogueBox", UseBubbleDialogueBox);
    dialogueRunner.AddCommandHandler("WaitForEvent", WaitForEvent);

    dialogueRunner.AddCommandHandler("SetDesktopCharacterDialogueNode", SetDesktopCharacterDialogueNode);
    
    dialogueRunner.AddCommandHandler("SetBool", SetBool);
    dialogueRunner.AddCommandHandler("QuitGame", QuitGame);
    dialogueRunner.AddCommandHandler("SetAnimationForCharacter", SetAnimationForCharacter);
    dialogueRunner.AddCommandHandler("FlipCharacter", FlipCharacter);
    dialogueRunner.AddCommandHandler("LookAtCharacter", LookAtCharacter);
    dialogueRunner.AddCommandHandler("SetDefaultIdleAnimationForCharacter", SetDefaultIdleAnimationForCharacter);

    dialogueRunner.AddCommandHandler("SetCanPlayerControllerAnimate", SetCanPlayerControllerAnimate);

    dialogueRunner.AddCommandHandler("FlipLumi", FlipLumi);
    
    dialogueRunner.AddCommandHandler("ToggleDesktopWindowColliders", ToggleDesktopWindowColliders);
    // This handler takes a completion callback, so the runner waits until the player is on the
    // ground before continuing.
    dialogueRunner.AddCommandHandler("WaitForPlayerToBeGrounded", (string[] _, Action onComplete) => StartCoroutine(WaitForPlayerToBeGrounded(onComplete)));

    dialogueRunner.AddCommandHandler("SaveGame", _ => _saveManager.SaveGame());

    // Takes "true" or "false" in any letter case, as `bool.Parse` does, and applies it to every
    // desktop character.
    dialogueRunner.AddCommandHandler("ToggleDrag", _ => ToggleDrag(bool.Parse(_[0])));

    dialogueRunner.AddCommandHandler("UnlockAchievement", _ => _gameStore.UnlockAchievement(_[0], true));

    dialogueRunner.AddCommandHandler("PlayNode", PlayNode);
    dialogueRunner.AddCommandHandler("PlayNodeWithoutSaving", PlayNodeWithoutSaving);

    // These three pairs write only into the current save's state objects and do not save on their
    // own.
    dialogueRunner.AddCommandHandler("SetStoryStateNode", _ => SetStateNode(_saveManager.currentGameSave.states.storyState, _[0]));
    dialogueRunner.AddCommandHandler("SetFreeStateNode", _ => SetStateNode(_saveManager.currentGameSave.states.freeState, _[0]));
    dialogueRunner.AddCommandHandler("SetSleepStateNode", _ => SetStateNode(_saveManager.currentGameSave.states.sleepState, _[0]));

    dialogueRunner.AddCommandHandler("SetStoryStateMenuNode", _ => SetStateMenuNode(_saveManager.currentGameSave.states.storyState, _[0]));
    dialogueRunner.AddCommandHandler("SetFreeStateMenuNode", _ => SetStateMenuNode(_saveManager.currentGameSave.states.freeState, _[0]));
    dialogueRunner.AddCommandHandler("SetSleepStateMenuNode", _ => SetStateMenuNode(_saveManager.currentGameSave.states.sleepState, _[0]));

    // Reads the count for the node currently running; unlike the session counter below it has no
    // missing-key fallback.
    dialogueRunner.AddFunction("NodeRunCount", 0, _ => _saveManager.currentGameSave.numberOfTimesANodeHasBeenRun[dialogueRunner.CurrentNodeName]);
    // Returns 0 when the current node has no entry for this session.
    dialogueRunner.AddFunction("NodeRunCountThisSession", 0, _ => _saveManager.currentGameSave.numberOfTimesANodeHasBeenRunThisSession.ContainsKey(dialogueRunner.CurrentNodeName) ? _saveManager.currentGameSave.numberOfTimesANodeHasBeenRunThisSession[dialogueRunner.CurrentNodeName] : 0);
    dialogueRunner.AddFunction("AllNodesRunCount", 0, _ => _saveManager.currentGameSave.numberOfTimesAnyNodeHasBeenRunThisSession);
    // True while at most one node has run this session.
    dialogueRunner.AddFunction("IsThisFirstNodeSinceStartup", 0,  _ => _saveManager.currentGameSave.numberOfTimesAnyNodeHasBeenRunThisSession <= 1);
    dialogueRunner.AddFunction("GetPreviousNodeInThisSession", 0, _ => _saveManager.currentGameSave.previousNodeNameThisSession);

    dialogueRunner.AddFunction("IsClownNoseEnabled", 0, _ => _storyModeManager.clownNoseEnabled);
    dialogueRunner.AddFunction("IsGamingClownNoseEnabled", 0, _ => _storyModeManager.gamingClownNoseEnabled);
  }

  public void ToggleDrag(bool enable)
  {
    foreach (DesktopCharacter desktopCharacter in _virtualDesktopManager.desktopCharacters)
    {
      desktopCharacter.canDrag = enable;
    }
  }

  /// <summary>
  /// Flips every sprite renderer of the player to the given value; "true" sets `flipX` on each one.
  /// </summary>
  private void FlipLumi(string[] parameters)
  {
    PlayerInputController player = _playerCommands.GetPlayer();

    bool flip = bool.Parse(parameters[0]);

    foreach (SpriteRenderer sr in player.animationSystem.spriteRenderers)
    {
      sr.flipX = flip;
    }
  }

  private void ToggleDesktopWindowColliders(string[] parameters)
  {
    _virtualDesktopManager.enableDesktopWindowsColliders = bool.Parse(parameters[0]);
  }

  private void AppendDialogue(string[] parameters)
  {
    dialogueUI.appendDialogueOnNewLine = bool.Parse(parameters[0]);
  }

  private void SetWaitForPlayerInput(string[] parameters)
  {
    SetWaitForPlayerInput(bool.Parse(parameters[0]));
  }

  public void SetWaitForPlayerInput(bool shouldWaitForInput)
  {
    dialogueUI.shouldWaitForInput = shouldWaitForInput;
  }

  private void EnablePlayerInput(string[] parameters)
  {
    EnablePlayerInput(bool.Parse(parameters[0]));
  }

  /// <summary>
  /// The PlayerInput component is enabled either way; only the action map changes, to "Player" when
  /// input is enabled and "UI" otherwise.
  /// </summary>
  public void EnablePlayerInput(bool inputEnabled)
  {
    PlayerInputController player = _playerCommands.GetPlayer();
    player.inputEnabled = inputEnabled;

    PlayerInput playerInput = player.entity.properties.GetObjectOfType<PlayerInput>();
    playerInput.enabled = true;

    playerInput.SwitchCurrentActionMap(inputEnabled ? "Player" : "UI");
  }

  private void EnableDialogueInput(string[] parameters)
  {
    EnableDialogueInput(bool.Parse(parameters[0]));
  }

  public void EnableDialogueInput(bool enableDialogueInput)
  {
    dialogueUI.enableDialogueInput = enableDialogueInput;
  }

  private void SetPortrait(string[] parameters)
  {
    string setName = parameters[0];
    string characterName = parameters[1];

    dialogueUI.SetPortrait(setName, characterName);
  }

  private void SetDialogueVerticalPosition(string[] parameters)
  {
    bool placeAtTop = bool.Parse(parameters[0]);

    dialogueUI.SetDialogueVerticalPosition(placeAtTop);
  }

  /// <summary>
  /// Acts on the dialogue container of whichever UI is current and always uses a 0.3 second fade.
  /// </summary>
  private void ShowDialogue(string[] parameters)
  {
    dialogueUI.currentDialogueUI.dialogueContainer.Show(0.3f);
  }

  private void HideDialogue(string[] parameters)
  {
    // With no parameter the fade lasts 0.3 seconds; otherwise "0.5" parses as half a second
    // whatever the system locale is.
    float hideTime = parameters == null || parameters.Length == 0 ? 0.3f : float.Parse(parameters[0], System.Globalization.CultureInfo.InvariantCulture);
    dialogueUI.currentDialogueUI.dialogueContainer.Hide(hideTime);
  }

  private void FadeMusicVolume(string[] parameters)
  {
    // The first parameter is the target value and the second the fade duration, both parsed with
    // the invariant culture.
    float targetPitch = float.Parse(parameters[0], System.Globalization.CultureInfo.InvariantCulture);
    float time = float.Parse(parameters[1], System.Globalization.CultureInfo.InvariantCulture);

    audioManager.FadeVMusicVolume(targetPitch, time);
  }

  private void StopMusic(string[] parameters)
  {
    // With no parameter the music stops with no fade.
    float fadeTime = parameters.Length == 0 ? 0f : float.Parse(parameters[0], System.Globalization.CultureInfo.InvariantCulture);
    audioManager.StopMusic(fadeTime);
  }

  public void UseBubbleDialogueBox(bool useBubbleDialogue, string gameObjectName)
  {
    // `bool.ToString` yields "True" or "False", which `bool.Parse` in the string overload accepts.
    UseBubbleDialogueBox(new[] { useBubbleDialogue.ToString(), gameObjectName });
  }

  private void UseBubbleDialogueBox(string[] parameters)
  {
    bool useBubbleDialogue = bool.Parse(parameters[0]);

    dialogueUI.useSmallDialogueUI = useBubbleDialogue;
    // The follow target changes only when the bubble is enabled and a name is given; otherwise the
    // bubble keeps its previous target.
    if (useBubbleDialogue)
    {
      if (parameters.Length > 1)
      {
        string gameObjectName = parameters[1];
        // Looks up the first active scene object with that exact name.
        dialogueUI.bubbleTransformToFollow = GameObject.Find(gameObjectName).transform;
      }
    }
  }

  /// <summary>
  /// The runner waits on this command until the event messenger calls `onComplete` for the named
  /// event.
  /// </summary>
  private void WaitForEvent(string[] parameters, Action onComplete)
  {
    string eventName = parameters[0];

    _eventMessenger.RegisterEvent(eventName, onComplete, true);
  }

  private void SetDesktopCharacterDialogueNode(string[] parameters)
  {
    StartCoroutine(_SetDesktopCharacterDialogueNode(parameters));
  }
  
  /// <summary>
  /// Runs as a coroutine so the node change can happen after a frame's delay instead of inside the
  /// command that stopped the dialogue. A second parameter of "false" starts the node without
  /// saving; without it, saving is on.
  /// </summary>
  private IEnumerator _SetDesktopCharacterDialogueNode(string[] parameters)
  {
    string nodeName = parameters[0];
    bool shouldSave = true;
    if (parameters.Length > 1)
      shouldSave = bool.Parse(parameters[1]);

    Behaviour player = _playerCommands.GetPlayer();
    // The player's enabled state is recorded before stopping and written back afterwards, so the
    // stop leaves it as it was.
    bool wasPlayerEnabled = player.enabled;

    dialogueRunner.Dialogue.Stop();
    player.enabled = wasPlayerEnabled;
    
    yield return new WaitForEndOfFrame();

    // The outgoing node name is stored in the save before the new node starts, which is what
    // `GetPreviousNodeInThisSession` returns.
    _saveManager.currentGameSave.previousNodeNameThisSession = dialogueRunner.CurrentNodeName;
    _virtualDesktopManager.StartDialogueAtNode(nodeName, shouldSave);
  }

  private void SetBool(string[] parameters)
  {
    string varName = parameters[0];
    // The variable is written and then the whole game is saved at once.
    bool result = bool.Parse(parameters[1]);

    // Save the data.
    dialogueRunner.variableStorage.SetValue(varName, result);

    _saveManager.SaveGame();
  }

  private void QuitGame(string[] parameters)
  {
    // The utility link is shut down before the application quits.
    _windowsUtilityComManager.Deinitialize();
    Application.Quit();
  }

  private void SetAnimationForCharacter(string[] parameters)
  {
    // Double underscores become spaces, so a character written as Night__Guard is looked up as
    // "Night Guard".
    string characterName = parameters[0].Replace("__", " ");
    string animationName = parameters[1].Replace("__", " ");
    // Without a third parameter, the override flag follows whether dialogue is running.
    bool playOverride = parameters.Length > 2 ? bool.Parse(parameters[2]) : dialogueRunner.IsDialogueRunning;
    dialogueUI.currentDialogueUI.dialogueCharacters[characterName].SetCharacterAnimation(animationName, playOverride);
  }

  private void FlipCharacter(string[] parameters)
  {
    string characterName = parameters[0].Replace("__", " ");
    bool flip = bool.Parse(parameters[1]);

    // An empty renderer list is logged as an error, after which the loop below changes nothing.
    if (dialogueUI.currentDialogueUI.dialogueCharacters[characterName].characterAnimationSystem.spriteRenderers.Length == 0)
      Debug.LogError("no sprite renderers assigned");

    foreach (SpriteRenderer sr in dialogueUI.currentDialogueUI.dialogueCharacters[characterName]
               .characterAnimationSystem.spriteRenderers)
    {
      sr.flipX = flip;
    }
  }

  private void LookAtCharacter(string[] parameters)
  {
    bool inverseLookDirection = false;
    bool flip;

    string lookerCharacterName = parameters[0].Replace("__", " ");
    string characterToLookAt = parameters[1].Replace("__", " ");

    // Only a present third parameter that parses true turns on the inverse look.
    if (parameters.Length > 2 && bool.Parse(parameters[2]))
      inverseLookDirection = true;

    if (!dialogueUI.currentDialogueUI.dialogueCharacters.ContainsKey(lookerCharacterName))
    {
      Debug.LogError("Looker name is not registered: " + lookerCharacterName);
      return;
    }

    DialogueCharacter lookerCharacter = dialogueUI.currentDialogueUI.dialogueCharacters[lookerCharacterName];

    if (!dialogueUI.currentDialogueUI.dialogueCharacters.ContainsKey(characterToLookAt))
    {
      Debug.LogError("Character to look at is not registered: " + characterToLookAt);
      return;
    }

    DialogueCharacter lookCharacter = dialogueUI.currentDialogueUI.dialogueCharacters[characterToLookAt];

    // Example: looker at x=2 and target at x=5 gives false normally and true when inverted. Equal
    // x gives true normally and false when inverted.
    if (inverseLookDirection)
      flip = lookerCharacter.transform.position.x < lookCharacter.transform.position.x;
    else
      flip = lookerCharacter.transform.position.x < lookCharacter.transform.position.x ? false : true;

    foreach (SpriteRenderer sr in lookerCharacter.characterAnimationSystem.spriteRenderers)
    {
      sr.flipX = flip;
    }
  }

  private void SetDefaultIdleAnimationForCharacter(string[] parameters)
  {
    string characterName = parameters[0].Replace("__", " ");
    string animationName = parameters[1].Replace("__", " ");

    // The renderer is found from the character's parent, so it may sit on a sibling object rather
    // than under the character itself.
    dialogueUI.currentDialogueUI.dialogueCharacters[characterName].transform.parent
      .GetComponentInChildren<CharacterRenderer>().idleAnimationName = animationName;
  }

  private void SetCanPlayerControllerAnimate(string[] parameters)
  {
    bool canAnimate = bool.Parse(parameters[0]);
    _playerCommands.GetPlayer().canSetAnimations = canAnimate;
  }

  private IEnumerator WaitForPlayerToBeGrounded(Action onComplete)
  {
    // Wait until the player is grounded.
    PlayerInputController player = _playerCommands.GetPlayer();
    // Checks once per frame; the command stays blocked for as long as the player is off the
    // ground.
    while (!player.platformAttachable.isOnGround)
      yield return null;

    onComplete();
  }

  /// <summary>
  /// Technically redundant to SetDesktopCharacterDialogueNode.
  /// Included cause I'm lazy and don't want to have to go through every instance of the "SetDesktopCharacterDialogueNode" command to change it.
  /// </summary>
  public void PlayNode(string nodeName)
  {
    // A single node name gives the coroutine no save flag, so this path saves.
    SetDesktopCharacterDialogueNode(new string[] { nodeName });
  }

  private void PlayNode(string[] parameters)
  {
    SetDesktopCharacterDialogueNode(parameters);
  }

  public void PlayNodeWithoutSaving(string nodeName)
  {
    // Sends "False" as the save flag so the new node starts without saving.
    PlayNodeWithoutSaving(new string[] { nodeName, false.ToString() });
  }

  private void PlayNodeWithoutSaving(string[] parameters)
  {
    // Only the node name is kept; a second parameter from the script is replaced by "False".
    SetDesktopCharacterDialogueNode(new []{ parameters[0], false.ToString() });
  }

  private void SetCharacterName(string[] parameters)
  {
    string characterName = parameters[0].Replace("__", " ");
    string newDisplayName = parameters[1].Replace("__", " ");
    // "none" in any letter case clears the display name to an empty string.
    dialogueUI.currentDialogueUI.dialogueCharacters[characterName].displayName = newDisplayName.ToLower() != "none" ? newDisplayName : "";
  }

  private void SetCharacterDirection(string[] parameters)
  {
    string characterName = parameters[0].Replace("__", " ");
    // Only "left", in any letter case, faces left; any other word faces right.
    Vector2 direction = parameters[1].ToLower() == "left" ? Vector2.left : Vector2.right;
    dialogueUI.currentDialogueUI.dialogueCharacters[characterName].directionComponent.direction = direction;
  }

  private void SetStateNode(VirtualDesktopManager.State state, string nodeName)
  {
    state.currentDialogueNodeName = nodeName;
  }

  private void SetStateMenuNode(VirtualDesktopManager.State state, string nodeName)
  {
    state.menuDialogueNodeName = nodeName;
  }
}
