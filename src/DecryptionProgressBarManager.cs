/*
 * Launches an external progress-bar executable from StreamingAssets and keeps a message channel to
 * it over a pair of named mapped files. OpenProgressBar runs a coroutine that builds a new
 * ProcessCommunicationManager, reads or first stores the decryption start time in the dialogue
 * variables, starts the process with that time as its argument, and then starts OnUpdate. OnUpdate
 * pumps the channel each frame while the process lives. Once the process has exited, it clears the
 * open flag and raises onGameClosed a single time. Incoming message id 1 raises
 * onEnoughTimePassed.
 */
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Zenject;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ProcessCommunication;
using Debug = UnityEngine.Debug;
using Newtonsoft.Json;
using SharedOutcoreLibraries;

public class DecryptionProgressBarManager : MonoBehaviour
{
    public bool dontOpenIdleGame;
    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private YarnDialogueUIRouter _dialogueRouter;
    [Inject] private VariableStorageBehaviour _variableStorage;
    [Inject] private SaveManager _saveManager;
    [Inject] private StoryModeManager _storyModeManager;
    [Inject] private SteamGameStoreService _gameStoreService;
    private Process _progressBarProcess;
    private bool _isOpening;
    private bool _isServerOpen;
    public bool isRunning { get; set; }
    public string idleGamePath
    {
        // Resolves to StreamingAssets/Decryption Progress Bar/FileDecryptionProgressBar.exe under
        // the data folder, so the executable must ship inside the build's streaming assets.
        get { return System.IO.Path.Combine(Application.dataPath, "StreamingAssets", "Decryption Progress Bar", "FileDecryptionProgressBar.exe"); }
    }
    public ProcessCommunicationManager comManager;
    private bool _progressBarClosedEventInvoked;
    public UnityEvent onGameClosed;
    public UnityEvent onEnoughTimePassed;
    public IdleGameStatsData gameStatsData {get; private set;}
    public void OpenProgressBar(System.DateTime dateTime, System.Action onOpenComplete)
    {
        StartCoroutine(_OpenProgressBar(dateTime, onOpenComplete));
    }
    private IEnumerator _OpenProgressBar(System.DateTime dateTime, System.Action onOpenComplete)
    {
        // A call made while an open is already in progress waits for that open to finish and then
        // only reports completion; it does not start a second process.
        if (_isOpening)
        {
            while (_isOpening)
            {
                yield return null;
            }

            onOpenComplete?.Invoke();
        }
        else
        {
            if (_isServerOpen)
            {
                // When the editor flag suppresses launching, there is no process to check, so the
                // open state is kept as it is; otherwise a missing or exited process clears the
                // state so the block below relaunches.
                if (!dontOpenIdleGame || !Application.isEditor)
                {
                    if (_progressBarProcess == null || _progressBarProcess.HasExited)
                    {
                        _isServerOpen = false;
                    }
                }
            }

            if (!_isServerOpen)
            {
                _isOpening = true;

                CreateComManager();
                string initialDecryptionTime;
                // The stored string "null" marks that no start time exists yet; the first open
                // stores dateTime as ticks and saves at once, so later launches reuse the same
                // start.
                if (_variableStorage.GetValue("$initialDecryptionTime").AsString == "null")
                {
                    initialDecryptionTime = dateTime.Ticks.ToString();
                    _variableStorage.SetValue("$initialDecryptionTime", initialDecryptionTime);
                    _saveManager.SaveGame();
                }
                else
                {
                    initialDecryptionTime = _variableStorage.GetValue("$initialDecryptionTime").AsString;
                }

                if (!dontOpenIdleGame || !Application.isEditor)
                {
                    _progressBarProcess = new Process();
                    _progressBarProcess.StartInfo.FileName = idleGamePath;
                    // The child receives the start time as its only argument, as a tick count
                    // (100-nanosecond units since 0001-01-01).
                    _progressBarProcess.StartInfo.Arguments = $"{initialDecryptionTime}";
                    _progressBarProcess.Start();
                    // Re-armed for each launch so OnUpdate reports this process's exit once.
                    _progressBarClosedEventInvoked = false;
                }

                _variableStorage.SetValue("$decryptionProgressBarOpen", true);

                _isServerOpen = true;
                _isOpening = false;
                onOpenComplete?.Invoke();
                isRunning = true;

                StartCoroutine(OnUpdate());
            }
            else
            {
                onOpenComplete?.Invoke();
            }
        }
    }

    private void OnApplicationQuit()
    {
        if (isRunning)
        {
            comManager.Deinitialize();
            CloseProgressBar();
        }
    }

    public void CloseProgressBar()
    {
        if (_progressBarProcess != null && !_progressBarProcess.HasExited)
        {
            _variableStorage.SetValue("$decryptionProgressBarOpen", false);
            // Only a live process is killed; OnUpdate then sees it has exited and runs
            // NotifyGameClose.
            _progressBarProcess.Kill();
        }
    }

    private IEnumerator OnUpdate()
    {
        while (_isOpening || isRunning)
        {
            // The channel is pumped while the process is alive, or when dontOpenIdleGame is set;
            // otherwise the close notice runs, guarded by the flag so it fires once.
            if (dontOpenIdleGame || (_progressBarProcess != null && !_progressBarProcess.HasExited))
            {
                comManager.Tick();
            }
            else if (!_progressBarClosedEventInvoked)
            {
                NotifyGameClose();
            }

            yield return null;
        }
    }

    private void NotifyGameClose()
    {
        _variableStorage.SetValue("$decryptionProgressBarOpen", false);
        // Dropping the process reference makes the next open treat the server as closed and
        // relaunch.
        _progressBarProcess = null;
        _progressBarClosedEventInvoked = true;
        _isOpening = false;
        onGameClosed.Invoke();
    }

    [ContextMenu("Create communication manager")]
    public void CreateComManager()
    {
        //the point of the following code is to make sure communication continues seamlessly
        var restartData = new Queue<MessageToClient>();
        // An existing manager is shut down, and its pending outgoing messages are carried into the
        // new one through restartData.
        if (this.comManager != null)
        {
            comManager.Deinitialize();
            restartData = comManager.StopAndGetRestartData(true);
        }

        ProcessCommunicationManager.Settings settings = new()
        {

            inputMappedFileName = "DecryptionProgressBarToOutcore",
            outputMappedFileName = "OutcoreToDecryptionProgressBar",
        };

        comManager = new ProcessCommunicationManager();
        // The input and output mapped file names are each other's reverse, so the child process
        // must use them swapped.
        comManager.Initialize("OutcoreToDecryptionProgressBar", settings, ProcessInput, new NullLogger(), false, restartData);
        comManager.ClearInputOutputMappedFiles();
        comManager.StartRunning();
    }

    private ProcessCommunicationManager.MessageProcessResult ProcessInput(ProcessCommunicationManager manager, MessageToClient message)
    {
        switch (message.messageId)
        {
            case 1:
                // Message 1 carries a JSON bool, and the event fires whatever its value is; any
                // other id falls through to the exception below.
                bool val = JsonConvert.DeserializeObject<bool>(message.data);
                onEnoughTimePassed.Invoke();
                return ProcessCommunicationManager.MessageProcessResult.Success;
        }

        throw new System.Exception($"THIS LINE SHOULD NOT BE EXECUTED");
    }
}
