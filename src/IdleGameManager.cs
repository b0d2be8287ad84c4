/*
 * Starts a separate idle game executable and exchanges messages with it through a
 * ProcessCommunicationManager that uses a pair of memory-mapped files. Most sending methods go
 * through OpenIdleGame first. It launches the process if needed, rebuilds the communication
 * manager, and runs the caller's continuation only after the idle game answers the
 * IdleGameSignalDoneOpening message. Callers that arrive while a launch is in progress wait on the
 * _isOpening flag instead of launching again. OnUpdate ticks the manager every frame and raises
 * onIdleGameClosed once when the process exits. ProcessInput turns incoming messages into Unity
 * events, Yarn variables, save changes and Steam achievements.
 */
using Newtonsoft.Json;
using ProcessCommunication;
using SharedOutcoreLibraries;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Zenject;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;
using Process = System.Diagnostics.Process;

public class IdleGameManager : MonoBehaviour
{
	/// <summary>
	/// Launching is skipped only when this is true and the game runs in the editor, so an idle game
	/// started by hand can connect instead. While it is true, OnUpdate also keeps ticking even when
	/// no process exists.
	/// </summary>
	public bool dontOpenIdleGame;
	public ProcessCommunicationManager idleGameComManager;
	public UnityEvent<int> onStageUnlocked;
	public UnityEvent onIdleGameClosed;
	public UnityEvent<int> onPlayerLivesBonusPurchased;
	public UnityEvent<string> finalMandatoryMidStageDialogueStart;

    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private YarnDialogueUIRouter _dialogueRouter;
    [Inject] private SaveManager _saveManager;
    [Inject] private StoryModeManager _storyModeManager;
    [Inject] private SteamGameStoreService _steamManager;

	/// <summary>
	/// Null before the first launch and after NotifyIdleGameClosed; _OpenIdleGame treats a null or
	/// exited process as a closed server.
	/// </summary>
	private Process _idleGameProcess;
	/// <summary>
	/// True from the start of a launch until the done-opening reply arrives or the process is seen
	/// to exit; concurrent OpenIdleGame calls poll it.
	/// </summary>
	private bool _isOpening;
	/// <summary>
	/// Set only by the reply to IdleGameSignalDoneOpening, and re-checked against the process at
	/// the next open.
	/// </summary>
	private bool _isServerOpen;
	/// <summary>
	/// Reset on each launch so onIdleGameClosed fires once per launched process.
	/// </summary>
	private bool _idleGameClosedEventInvoked = false;

	/// <summary>
	/// Set true as soon as a launch begins, before the reply, and false only when the process exit
	/// is detected.
	/// </summary>
	public bool isRunning { get; set; }

	/// <summary>
	/// Resolves to the Scripts folder inside the idle game's own data folder, which sits under this
	/// application's StreamingAssets.
	/// </summary>
	public string scriptsFolderAddress
	{
		get
		{
			return Path.GetFullPath(Path.Combine(Application.dataPath,
				"StreamingAssets",
				"Idle game",
				"Idle Game_Data",
				"StreamingAssets",
				"Scripts"));
		}
	}

	public string idleGamePath
	{
		get
		{
			return Path.GetFullPath(Path.Combine(Application.dataPath,
				"StreamingAssets",
				"Idle game",
				"Idle game.exe"));
		}
	}

	/// <summary>
	/// Holds the last stats returned by GetStatsAfterPlayIsDone; null until the first reply.
	/// </summary>
	public IdleGameStatsData gameStatsData { get; private set; }

	//When the game first opens, runs the "IdleGameSignalDoneOpening" command to signal that the game is actually open and doesn't have to be kept alive.
	public void OpenIdleGame(Action onOpenComplete)
	{
		// Runs as a coroutine because a caller arriving during a launch must wait across frames.
		StartCoroutine(_OpenIdleGame(onOpenComplete));
	}

