using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Example;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using Yarn.Unity;

/// <summary>
/// A desktop stage loaded through the start, with what the test's player has made beforehand (a save, the idle
/// game's save), its dialogue driven the way the chapter's scripts drive it, and long cutscenes run unpaced.
/// </summary>
public abstract class DesktopStageTestBase : StoryBootTestBase
{
    protected DesktopStageTestBase(HelperProgramsFixture helpers) : base(helpers)
    {
        // Where the game writes Lumi's files, as on the desktop it is made for.
        Directory.CreateDirectory(DownloadsFolder);
    }

    protected static string DownloadsFolder => KnownFolders.GetPath(KnownFolder.Downloads);

    protected static SaveManager.GameSaveData Save => Find<SaveManager>().currentGameSave;

    public override void Dispose()
    {
        SteamTestHooks.Reset();
        Environment.SetEnvironmentVariable("IDLE_GAME_STAGE_INDEX", null);
        Environment.SetEnvironmentVariable("DECRYPTION_PROGRESS_BAR_SECONDS", null);
        base.Dispose();
    }

    /// <summary>
    /// Boots to the main menu, lets <paramref name="prepare"/> set up the player's save (saved before the load),
    /// then loads the stage at an entry as the game's own loads do.
    /// </summary>
    protected T LoadStage<T>(int stageIndex, int entryIndex, Action prepare) where T : StageFunctions
    {
        BootToMainMenu();
        prepare();
        Find<SaveManager>().SaveGame();
        var data = StoryMode.currentStageData;
        data.stageIndex = stageIndex;
        data.entryIndex = entryIndex;
        data.numberOfPlayers = 1;
        StoryMode.LoadStage(data);
        if (!RunUntil(StageRunning<T>, 30)) throw new TimeoutException($"stage {stageIndex} did not load");
        return Find<T>();
    }

    /// <summary>The idle game's save as the idle game writes it beside the game's own: free.me, encrypted.</summary>
    protected void WriteIdleGameSave(int stageIndex)
    {
        var data = new IdleGameSaveData { progressData = new IdleGameSaveData.ProgressionState { stageIndex = stageIndex } };
        for (int i = 0; i <= stageIndex; i++) data.progressData.stagesData.Add(new IdleGameSaveData.StageProgressionState());
        string path = Path.Combine(Path.GetDirectoryName(persistentPath), "Idle Game", "free.me");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        byte[] Secret(string name) => (byte[])typeof(SimpleAESEncryptor).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        using (Aes aes = Aes.Create())
        using (ICryptoTransform encryptor = aes.CreateEncryptor(Secret("_key"), Secret("_iv")))
        {
            byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            File.WriteAllBytes(path, encryptor.TransformFinalBlock(plain, 0, plain.Length));
        }
    }

    /// <summary>Loads the stage at an entry from the save the main menu has, and waits for it to have started.</summary>
    protected T Start<T>(int stageIndex, int entryIndex = 0, Action prepare = null) where T : StageFunctions
    {
        var functions = LoadStage<T>(stageIndex, entryIndex, prepare ?? (() => { }));
        if (!RunUntil(StageStarted, 10)) throw new TimeoutException($"stage {stageIndex} did not start");
        return functions;
    }

    /// <summary>True once the stage has finished its InitializeStage (and its entry events).</summary>
    protected static bool StageStarted() => (bool)StoryMode.currentStage.Get("_isLoaded");

    /// <summary>Runs a node of the test's own that calls the stage's commands, as the chapter's dialogue would.</summary>
    protected static void RunNode(params string[] lines)
    {
        string name = "Test" + Guid.NewGuid().ToString("N");
        Runner.Add(YarnProgram.FromSource(name, $"title: {name}\n---\n{string.Join("\n", lines)}\n==="));
        if (Runner.IsDialogueRunning) Runner.Stop();
        Runner.StartDialogue(name);
    }

    /// <summary>
    /// True once a helper program of that name is running for this test, false if none comes up within the time (a
    /// helper is started through a launcher, which takes the program's name only once it has handed over to it).
    /// </summary>
    protected bool HelperRuns(string processName, double seconds = 5) =>
        RunUntil(() => StartedProcesses().Exists(process => process.ProcessName == processName), seconds);

    /// <summary>Steps the frames of a stretch of game time without pacing them to real time (no helper involved).</summary>
    protected static void Skip(double seconds, Func<bool> until = null)
    {
        EngineHost.paceToRealTime = false;
        EngineHost.Run((int)(seconds / EngineHost.frameTime), until);
        EngineHost.paceToRealTime = true;
    }
}
