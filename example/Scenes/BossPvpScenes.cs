using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

namespace Example
{
    /// <summary>
    /// Boss PvP mode: its boot scene (LoadBossPVPMode with the mode's data) and the "Boss pvp mode" scene, which holds
    /// the same managers as the story-mode scene plus the PvP manager.
    /// </summary>
    public static class BossPvpScenes
    {
        public const string Boot = "Boss pvp boot";
        public const string Name = "Boss pvp mode";

        public static void BuildBoot(UnityEngine.SceneManagement.Scene scene)
        {
            var boot = new GameObject("LoadBossPVPMode").AddComponent<LoadBossPVPMode>();
            boot.data = new BossPvpManager.BossPvpData
            {
                stageName = LaifuScene.Name,
                players = new[] { new BossPvpManager.BossPvpData.PlayerData { lives = 3 }, new BossPvpManager.BossPvpData.PlayerData { lives = 3 } },
                playerLives = 3,
                // An entry of the stage that starts no story talk: the Story mode manager holds no stage in this
                // mode, and the dialogue router asks it for one whenever a talk ends (entry 0 starts the classroom's).
                entryIndex = 1
            };
        }

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            StoryModeManager storyMode = StoryModeScene.Create();
            var pvp = new GameObject("BossPvpManager").AddComponent<BossPvpManager>()
                .Set("_playerPrefab", storyMode.Get("_playerPrefab"))
                .Set("_screenGroup", storyMode.Get("_screenGroup"))
                .Set("_pauseScreen", storyMode.Get("_pauseScreen"))
                .Set("_dialogueRunner", storyMode.Get("_dialogueRunner"))
                .Set("_playerLivesUICounter", storyMode.Get("_playerLivesUICounter"))
                .Set("togglePauseMenuAction", new InputAction("TogglePause", InputActionType.Button, "<Keyboard>/escape"))
                .Set("_stageLoader", storyMode.Get("_stageLoader"));
            // The mode's dialogue UI fades out when the stage resets, and a difficulty change resets the PvP stage.
            var runner = (Yarn.Unity.DialogueRunner)storyMode.Get("_dialogueRunner");
            runner.dialogueUI.gameObject.AddComponent<CanvasGroup>();
            runner.dialogueUI.gameObject.AddComponent<UIFadeable>();
            var difficulty = Object.FindObjectsOfType<DifficultyService>(true).First(d => d.gameObject.scene == scene);
            difficulty.onDifficultyChanged.RemoveListener(storyMode.OnDifficultyChangedCallback);
            difficulty.onDifficultyChanged.AddListener(pvp.OnDifficultyChangedCallback);
            var context = Object.FindObjectsOfType<SceneContext>(true).First(c => c.gameObject.scene == scene);
            var binding = context.gameObject.AddComponent<ZenjectBinding>();
            binding.Components = new Component[] { pvp };
        }
    }
}
