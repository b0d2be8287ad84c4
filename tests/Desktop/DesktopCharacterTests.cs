/*
 * Tests how DesktopCharacter answers the mouse: left clicks open the free state's menu, dragging
 * carries and throws the body, spinning makes it dizzy, and right clicks toggle the meta menu. The
 * constructor enters desktop mode in a DesktopRig, then builds a body like the ones desktop stages
 * spawn. That body stays inactive while its private fields are set and the container injects it,
 * so the character awakes already wired. Each helper changes one control on Mouse.current and
 * steps exactly one frame, so the code under test sees every press, release and move in its own
 * frame.
 */
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

public class DesktopCharacterTests : EngineTestBase
{
    readonly DesktopRig _rig;
    readonly DesktopCharacter _character;
    readonly GameObject _body;
    readonly SaveManager.GameSaveData _save;

    // The camera shows 10 units over 720 pixels, centred on (640, 360), once desktop mode has set the resolution.
    static readonly Vector2 OnLumi = new Vector2(640, 360);
    /// <summary>
    /// 720 pixels over 10 units gives 72 pixels a unit, so OnLumi plus (72, 0) is one unit to the
    /// right of the character's centre.
    /// </summary>
    const float PixelsPerUnit = 72;

    public DesktopCharacterTests()
    {
        _rig = new DesktopRig();
        _rig.AddPlayer();
        _rig.Activate();
        _save = _rig.saveManager.currentGameSave;
        // No helper program runs here, so the screen size is set by hand before EnterDesktopMode
        // reads it.
        _rig.desktop.Initialize(_rig.container.Resolve<PlayerInputController>());
        _rig.windowController.uniWin.OriginalWindowSize = new Vector2(1920, 1080);
        _rig.desktop.EnterDesktopMode();

        // A character as the desktop stages spawn one: a body with a collider that blocks clicks
        // through the transparent window, and the DesktopCharacter on a child.
        _body = new GameObject("Dog");
        _body.SetActive(false);
        var rigidbody = _body.AddComponent<Rigidbody2D>();
        // Drag starts at 0.05; the drag test expects 0.3 while carrying and 0.05 again after
        // release.
        rigidbody.drag = 0.05f;
        var collider = _body.AddComponent<BoxCollider2D>();
        _body.AddComponent<BlockDesktopClickthrough>();
        var child = new GameObject("Desktop dog");
        child.transform.SetParent(_body.transform, false);
        var sprite = child.AddComponent<SpriteRenderer>();
        _character = child.AddComponent<DesktopCharacter>();
        // Set writes private fields by name: the character becomes dizzy at level 60, and the
        // level falls by 1 each frame.
        _character.Set("_characterRootTransform", _body.transform).Set("_rigidbody", rigidbody)
            .Set("_spriteRenderer", sprite).Set("_renderer", sprite).Set("_normalColliders", new Collider2D[] { collider })
            .Set("_dizzyLevelToBecomeDizzy", 60f).Set("_dizzyReductionPerFrame", 1f);
        _character.createTriggers = false;
        _character.flipRendererAccordingToMoveDirection = false;
        _character.attachToJointOnDrag = false;
        _rig.container.InjectGameObject(_body);
        _body.SetActive(true);

        // The cursor starts on the character's centre, and a frame is stepped so that position is
        // read before any test presses a button.
        Mouse.current.position.Set(OnLumi);
        EngineHost.Step();
    }

    static void Frame() => EngineHost.Step();

    static void Press(ButtonControl button)
    {
        button.Set(1);
        Frame();
    }

    static void Release(ButtonControl button)
    {
        button.Set(0);
        Frame();
    }

    static void MoveMouse(Vector2 position)
    {
        Mouse.current.position.Set(position);
        Frame();
    }

