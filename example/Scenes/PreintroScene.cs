using UnityEngine;

namespace Example
{
    /// <summary>
    /// Stage 1, the pre-intro on the desktop: the glitch ball the new game starts with, its dialogue program (a blank
    /// placeholder with the nodes the code starts by name), and the stage's own player commands.
    /// </summary>
    public static class PreintroScene
    {
        public const string Name = "Pre-intro";

        public static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            var functions = StageScene.Root<PreintroFunctions>("Preintro", true);
            Transform root = functions.transform.parent;
            StageScene.Camera(root);

            var glitchBall = Ui.Node("LumiGlitchBall", root, typeof(Animator));
            glitchBall.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("GlitchBall", new[] { "GlitchBallEntrance" });
            var ball = Ui.Node("Ball", glitchBall.transform, typeof(SpriteRenderer));
            var ballCharacter = ball.AddComponent<DialogueCharacter>();
            ballCharacter.setName = "LumiGlitchBall";
            ballCharacter.enabled = false;

            var dialogue = Ui.Node("PreintroDialogue", root).AddComponent<StartDialogue>();
            dialogue.yarnProgram = DialogueData.Placeholder("Preintro", "GlitchBall", "Free1", "FreeMenu1", "SleepMenu");

            var fileMarker = Ui.Node("FileMarkerParticles", root, typeof(ParticleSystem));
            functions
                .Set("_playerCommands", Ui.Node("PlayerCommands", root).AddComponent<PlayerCommands>())
                .Set("_dialogueStarters", new[] { dialogue })
                .Set("_lumiGlichBallAnimator", glitchBall.GetComponent<Animator>())
                .Set("_fileMarkerParticles", fileMarker)
                .Set("glitchParticles", new[] { fileMarker.GetComponent<ParticleSystem>() })
                .Set("glitchBallSFX", Clips.Silent("GlitchBall", 4f))
                .Set("lumiThemeMusic", Clips.Silent("LumiTheme", 60f))
                .Set("transitionOutMaterial", new Material(Shader.Find("Dissolve")))
                .Set("_lumiSafeArcAnimationCurve", AnimationCurve.EaseInOut(0, 0, 1, 1))
                .Set("_festivalDemoEndScreen", Ui.Fadeable("FestivalDemoEnd", root))
                .Set("_creepyEyes", Ui.Node("CreepyEyes", root));
        }
    }
}
