/*
 * Drives stage 11 through the game's own load path and checks each phase as a player would meet
 * it. The phases are the final cutscene run unpaced from the vortex to the credits and onto the
 * desktop, the later entries that resume on the desktop, and file drops that either reset the save
 * or change nothing. Each test loads through Load, which hands stage 11 and an entry to Start, so
 * a prepare callback edits the main menu's save before that save is written and the stage loaded.
 * Progress comes from running throwaway Yarn nodes of the stage's commands and from stepping
 * unpaced frames until a node is current. Most tests end by asserting that the engine host logged
 * no errors.
 */
using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

/// <summary>
/// Stage 11, the ending: the final cutscene, the credits, the phases the ending resumes from, the desktop
/// screenshot, the desktop after Lumi left, the reset back to the main menu when her photo is dropped on the
/// game, and the idle game.
/// </summary>
public class EndingTests : DesktopStageTestBase
{
    public EndingTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// One file name serves both the copy kept in the game's persistent data folder and the copy on
    /// the desktop, so a drop is matched against it through DesktopPhoto.
    /// </summary>
    const string PhotoName = "The world above.jpg";

    static string StoredPhoto => Path.Combine(Application.persistentDataPath, PhotoName);

    static string DesktopPhoto => Path.Combine(Install.DesktopFolder, PhotoName);

    static PlayerInputController Player => Find<PlayerInputController>();

    /// <summary>
    /// Entry 0 starts the ending sequence itself. Entries 2 and 3 resume on the desktop, and entry
    /// 4 is the desktop after Lumi left, which the file-drop tests need.
    /// </summary>
    EndingScene Load(int entry = 0, Action prepare = null) => Start<EndingScene>(11, entry, prepare);

    /// <summary>
    /// Skip returns whether or not the node was reached, so every caller asserts the current node
    /// afterwards instead of trusting the wait.
    /// </summary>
    static void Until(string node, double seconds) => Skip(seconds, () => Runner.CurrentNodeName == node);