	private IEnumerator _OpenIdleGame(Action onOpenComplete)
	{
		// A launch is already underway, so this call polls until it ends and then continues. The
		// continuation also runs if the process exited during the launch, because
		// NotifyIdleGameClosed clears _isOpening as well. On this path and at the final else,
		// onOpenComplete is invoked without a null check.
		if (_isOpening)
		{
			while (_isOpening)
			{
				yield return null;
			}

			onOpenComplete();
		}
		else
		{
			//Check that the IdleGame is open
			if (_isServerOpen)
			{
				// In the editor with dontOpenIdleGame set, no process is ever created, so the
				// server flag is kept as is.
				if (dontOpenIdleGame == false || Application.isEditor == false)
				{
					if (_idleGameProcess == null || _idleGameProcess.HasExited)
					{
						// For example, after the idle game exits, NotifyIdleGameClosed has set the
						// process to null, so this clears the flag and the code below relaunches.
						_isServerOpen = false;
					}
				}
			}

			if (_isServerOpen == false)
			{
				// Set before anything else so that calls made from here on take the waiting
				// branch.
				_isOpening = true;

				//Create a new communication manager
				CreateComManager();

				if (dontOpenIdleGame == false || Application.isEditor == false)
				{
					Debug.Log("Trying to open idle game at: " + idleGamePath + " Path exists: " + File.Exists(idleGamePath));

					// Starts the executable directly from idleGamePath; the log line above records
					// whether that file exists.
					_idleGameProcess = new Process();
					_idleGameProcess.StartInfo.FileName = idleGamePath;
					_idleGameProcess.Start();

					// Re-arms the one-time close notification for the new process.
					_idleGameClosedEventInvoked = false;
				}

				//The boolean signals "Idle game open" is also the confirmation that the server has sucessfuly opened
				idleGameComManager.SendMessage<string, string>((int)IdleGameMessageType.IdleGameSignalDoneOpening,
					"",
					(result) =>
					{
						// This continuation is the only place that marks the server open and
						// releases callers waiting on _isOpening; unlike the other two paths, it
						// tolerates a null onOpenComplete.
						_isServerOpen = true;
						_isOpening = false;
						onOpenComplete?.Invoke();
					});

				// Set before the reply so that OnUpdate keeps ticking the manager while the reply
				// is pending.
				isRunning = true;

				// Each launch starts its own tick loop; the loop runs while a launch is pending or
				// the game is running.
				StartCoroutine(OnUpdate());
			}
			else
			{
				onOpenComplete();
			}
		}
	}

	private void OnApplicationQuit()
	{
		if (isRunning)
		{
			// The communication manager is deinitialized before the process is killed.
			idleGameComManager.Deinitialize();
			CloseIdleGame();
		}
	}

	public void CloseIdleGame()
	{
		// The process is killed only in built players, so an idle game launched beside the editor
		// stays alive; a process that has already exited is skipped.
		if (_idleGameProcess != null && _idleGameProcess.HasExited == false && !Application.isEditor)
		{
			_idleGameProcess.Kill();
		}
	}

	/// <summary>
	/// Calls Tick on the current manager once per frame. When the process is gone, and
	/// dontOpenIdleGame is not set, it raises the close notification once; that notification clears
	/// both loop flags, so the loop ends on the next frame.
	/// </summary>
	private IEnumerator OnUpdate()
	{
		while (_isOpening || isRunning)
		{
			if (dontOpenIdleGame || (_idleGameProcess != null && _idleGameProcess.HasExited == false))
			{
				idleGameComManager.Tick();
			}
			else if (_idleGameClosedEventInvoked == false)
			{
				NotifyIdleGameClosed();
			}

			yield return null;
		}
	}

	/// <summary>
	/// Leaves _isServerOpen untouched; the next OpenIdleGame sees the null process and clears it
	/// there.
	/// </summary>
	private void NotifyIdleGameClosed()
	{
		_idleGameProcess = null;
		_idleGameClosedEventInvoked = true;
		_isOpening = false;
		isRunning = false;
		onIdleGameClosed.Invoke();
	}

	[ContextMenu("Create communication manager")]
	public void CreateComManager()
	{
		// Stays empty on the first creation; otherwise it is replaced by the old manager's restart
		// data, which is then handed to the new manager's Initialize.
		var oldRestartData = new Queue<MessageToClient>();

		if (idleGameComManager != null)
		{
			idleGameComManager.Deinitialize();
			oldRestartData = idleGameComManager.StopAndGetRestartData(true);
		}

		ProcessCommunicationManager.Settings newComManagerSettings = new ProcessCommunicationManager.Settings();
		// The input and output names mirror each other, since one side's output is the other
		// side's input.
		newComManagerSettings.inputMappedFileName = "idleGameToOutcore";
		newComManagerSettings.outputMappedFileName = "outcoreToIdleGame";

		//Create a new comm manager
		idleGameComManager = new ProcessCommunicationManager();
		// ProcessInput becomes the handler for every message the idle game sends.
		idleGameComManager.Initialize("IdleGame",
			newComManagerSettings,
			ProcessInput,
			new NullLogger(),
			false,
			oldRestartData);

		idleGameComManager.ClearInputOutputMappedFiles();
		idleGameComManager.StartRunning();
	}

