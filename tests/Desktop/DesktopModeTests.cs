/*
 * Tests how VirtualDesktopManager enters and leaves desktop mode, with the screen information
 * coming from the Windows utility helper program that HelperProgramTestBase runs. The constructor
 * parks the services that are not under test and builds a live desktop stage whose stage script
 * waits forever. Most tests start the helper and then the stage, and run frames until desktop mode
 * is active. They then check the window flags, the game's resolution, the camera settings and the
 * screen-edge colliders, which are placed from the screen size and taskbar the helper reports.
 */
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Example;
using ProcessCommunication;
using SharedOutcoreLibraries;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using Xunit;

public class DesktopModeTests : HelperProgramTestBase
{
    /// <summary>What the stage's own script does after the desktop is set up is not part of these jobs.</summary>
    public class WaitingStageFunctions : StageFunctions
    {
        /// <summary>
        /// It never finishes, so only the desktop setup that StartStage does around it is observed.
        /// </summary>
        public override IEnumerator InitializeStage(int entryIndex)
        {
            while (true) yield return null;
        }
    }

    readonly DesktopRig _rig;
    readonly Stage _stage;

    public DesktopModeTests(HelperProgramsFixture helpers) : base(helpers)
    {
        _rig = new DesktopRig();
        _rig.AddPlayer();
        _rig.Park<AnalyticsManager>("Analytics");
        _rig.Park<PlayerCommands>("Player commands");
        _rig.Park<ScreenEffectsManager>("Screen effects");
        _rig.Park<PauseMenu>("Pause menu");
        _rig.Park<DebugMenu>("Debug menu");
        // The rig already binds its parked Stage, so this second Stage is left unbound to avoid
        // two Stage bindings.
        _stage = _rig.Live<Stage>("Desktop stage", bind: false);
        _stage.isDesktopStage = true;
        _stage.Set("stageFunctions", _stage.gameObject.AddComponent<WaitingStageFunctions>());
        _rig.Activate();
    }

    [DllImport("libc")]
    static extern int kill(int pid, int signal);

    /// <summary>
    /// On Linux, SIGSTOP pauses a process without ending it, so the helper stays alive but can no
    /// longer answer.
    /// </summary>
    const int SIGSTOP = 19;

