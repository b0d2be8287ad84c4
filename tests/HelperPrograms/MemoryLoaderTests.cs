using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class MemoryLoaderTests : HelperProgramTestBase
{
    readonly DesktopRig _rig;
    readonly MemoryLoaderProcessManager _memoryLoader;

    public MemoryLoaderTests(HelperProgramsFixture helpers) : base(helpers)
    {
        _rig = new DesktopRig();
        _memoryLoader = _rig.Live<MemoryLoaderProcessManager>("Memory loader");
        _rig.Activate();
    }

    // The loader's window never gets a handle here (no process has one on Linux), so the part that
    // waits for it, and the drop and close handling that follow, cannot run.
    [Fact]
    public void OpeningTheLoaderAgainClosesTheOlderOne()
    {
        _memoryLoader.OpenMemoryLoader(null, null, "MemoryLoaderClosed");
        EngineHost.Step();
        var first = StartedProcess("MemoryLoader");

        _memoryLoader.OpenMemoryLoader(null, null, "MemoryLoaderClosed");
        EngineHost.Step();

        Assert.True(first.WaitForExit(5000));
        Assert.NotEqual(first.Id, StartedProcesses().Single().Id);
        Assert.Empty(EngineHost.errors);
    }
}
