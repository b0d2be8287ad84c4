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
                players = new[] { new BossPvpManager.BossPvpData.PlayerData { lives = 3 } },
                playerLives = 3,
                entryIndex = 0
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
            var context = Object.FindObjectsOfType<SceneContext>(true).First(c => c.gameObject.scene == scene);
            var binding = context.gameObject.AddComponent<ZenjectBinding>();
            binding.Components = new Component[] { pvp };
        }
    }
}
