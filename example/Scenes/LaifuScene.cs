using UnityEngine;

namespace Example
{
    /// <summary>Stage 8, the Laifu chapter: its three first rooms, whose Yarn commands the stage registers when it starts.</summary>
    public static class LaifuScene
    {
        public const string Name = "Laifu";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<LaifuStageFunctions>("Laifu", false);
            Transform root = functions.transform.parent;
            StageScene.Camera(root);
            functions
                .Set("_introClassroom", Ui.Node("IntroClassroom", root).AddComponent<LaifuStage_IntroClassroom>())
                .Set("_treasureAndStore", Ui.Node("TreasureAndStore", root).AddComponent<LaifuStage_TreasureAndStore>())
                .Set("_starTutorialRoom", Ui.Node("StarTutorialRoom", root).AddComponent<LaifuStage_StarTutorialRoom>());
        }
    }
}