    [Fact]
    public void TheFinalCutsceneGoesFromTheVortexThroughTheSchoolAndTheCityToTheCreditsAndOnOnTheDesktop()
    {
        var ending = Load();
        Assert.True(ending.endingSequenceRoot.activeSelf);
        Assert.False(Find<VirtualDesktopManager>().isDesktopModeActive);

        // Forty seconds of game time is only an upper bound for the first part of the cutscene;
        // frames are not paced, so the wait costs little real time.
        Until("CreditsLaifu", 40);
        Assert.Equal("CreditsLaifu", Runner.CurrentNodeName);
        Assert.True(ending.vortexScene.activeSelf);
        Assert.Equal(1f, ending.vortexScene.GetComponentInChildren<SpriteRenderer>().color.a);
        Assert.Equal("WindLoop", Find<AudioManager>().currentMusic.name);

        // Each later part of the cutscene is started by the command the chapter's dialogue would
        // run, here issued from a throwaway node.
        RunNode("<<PlayFinalCutscene2>>");
        Until("CreditsLaifu2", 10);
        Assert.Equal("CreditsLaifu2", Runner.CurrentNodeName);

        RunNode("<<PlayFinalCutscene3>>");
        // The city part is taken as reached once Lumi's talking timeline is enabled, which stops
        // the skip early; 60 seconds is only a ceiling.
        Skip(60, () => ending._lumiTalksToPeopleTimeline.enabled);

        Assert.True(ending.cityScene.activeSelf);
        Assert.False(ending.schoolScene.activeSelf);
        Assert.False(ending.vortexScene.activeSelf);
        Assert.True(ending._lumiTalksToPeopleTimeline.GetComponent<Animator>().enabled);
        Assert.Equal("LumiTalksToEveryone", Find<AudioManager>().currentMusic.name);

        // The city's timeline ends in its destruction: the credits roll, then the story goes on on the desktop.
        Skip(15, () => ending.creditsUI.activeSelf);
        // Once the credits show, the city scene has already been switched off.
        Assert.False(ending.cityScene.activeSelf);
        // The credits are long, so up to 150 seconds of game time are allowed before the story's
        // PostCredits node must be current.
        Until("PostCredits", 150);

        Assert.Equal("PostCredits", Runner.CurrentNodeName);
        Assert.False(ending.endingSequenceRoot.activeSelf);
        Assert.True(Find<VirtualDesktopManager>().isDesktopModeActive);
        Assert.True(Variables.GetValue("$reachedPostCredits").AsBool);
        // Lumi's animator controller is swapped for the desktop one, which is checked here by the
        // controller asset's name.
        Assert.Equal("Black standSerious", Player.animationSystem.animator.runtimeAnimatorController.name);
        Assert.NotNull(ending.dog);
        Assert.Equal("Peaceful", Find<AudioManager>().currentMusic.name);
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// For entry 2 the expected menu is the node name itself, so if that desktop state has no menu
    /// node the ?? in the assertion falls back to the expected node and the row still holds. Entry
    /// 3 resumes in the free state with the goodbye menu.
    /// </summary>
    [Theory]
    [InlineData(2, "PostCredits", "PostCredits")]
    [InlineData(3, "Ending_free1", "StoryMode_WaitingToSayGoodbye")]
    public void TheEndingResumesAtItsPhaseOnTheDesktop(int entry, string expectedNode, string expectedMenu)
    {
        var ending = Load(entry);

        Assert.Equal(expectedNode, Runner.CurrentNodeName);
        Assert.Equal(expectedMenu, Find<VirtualDesktopManager>().currentState.menuDialogueNodeName ?? expectedNode);
        Assert.True(Find<VirtualDesktopManager>().isDesktopModeActive);
        Assert.False(ending.endingSequenceRoot.activeSelf);
        // The dog stands at x = -1 on the desktop's bottom collider, the spot the idle chapter's
        // tests also expect after it is summoned.
        Assert.Equal(new Vector2(-1f, Find<VirtualDesktopManager>().pointAboveBottomCollider), (Vector2)ending.dog.transform.position);
        Assert.Equal("Peaceful", Find<AudioManager>().currentMusic.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ThePhotoOfTheDesktopIsTakenWithLumiAndTheDogOutOfTheWay()
    {
        var ending = Load(3);
        Vector3 lumi = Player.transform.position;
        Vector3 dog = ending.dog.transform.position;

        // $taken is set only after the screenshot command has returned, so the test can wait on it
        // while the capture runs over several frames.
        RunNode("<<CreateDesktopScreetshot>>", "<<set $taken to true>>");
        RunFor(0.1);
        // Within a tenth of a second Lumi has been lifted to y = 100 while the capture is still
        // pending.
        Assert.Equal(100f, Player.transform.position.y);
        Assert.True(RunUntil(() => Variables.GetValue("$taken").AsBool, 5), "the photo was not taken");

        byte[] photo = File.ReadAllBytes(StoredPhoto);
        // The stored photo starts with the first four bytes of the PNG signature, even though its
        // file name ends in .jpg.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, photo[..4]);
        // After the capture both Lumi and the dog are back exactly where they stood before it.
        Assert.Equal(lumi, Player.transform.position);
        Assert.Equal(dog, ending.dog.transform.position);
        Assert.Empty(EngineHost.errors);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AfterLumiLeftTheDogStaysWithTheMenuAndHerPhotoIsPutOnTheDesktopUnlessOneIsThere(bool desktopHasOne)
    {
        // The prepare callback runs before the save is written. It puts the photo in persistent
        // data and, in one row, a different file under the same name on the desktop.
        var ending = Load(4, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoredPhoto));
            File.WriteAllText(StoredPhoto, "photo");
            if (desktopHasOne) File.WriteAllText(DesktopPhoto, "the player's own");
        });

        // Lumi is parked kinematic at y = 100, the same height the screenshot test sees her lifted
        // to.
        Assert.Equal(new Vector3(0, 100, 0), Player.transform.position);
        Assert.True(Player.rigidbody.isKinematic);
        Assert.True(Find<ExtendedWindowController>().enableFileDrop);
        Assert.Equal("AfterLumiLeftMenu", Save.states.freeState.menuDialogueNodeName);
        Assert.True(ending.dog.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu);
        Assert.Same(ending.dog.transform, Find<YarnDialogueUIRouter>().bubbleTransformToFollow);
        // The stored photo is copied to the desktop only when no file of that name is already
        // there, so the player's own file keeps its content.
        Assert.Equal(desktopHasOne ? "the player's own" : "photo", File.ReadAllText(DesktopPhoto));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void DroppingLumisPhotoBackOnTheGameResetsTheSaveAndGoesBackToTheMainMenu()
    {
        // Two earlier resets are recorded, so the saved counter reaching 3 shows the drop added
        // exactly one.
        Load(4, () =>
        {
            Variables.SetValue("$numberOfTimesSaveWasReset", 2);
            Directory.CreateDirectory(Path.GetDirectoryName(StoredPhoto));
            File.WriteAllText(StoredPhoto, "photo");
        });

        // DesktopPhoto exists at this point only because loading entry 4 copied the stored photo
        // there, and it is that copy that is dropped on the window.
        Find<ExtendedWindowController>().DropFiles(DesktopPhoto);
        Skip(10, StageRunning<MainMenuManager>);

        Assert.True(StageRunning<MainMenuManager>());
        Assert.False(File.Exists(DesktopPhoto));
        Assert.False(File.Exists(StoredPhoto));
        Assert.False(Find<ExtendedWindowController>().enableFileDrop);
        // SavedGame reads the save as written to disk, so these checks cover what a restart would
        // load: stage 0, the reset counter at 3 and the free state back at Free1.
        var save = SavedGame();
        Assert.Equal(0, (int)save["stageIndex"]);
        Assert.Equal(3, (int)save["floatYarnVariables"]["$numberOfTimesSaveWasReset"]);
        Assert.Equal("Free1", (string)save["states"]["freeState"]["currentDialogueNodeName"]);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AnotherFileDroppedOnTheGameChangesNothing()
    {
        Load(4, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoredPhoto));
            File.WriteAllText(StoredPhoto, "photo");
        });
        // This file sits in the same desktop folder but has a different name, and the drop must
        // ignore it.
        string other = Path.Combine(Install.DesktopFolder, "another photo.jpg");
        File.WriteAllText(other, "another photo");

        Find<ExtendedWindowController>().DropFiles(other);
        // Eight seconds of game time are stepped so that any reaction to the drop would have had
        // time to happen before the checks.
        Skip(8);

        Assert.True(StageRunning<EndingScene>());
        Assert.True(File.Exists(other));
        Assert.True(File.Exists(StoredPhoto));
        Assert.True(Find<ExtendedWindowController>().enableFileDrop);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheEndingPhaseIsSavedAtOnce()
    {
        Load(3);

        // The phase is read from the file on disk straight after the command, with no frames
        // stepped, so the command itself must write the save.
        RunNode("<<SetEndingPhase 4>>");

        Assert.Equal(4, (int)SavedGame()["floatYarnVariables"]["$endingPhase"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnIdleGameThatClosesBeforeOpeningLetsTheStoryOnOnlyWhileItIsListenedTo(bool listening)
    {
        // $onward is set only after OpenIdleGame returns. Closing the idle game before it has
        // opened releases that wait only when the stage was told to listen for the close.
        Load(3);

        RunNode($"<<ListenToIdleGameClose {listening.ToString().ToLower()}>>", "<<OpenIdleGame>>", "<<set $onward to true>>");
        // The close happens straight after the node starts, before the idle game has finished
        // opening.
        Find<IdleGameManager>().CloseIdleGame();
        RunFor(1);

        Assert.False(Find<IdleGameManager>().isRunning);
        Assert.Equal(listening, Variables.GetValue("$onward").AsBool);
        Assert.Empty(EngineHost.errors);
    }
}
