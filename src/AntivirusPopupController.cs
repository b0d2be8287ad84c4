/*
 * Launches an external popup executable with setup data and keeps a shared-memory message channel
 * to it running while it lives. Open starts a coroutine that either reuses a running process or
 * builds a new ProcessCommunicationManager keyed by the guid. In the second case it serializes the
 * data to JSON, encodes it as Base64 and passes it as the process argument. OnUpdate then ticks
 * the manager each frame while the process is alive and raises onAppClose once it exits. Incoming
 * messages with id 1 raise onIncorrectButtonClicked. In the editor, dontOpen skips the launch but
 * still sets up the channel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using ProcessCommunication;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

public class AntivirusPopupController : MonoBehaviour
{
    [System.Serializable]
    public class AntivirusInitalizationData
    {
        public string guid;
        public string descriptionText;
        public int timeLeft;
        public ButtonData[] buttons;
        public int initialPosX;
        public int initialPosY;

        [Serializable]
        public class ButtonData
        {
            public string text;
            public bool isCorrect;
            
            public ButtonData(string text, bool isCorrect)
            {
                this.text = text;
                this.isCorrect = isCorrect;
            }
        }
    }
    
    /// <summary>
    /// Built under the data folder each time it is read; the process is started from this path
    /// directly.
    /// </summary>
    public string antivirusPopupPath => Path.Combine(Application.dataPath, "StreamingAssets", "Desktop4Popup", "Desktop 4 phase 1 dot net.exe");

    public bool dontOpen = false;
    public ProcessCommunicationManager comManager;
    public UnityEvent onAppClose;
    public UnityEvent onIncorrectButtonClicked;

    private Process _process;

    private bool _isOpening;
    private bool _isServerOpen;

    public bool isRunning { get; set; }

    private bool closeEventInvoked;
    
    public void Open(AntivirusInitalizationData message, Action onOpenComplete = null)
    {
        StartCoroutine(_Open(message, onOpenComplete));
    }
    
    private IEnumerator _Open(AntivirusInitalizationData message, Action onOpenComplete)
    {
        // A concurrent call waits until the opening call clears the flag, then reports completion
        // without starting anything itself.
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
                // dontOpen only takes effect inside the editor; in a build the process state is
                // checked here.
                if (dontOpen == false || Application.isEditor == false)
                {
                    // A missing or exited process means the channel is stale, so the next block
                    // rebuilds it and relaunches.
                    if (_process == null || _process.HasExited)
                    {
                        _isServerOpen = false;
                    }
                }
            }

            if (_isServerOpen == false)
            {
                _isOpening = true;
                // The channel is rebuilt before the process starts, carrying over messages still
                // queued in any previous manager.
                CreateComManager(message.guid);

                if (dontOpen == false || Application.isEditor == false)
                {
                    var jsonString = JsonConvert.SerializeObject(message);
                    var base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
                        
                    _process = new Process();
                    _process.StartInfo.FileName = antivirusPopupPath;
                    _process.StartInfo.Arguments = base64String;
                    _process.Start();
                    // Rearms the one-shot close notification for this new process.
                    closeEventInvoked = false;
                }

                _isServerOpen = true;
                _isOpening = false;
                
                onOpenComplete?.Invoke();
                isRunning = true;
                // Each fresh open starts its own OnUpdate loop.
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
            Close();
        }
    }
    
    public void Close()
    {
        if (_process != null && _process.HasExited == false)
        {
            _process.Kill();
        }
    }

    private IEnumerator OnUpdate()
    {
        while (_isOpening || isRunning)
        {
            // While dontOpen is set the manager is ticked whether or not a process exists;
            // otherwise only while the launched process is alive.
            if (dontOpen || (_process != null && _process.HasExited == false))
            {
                comManager.Tick();
            }
            else
            {
                // This branch is reached every frame after exit, so closeEventInvoked limits
                // onAppClose to one call per launch.
                if (closeEventInvoked == false)
                {
                    NotifyGameClose();
                }
            }
            yield return null;
        }
    }

    private void NotifyGameClose()
    {
        _process = null;
        closeEventInvoked = true;
        _isOpening = false;
        onAppClose.Invoke();
    }

    [ContextMenu("Create communication manager")]
    public void CreateComManager(string guid)
    {
        // Pending messages from the old manager are collected here and handed to the new one
        // through Initialize.
        Queue<global::ProcessCommunication.MessageToClient> messages = new Queue<MessageToClient>();
        if (comManager != null)
        {
            comManager.Deinitialize();
            messages = comManager.StopAndGetRestartData(true);
        }

        // Names mirror each other per guid: for guid "abc" the input is "abcToOutcore" and the
        // output "OutcoreToabc".
        var settings = new ProcessCommunicationManager.Settings()
        {
            inputMappedFileName = guid + "ToOutcore",
            outputMappedFileName = "OutcoreTo" + guid
        };

        comManager = new ProcessCommunicationManager();
        comManager.Initialize("OutcoreTo" + guid, settings, ProcessInput, new NullLogger(), false, messages);
        comManager.ClearInputOutputMappedFiles();
        comManager.StartRunning();
    }

    private ProcessCommunicationManager.MessageProcessResult ProcessInput(ProcessCommunicationManager manager, MessageToClient message)
    {
        // Id 1 is the only handled message; its data is emptied and OK returned, while any other
        // id throws.
        if (message.messageId == 1)
        {
            onIncorrectButtonClicked.Invoke();
            message.data = "";
            return ProcessCommunicationManager.MessageProcessResult.OK;
        }

        throw new Exception("THIS LINE SHOULD NOT BE EXECUTED");
    }
}
