/*
 * Tests stage 6 through Load, which starts the stage at an entry point and can run an action
 * before the stage begins. The tests then drive story commands with RunNode and check Yarn
 * variables, the save, helper processes and files on disk. The stage builds a folder tree under
 * the desktop folder while the game runs; TreeMade waits for file 4's hash as the sign the tree is
 * done, and tests that need the tree call it first. The sonar test swaps the Windows helper's
 * channel for two ProcessCommunicationManager objects over a pair of mapped files, so the test
 * answers folder requests itself. Other tests raise the sonar's events directly to check how the
 * story reacts.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Newtonsoft.Json;
using ProcessCommunication;
using SharedOutcoreLibraries;
using UnityEngine;
using Xunit;

/// <summary>
/// Stage 6, the third desktop chapter: its start and entry points, the Lumi_ folder tree and file 4, the sonar and
/// its hookup, the decryption progress bar, the Lumi folder check, the idle game and the memory loader.
/// </summary>
public class Desktop3Tests : DesktopStageTestBase
{
    public Desktop3Tests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Root of the tree the stage writes, under the install's desktop folder.
    /// </summary>
    static string LumiFolder => Path.Combine(Install.DesktopFolder, "Lumi_");

    /// <summary>
    /// Index 3 is the fourth entry. Find runs on each read, so the value always comes from the
    /// manager in the current scene.
    /// </summary>
    static LumiFileManager.LumiFile File4 => Find<LumiFileManager>().lumiFiles[3];

    /// <summary>
    /// prepare is handed to Start unchanged; the earlier-decryption test uses it to set a variable
    /// before the stage starts.
    /// </summary>
    Desktop3Functions Load(int entry = 0, Action prepare = null) => Start<Desktop3Functions>(6, entry, prepare);

    /// <summary>
    /// A non-null hash is the sign file 4 exists; this waits up to RunUntil's limit of 20.
    /// </summary>
    static bool TreeMade() => RunUntil(() => File4.hash != null, 20);

    [Fact]
    public void ANewChapterStartsTheStoryWithTheDogAndLaysTheLumiFolderTreeOnTheDesktop()
    {
        var functions = Load();

        Assert.Equal("Chapter3Start", Runner.CurrentNodeName);
        Assert.Equal("Desktop3_FreeMenu1", Save.states.storyState.menuDialogueNodeName);
        Assert.True(Variables.GetValue("$chapter3Started").AsBool);
        Assert.False(Variables.GetValue("$sonarActive").AsBool);
        Assert.False(Variables.GetValue("$decryptionProgressBarOpen").AsBool);
        // The dog stands at x -1 on the line just above the desktop's bottom collider.
        Assert.Equal(new Vector2(-1f, Find<VirtualDesktopManager>().pointAboveBottomCollider), (Vector2)functions.dog.transform.position);
        Assert.True(TreeMade(), "file 4 was not made");
        // The tree's first level holds 30 folders.
        Assert.Equal(30, Directory.GetDirectories(LumiFolder).Length);
        string folder = LumiFolder;
        // Walks down three levels by position, taking index 19, then 7, then 4 from each
        // GetDirectories result, to reach the folder file 4 should be in.
        foreach (int index in new[] { 19, 7, 4 }) folder = Directory.GetDirectories(folder)[index];
        Assert.Equal(folder, File4.targetFolderPath);
        // Single also asserts that the folder holds exactly one file.
        Assert.Equal(Path.GetFileName(Directory.GetFiles(folder).Single()), File4.name);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// Entry 1 keeps Chapter3Start as both the running and the saved node and does not allow the
    /// bar. Entry 3 runs Desktop3_Free1, saves StartDecryption and allows the bar.
    /// </summary>
    [Theory]
    [InlineData(1, "Chapter3Start", "Chapter3Start", false)]
    [InlineData(3, "Desktop3_Free1", "StartDecryption", true)]
    public void AnEntryPointSetsWhereTheStoryGoesOn(int entry, string expectedNode, string expectedStoryNode, bool canOpenTheBar)
    {
        Load(entry);

        Assert.Equal(expectedNode, Runner.CurrentNodeName);
        Assert.Equal(expectedStoryNode, Save.states.storyState.currentDialogueNodeName);
        Assert.Equal(canOpenTheBar, Variables.GetValue("$canOpenDecryptionProgressBar").AsBool);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheSonarStartsOnlyOnceTheFolderTreeIsMade()
    {
        Load();
        var sonar = Find<SonarGame>();

        // Before the tree exists the command leaves $sonarActive false; it turns true only once
        // the tree is done, as the checks after it show.
        RunNode("<<StartHotColdGame>>");
        Assert.False(Variables.GetValue("$sonarActive").AsBool);

        Assert.True(RunUntil(() => Variables.GetValue("$sonarActive").AsBool, 20), "the sonar did not start");
        Assert.NotNull(File4.hash);
        Assert.Equal(30, Directory.GetDirectories(LumiFolder).Length);
        Assert.True(sonar.isPlaying);
        // The sonar itself goes no further here: it lower-cases the folder paths, which on this case-sensitive
        // file system name no folder, so it never asks for the Explorer window in front.
    }

    /// <summary>
    /// The sonar of the start's scene on a folder tree of the test's own (lower-case, so its lower-cased paths name
    /// it), over a channel on which the test answers the Windows helper's folder reports.
    /// </summary>
    [Fact]
    public void TheHelpersFolderReportsBecomeTargetsAndEnterAndExitEvents()
    {
        Load();
        var sonar = Find<SonarGame>();
        // A lower-case root with seven subfolders, a to g, each holding a folder named deeper, so
        // every first-level folder has a second level.
        string root = Path.Combine(tempFolder, "lumi_");
        foreach (char folder in "abcdefg") Directory.CreateDirectory(Path.Combine(root, folder.ToString(), "deeper"));
        // The game's side reads from "to game" and writes to "to helper", and replaces the helper
        // manager the WindowsUtility link uses.
        var game = new ProcessCommunicationManager();
        game.Initialize("WindowsUtility", new ProcessCommunicationManager.Settings { inputMappedFileName = "to game", outputMappedFileName = "to helper" });
        game.StartRunning();
        Find<WindowsUtilityCommunicationManager>().windowsUtilityComManager = game;
        HotAndColdGameData answer = null;
        // The helper's side uses the same two names crossed over. It answers hot-cold data
        // requests with the current answer as JSON and fails every other message.
        var helper = new ProcessCommunicationManager();
        helper.Initialize("helper", new ProcessCommunicationManager.Settings { inputMappedFileName = "to helper", outputMappedFileName = "to game" }, (m, message) =>
        {
            if (message.messageId != (int)MessageType.GetHotColdGameData) return ProcessCommunicationManager.MessageProcessResult.Failed;
            message.data = JsonConvert.SerializeObject(answer);
            return ProcessCommunicationManager.MessageProcessResult.Success;
        });
        helper.StartRunning();
        // Sets the answer the helper gives next, then steps the engine and the helper 12 times so
        // a request and its reply can cross the channel. The path is lower-cased to match how the
        // sonar lowers paths.
        void Report(HotAndColdGameData.FolderStatus status, string path = null)
        {
            answer = new HotAndColdGameData { folderStatus = status, currentFolderURL = path?.ToLower(), currentFolderIcons = new FolderItem[0] };
            for (int i = 0; i < 12; i++)
            {
                EngineHost.Step();
                helper.Tick();
            }
        }
        // Each listener records what the sonar raised, so the checks below can see which event
        // fired and at what depth.
        int? depth = null, wrongDepth = null;
        bool enteredRoot = false, exited = false;
        sonar.onEnterCorrectFolder.AddListener(d => depth = d);
        sonar.onEnteredRoot.AddListener(() => enteredRoot = true);
        sonar.onEnterIncorrectFolder.AddListener((icons, d) => wrongDepth = d);
        sonar.onExitHierarchy.AddListener(() => exited = true);
        // Read before StartGame so that the indexes below refer to the same GetDirectories order
        // the sonar sees.
        string[] sub = Directory.GetDirectories(root);
        // The array gives the correct folder's index at each depth; its first entry, 2, makes
        // sub[2] the right folder at the root, as the icon checks confirm.
        sonar.StartGame(root, new[] { 2, 0 });

        // A right status at the root raises the entered-root event and reports depth 0.
        Report(HotAndColdGameData.FolderStatus.right, root);
        Assert.True(enteredRoot);
        Assert.Equal(0, depth);
        // The right subfolder and five decoys among the seven.
        Assert.Equal(6, sonar.targetIcons.Count);
        // targetIcons is keyed by folder index, so key 2 is sub[2].
        Assert.Equal(Path.GetFileName(sub[2]), sonar.targetIcons[2].name);
        Assert.True(sonar.targetIcons[2].isCorrect);
        Assert.Equal(5, sonar.targetIcons.Values.Count(t => !t.isCorrect));
        Assert.Equal("lumi_", sonar.currentFolderTitle);
        // No Explorer window is open on this desktop, so there is nothing to ping.
        Assert.False(sonar.isSonarActive);
        // Depth counts levels below the root: sub[2] is depth 1, and sub[4]'s deeper folder is
        // depth 2 even though its path is wrong.
        Report(HotAndColdGameData.FolderStatus.right, sub[2]);
        Assert.Equal(1, depth);
        Report(HotAndColdGameData.FolderStatus.wrong, Path.Combine(sub[4], "deeper"));
        Assert.Equal(2, wrongDepth);
        // A none status ends the hierarchy and clears the title.
        Report(HotAndColdGameData.FolderStatus.none);
        Assert.True(exited);
        Assert.Equal("", sonar.currentFolderTitle);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// What the chapter does with the sonar's findings. The sonar finds nothing here (no Explorer window, and
    /// lower-cased paths), so its findings are raised as it raises them.
    /// </summary>
    [Fact]
    public void WrongFoldersAtTheFilesDepthStopTheSonarWithTheDogsHintTwice()
    {
        Load();
        var sonar = Find<SonarGame>();
        // Runs a node so a known node is current, raises a wrong folder with 10 icons at that
        // depth, and returns the node it jumped to, or null if it stayed.
        string Wrong(int depth)
        {
            RunNode("<<set $searching to true>>");
            string testNode = Runner.CurrentNodeName;
            sonar.onEnterIncorrectFolder.Invoke(10, depth);
            return Runner.CurrentNodeName == testNode ? null : Runner.CurrentNodeName;
        }

        // Depth 2 is above the file's level, so nothing happens. At depth 3 the first two wrong
        // folders give hints 1 and 2, and a third gives none.
        Assert.Null(Wrong(2));
        Assert.Equal("OnWrongFileFound1", Wrong(3));
        Assert.Equal("OnWrongFileFound2", Wrong(3));
        Assert.Null(Wrong(3));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheFilesFolderEndsTheSonarAndAnIconOffTheScreenIsPointedOutOnce()
    {
        Load();
        var sonar = Find<SonarGame>();
        // Set first so the chapter's sonar handlers act on the events raised below.
        Variables.SetValue("$sonarActive", true);

        // The off-screen hint plays only once: after another node, the same event leaves the
        // runner where it is.
        sonar.onClosestIconOutsideMainscreen.Invoke();
        Assert.Equal("ClosestIconOutsideMainScreen", Runner.CurrentNodeName);
        RunNode("<<set $later to true>>");
        sonar.onClosestIconOutsideMainscreen.Invoke();
        Assert.NotEqual("ClosestIconOutsideMainScreen", Runner.CurrentNodeName);

        // Only depth 3, the file's own level, ends the sonar: it jumps to LastFileFound and clears
        // $sonarActive.
        sonar.onEnterCorrectFolder.Invoke(2);
        Assert.NotEqual("LastFileFound", Runner.CurrentNodeName);
        sonar.onEnterCorrectFolder.Invoke(3);

        Assert.Equal("LastFileFound", Runner.CurrentNodeName);
        Assert.False(Variables.GetValue("$sonarActive").AsBool);
        Assert.Empty(EngineHost.errors);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DroppingFile4OnTheGameMovesTheStoryOn(bool storyWaitsForTheDrop)
    {
        Load();
        Assert.True(TreeMade(), "file 4 was not made");
        // When a node is waiting on the drop, the drop lets it go on and set $afterDrop. Otherwise
        // the drop jumps straight to LastFileDropped.
        if (storyWaitsForTheDrop) RunNode("<<WaitForFile4Drop>>", "<<set $afterDrop to true>>");
        // Writes a file on the desktop, then drops it on the window the way the player would.
        string dropped = Path.Combine(Install.DesktopFolder, "file 4");
        File.WriteAllText(dropped, "Lumi_4.txt");

        Find<ExtendedWindowController>().DropFiles(dropped);
        RunFor(0.3);

        Assert.True(Variables.GetValue("$file4Dropped").AsBool);
        // The game deletes the dropped file once it has taken it.
        Assert.False(File.Exists(dropped));
        Assert.Equal(storyWaitsForTheDrop, Variables.GetValue("$afterDrop").AsBool);
        Assert.Equal(!storyWaitsForTheDrop, Runner.CurrentNodeName == "LastFileDropped");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheDecryptionBarOpensWithItsStartTimeAndTheStoryGoesOnWhenItHasDecrypted()
    {
        // Set before Load, so the bar's helper process, started later, inherits it.
        Environment.SetEnvironmentVariable("DECRYPTION_PROGRESS_BAR_SECONDS", "1");
        Load();

        RunNode("<<OpenDecryptionProgressBar>>", "<<set $opened to true>>");
        Assert.True(RunUntil(() => Variables.GetValue("$opened").AsBool, 5), "the bar did not open");

        Assert.True(Variables.GetValue("$decryptionProgressBarOpen").AsBool);
        Assert.True(HelperRuns("FileDecryptionProgressBar"));
        // The start time is stored as ticks in a string. The same value is copied to
        // $initialDecryptionTime and into the save, and it lies within 5 s before now.
        long started = long.Parse(Variables.GetValue("$file4InitialTimeSet").AsString);
        Assert.Equal(started.ToString(), Variables.GetValue("$initialDecryptionTime").AsString);
        Assert.Equal(started.ToString(), Save.stringYarnVariables["$initialDecryptionTime"]);
        Assert.InRange(DateTime.Now - new DateTime(started), TimeSpan.Zero, TimeSpan.FromSeconds(5));
        Assert.True(RunUntil(() => Runner.CurrentNodeName == "AfterDecryption", 10), "the bar did not report");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ADecryptionStartedEarlierKeepsItsStartTime()
    {
        // A start time set an hour back makes the bar report within the short wait below.
        Load(0, () => Variables.SetValue("$file4InitialTimeSet", DateTime.Now.AddHours(-1).Ticks.ToString()));

        RunNode("<<OpenDecryptionProgressBar>>");

        Assert.True(RunUntil(() => Runner.CurrentNodeName == "AfterDecryption", 5), "the bar did not report at once");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void NoExplorerWindowOnTheLumiFolderMeansItIsNotOpenAtItsRoot()
    {
        Load();

        // The last command only marks that the two before it have run, so the wait below ends
        // after $open is set.
        RunNode("<<CheckIfLumiFolderIsOpen>>", "<<set $open to IsLumiFolderOpenAtRoot()>>", "<<set $checked to true>>");

        Assert.True(RunUntil(() => Variables.GetValue("$checked").AsBool, 5));
        Assert.False(Variables.GetValue("$open").AsBool);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AllowingTheDecryptionBarIsSaved()
    {
        Load();

        RunNode("<<AllowOpeningDecryptionProgressBar>>");

        // The flag is in the save file right after the command, with no wait.
        Assert.True((bool)SavedGame()["boolYarnVariables"]["$canOpenDecryptionProgressBar"]);
    }

    [Fact]
    public void TheIdleGameOpensForTheChapter()
    {
        Load();

        // $opened is set only after the wait command returns, so it marks that the game is open.
        RunNode("<<OpenIdleGame>>", "<<WaitUntilGameOpens>>", "<<set $opened to true>>");

        Assert.True(RunUntil(() => Variables.GetValue("$opened").AsBool, 20), "the idle game did not open");
        Assert.True(Find<IdleGameManager>().isRunning);
        Assert.True(HelperRuns("IdleGame"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheMemoryLoaderOpensForLumiAloneAfterTheDecryptionBarIsClosed()
    {
        var functions = Load();
        // The bar is opened and confirmed open first, so the checks below show the memory loader
        // closing it.
        RunNode("<<OpenDecryptionProgressBar>>");
        Assert.True(RunUntil(() => Variables.GetValue("$decryptionProgressBarOpen").AsBool, 5));

        RunNode("<<OpenMemoryLoader>>");
        Skip(2.5);

        // Opening the memory loader clears the flag and ends the bar's process. It also stops the
        // dog from being dropped into the memory window, leaving that window to Lumi.
        Assert.False(Variables.GetValue("$decryptionProgressBarOpen").AsBool);
        Assert.True(RunUntil(() => !StartedProcesses().Exists(process => process.ProcessName == "FileDecryptionProgressBar"), 5));
        Assert.False(functions.dog.properties.GetObjectOfType<DesktopCharacter>().canBeDroppedIntoMemoryWindow);
        Assert.True(HelperRuns("MemoryLoader"));
        Assert.Empty(EngineHost.errors);
    }
}
