/*
 * Checks DecryptionProgressBarManager, which opens the progress bar as a helper process. The
 * manager tracks whether the bar is open in $decryptionProgressBarOpen and signals when enough
 * time has passed or when the bar is closed. The constructor activates a rig, clears
 * $initialDecryptionTime, counts onEnoughTimePassed and gives the bar a sixty-second length
 * through the environment, which Dispose clears again.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public class DecryptionProgressBarTests : HelperProgramTestBase
{
    readonly DesktopRig _rig;
    readonly DecryptionProgressBarManager _progressBar;
    int _enoughTimePassed;

    public DecryptionProgressBarTests(HelperProgramsFixture helpers) : base(helpers)
    {
        _rig = new DesktopRig();
        _progressBar = _rig.Live<DecryptionProgressBarManager>("Decryption progress bar");
        _rig.Activate();
        _rig.variables.SetValue("$initialDecryptionTime", Yarn.Value.NULL);
        _progressBar.onEnoughTimePassed.AddListener(() => _enoughTimePassed++);
        // The bar here takes a minute from the time it is given.
        Environment.SetEnvironmentVariable("DECRYPTION_PROGRESS_BAR_SECONDS", "60");
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("DECRYPTION_PROGRESS_BAR_SECONDS", null);
        base.Dispose();
    }

    [Fact]
    public void AReopenedBarCountsFromTheSavedStartNotFromNow()
    {
        // The saved start is two minutes ago, as ticks in invariant text; 120 s is past the 60 s
        // length, so the bar signals even though it is opened with the current time.
        _rig.variables.SetValue("$initialDecryptionTime", DateTime.Now.AddMinutes(-2).Ticks.ToString(CultureInfo.InvariantCulture));

        _progressBar.OpenProgressBar(DateTime.Now, null);

        Assert.True(RunUntil(() => _enoughTimePassed == 1));
    }

    [Fact]
    public void ClosingTheBarOrItsEndingIsNoticed()
    {
        int closed = 0;
        _progressBar.onGameClosed.AddListener(() => closed++);
        _progressBar.OpenProgressBar(DateTime.Now, null);
        EngineHost.Step();

        // Closing clears the open flag at once, and onGameClosed follows once the helper has gone.
        _progressBar.CloseProgressBar();
        Assert.False(_rig.variables.GetValue("$decryptionProgressBarOpen").AsBool);
        Assert.True(RunUntil(() => closed == 1));

        _progressBar.OpenProgressBar(DateTime.Now, null);
        EngineHost.Step();
        Assert.True(_rig.variables.GetValue("$decryptionProgressBarOpen").AsBool);
        // Killing the single started process also counts as a close and clears the flag; neither
        // way of closing fires onEnoughTimePassed.
        StartedProcesses().Single().Kill();
        Assert.True(RunUntil(() => closed == 2));
        Assert.False(_rig.variables.GetValue("$decryptionProgressBarOpen").AsBool);
        Assert.Equal(0, _enoughTimePassed);
    }
}
