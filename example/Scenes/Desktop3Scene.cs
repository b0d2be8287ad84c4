using UnityEngine;
using Zenject;

namespace Example
{
    /// <summary>
    /// Stage 6, the third desktop chapter: the stage functions with the dog, the sonar's pulse and materials, the
    /// chapter's dialogue program, and the sonar (hot and cold) game and the decryption progress bar, which the
    /// stage's context binds for the functions.
    /// </summary>
    public static class Desktop3Scene
    {
        public const string Name = "Desktop 3";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<Desktop3Functions>("Desktop3", true);
            Transform root = functions.transform.parent;
            StageScene.Camera(root);

            var dialogue = Ui.Node("Desktop3Dialogue", root).AddComponent<StartDialogue>();
            dialogue.yarnProgram = DialogueData.Placeholder("Desktop 3", "Chapter3Start", "Desktop3_Free1", "Desktop3_FreeMenu1",
                "AgreedToLookForLastFile", "StartDecryption", "AfterDecryption", "ClosestIconOutsideMainScreen",
                "OnWrongFileFound1", "OnWrongFileFound2", "LastFileFound", "LastFileDropped", "UnexpectedMemoryLoaderQuit3");
            // Nodes started from code join the dialogue already loaded (the global program's stays).
            dialogue.clearCurrentDialogueProgram = false;

            var sonar = Ui.Node("SonarGame", root).AddComponent<SonarGame>();
            var progressBar = Ui.Node("DecryptionProgressBar", root).AddComponent<DecryptionProgressBarManager>();
            var bindings = root.gameObject.AddComponent<ZenjectBinding>();
            bindings.Components = new Component[] { sonar, progressBar };

            functions
                .Set("_startDialogue", dialogue)
                .Set("dogPrefab", DogPrefab.Create())
                .Set("_sonarParticlePrefab", SonarPulse())
                .Set("decryptParticlePrefab", IdleChapterScene.Particles("DecryptParticle"))
                .Set("_regularSonarMaterial", new Material(Shader.Find("Sonar")))
                .Set("_greenSonarMaterial", new Material(Shader.Find("SonarGreen")))
                .Set("_decryptParticleSFX", Clips.Silent("DecryptParticle", 0.5f))
                .Set("_sonarSFXs", new[] { Clips.Silent("SonarFar", 1f), Clips.Silent("SonarNear", 1f), Clips.Silent("SonarOver", 1f) })
                .Set("_barkSFX", Clips.Silent("Bark", 0.3f))
                .Set("_fileDropSFX", Clips.Silent("FileDrop", 0.5f))
                .Set("_staticSFX", Clips.Silent("Static", 1f))
                .Set("_jumpSFX", Clips.Silent("Jump", 0.3f))
                .Set("_landSFX", Clips.Silent("Land", 0.3f));
        }

        /// <summary>One sonar pulse: a particle emitted at the cursor, drawn with the sonar's material.</summary>
        internal static ParticleSystem SonarPulse()
        {
            ParticleSystem pulse = null;
            EngineHost.CreatePrefab("SonarPulse", root =>
            {
                pulse = root.AddComponent<ParticleSystem>();
                root.AddComponent<ParticleSystemRenderer>();
            });
            return pulse;
        }
    }
}
