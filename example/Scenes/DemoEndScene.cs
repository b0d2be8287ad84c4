using UnityEngine;

namespace Example
{
    /// <summary>
    /// Stage 3, the demo's end on the desktop: its dialogue program (a blank placeholder with the node the stage sets),
    /// the end screen with its links, credits, restart and exit buttons, its music, background and the creepy eyes.
    /// When the stage has started it reports that the demo's end was reached.
    /// </summary>
    public static class DemoEndScene
    {
        public const string Name = "Demo end";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<DemoEndFunctions>("DemoEnd", true);
            Transform root = functions.transform.parent;
            StageScene.Camera(root);

            var dialogue = Ui.Node("DemoEndDialogue", root).AddComponent<StartDialogue>();
            dialogue.yarnProgram = DialogueData.Placeholder("DemoEnd", "IdleStageStart");

            var music = Ui.Node("DemoEndMusic", root).AddComponent<ChangeBackgroundMusic>();
            music.clip = Clips.Silent("DemoEndMusic", 120f);
            var staticSound = Ui.Node("StaticSFX", root).AddComponent<PlaySoundMonoCommand>();
            staticSound.clip = Clips.Silent("Static", 2f);
            var background = Ui.Node("DemoEndBackground", root, typeof(SpriteRenderer));
            background.SetActive(false);
            var creepyEyes = Ui.Node("CreepyEyes", root);
            creepyEyes.SetActive(false);

            functions
                .Set("_startDialogue", dialogue)
                .Set("_endScreen", EndScreen(root))
                .Set("_demoEndsceneMusic", music)
                .Set("_demoEndBackground", background.GetComponent<SpriteRenderer>())
                .Set("_creepyEyes", creepyEyes)
                .Set("_staticSFX", staticSound);
            root.GetComponent<Stage>().onStageStarted.AddListener(functions.RunStage);
        }

        /// <summary>The end screen (hidden until the demo ends): its links panel with the buttons, and the credits.</summary>
        static UIFadeable EndScreen(Transform root)
        {
            UIFadeable endScreen = Ui.Fadeable("DemoEndscreen", root);
            endScreen.gameObject.SetActive(false);
            var screen = endScreen.gameObject.AddComponent<DemoEndscreen>();
            screen.endscreenFadeable = Ui.Fadeable("Links", endScreen.transform);
            screen.endscreenFadeable.GetComponent<CanvasGroup>().alpha = 1f;
            screen.creditsFadeable = Ui.Fadeable("Credits", endScreen.transform);

            Transform links = screen.endscreenFadeable.transform;
            var listener = links.gameObject.AddComponent<InputEventListener>();
            MenuList list = Ui.MenuList("Buttons", links,
                Button("Store page", links, screen.OpenSteamPage), Button("Social page", links, screen.OpenTwitterPage),
                Button("Chat server", links, screen.OpenDiscordServer), Button("Credits", links, screen.OpenCreditsscreen),
                Button("Restart", links, screen.Restart), Button("Exit", links, screen.ExitSelected));
            listener.onUIProceed.AddListener(list.HandleConfirmSelectInput);
            listener.onUIMoveDown.AddListener(list.HandleDownInput);
            listener.onUIMoveUp.AddListener(list.HandleUpInput);
            return endScreen;
        }

        static MenuListButtonItem Button(string label, Transform parent, UnityEngine.Events.UnityAction onActivate)
        {
            MenuListButtonItem item = Ui.Button(label, parent, label);
            item.onActivate.AddListener(onActivate);
            return item;
        }
    }
}
