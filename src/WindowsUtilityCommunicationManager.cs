/*
 * Starts a helper executable from StreamingAssets and connects a ProcessCommunicationManager to
 * it, ticking that manager every frame. Initialize builds the executable path, replaces any
 * running copy through OpenWindowsUtilityProcess, configures the manager with the mapped-file
 * names and flags, and raises onInitialized. Deinitialize shuts the manager down and kills the
 * helper, which is found by process name. isPlaying, cleared on application quit, prevents the
 * helper from being started after that.
 */
using System;
using System.Diagnostics;
using ProcessCommunication;
using UniWinApi;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;
using ILogger = ProcessCommunication.ILogger;
using Process = System.Diagnostics.Process;

public class WindowsUtilityCommunicationManager : MonoBehaviour
{
    public bool showWindowUtilityWindow;
    public bool dontCreateWindowsUtilityProcess;
    public bool ignoreLogs;
    
    public ProcessCommunicationManager windowsUtilityComManager;
    public UnityEvent onInitialized;

    private Process _desktopControllerProcess;
    public bool isInitialized { get; private set; }
    public string windowsUtilityTargetProcessPath { get; private set; }
    private bool isPlaying { get; set; }

    public void Deinitialize()
    {
        windowsUtilityComManager?.Deinitialize();

        KillProcess();
    }
    
    /// <summary>
    /// Looks the helper up by name again instead of trusting the stored handle. Any exception
    /// during lookup or kill ends the attempt without rethrowing.
    /// </summary>
    public void KillProcess()
    {
        try
        {
            _desktopControllerProcess = GetWindowsUtilityProcess();

            if (_desktopControllerProcess != null && !_desktopControllerProcess.HasExited)
            {
                _desktopControllerProcess.Kill();
            }
        }
        catch (Exception e)
        {
            var foo = e.Message;
        }
    }

    private void OnApplicationQuit()
    {
        isPlaying = false;
    }

    public void Initialize(Action onComplete = null, Action onError = null)
    {
        // The path is joined with backslashes under Application.dataPath, in the form
        // StreamingAssets\Windows Utility\WindowsUtility.exe.
        windowsUtilityTargetProcessPath = Application.dataPath + "\\StreamingAssets\\" +"Windows Utility"+"\\" +
                                          "WindowsUtility" + ".exe";

        // This must come before OpenWindowsUtilityProcess, which returns early while isPlaying is
        // false.
        isPlaying = true;
        OpenWindowsUtilityProcess();
        
        // The manager receives the same launch flags as this component, so it follows the same
        // choices about starting the process and showing its window.
        var windowsUtilityComsSettings = new ProcessCommunicationManager.Settings
        {
            inputMappedFileName = "desktopUtilityToOutcore",
            outputMappedFileName = "outcoreToDesktopUtility",
            reopenTargetProcessIfClosed = true,
            targetProcessName = "WindowsUtility",
            targetProcessPath = windowsUtilityTargetProcessPath,
            dontCreateWindowsUtilityProcess = dontCreateWindowsUtilityProcess,
            showWindowUtilityWindow = showWindowUtilityWindow
        };

        ILogger logger;
        // Editor runs and ignoreLogs both give the manager a NullLogger.
        if (Application.isEditor || ignoreLogs)
        {
            logger = new NullLogger();
        }
        else
        {
            logger = new UnityLogger();
        }
        windowsUtilityComManager = new ProcessCommunicationManager();
        windowsUtilityComManager.Initialize("WindowsUtility",
            windowsUtilityComsSettings, logger: logger);
        
        isInitialized = true;;
        
        onInitialized.Invoke();
        
        onComplete?.Invoke();
    }

    void Update()
    {
        windowsUtilityComManager?.Tick();
    }

    
    
    [ContextMenu("OpenWindowsUtility")]
    private void OpenWindowsUtilityProcess()
    {
        if (!isPlaying)
            return;
        
        var windowsUtilityInstance = GetWindowsUtilityProcess();
        // A helper that is already running is killed before a new one is started.
        windowsUtilityInstance?.Kill();

        if (!dontCreateWindowsUtilityProcess)
        {
            _desktopControllerProcess = new Process();
            _desktopControllerProcess.StartInfo.FileName = windowsUtilityTargetProcessPath;
            // Both settings follow showWindowUtilityWindow; CreateNoWindow only takes effect when
            // shell execute is off.
            _desktopControllerProcess.StartInfo.UseShellExecute = showWindowUtilityWindow; //Hide or show window
            _desktopControllerProcess.StartInfo.CreateNoWindow = !showWindowUtilityWindow;
            
            _desktopControllerProcess.Start();
        }
    }

    /// <summary>
    /// Returns the first live process named WindowsUtility whose MainModule can be read, or null if
    /// none is found.
    /// </summary>
    private Process GetWindowsUtilityProcess()
    {
        var productname = "WindowsUtility";
        var processes = Process.GetProcesses();

        foreach (var p in processes)
        {
            try
            {
				if (p.HasExited || p.ProcessName != productname)
                {
                    continue;
                }

                if (p.MainModule == null)
                {
                    continue;
                }

                return p;
            }
            catch 
            {
                //This can mostly happen when the user can't access a proceess. Especially on Windows 10.
				// we can't do anything about it.
            }
        }

        return null;
    }
}
