/*
 * Drives one loaded stage scene through setup, startup and teardown. Services arrive by field
 * injection. Initialize registers extra dialogue images and, on desktop stages, parks the player.
 * StartStage runs a coroutine that gets screen data for desktop stages and waits for
 * StageFunctions to set the stage up. It then reports analytics and fires the stage's UnityEvents
 * for the chosen entry index. Yarn commands and functions added through this class are recorded in
 * dictionaries, so OnDestroy can remove them from the shared DialogueRunner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Zenject;
using Yarn.Unity;
using Cinemachine;
using SharedOutcoreLibraries;

public class Stage : MonoBehaviour
{
	public bool isDesktopStage = false;
	public bool darkenSkinOnFirstFrame = false;
	public Transform defaultSpawnPoint;

	public YarnDialogueUIRouter dialogueUI
    {
		// A direct cast, so it throws InvalidCastException if the runner's dialogueUI is any other
		// type.
		get => (YarnDialogueUIRouter)_dialogueRunner.dialogueUI;
    }

	public DialogueBubble dialogueBubble => (DialogueBubble)dialogueUI.currentDialogueUI;

	public GameObjectContext context;

	[Serializable]
	public class SupplementaryImageData
	{
		public string key;
		public Sprite sprite;
	}

	[SerializeField]
	private SupplementaryImageData[] _supplementaryImages;

	[SerializeField]
	private StageFunctions stageFunctions;

	public UnityEvent onStageStarted;
	public UnityEvent onStageStartedAfterIndex;
	/// <summary>
	/// Indexed by entry index; an index at or past the array length fires nothing from this array.
	/// </summary>
	public UnityEvent[] onStageStartedEntryIndex;
	[Serializable]
	public class EntryPointData
	{
		public string name;
		public UnityEvent entryEvents;
	}
	/// <summary>
	/// Looked up by entry index in the same way as onStageStartedEntryIndex; the name field plays
	/// no part in the lookup.
	/// </summary>
	public EntryPointData[] onStageStartedFromEntryIndex;
	public UnityEvent onStageStopped;

	[Inject]
	private AnalyticsManager _analyticsManager;

	[Inject]
	private DialogueRunner _dialogueRunner;

	[Inject]
	private YarnDialogueUIRouter _dialogueUIRouter;

	[Inject]
	private PlayerInputController _player;

	[Inject]
	private PlayerCommands _playerCommands;

	[Inject]
	private VirtualDesktopManager _virtualDesktopManager;

	[Inject]
	private ExtendedWindowController _windowController;

	[Inject]
	private ScreenEffectsManager _screenEffectsManager;

	[Inject]
	private StoryModeManager _storyModeManager;

	[Inject]
	private PauseMenu _pauseMenu;

	[Inject]
	private IGameStoreService _gameStore;

	[Inject]
	private DebugMenu _debugMenu;

	public bool allowPauseMenu = true;
	public bool pauseDuringPauseMenu = true;
	public bool isInitialized { get; private set; } = false;

	public bool isEligibleForMasterAchievement { get; set; }

	/// <summary>
	/// The three dictionaries hold every name added through this class, so OnDestroy can unregister
	/// them. Dictionary.Add throws on a duplicate name before the runner is touched.
	/// </summary>
	private Dictionary<string, DialogueRunner.CommandHandler> yarnCommands = new Dictionary<string, DialogueRunner.CommandHandler>();
	private Dictionary<string, DialogueRunner.BlockingCommandHandler> yarnBlockingCommands = new Dictionary<string, DialogueRunner.BlockingCommandHandler>();
	private Dictionary<string, Yarn.ReturningFunction> yarnReturningFunctions = new Dictionary<string, Yarn.ReturningFunction>();

	/// <summary>
	/// Set only at the end of _StartStage, after the stage's own setup coroutine has finished.
	/// </summary>
	private bool _isLoaded = false;

	private DesktopCharacter _playerDesktopCharacter = null;

	public void InitializeBindings()
    {
		context.Run();
    }

	/// <summary>
	/// Reads injected fields, so injection must already have run on this object.
	/// </summary>
	public void Initialize()
    {
		if(_supplementaryImages != null)
        {
			foreach(var supplementaryImage in _supplementaryImages)
            {
				_dialogueUIRouter.AddSupplemntaryImage(supplementaryImage.key, supplementaryImage.sprite);
			}
		}

		if (isDesktopStage)
		{
			// The player's DesktopCharacter object is switched on. The body is frozen (kinematic
			// and asleep) and moved 100 units down. Dash particles are stopped and cleared, and
			// input and collision handling are turned off.
			_playerDesktopCharacter = _player.entity.properties.GetObjectOfType<DesktopCharacter>();
			_playerDesktopCharacter.gameObject.SetActive(true);
			_player.rigidbody.isKinematic = true;
			_player.rigidbody.Sleep();

			_player.transform.Translate(new Vector3(0f, -100f, 0f));

			_player.characterRenderer.dashReadyParticleSystem.Stop();
			_player.characterRenderer.dashReadyParticleSystem.Clear();

			_playerCommands.ToggleInput(false);
			_player.canProcessCollision = false;
		}
		else
		{
			Cursor.visible = false;
		}

		isInitialized = true;
	}

	private void OnDestroy()
	{
		foreach (var pair in yarnCommands)
		{
			_dialogueRunner.RemoveCommandHandler(pair.Key);
		}

		foreach (var pair in yarnBlockingCommands)
		{
			_dialogueRunner.RemoveCommandHandler(pair.Key);
		}

		foreach (var pair in yarnReturningFunctions)
		{
			_dialogueRunner.RemoveFunction(pair.Key);
		}
	}

	void OnDisable()
    {
		// Only a stage that finished _StartStage removes its images, so disabling it earlier
		// leaves the router as it was.
		if (_isLoaded)
		{
			foreach (var supplementaryImage in _supplementaryImages)
			{
				_dialogueUIRouter.RemoveSupplemntaryImage(supplementaryImage.key);
			}
		}
	}

    public void StartStage(int entryIndex)
	{
		StartCoroutine(_StartStage(entryIndex));
	}

	private IEnumerator _StartStage(int entryIndex)
	{
		if(isDesktopStage)
		{
			Debug.Log("Retrieving screen information");
			bool _wait = true;
			_windowController.GetScreenInformation((GetScreenSizeMessage.ResponseData screenInformation) => {
				_wait = false;
			});

			float floatTimePassed = 0;
			bool killed = false;
			// Polled once per frame with unscaled time, so the wait also advances while timeScale
			// is 0. After 2.5 s the desktop controller is killed just once. The loop still only
			// ends when the screen-info callback clears _wait.
			while (_wait)
			{
				yield return null;
				floatTimePassed += Time.unscaledDeltaTime;

				if(!killed && floatTimePassed >= 2.5f)
                {
					_windowController.KillDesktopController();
					killed = true;
				}
				
			}
			Debug.Log("Screen information retrieved");

			// A zero height counts as a missing size; the main screen's real width and height are
			// used instead.
			if (_windowController.uniWin.OriginalWindowSize.y == 0f)
			{
				_windowController.uniWin.OriginalWindowSize.x = _windowController.screenInfo.mainScreen.realWidth;
				_windowController.uniWin.OriginalWindowSize.y = _windowController.screenInfo.mainScreen.realHeight;
			}
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			// EnterDesktopMode runs two end-of-frame waits after the size fix-up, and window
			// tracking is switched on only two more frames later.
			_virtualDesktopManager.EnterDesktopMode();

			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			_virtualDesktopManager.trackWindows = true;
		}

		// The fade, _isLoaded and the start events all wait until the stage's own setup coroutine
		// has finished.
		yield return StartCoroutine(stageFunctions.InitializeStage(entryIndex));

		_screenEffectsManager.FadeOut(Camera.main.backgroundColor, 0f, 0f, null);
		_isLoaded = true;

		ReportStageEntryAnalyticsEvent(entryIndex);

		onStageStarted.Invoke();

		// Events fire in this order: onStageStarted, then the index-specific entries, then
		// onStageStartedAfterIndex. For example, with entryIndex 2 and an array of length 2, that
		// array is skipped; a negative index would throw.
		if (onStageStartedEntryIndex.Length > entryIndex)
			onStageStartedEntryIndex[entryIndex].Invoke();
		if (onStageStartedFromEntryIndex.Length > entryIndex)
			onStageStartedFromEntryIndex[entryIndex].entryEvents.Invoke();

		onStageStartedAfterIndex.Invoke();
	}

	public void StopStage()
	{
		onStageStopped.Invoke();
	}

	public void SetAndSaveEntryPoint(int entryPoint)
    {
		// This and the next method differ only in the third argument they pass.
		_storyModeManager.SetStageEntryForCurrentStageData(entryPoint, false, false);
    }

	public void SetAndSaveEntryPointIfBiggerThanCurrent(int entryPoint)
	{
		_storyModeManager.SetStageEntryForCurrentStageData(entryPoint, false, true);
	}
	public void ReportStageEntryAnalyticsEvent(int entryIndex)
    {
		// The event name is the scene name, an underscore, then the index, e.g. "Forest_1" for
		// entry 1.
		_analyticsManager.ReportEvent(this.gameObject.scene.name + "_" + entryIndex);
	}

	public void ReportCustomeEvent(string eventName)
    {
		_analyticsManager.ReportEvent(eventName);
	}

	#region Yarn Functions
	public void AddYarnCommand(string commandName, DialogueRunner.CommandHandler callback)
    {
		yarnCommands.Add(commandName, callback);
		_dialogueRunner.AddCommandHandler(commandName, callback);
    }

	public void AddYarnCommand(string commandName, Action callback)
    {
		// Wraps a parameterless action; any command arguments from Yarn are ignored.
		DialogueRunner.CommandHandler commandHandler = new DialogueRunner.CommandHandler((string[] parameters) => {
			callback.Invoke();
		});
		yarnCommands.Add(commandName, commandHandler);
		_dialogueRunner.AddCommandHandler(commandName, commandHandler);
	}

	public void AddYarnFunction(string name, int parameterCount, Yarn.ReturningFunction implementation)
	{
		yarnReturningFunctions.Add(name, implementation);
		_dialogueRunner.AddFunction(name, parameterCount, implementation);
	}

	public void AddYarnCommand(string commandName, DialogueRunner.BlockingCommandHandler callback)
	{
		yarnBlockingCommands.Add(commandName, callback);
		_dialogueRunner.AddCommandHandler(commandName, callback);
	}

	public void AddYarnCommand(string commandName, Action<Action> callback)
	{
		// The callback receives the completion action that the runner gives to blocking handlers.
		DialogueRunner.BlockingCommandHandler commandHandler = new DialogueRunner.BlockingCommandHandler((string[] parameters, Action action) => {
			callback.Invoke(action);
		});
		yarnBlockingCommands.Add(commandName, commandHandler);
		_dialogueRunner.AddCommandHandler(commandName, commandHandler);
	}

	public void AddYarnCommand(string commandName, Func<Action, IEnumerator> callback)
	{
		DialogueRunner.BlockingCommandHandler commandHandler = new DialogueRunner.BlockingCommandHandler((string[] parameters, Action action) => {
			// The coroutine runs on this Stage, so it stops when this object is deactivated or
			// destroyed.
			StartCoroutine(callback.Invoke(action));
		});
		yarnBlockingCommands.Add(commandName, commandHandler);
		_dialogueRunner.AddCommandHandler(commandName, commandHandler);
	}

	public void AddYarnCommand(string commandName, Func<IEnumerator> callback)
	{
		// Registered as a non-blocking handler, so dialogue does not wait for the coroutine.
		DialogueRunner.CommandHandler commandHandler = new DialogueRunner.CommandHandler((string[] parameters) => {
			StartCoroutine(callback.Invoke());
		});
		yarnCommands.Add(commandName, commandHandler);
		_dialogueRunner.AddCommandHandler(commandName, commandHandler);
	}

	public void AddYarnCommand(string commandName, Func<string[], Action, IEnumerator> callback)
	{
		DialogueRunner.BlockingCommandHandler commandHandler = new DialogueRunner.BlockingCommandHandler((string[] parameters, Action action) => {
			StartCoroutine(callback.Invoke(parameters, action));
		});
		yarnBlockingCommands.Add(commandName, commandHandler);
		_dialogueRunner.AddCommandHandler(commandName, commandHandler);
	}
	#endregion

	#region Others
	public void GrantBossMasterAchievementIfEligible(string achievementID)
    {
		// Both checks must pass. For example, with a maximum of 3 lives and current health 2,
		// nothing is unlocked.
		if(_player.entity.properties.GetObjectOfType<Damageable>().healthStat.finalValue < _storyModeManager.GetMaximumPlayerLives())
        {
			return;
        }

		if(!isEligibleForMasterAchievement)
        {
			return;
        }

		_gameStore.UnlockAchievement(achievementID);
	}

	private int _bossPhase1EntryPoint;
	public void EnableResetBossButton(int resetEntryIndex, int skipEntryIndex)
    {
		_bossPhase1EntryPoint = resetEntryIndex;

		_pauseMenu.EnableResetBossButton(resetEntryIndex, skipEntryIndex);
	}

	public void DisableResetBossButton()
    {
		_pauseMenu.DisableResetBossButton();
	}

	public void SetYarnStringVariable(string variableName, string value)
    {
		_dialogueRunner.variableStorage.SetValue(variableName, value);
	}

	public void SetYarnFloatVariable(string variableName, float value)
	{
		_dialogueRunner.variableStorage.SetValue(variableName, value);
	}

	public void SetYarnBoolVariable(string variableName, bool value)
	{
		_dialogueRunner.variableStorage.SetValue(variableName, value);
	}
	#endregion
}
