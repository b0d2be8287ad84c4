/*
 * Builds menus directly with Wiring and drives them either by calling their methods or through
 * Input System actions. UI assembles the shared harness: a UI action map of five keyboard buttons
 * whose started, performed and canceled phases all reach an InputEventInvoker, and a Zenject
 * container holding the InputEventManager and an AudioManager. Its Listener adds and injects an
 * InputEventListener on a menu object, and Tap presses and releases one action.
 */
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zenject;

/// <summary>Menu navigation: UIScreenGroup's back stack, UI input fanned out by InputEventInvoker to the enabled
/// InputEventListeners and on to a MenuList or UIButtonsMatrix, the numpad unlock screen and the input field window.</summary>
public class MenuNavigationTests : EngineTestBase
{
    [Fact]
    public void ScreensOpenAtTheEndOfTheFrameAndGoBackThroughTheStack()
    {
        var group = Wiring.Add<UIScreenGroup>("Pause screens");
        UIScreen Screen(string name) => Wiring.Add<UIScreen>(name, group.transform);
        UIScreen pause = Screen("Pause"), settings = Screen("Settings"), keys = Screen("Keys");
        int hidden = 0;
        group.onHide.AddListener(() => hidden++);

        group.Open(pause);
        Assert.Null(group.currentMenu);
        EngineHost.Step();
        group.Open(settings);
        EngineHost.Step();
        // Each Open needs a step before it shows, and only the top of the stack, keys, ends up
        // visible.
        group.Open(keys);
        EngineHost.Step();
        Assert.Equal((false, false, true), (pause.isVisible, settings.isVisible, keys.isVisible));

        // Closing the top screen pops back to settings and shows it at once, without a step.
        keys.RequestParentToCloseThis();
        Assert.Same(settings, group.currentMenu);
        Assert.True(settings.isVisible && !keys.isVisible);

        group.Close();
        Assert.Null(group.currentMenu);
        Assert.False(settings.isVisible || pause.isVisible);
        // After Close empties the stack, onHide has fired twice in all; going back on the empty
        // group fires it no more.
        Assert.Equal(2, hidden);
        group.CloseCurrentScreenAndGoBack();
        Assert.Equal(2, hidden);
    }

    sealed class UI
    {
        public InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        public InputAction up, down, left, right, confirm;
        public DiContainer container = new DiContainer();
        public InputEventManager manager;

        public UI()
        {
            InputActionMap map = asset.AddActionMap("UI");
            up = map.AddAction("Up", InputActionType.Button, "<Keyboard>/upArrow");
            down = map.AddAction("Down", InputActionType.Button, "<Keyboard>/downArrow");
            left = map.AddAction("Left", InputActionType.Button, "<Keyboard>/leftArrow");
            right = map.AddAction("Right", InputActionType.Button, "<Keyboard>/rightArrow");
            confirm = map.AddAction("Confirm", InputActionType.Button, "<Keyboard>/enter");
            map.Enable();
            manager = Wiring.Add<InputEventManager>("Input events");
            container.Bind<InputEventManager>().FromInstance(manager);
            container.Bind<AudioManager>().FromInstance(Wiring.Add<AudioManager>("Audio"));
            // The player's PlayerInput raises the invoker's callbacks (scene wiring).
            var invoker = Wiring.Add<InputEventInvoker>("Input event invoker");
            // The invoker is injected before any action is routed to it, so its dependencies are
            // set when the first callback arrives.
            container.Inject(invoker);
            Route(up, invoker.InvokeUI_MoveUp);
            Route(down, invoker.InvokeUI_MoveDown);
            Route(left, invoker.InvokeUI_MoveLeft);
            Route(right, invoker.InvokeUI_MoveRight);
            Route(confirm, invoker.InvokeUI_Proceed);
        }

        static void Route(InputAction action, System.Action<InputAction.CallbackContext> handler)
        {
            // All three phases are routed, so both a press and a release reach the invoker.
            action.started += handler;
            action.performed += handler;
            action.canceled += handler;
        }

        /// <summary>A menu object (inactive while built) with a listener routed to its handlers.</summary>
        public InputEventListener Listener(GameObject menu)
        {
            // The menu is still inactive here, so the listener is injected before it is enabled.
            // It joins the manager's events only when the test activates the object, and it leaves
            // them on deactivation.
            var listener = menu.AddComponent<InputEventListener>();
            container.InjectGameObject(menu);
            return listener;
        }

        public void Tap(InputAction action)
        {
            action.Trigger(1f);
            EngineHost.Step();
            action.Trigger(0f);
            EngineHost.Step();
        }
    }

    static MenuListButtonItem Button(Transform parent, string name, System.Action onActivate)
    {
        var button = Wiring.Add<MenuListButtonItem>(name, parent);
        button.onActivate.AddListener(() => onActivate());
        return button;
    }