    [Fact]
    public void ADesktopStageEntersDesktopModeOverTheScreenTheHelperReports()
    {
        _rig.StartWindowsUtility();

        _stage.StartStage(0);

        Assert.True(RunUntil(() => _rig.desktop.trackWindows));
        Assert.True(_rig.desktop.isDesktopModeActive);
        Assert.True(_rig.windowController.isTopmost);
        Assert.True(_rig.windowController.isTransparent);
        Assert.True(_rig.inputCamera.gameObject.activeSelf);
        Assert.Equal(new Vector2(1920, 1080), _rig.windowController.uniWin.OriginalWindowSize);
        // The game window is 1280 by 720, while the 1920 by 1080 screen is kept as the original
        // window size.
        Assert.Equal((1280, 720), (Screen.width, Screen.height));
        var pixelCamera = _rig.camera.GetComponent<PixelPerfectCamera>();
        Assert.Equal((1280, 720), (pixelCamera.refResolutionX, pixelCamera.refResolutionY));
        Assert.Equal(PixelPerfectCamera.CropFrame.None, pixelCamera.cropFrame);
        Assert.Equal(new Vector2(1280, 720), _rig.canvasScaler.referenceResolution);
        Assert.Equal(new Vector2(10, 50), _rig.router.dialogueBubble.automaticAnchorOffset);

        // The edges sit on the screen's sides; the bottom one on the 40-pixel taskbar.
        float halfHeight = _rig.camera.orthographicSize, halfWidth = halfHeight * 16f / 9f;
        // The 40-pixel taskbar takes 40/1080 of the full height; with an orthographic size of 5,
        // the bottom edge's top is -5 + 10 × 40 / 1080 ≈ -4.63.
        Assert.Equal(-halfHeight + 2 * halfHeight * 40f / 1080f, _rig.desktop.bottomCollider.bounds.max.y, 4);
        Assert.Equal(halfHeight, _rig.desktop.topCollider.bounds.min.y, 4);
        Assert.Equal(-halfWidth, _rig.desktop.leftCollider.bounds.max.x, 4);
        Assert.Equal(halfWidth, _rig.desktop.rightCollider.bounds.min.x, 4);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AHelperThatDoesNotAnswerIsKilledAfterTwoAndAHalfSecondsAndItsRestartAnswers()
    {
        _rig.StartWindowsUtility();
        Process stuck = StartedProcess("WindowsUtility");
        // The paused process must be detected as not answering, then ended and replaced.
        kill(stuck.Id, SIGSTOP);

        _stage.StartStage(0);

        Assert.True(RunUntil(() => _rig.desktop.isDesktopModeActive, 20));
        // At least 2.5 seconds of unscaled time pass before desktop mode becomes active, which is
        // the wait before the helper is killed.
        Assert.True(Time.unscaledTime >= 2.5f);
        Assert.True(stuck.WaitForExit(1000));
        Assert.NotEqual(stuck.Id, StartedProcess("WindowsUtility").Id);
        // Only the restarted helper is left running.
        Assert.Single(StartedProcesses());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ATaskbarOnTheLeftMovesTheLeftEdgeInwardInsteadOfTheBottomOne()
    {
        // The helper's side of the channel, answering as a helper on a screen at 150 % would.
        _rig.windowsUtility.dontCreateWindowsUtilityProcess = true;
        _rig.StartWindowsUtility();
        var helper = OpenPeer("desktopUtilityToOutcore", "outcoreToDesktopUtility", (manager, message) =>
        {
            // A 2880 by 1620 screen at scale 1.5 reports 1920 by 1080 virtual pixels, with a
            // 48-pixel taskbar on the left.
            message.data = Newtonsoft.Json.JsonConvert.SerializeObject(new GetScreenSizeMessage.ResponseData
            {
                mainScreen = new ScreenInfo
                {
                    realWidth = 2880, realHeight = 1620, virtualWidth = 1920, virtualHeight = 1080, scale = 1.5f,
                    taskbarSize = 48, taskbarOrientation = GetScreenSizeMessage.TaskbarOrientation.LEFT,
                    right = 2880, bottom = 1620
                }
            });
            return ProcessCommunicationManager.MessageProcessResult.Success;
        });

        _stage.StartStage(0);

        Assert.True(RunUntil(() =>
        {
            // The test's end of the channel handles its messages once on each frame checked.
            helper.Tick();
            return _rig.desktop.isDesktopModeActive;
        }));
        float halfHeight = _rig.camera.orthographicSize, halfWidth = halfHeight * 16f / 9f;
        // 48 virtual pixels × 1.5 = 72 real pixels out of 1620; with an orthographic size of 5
        // that is 10 × 72 / 1620 ≈ 0.44 units.
        float taskbar = 2 * halfHeight * 48 * 1.5f / 1620f;
        Assert.Equal(-halfWidth + taskbar, _rig.desktop.leftCollider.bounds.max.x, 4);
        // With the taskbar on the left, the bottom edge stays on the screen's bottom.
        Assert.Equal(-halfHeight, _rig.desktop.bottomCollider.bounds.max.y, 4);
        Assert.Equal(halfWidth, _rig.desktop.rightCollider.bounds.min.x, 4);
    }

    [Fact]
    public void LeavingDesktopModeRemovesTheScreenEdgesAndRestoresTheWindow()
    {
        // Desktop mode is entered directly, with the screen size set by hand, without the helper.
        _rig.windowController.uniWin.OriginalWindowSize = new Vector2(1920, 1080);
        _rig.desktop.EnterDesktopMode();
        Collider2D bottom = _rig.desktop.bottomCollider;

        _rig.desktop.ExitDesktopMode();
        // Unity destroys objects at the end of the frame, so a frame is stepped before the removed
        // colliders compare equal to null.
        EngineHost.Step();

        Assert.False(_rig.desktop.isDesktopModeActive);
        // The bottom collider is captured before exit, so this checks that the object was
        // destroyed, not only that its field was cleared.
        Assert.True(bottom == null && _rig.desktop.leftCollider == null && _rig.desktop.topCollider == null);
        Assert.False(_rig.windowController.isTopmost);
        Assert.False(_rig.windowController.isTransparent);
        Assert.False(_rig.inputCamera.gameObject.activeSelf);
        Assert.False(Cursor.visible);
        Assert.Equal((1280, 720), (Screen.width, Screen.height));
        // The camera returns to StretchFill after using None in desktop mode.
        Assert.Equal(PixelPerfectCamera.CropFrame.StretchFill, _rig.camera.GetComponent<PixelPerfectCamera>().cropFrame);
        Assert.Empty(EngineHost.errors);
    }
}
