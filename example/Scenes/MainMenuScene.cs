/*
 * Builds the main menu: a manager root with its camera, a canvas holding the menu and
 * streamer-warning panels, and four button items wired to the manager's methods. The menu panel's
 * input listener feeds a MenuList built from those buttons. The warning gets its own listener,
 * built disabled, whose proceed input closes the warning.
 */
using UnityEngine;

namespace Example
{
    /// <summary>Stage 0: the main menu, with its buttons' input listener, the streamer warning and the menu music.</summary>
    public static class MainMenuScene
    {
        public const string Name = "Main menu";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var menu = StageScene.Root<MainMenuManager>("MainMenu", false);
            Transform root = menu.transform.parent;
            StageScene.Camera(root);
            var canvas = Ui.Node("MenuCanvas", root, typeof(RectTransform), typeof(Canvas)).transform;
            var menuPanel = Ui.Fadeable("Menu", canvas);
            var listener = menuPanel.gameObject.AddComponent<InputEventListener>();
            var warning = Ui.Fadeable("StreamerWarning", canvas);
            var warningListener = Ui.Node("WarningInput", warning.transform).AddComponent<InputEventListener>();
            // Disabled here, so the close handler below does nothing until that listener is
            // enabled.
            warningListener.enabled = false;
            menu.Set("_canvasUIFadeable", menuPanel)
                .Set("_inputEventListener", listener)
                .Set("_playerParticleSystem", Ui.Node("PlayerParticles", root, typeof(ParticleSystem)).transform)
                .Set("_backgroundMusic", Clips.Silent("MainMenuMusic", 120f))
                .Set("_streamerWarning", warning);

            // The menu's buttons, as the scene wires them to the manager.
            var items = new MenuListItemBase[]
            {
                Button("Play", menuPanel.transform, menu.PlayPressedWithWarning),
                Button("Chapter 4", menuPanel.transform, menu.PlayPressedChapter4),
                Button("Language", menuPanel.transform, menu.ChangeLanguagePressed),
                Button("Exit", menuPanel.transform, menu.ExitPressed)
            };
            // The list takes the buttons in this array's order: Play, Chapter 4, Language, Exit.
            MenuList list = Ui.MenuList("MenuButtons", menuPanel.transform, items);
            // Proceed, down and up on the menu panel's listener go to the list, which confirms or
            // moves the selection.
            listener.onUIProceed.AddListener(list.HandleConfirmSelectInput);
            listener.onUIMoveDown.AddListener(list.HandleDownInput);
            listener.onUIMoveUp.AddListener(list.HandleUpInput);
            // Closed on the key's release, as the menu's buttons are pressed: a press would hand its release to the menu.
            warningListener.onUIProceed.AddListener(context =>
            {
                if (context.action.WasReleasedThisFrame()) menu.CloseStreamerWarning();
            });
        }

        /// <summary>
        /// The label is passed to Ui.Button twice, and the given manager method is added to the
        /// item's onActivate event.
        /// </summary>
        static MenuListButtonItem Button(string label, Transform parent, UnityEngine.Events.UnityAction onActivate)
        {
            MenuListButtonItem item = Ui.Button(label, parent, label);
            item.onActivate.AddListener(onActivate);
            return item;
        }
    }
}
