/*
 * Exercises the WindowsUtility helper process and the ExtendedWindowController requests answered
 * through it, in a DesktopRig built and activated for each test. The tests stop the helper, send
 * five different desktop requests at once, replace the helper with a scripted peer to count
 * repeated questions, and look up processes by name. StartWindowsUtility comes before any request
 * that needs the helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SharedOutcoreLibraries;
using UnityEngine;
using Xunit;

public class WindowsUtilityTests : HelperProgramTestBase
{
    readonly DesktopRig _rig;

    /// <summary>
    /// Activate returns the rig, so one expression both activates and stores it.
    /// </summary>
    public WindowsUtilityTests(HelperProgramsFixture helpers) : base(helpers) => _rig = new DesktopRig().Activate();

    [Fact]
    public void DeinitializingStopsTheHelperForGood()
    {
        _rig.StartWindowsUtility();
        Process helper = StartedProcess("WindowsUtility");

        _rig.windowsUtility.Deinitialize();

        // The helper must exit within 5000 ms, and a further 1.5 s of running must not restart it.
        Assert.True(helper.WaitForExit(5000));
        RunFor(1.5);
        Assert.Empty(StartedProcesses());
    }

    [Fact]
    public void DesktopRequestsGetTheHelpersAnswers()
    {
        string home = UseTemporaryHome();
        string desktop = Directory.CreateDirectory(Path.Combine(home, "Desktop")).FullName;
        File.WriteAllText(Path.Combine(desktop, "notes.txt"), "");
        Directory.CreateDirectory(Path.Combine(desktop, "Pictures"));
        string target = Path.Combine(home, "target.txt");
        File.WriteAllText(target, "target");
        string screenshot = Path.Combine(home, "screen.png");
        _rig.StartWindowsUtility();

        ExtendedWindowController.DesktopItem[] icons = null;
        bool shortcutMade = false;
        bool? screenshotTaken = null;
        // hwnd starts at -1 so that any answer, here 0, ends the wait below.
        int hwnd = -1;
        HotAndColdGameData folder = null;
        _rig.windowController.GetDesktopIcons(items => icons = items, true);
        _rig.windowController.CreateShortcut(location: home, fileName: "Lumi", target: target, callback: () => shortcutMade = true);
        _rig.windowController.CreateDesktopScreenshot(screenshot, taken => screenshotTaken = taken);
        _rig.windowController.GetExplorerWindowHWMD(home, handle => hwnd = handle);
        _rig.windowController.GetHotColdGameData(new[] { "C:", "Windows" }, data => folder = data);

        // All five requests are in flight together; -1 and null mark unanswered ones, and a single
        // wait covers every callback.
        Assert.True(RunUntil(() => icons != null && shortcutMade && screenshotTaken != null && hwnd != -1 && folder != null));
        Assert.Equal(new[] { "notes.txt", "Pictures" }, icons.Select(i => i.name).OrderBy(n => n));
        // Every icon rectangle must have a positive width and height.
        Assert.All(icons, i => Assert.True(i.rect.right > i.rect.left && i.rect.bottom > i.rect.top));
        // Lumi.lnk is expected to hold the target file's text, so it is read as plain text here.
        Assert.Equal("target", File.ReadAllText(Path.Combine(home, "Lumi.lnk")));
        Assert.True(screenshotTaken);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(screenshot).Take(4));
        Assert.Equal(0, hwnd);
        Assert.Equal(HotAndColdGameData.FolderStatus.none, folder.folderStatus);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WaitingForAnExplorerWindowAsksAgainUntilOneIsInFront()
    {
        // The helper's side of the channel: Explorer shows the folder from the third question on.
        _rig.windowsUtility.dontCreateWindowsUtilityProcess = true;
        _rig.StartWindowsUtility();
        int asked = 0;
        var helper = OpenPeer("desktopUtilityToOutcore", "outcoreToDesktopUtility", (manager, message) =>
        {
            asked++;
            // The first two questions get -1 and the third gets 0, so asked counts 1, 2, 3 and the
            // wait ends at 3.
            message.data = asked < 3 ? "-1" : "0";
            return ProcessCommunication.ProcessCommunicationManager.MessageProcessResult.Success;
        });
        bool inFront = false;

        _rig.windowController.WaitForExplorerWindowToBeActive(new[]
        {
            new WaitForExplorerWindowToBeInFrontMessage.WindowLocation { locationName = "Lumi", locationURL = "/home/lumi" }
        }, () => inFront = true);

        Assert.True(RunUntil(() =>
        {
            helper.Tick();
            return inFront;
        }));
        // Two quarter-second gaps come before the third question, which gives the 0.5 s lower
        // bound checked next.
        Assert.Equal(3, asked);
        // A quarter of a second between questions.
        Assert.True(Time.realtimeSinceStartup >= 0.5f);
    }

    [Fact]
    public void AnyProcessOfTheGivenNamesIsFound()
    {
        // A recording program here is any program under that name.
        string recorder = Path.Combine(Directory.CreateDirectory(tempFolder).FullName, "obs64");
        // A copy of /bin/sleep named obs64 makes a process whose name matches, and the argument 60
        // keeps it alive for 60 seconds.
        File.Copy("/bin/sleep", recorder);

        // Looked up first to show that no matching process existed before the start.
        Assert.Null(_rig.windowController.GetProcessByNames("obs", "obs64"));
        Process.Start(recorder, "60");
        Assert.True(RunUntil(() => _rig.windowController.GetProcessByNames("obs", "obs64") != null, 5));
        Assert.Equal("obs64", _rig.windowController.GetProcessByNames("obs", "obs64").ProcessName);
    }
}
