/*
 * Registers a builder for each scene the game loads by name, so a load by name builds that scene
 * in code. The story boot scene holds one LoadStoryMode object, and every story stage's builder is
 * wrapped so its music is gathered once the scene is built. The two boss PvP scenes are registered
 * without that music step. RegisterAll has to run before the first load by name, which is why the
 * host calls it before loading the boot scene.
 */
using UnityEngine;

namespace Example
{
    /// <summary>The scenes the game is launched into: the story-mode boot (regular build, resuming from the save).</summary>
    public static class BootScenes
    {
        public const string StoryBoot = "Story mode boot";

        public static void BuildStoryBoot(UnityEngine.SceneManagement.Scene scene)
        {
            // This one object is the whole boot scene: a regular build that loads from the save
            // with a single player.
            var boot = new GameObject("LoadStoryMode").AddComponent<LoadStoryMode>();
            boot.buildType = StoryModeManager.BuildType.regular;
            boot.loadDataFromSave = true;
            boot.data = new StoryModeManager.StoryModeData { numberOfPlayers = 1 };
        }

        /// <summary>Registers every scene the code loads by name.</summary>
        public static void RegisterAll()
        {
            // Only the scenes that go through RegisterStage get the music step, so the story-mode
            // scene and both PvP scenes are built exactly as their builders leave them.
            EngineHost.RegisterScene(StoryBoot, BuildStoryBoot);
            EngineHost.RegisterScene(StoryModeScene.Name, StoryModeScene.Build);
            RegisterStage(MainMenuScene.Name, MainMenuScene.Build);
            RegisterStage(PreintroScene.Name, PreintroScene.Build);
            RegisterStage(BootyScene.Name, BootyScene.Build);
            RegisterStage(LumiOfelia2Scene.Name, LumiOfelia2Scene.Build);
            RegisterStage(CaptainTutorialScene.Name, CaptainTutorialScene.Build);
            RegisterStage(DemoEndScene.Name, DemoEndScene.Build);
            RegisterStage(LaifuScene.Name, LaifuScene.Build);
            RegisterStage(TruthScene.Name, TruthScene.Build);
            RegisterStage(IdleChapterScene.Name, IdleChapterScene.Build);
            RegisterStage(Desktop3Scene.Name, Desktop3Scene.Build);
            RegisterStage(Desktop4Scene.Name, Desktop4Scene.Build);
            RegisterStage(EndingStageScene.Name, EndingStageScene.Build);
            EngineHost.RegisterScene(BossPvpScenes.Boot, BossPvpScenes.BuildBoot);
            EngineHost.RegisterScene(BossPvpScenes.Name, BossPvpScenes.Build);
        }

        /// <summary>A story stage's scene: what its builder makes, with the stage's music gathered for its scripts.</summary>
        static void RegisterStage(string name, System.Action<UnityEngine.SceneManagement.Scene> build) =>
            EngineHost.RegisterScene(name, scene =>
            {
                // The builder runs first, so YarnMusic sees every object it made.
                build(scene);
                StageScene.YarnMusic(scene);
            });
    }
}
