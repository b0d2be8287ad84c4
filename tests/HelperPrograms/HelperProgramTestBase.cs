using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ProcessCommunication;
using UnityEngine;
using Xunit;

/// <summary>
/// Lays the helper-program stand-ins once per test run, with stubs/HelperPrograms/install.sh, into
/// one data folder that the tests of this collection use as Application.dataPath.
/// </summary>
public sealed class HelperProgramsFixture : IDisposable
{
    public readonly string dataPath;
    readonly string _root;

    public HelperProgramsFixture()
    {
        _root = Path.Combine(Path.GetTempPath(), "game-tests", "helpers-" + Guid.NewGuid().ToString("N"));
        dataPath = Path.Combine(_root, "Data");

        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "stubs", "HelperPrograms", "install.sh")))
            folder = Path.GetDirectoryName(folder) ?? throw new FileNotFoundException("stubs/HelperPrograms/install.sh");

        var install = Process.Start(new ProcessStartInfo("sh")
        {
            ArgumentList = { Path.Combine(folder, "stubs", "HelperPrograms", "install.sh"), dataPath },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        string output = install.StandardOutput.ReadToEnd() + install.StandardError.ReadToEnd();
        install.WaitForExit();
        if (install.ExitCode != 0) throw new InvalidOperationException("install.sh failed:\n" + output);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("HelperPrograms")]
public class HelperProgramsCollection : ICollectionFixture<HelperProgramsFixture> { }

/// <summary>
/// A test that lets the game start helper programs: the game's data folder is the one the helpers
/// are laid in, the channels live in this test's own folder, and every process this test started
/// is killed at its end. The game finds and kills some helpers by process name, machine-wide, so
/// two test runs at once on one machine disturb each other's helpers.
/// </summary>
[Collection("HelperPrograms")]
public abstract class HelperProgramTestBase : EngineTestBase
{
    readonly HashSet<int> _childrenBefore = ChildProcessIds().ToHashSet();
    readonly string _home = Environment.GetEnvironmentVariable("HOME");

    protected HelperProgramTestBase(HelperProgramsFixture helpers)
    {
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", helpers.dataPath);
        Environment.SetEnvironmentVariable(ProcessCommunicationManager.DirectoryVariable, Path.Combine(tempFolder, "channels"));
    }

    /// <summary>A home folder of this test's own, for the game and the helpers it starts.</summary>
    protected string UseTemporaryHome()
    {
        string home = Path.Combine(tempFolder, "home");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        return home;
    }

    /// <summary>
    /// The other end of one of the game's channels, standing in for the helper program where a test
    /// needs a message the helper stand-in does not send; its names are the game's the other way round.
    /// </summary>
    protected static ProcessCommunicationManager OpenPeer(string gameInput, string gameOutput,
        Func<ProcessCommunicationManager, MessageToClient, ProcessCommunicationManager.MessageProcessResult> onInput = null)
    {
        var peer = new ProcessCommunicationManager();
        peer.Initialize("Peer", new ProcessCommunicationManager.Settings
        {
            inputMappedFileName = gameOutput,
            outputMappedFileName = gameInput
        }, onInput);
        peer.StartRunning();
        return peer;
    }

    /// <summary>Steps frames in real time (helpers answer from other processes) until the condition holds.</summary>
    protected static bool RunUntil(Func<bool> condition, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            EngineHost.Step();
            Thread.Sleep(5);
        }
        return true;
    }

    /// <summary>Steps frames in real time for a while.</summary>
    protected static void RunFor(double seconds) => RunUntil(() => false, seconds);

    /// <summary>The processes this test started that are still running.</summary>
    protected List<Process> StartedProcesses() =>
        ChildProcessIds().Where(id => !_childrenBefore.Contains(id)).Select(TryGetProcess).Where(p => p != null).ToList();

    /// <summary>
    /// The started process of that name, once its launcher has handed over to it (frames do not
    /// advance meanwhile).
    /// </summary>
    protected Process StartedProcess(string name)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 10)
        {
            Process process = StartedProcesses().FirstOrDefault(p => p.ProcessName == name);
            if (process != null) return process;
            Thread.Sleep(5);
        }
        throw new TimeoutException("No process named " + name);
    }

    public override void Dispose()
    {
        foreach (Process process in StartedProcesses())
        {
            try
            {
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
        }
        Environment.SetEnvironmentVariable(ProcessCommunicationManager.DirectoryVariable, null);
        Environment.SetEnvironmentVariable("HOME", _home);
        base.Dispose();
    }

    static Process TryGetProcess(int id)
    {
        try { return Process.GetProcessById(id); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Children of this process, from /proc/PID/stat ("pid (name) state ppid ...").</summary>
    static IEnumerable<int> ChildProcessIds()
    {
        int self = Environment.ProcessId;
        foreach (string folder in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(folder), out int id)) continue;
            string stat;
            try { stat = File.ReadAllText(Path.Combine(folder, "stat")); }
            catch (IOException) { continue; }
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            if (int.Parse(fields[1]) == self) yield return id;
        }
    }
}
