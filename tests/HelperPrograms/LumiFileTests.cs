/*
 * Checks how LumiFileManager writes its files into a temporary home folder and how it reacts when
 * one is dropped back on the game window or a shortcut it made is deleted. The constructor swaps
 * in that home and creates its Downloads folder before building the rig, so entries made by
 * TextFile have somewhere to go. Copy writes given text under a fresh name for dropping. Each test
 * waits for the creation callback before watching, dropping or deleting, and ends by checking that
 * no engine errors were logged.
 */
using System.IO;
using System.Linq;
using Example;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Xunit;

public class LumiFileTests : HelperProgramTestBase
{
    readonly DesktopRig _rig;
    readonly LumiFileManager _lumiFiles;
    readonly string _home;

    public LumiFileTests(HelperProgramsFixture helpers) : base(helpers)
    {
        _home = UseTemporaryHome();
        Directory.CreateDirectory(Path.Combine(_home, "Downloads"));
        _rig = new DesktopRig();
        _lumiFiles = _rig.Live<LumiFileManager>("Lumi files");
        _rig.Activate();
    }

    public override void Dispose()
    {
        SteamTestHooks.Reset();
        base.Dispose();
    }

    static LumiFileManager.LumiFile TextFile(string name, string text) => new LumiFileManager.LumiFile
    {
        createFileOnStart = true,
        name = name,
        sourceFileType = LumiFileManager.SourceFileType.text,
        textContent = new TextAsset(text),
        isSpecialFolder = true,
        specialFolder = KnownFolder.Downloads
    };

    string Copy(string text)
    {
        // A GUID in N form has no dashes and no extension, so a copy can match one of Lumi's files
        // only by content, never by name.
        string path = Path.Combine(_home, System.Guid.NewGuid().ToString("N"));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void AFileWithTheContentOfLumisFileDroppedOnTheWindowIsTakenBack()
    {
        _lumiFiles.lumiFiles = new[] { TextFile("Lumi.txt", "I am in your computer.") };
        bool created = false, taken = false;
        _lumiFiles.CreateFiles(() => created = true);
        Assert.True(RunUntil(() => created));
        // The coroutine for entry 0 is stepped once so that it is already waiting before anything
        // is dropped.
        _lumiFiles.StartCoroutine(_lumiFiles.WaitForFileDragCoroutine(0, () => taken = true));
        EngineHost.Step();

        string other = Copy("Something else.");
        _rig.windowController.DropFiles(other);
        EngineHost.Step();
        // Different content is ignored: the callback stays unset and the dropped file is left on
        // disk.
        Assert.False(taken);
        Assert.True(File.Exists(other));

        string same = Copy("I am in your computer.");
        _rig.windowController.DropFiles(same);
        EngineHost.Step();

        // Matching content calls back, sets file1Dropped for entry 0 and deletes the dropped copy.
        Assert.True(taken);
        Assert.True(_rig.variables.GetValue("file1Dropped").AsBool);
        Assert.False(File.Exists(same));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void OnlyFilesNotDroppedYetAreWrittenAndNoneFromStageTen()
    {
        _lumiFiles.lumiFiles = new[] { TextFile("One.txt", "1"), TextFile("Two.txt", "2"), TextFile("Three.txt", "3") };
        _rig.variables.SetValue("file1Dropped", true);
        _rig.variables.SetValue("file2Dropped", true);
        bool created = false;

        // At the story's GlitchBall node the first file comes back.
        _lumiFiles.CreateFiles(() => created = true);
        Assert.True(RunUntil(() => created));
        // A non-null hash marks an entry that was written. One comes back and its flag is cleared,
        // Two stays skipped because it was dropped, and Three, never dropped, is written.
        Assert.Equal(new[] { true, false, true }, _lumiFiles.lumiFiles.Select(f => f.hash != null));
        Assert.False(_rig.variables.GetValue("file1Dropped").AsBool);

        _lumiFiles.ToggleWatchFiles(false);
        // At stage index 10 CreateFiles still calls back but writes nothing, as the null hash of
        // Four shows.
        _rig.saveManager.currentGameSave.stageIndex = 10;
        _lumiFiles.lumiFiles = new[] { TextFile("Four.txt", "4") };
        created = false;
        _lumiFiles.CreateFiles(() => created = true);
        Assert.True(RunUntil(() => created));
        Assert.Null(_lumiFiles.lumiFiles[0].hash);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void DeletingLumisShortcutEndsTheGame()
    {
        string desktop = Directory.CreateDirectory(Path.Combine(_home, "Desktop")).FullName;
        var player = _rig.AddPlayer();
        _lumiFiles.Set("glitchParticleSystemPrefab",
            EngineHost.CreatePrefab("Glitch", go => go.AddComponent<ParticleSystem>()).GetComponent<ParticleSystem>());
        // A one-node story whose only effect is setting $deleted, so the flag checked below proves
        // this node ran.
        _rig.Load("title: LumiFiledDeleted\n---\n<<set $deleted to true>>\n===");
        SteamTestHooks.SetClientRunning(true);
        _rig.store.Initialize();
        SteamTestHooks.AddAchievement("MurderLumi", "Murderer");
        _rig.StartWindowsUtility();
        _lumiFiles.lumiFiles = new[]
        {
            new LumiFileManager.LumiFile
            {
                name = "Lumi",
                sourceFileType = LumiFileManager.SourceFileType.text,
                textContent = new TextAsset(""),
                targetFolderPath = desktop,
                isShortcut = true,
                shortcutPath = "StreamingAssets/Idle game/Idle game.exe"
            }
        };
        bool created = false;
        _lumiFiles.CreateFiles(null);
        _lumiFiles.CreateLumiFile(0, () => created = true);
        Assert.True(RunUntil(() => created));
        string shortcut = Path.Combine(desktop, "Lumi.lnk");
        // The shortcut takes the entry's name plus .lnk, and shortcutPath is resolved against
        // Application.dataPath.
        Assert.Equal(Path.Combine(Application.dataPath, "StreamingAssets/Idle game/Idle game.exe"), new FileInfo(shortcut).LinkTarget);

        // Deleting the shortcut from outside is all it takes: the test then waits for a quit
        // request and checks the story node, the MurderLumi achievement and the corrupted
        // animation.
        File.Delete(shortcut);

        Assert.True(RunUntil(() => EngineHost.quitRequested));
        Assert.True(_rig.variables.GetValue("$deleted").AsBool);
        Assert.True(new Achievement("MurderLumi").State);
        Assert.Equal("corrupted", player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }
}
