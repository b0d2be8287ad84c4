/*
 * Checks the antivirus popup, which the controller runs as a separate helper process and which
 * reports back over a pair of channels named after the popup's guid. Popup builds the settings
 * passed to it: a guid, a description, how many seconds it stays open, two buttons and a starting
 * position. The base class supplies the real-time frame loop, the process lookups and a peer
 * channel for sending messages the helper would send.
 */
using System.Diagnostics;
using System.Linq;
using ProcessCommunication;
using UnityEngine;
using Xunit;

public class AntivirusPopupTests : HelperProgramTestBase
{
    readonly AntivirusPopupController _popup;
    /// <summary>
    /// Counts how many times onAppClose fires.
    /// </summary>
    int _closed;

    public AntivirusPopupTests(HelperProgramsFixture helpers) : base(helpers)
    {
        var go = new GameObject("Antivirus popup");
        _popup = go.AddComponent<AntivirusPopupController>();
        _popup.onAppClose.AddListener(() => _closed++);
    }

    static AntivirusPopupController.AntivirusInitalizationData Popup(string guid, int timeLeft) =>
        new AntivirusPopupController.AntivirusInitalizationData
        {
            guid = guid,
            descriptionText = "Delete \"Lumi\"?",
            timeLeft = timeLeft,
            buttons = new[]
            {
                new AntivirusPopupController.AntivirusInitalizationData.ButtonData("Yes", false),
                new AntivirusPopupController.AntivirusInitalizationData.ButtonData("No", true)
            },
            initialPosX = 400,
            initialPosY = 300
        };

    [Fact]
    public void ThePopupStaysItsTimeThenClosesAndTheGameHearsIt()
    {
        var clock = Stopwatch.StartNew();
        bool opened = false;

        // The opened callback has fired after a single frame.
        _popup.Open(Popup("2b7e1e5c-8d1f-4b4e-9a59-1c1f0f6a7d11", 2), () => opened = true);
        EngineHost.Step();

        Assert.True(opened);
        // Waits until the launched helper has become a process named AntivirusPopup.
        StartedProcess("AntivirusPopup");
        Assert.True(RunUntil(() => _closed == 1));
        // The popup read its two seconds from the settings the game passed it.
        Assert.True(clock.Elapsed.TotalSeconds >= 2);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AWrongButtonIsReportedAndClosingThePopupEndsIt()
    {
        const string guid = "9d0c3a52-7f4e-4c1b-8e2a-5b6d7c8e9f00";
        int wrong = 0;
        _popup.onIncorrectButtonClicked.AddListener(() => wrong++);
        _popup.Open(Popup(guid, 60));
        EngineHost.Step();
        // The peer opens the same two channels the other way round from the game.
        ProcessCommunicationManager popupWindow = OpenPeer(guid + "ToOutcore", "OutcoreTo" + guid);

        popupWindow.SendMessage<string, string>(1, "Yes");
        Assert.True(RunUntil(() =>
        {
            // The peer is ticked on each round of the loop along with the engine's frames.
            popupWindow.Tick();
            return wrong == 1;
        }));
        Assert.Equal(0, _closed);

        // Closing ends the helper, fires onAppClose once and leaves none of the started processes
        // running.
        _popup.Close();
        Assert.True(RunUntil(() => _closed == 1));
        Assert.Empty(StartedProcesses());
        Assert.Empty(EngineHost.errors);
    }
}
