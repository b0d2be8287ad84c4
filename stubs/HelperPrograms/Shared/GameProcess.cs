// Part of the helper-program stand-ins: keeps a stand-in running only as long as the game that started it.
using System;
using System.IO;
using System.Threading;
using ProcessCommunication;

/// <summary>
/// The game starts each helper itself, so the helper's parent is the game; when the game is
/// gone the helper is handed to another parent and its parent id changes.
/// </summary>
public static class GameProcess
{
    private static readonly int _gameProcessId = ReadParentProcessId();

    public static bool isAlive => ReadParentProcessId() == _gameProcessId;

    /// <summary>
    /// Opens and starts this helper's end of a channel with the game: it reads the game's output and writes the game's input.
    /// </summary>
    public static ProcessCommunicationManager OpenChannel(string name, string inputName, string outputName,
        Func<ProcessCommunicationManager, MessageToClient, ProcessCommunicationManager.MessageProcessResult> onInput = null)
    {
        var manager = new ProcessCommunicationManager();
        manager.Initialize(name, new ProcessCommunicationManager.Settings
        {
            inputMappedFileName = inputName,
            outputMappedFileName = outputName
        }, onInput);
        manager.StartRunning();
        return manager;
    }

    /// <summary>
    /// Calls tick about fifty times a second until it returns false or the game is gone.
    /// </summary>
    public static void RunWhileAlive(Func<bool> tick)
    {
        while (isAlive && tick())
        {
            Thread.Sleep(20);
        }
    }

    private static int ReadParentProcessId()
    {
        // "pid (name) state ppid ...": the name may hold spaces and parentheses.
        var stat = File.ReadAllText("/proc/self/stat");
        var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
        return int.Parse(fields[1]);
    }
}
