using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Lumi on a desktop stage through the start: her colliders keep the cursor's click from going through the window to
/// the desktop, so a left click on her starts a click, moving with the button held drags her, and letting go throws
/// her. The joint that pulls her body after the cursor's target is physics' part, done here by the test.
/// </summary>
public class DesktopLumiTests : DesktopStageTestBase
{
    public DesktopLumiTests(HelperProgramsFixture helpers) : base(helpers) { }

    static void Frame(Vector2 mouse)
    {
        Mouse.current.position.Set(mouse);
        EngineHost.Step();
    }

    [Fact]
    public void LumiIsClickedDraggedAndThrownOnTheDesktop()
    {
        Start<Desktop3Functions>(6, 3);
        RunNode("<<CanDragLumi true>>");
        Skip(0.5);
        var lumi = Find<PlayerInputController>();
        var character = lumi.GetComponentInChildren<DesktopCharacter>();
        Vector2 Screen(float unitsRight) => Camera.main.WorldToScreenPoint(lumi.transform.position + Vector3.right * unitsRight);
        Frame(Screen(0f));
        Assert.True(Find<ExtendedWindowController>().isOnBlockingCollider);

        Mouse.current.leftButton.Set(1);
        Frame(Screen(0f));
        Assert.Equal(DesktopCharacter.DragState.clickStarted, character.dragState);
        Vector3 start = lumi.transform.position;
        for (int i = 1; i <= 3; i++)
        {
            Frame(Screen(1f));
            Assert.Equal(DesktopCharacter.DragState.dragging, character.dragState);
            lumi.transform.position = GameObject.Find("Cursor target").transform.position;
        }
        Assert.Equal((Vector2)start + new Vector2(3f, 0f), (Vector2)lumi.transform.position, new VectorComparer(0.001f));
        Assert.False(lumi.characterMovementController.enabled);

        Mouse.current.leftButton.Set(0);
        Frame(Screen(0f));
        Assert.Equal(DesktopCharacter.DragState.none, character.dragState);
        Assert.Equal(new Vector2(20f, 0f), lumi.rigidbody.velocity, new VectorComparer(0.01f));
        Assert.True(lumi.characterMovementController.enabled);
        Assert.Empty(EngineHost.errors);
    }
}
