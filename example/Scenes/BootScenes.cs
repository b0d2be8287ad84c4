using UnityEngine;

namespace Example
{
    /// <summary>The scenes the game is launched into: the story-mode boot (regular build, resuming from the save).</summary>
    public static class BootScenes
    {
        public const string StoryBoot = "Story mode boot";

        public static void BuildStoryBoot(UnityEngine.SceneManagement.Scene scene)
        {
            var boot = new GameObject("LoadStoryMode").AddComponent<LoadStoryMode>();
            boot.buildType = StoryModeManager.BuildType.regular;
            boot.loadDataFromSave = true;
            boot.data = new StoryModeManager.StoryModeData { numberOfPlayers = 1 };
        }

        /// <summary>Registers every scene the code loads by name.</summary>
        public static void RegisterAll()
        {
            EngineHost.RegisterScene(StoryBoot, BuildStoryBoot);
            EngineHost.RegisterScene(StoryModeScene.Name, StoryModeScene.Build);
            EngineHost.RegisterScene(MainMenuScene.Name, MainMenuScene.Build);
            EngineHost.RegisterScene(PreintroScene.Name, PreintroScene.Build);
            EngineHost.RegisterScene(BootyScene.Name, BootyScene.Build);
            EngineHost.RegisterScene(LumiOfelia2Scene.Name, LumiOfelia2Scene.Build);
            EngineHost.RegisterScene(CaptainTutorialScene.Name, CaptainTutorialScene.Build);
            EngineHost.RegisterScene(DemoEndScene.Name, DemoEndScene.Build);
            EngineHost.RegisterScene(LaifuScene.Name, LaifuScene.Build);
            EngineHost.RegisterScene(TruthScene.Name, TruthScene.Build);
            EngineHost.RegisterScene(IdleChapterScene.Name, IdleChapterScene.Build);
            EngineHost.RegisterScene(Desktop3Scene.Name, Desktop3Scene.Build);
            EngineHost.RegisterScene(Desktop4Scene.Name, Desktop4Scene.Build);
            EngineHost.RegisterScene(EndingStageScene.Name, EndingStageScene.Build);
            EngineHost.RegisterScene(BossPvpScenes.Boot, BossPvpScenes.BuildBoot);
            EngineHost.RegisterScene(BossPvpScenes.Name, BossPvpScenes.Build);
        }
    }
}