    [Fact]
    public void UpAndDownWrapThroughTheListAndConfirmActivatesOnRelease()
    {
        var ui = new UI();
        var menuObject = new GameObject("Pause menu");
        menuObject.SetActive(false);
        var list = menuObject.AddComponent<MenuList>();
        string activated = null;
        // Each lambda captures the foreach variable, which C# makes fresh on each iteration, so
        // each button reports its own name.
        foreach (string name in new[] { "Continue", "Settings", "Quit" }) list.AddItem(Button(menuObject.transform, name, () => activated = name));
        var listener = ui.Listener(menuObject);
        listener.onUIMoveDown.AddListener(list.HandleDownInput);
        listener.onUIMoveUp.AddListener(list.HandleUpInput);
        listener.onUIProceed.AddListener(list.HandleConfirmSelectInput);
        menuObject.SetActive(true);
        EngineHost.Step();
        Assert.Contains(listener, ui.manager.events);

        // From index 0, Up wraps to the last item, 2; the two Downs then go from 2 to 0 to 1.
        ui.Tap(ui.up);
        Assert.Equal(2, list.listIndex);
        ui.Tap(ui.down);
        ui.Tap(ui.down);
        Assert.Equal(1, list.listIndex);
        ui.confirm.Trigger(1f);
        EngineHost.Step();
        // Nothing is activated on press; activation happens on release.
        Assert.Null(activated);
        ui.confirm.Trigger(0f);
        EngineHost.Step();
        Assert.Equal("Settings", activated);

        // With acceptInputDuringPause off, a time scale of 0.5 already blocks the move. The scale
        // is set back to 1 so the later tap is not blocked for that reason.
        list.acceptInputDuringPause = false;
        Time.timeScale = 0.5f;
        ui.Tap(ui.down);
        Assert.Equal(1, list.listIndex);
        Time.timeScale = 1f;

        menuObject.SetActive(false);
        // Deactivating removes the listener from the manager, so taps no longer reach the list.
        Assert.DoesNotContain(listener, ui.manager.events);
        ui.Tap(ui.down);
        Assert.Equal(1, list.listIndex);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AMatrixWrapsEachAxisOnItsOwnAndSelectsRowByRow()
    {
        var ui = new UI();
        var gridObject = new GameObject("Grid");
        gridObject.SetActive(false);
        var grid = gridObject.AddComponent<UIButtonsMatrix>();
        // Three columns by two rows, filled row by row: index2D (2, 1) below is item 1 * 3 + 2 =
        // 5.
        grid.gridSize = new Vector2Int(3, 2);
        var items = new System.Collections.Generic.List<MenuListItemBase>();
        int pressed = -1;
        for (int i = 0; i < 6; i++)
        {
            int index = i;
            items.Add(Button(gridObject.transform, "Key " + i, () => pressed = index));
        }
        grid.Set("_items", items);
        var listener = ui.Listener(gridObject);
        listener.onUIMoveDown.AddListener(grid.HandleDownInput);
        listener.onUIMoveUp.AddListener(grid.HandleUpInput);
        listener.onUILeftUp.AddListener(grid.HandleLeftInput);
        listener.onUIRightUp.AddListener(grid.HandleRightInput);
        listener.onUIProceed.AddListener(grid.HandleConfirmSelectInput);
        gridObject.SetActive(true);
        EngineHost.Step();
        Assert.True(items[0].selected);

        ui.Tap(ui.left);
        ui.Tap(ui.up);
        // From (0, 0), Left wraps the column to 2 and Up wraps the row to 1.
        Assert.Equal(new Vector2Int(2, 1), grid.index2D);
        Assert.True(items[5].selected && !items[0].selected);
        // Down wraps the row back to 0 and Right wraps the column from 2 to 0, giving item 0.
        ui.Tap(ui.down);
        ui.Tap(ui.right);
        Assert.Equal(0, grid.index1D);
        ui.Tap(ui.confirm);
        Assert.Equal(0, pressed);

        grid.enabled = false;
        ui.Tap(ui.down);
        Assert.Equal(0, grid.index1D);
    }

    [Fact]
    public void TheInputFieldWindowHandsOverWhatWasTypedWithBracketsAndBlanksCleanedUp()
    {
        var window = Wiring.Add<InputFieldWindow>("Name prompt");
        window.uiFadeable = window.gameObject.AddComponent<UIFadeable>();
        window.Set("_inputField", window.gameObject.AddComponent<TMPro.TMP_InputField>());
        string submitted = "unset", typed = null;
        window.Open(null, value => submitted = value, value => typed = value);
        Assert.True(window.uiFadeable.isVisible);

        window.Submit();
        // Submitting before anything is typed hands over null, replacing the "unset" marker.
        Assert.Null(submitted);
        window.OnTypeCallback("[Lumi]");
        Assert.Equal("[Lumi]", typed);
        // Square brackets become round ones: [Lumi] is submitted as (Lumi).
        window.Submit();
        Assert.Equal("(Lumi)", submitted);
        // Input made only of spaces is submitted as the empty string, not as null.
        window.OnTypeCallback("   ");
        window.Submit();
        Assert.Equal("", submitted);
        window.Close();
        Assert.False(window.uiFadeable.isVisible);
    }
}