	#region Process Communication Sending

	public void WaitUntilGameOpens(Action onOpenComplete)
	{
		OpenIdleGame(onOpenComplete);
	}

	/// <summary>
	/// onComplete runs right after the message is sent, not after a reply, because no reply
	/// callback is given.
	/// </summary>
	public void AddTutorialMarker(Vector2Int tilePosition, Action onComplete)
	{
		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<Vector2Int, Vector2Int>((int)IdleGameMessageType.AddTutorialMarker,
				tilePosition);

			onComplete();
		});
	}

	public void RemoveTutorialMarker(Vector2Int tilePosition, Action onComplete)
	{
		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<Vector2Int, Vector2Int>((int)IdleGameMessageType.DeleteTutorialMarker,
				tilePosition);

			onComplete();
		});
	}

	/// <summary>
	/// Does not call OpenIdleGame, so idleGameComManager must already exist. onPlayCompleted runs
	/// only when the reply arrives.
	/// </summary>
	public void WaitForPlaySessionToFinish(Action onPlayCompleted)
	{
		idleGameComManager.SendMessage<string, string>((int)IdleGameMessageType.CurrentPlaySessionFinished,
			"finishedRunningSession",
			(result) =>
			{
				onPlayCompleted();
			});
	}

	public void GetStatsAfterPlayIsDone(Action<IdleGameStatsData> onPlayCompleted)
	{
		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<string, IdleGameStatsData>((int)IdleGameMessageType.GetGameStats,
				"",
				(stats) =>
				{
					// Cached in gameStatsData before the caller is notified, so the property
					// matches what the caller receives.
					gameStatsData = stats;
					onPlayCompleted.Invoke(gameStatsData);
				});
		});
	}

	public void ForceShowTutorial(string tutorialID)
	{
		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<string, string>((int)IdleGameMessageType.ForceShowTutorial,
				tutorialID,
				(result) =>
				{
				});
		});
	}

	/// <summary>
	/// Returns early while the idle game isn't running, so a language change never launches it.
	/// </summary>
	public void ChangeLanguage(string languageCode)
	{
		if (isRunning == false)
		{
			return;
		}

		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<string, string>((int)IdleGameMessageType.ChangeLanguageTo,
				languageCode,
				(result) =>
				{
				});
		});
	}

	public void OpenScriptsFolder()
	{
		Process.Start(scriptsFolderAddress);
	}

	public void OpenWorkerScriptFile(int index)
	{
		// The index is zero-based and the file number one-based; for example, index 0 maps to
		// Worker1.txt.
		var targetFile = $"Worker{index + 1}.txt";
		var finalPath = Path.Combine(scriptsFolderAddress, targetFile);

		if (!File.Exists(finalPath))
		{
			// Creates an empty file so that Process.Start has a file to open; Dispose releases the
			// handle at once.
			File.CreateText(finalPath).Dispose();
		}

		Process.Start(finalPath);
	}

	public void AutoFillWorkerScripts(Action onComplete)
	{
		OpenIdleGame(() =>
		{

			idleGameComManager.SendMessage<string, bool>((int)IdleGameMessageType.AutoFillWorkerScripts,
				"",
				(result) =>
				{

					// Stores the bool reply in a Yarn variable so dialogue can branch on whether
					// the auto-fill worked.
					_dialogueRunner.variableStorage.SetValue("$succeededAutoWritingWorkerScript", result);

					onComplete();
				});
		});
	}

	public void GetCurrentStageIndex(Action<int> onComplete)
	{
		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<int, int>((int)IdleGameMessageType.GetCurrentStageIndex,
				0,
				(result) =>
				{
					onComplete(result);
				});
		});
	}

	public void WaitForStoreToBeOpened(Action onPlayCompleted)
	{
		StartCoroutine(_WaitForStoreToBeOpened(onPlayCompleted));
	}

	/// <summary>
	/// The wait ends either on the store reply or when isRunning goes false. Because the idle game
	/// closing also ends it, dialogue input is not left disabled when no reply will come.
	/// </summary>
	public IEnumerator _WaitForStoreToBeOpened(Action onPlayCompleted)
	{
		// Captured by the reply lambda, which clears it from inside the manager's callback.
		var shouldWait = true;

		//as the store opens in focus this dialogue should be now allowed until the store closes.
		_dialogueRouter.enableDialogueInput = false;

		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<string, string>((int)IdleGameMessageType.OpenStoreShop,
				"",
				(result) =>
				{
					shouldWait = false;
				});
		});

		while (shouldWait && isRunning)
		{
			yield return null;
		}

		_dialogueRouter.enableDialogueInput = true;
		onPlayCompleted();
	}

	public void StoreTutorialStep(int stepIndex, Action onPlayCompleted)
	{
		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<int, int>((int)IdleGameMessageType.IdleGameStoreTutorialStep,
				stepIndex,
				(result) =>
				{
					// Only steps 2 and 7 set Yarn variables, both from whether the reply is
					// positive; for example, step 7 with a reply of 0 stores false. Other steps
					// only continue.
					switch (stepIndex)
					{
						case 2:
							//We only want to show this dialogue when the player learns he has to choose "1" for the piece amount, mostly to TEACH him how it works
							_dialogueRunner.variableStorage.SetValue("$isIdleGameStage1GoalSelected", result > 0);
							break;
						case 7:
							//We only want to explain how the AXE is used if they actually buy it.
							_dialogueRunner.variableStorage.SetValue("$turnRightCommandWasPurchased", result > 0);
							break;
					}

					onPlayCompleted();
				});
		});
	}

	/// <summary>
	/// Passes null as the callback, so no reply is awaited.
	/// </summary>
	public void ReloadCurrentIdleGameStage()
	{
		OpenIdleGame(() =>
		{
			idleGameComManager.SendMessage<string, string>((int)IdleGameMessageType.ReloadCurrentIdleGameStage,
				"",
				null);
		});
	}

	#endregion

	/// <summary>
	/// Dispatches on messageId; the payload is JSON for every case except IdleGameFinishedClearing,
	/// whose raw data string is passed on. Any unlisted id throws.
	/// </summary>
	private ProcessCommunicationManager.MessageProcessResult ProcessInput(ProcessCommunicationManager manager,
		MessageToClient message)
	{
		switch (message.messageId)
		{
			case (int)GameMessageType.GameStageUnlocked:

				int unlockedStageIndex = JsonConvert.DeserializeObject<int>(message.data);

				onStageUnlocked.Invoke(unlockedStageIndex);

				return ProcessCommunicationManager.MessageProcessResult.Sucessful;

			case (int)GameMessageType.PlayButtonPressed:

				_dialogueRunner.variableStorage.SetValue("$wasPlayButtonPressed", true);

				return ProcessCommunicationManager.MessageProcessResult.Sucessful;

			case (int)GameMessageType.PlayerLivesBonusBought:

				int newLivesAmount = JsonConvert.DeserializeObject<int>(message.data);

				onPlayerLivesBonusPurchased.Invoke(newLivesAmount);

				//Update och save lives
				_saveManager.currentGameSave.bonusLives += newLivesAmount;
				// The save is changed and written before RefreshPlayerLives runs, so the refresh
				// happens after the new total is stored.
				_saveManager.SaveGame();
				_storyModeManager.RefreshPlayerLives();

				return ProcessCommunicationManager.MessageProcessResult.Sucessful;

			case (int)GameMessageType.IdleGameAchievementUnlocked:

				string achievementID = JsonConvert.DeserializeObject<string>(message.data);

				_steamManager.UnlockAchievement(achievementID, true);

				return ProcessCommunicationManager.MessageProcessResult.Sucessful;

			case (int)GameMessageType.IdleGameFinishedClearing:

				// Guarded by a Yarn variable, so this dialogue starts at most once for as long as
				// the variable stays true; the flag is set before the event fires.
				if (_dialogueRunner.variableStorage.GetValue("$experiencedMidStage4Dialogue").AsBool == false)
				{
					_dialogueRunner.variableStorage.SetValue("$experiencedMidStage4Dialogue", true);

					finalMandatoryMidStageDialogueStart.Invoke(message.data);
				}

				return ProcessCommunicationManager.MessageProcessResult.Sucessful;

			default: throw new Exception("THIS LINE SHOULD NOT BE EXECUTED");
		}
	}
}