    [Fact]
    public void ClickingLumiInTheFreeStateOpensItsMenu()
    {
        _rig.Load("title: FreeMenu1\n---\n<<set $menu to true>>\n===");
        _rig.desktop.SetState(_save.states.freeState, false);
        _character.canOpenMenu = true;

        Press(Mouse.current.leftButton);
        // Between press and release, with no movement, the press counts only as a started click.
        Assert.Equal(DesktopCharacter.DragState.clickStarted, _character.dragState);
        Release(Mouse.current.leftButton);

        Assert.True(_rig.variables.GetValue("$menu").AsBool);
        Assert.Equal(DesktopCharacter.DragState.none, _character.dragState);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void NoMenuOpensBesideLumiWhileADialogueRunsWhenSheMayNotOrWhenTheStateHasNone()
    {
        _rig.Load("title: FreeMenu1\n---\n<<set $menu to true>>\n===\ntitle: Talk\n---\n<<Hold>>\n===");
        // The handler never calls onComplete, so the Talk node stays running for the rest of the
        // test.
        _rig.runner.AddCommandHandler("Hold", (string[] parameters, System.Action onComplete) => { });
        _rig.desktop.SetState(_save.states.freeState, false);
        _character.canOpenMenu = true;

        void Click()
        {
            Press(Mouse.current.leftButton);
            Release(Mouse.current.leftButton);
        }

        // Four clicks, each blocked for a different reason: 72 pixels right, off the character;
        // canOpenMenu false; the story state; a running dialogue. $menu must stay false after all
        // of them.
        MoveMouse(OnLumi + new Vector2(PixelsPerUnit, 0));
        Click();
        MoveMouse(OnLumi);
        _character.canOpenMenu = false;
        Click();
        _character.canOpenMenu = true;
        _rig.desktop.SetState(_save.states.storyState, false);
        Click();
        _rig.desktop.SetState(_save.states.freeState, false);
        _rig.runner.StartDialogue("Talk");
        Click();

        // Talk is still the current node, so the last click did not start the menu node over it.
        Assert.Equal("Talk", _rig.runner.CurrentNodeName);
        Assert.False(_rig.variables.GetValue("$menu").AsBool);
    }

    [Fact]
    public void DraggingLumiCarriesHerWithTheCursorAndLettingGoThrowsHer()
    {
        _character.canDrag = true;
        int started = 0, stopped = 0;
        _character.onStartDragging.AddListener(c => started++);
        _character.onStopDragging.AddListener(c => stopped++);

        Press(Mouse.current.leftButton);
        // Moving 72 pixels with the button held turns the click into a drag, and the body's drag
        // rises from 0.05 to 0.3.
        MoveMouse(OnLumi + new Vector2(PixelsPerUnit, 0));
        Assert.Equal(DesktopCharacter.DragState.dragging, _character.dragState);
        Assert.Equal(0.3f, _body.GetComponent<Rigidbody2D>().drag);
        // The last move puts the cursor 4 units right of and 1 unit above the centre (288 and 72
        // pixels), where the body is expected to end.
        for (int i = 2; i <= 4; i++) MoveMouse(OnLumi + new Vector2(i * PixelsPerUnit, PixelsPerUnit));
        // One extra frame with no movement before release; the throw velocity is then the body's
        // movement during the release frame times 20.
        Frame();
        Vector2 before = _body.transform.position;
        Release(Mouse.current.leftButton);

        Vector2 after = _body.transform.position;
        Assert.Equal(4, after.x, 4);
        Assert.Equal(1, after.y, 4);
        Assert.True(after.x > before.x);
        Assert.Equal((after - before) * 20, _body.GetComponent<Rigidbody2D>().velocity);
        Assert.Equal(0.05f, _body.GetComponent<Rigidbody2D>().drag);
        Assert.Equal(DesktopCharacter.DragState.none, _character.dragState);
        Assert.Equal((1, 1), (started, stopped));
        Frame();
        // The cursor target object made for the drag is expected to be gone one frame after
        // release.
        Assert.Null(GameObject.Find("Cursor target"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void SpinningLumiWhileDraggingMakesHerDizzyUntilItWearsOff()
    {
        _character.canDrag = true;
        Press(Mouse.current.leftButton);
        MoveMouse(OnLumi + new Vector2(PixelsPerUnit, 0));

        // The body swings around the cursor, 20 degrees a frame.
        for (int i = 1; i <= 4; i++)
        {
            // Rotations of 20, 40, 60 and 80 degrees over four frames are enough to make the
            // character dizzy.
            _body.transform.eulerAngles = new Vector3(0, 0, 20 * i);
            Frame();
        }
        Assert.True(_character.isDizzy);

        // With the level falling by 1 a frame, dizziness lasts past 60 more frames but is gone
        // within 80.
        EngineHost.Run(60);
        Assert.True(_character.isDizzy);
        EngineHost.Run(20);
        Assert.False(_character.isDizzy);
        // The drag continues while the dizziness wears off.
        Assert.Equal(DesktopCharacter.DragState.dragging, _character.dragState);
    }

    [Fact]
    public void CanDragLumiDecidesWhetherPressingAndMovingDragsHer()
    {
        _rig.Load("title: Allow\n---\n<<CanDragLumi true>>\n===");

        Press(Mouse.current.leftButton);
        MoveMouse(OnLumi + new Vector2(PixelsPerUnit, 0));
        // canDrag starts false, so the same press and move stays a started click.
        Assert.Equal(DesktopCharacter.DragState.clickStarted, _character.dragState);
        Release(Mouse.current.leftButton);
        // The cursor returns to the centre so the second press lands on the character again.
        MoveMouse(OnLumi);

        // The CanDragLumi true command sets canDrag, so the same gesture now drags.
        _rig.runner.StartDialogue("Allow");
        Press(Mouse.current.leftButton);
        MoveMouse(OnLumi + new Vector2(PixelsPerUnit, 0));

        Assert.True(_character.canDrag);
        Assert.Equal(DesktopCharacter.DragState.dragging, _character.dragState);
    }

    [Fact]
    public void RightClickingLumiTogglesTheMetaMenu()
    {
        int toggles = 0;
        _rig.eventMessenger.RegisterEvent("ToggleMetaMenu", () => toggles++);

        Press(Mouse.current.rightButton);
        Release(Mouse.current.rightButton);
        // 144 pixels below the centre is 2 units down, off the character, so the second right
        // click does not toggle and the total stays 1.
        MoveMouse(OnLumi + new Vector2(0, -2 * PixelsPerUnit));
        Press(Mouse.current.rightButton);
        Release(Mouse.current.rightButton);

        Assert.Equal(1, toggles);
    }
}
