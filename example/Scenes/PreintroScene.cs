using UnityEngine;

namespace Example
{
    /// <summary>
    /// Stage 1, the pre-intro on the desktop: the glitch ball the new game starts with and the particles of its
    /// transformation into Lumi, its dialogue program (a blank placeholder with the nodes the code starts by name), the
    /// stage's own player commands, and the paint-game safe the puzzle entries restore.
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
            glitchBall.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController("GlitchBall", new[] { "Hidden", "GlitchBallEntrance" });
            var ball = Ui.Node("Ball", glitchBall.transform, typeof(SpriteRenderer));
            var ballCharacter = ball.AddComponent<DialogueCharacter>();
            ballCharacter.setName = "LumiGlitchBall";
            ballCharacter.spritesData = new DialogueCharacter.DialogueCharacterData[0];
            ballCharacter.enabled = false;

            var dialogue = Ui.Node("PreintroDialogue", root).AddComponent<StartDialogue>();
            dialogue.yarnProgram = DialogueData.Placeholder("Preintro", "GlitchBall", "LumiRestored1", "Free1", "FreeMenu1", "SleepMenu",
                "UnexpectedMemoryLoaderQuit");

            // The glitch ball's particles: 0 and 1 around the ball, 2 and 3 its sparks, 4 the transformation (its material
            // fades), 5 the burst.
            var fileMarker = Ui.Node("FileMarkerParticles", root, typeof(ParticleSystem));
            var glitchParticles = new ParticleSystem[6];
            for (int i = 0; i < glitchParticles.Length; i++)
            {
                var particles = Ui.Node("GlitchParticles" + i, glitchBall.transform, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
                particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles"));
                glitchParticles[i] = particles.GetComponent<ParticleSystem>();
            }

            functions
                .Set("_playerCommands", Ui.Node("PlayerCommands", root).AddComponent<PlayerCommands>())
                .Set("_dialogueStarters", new[] { dialogue })
                .Set("_lumiGlichBallAnimator", glitchBall.GetComponent<Animator>())
                .Set("_fileMarkerParticles", fileMarker)
                .Set("glitchParticles", glitchParticles)
                .Set("glitchBallSFX", Clips.Silent("GlitchBall", 4f))
                .Set("lumiThemeMusic", Clips.Silent("LumiTheme", 60f))
                .Set("transitionOutMaterial", new Material(Shader.Find("Dissolve")))
                .Set("_lumiSafeArcAnimationCurve", AnimationCurve.EaseInOut(0, 0, 1, 1))
                .Set("_keyholePaintGamePrefab", SafePrefab())
                .Set("_festivalDemoEndScreen", Ui.Fadeable("FestivalDemoEnd", root))
                .Set("_creepyEyes", Ui.Node("CreepyEyes", root));
            Clips.FillUnset(functions);
        }

        /// <summary>The paint-game safe: its three keyholes, the indicator and a bulb per level, its body and collider.</summary>
        static KeyholePaintGame SafePrefab()
        {
            KeyholePaintGame safe = null;
            EngineHost.CreatePrefab("Safe", root =>
            {
                root.AddComponent<Rigidbody2D>();
                root.AddComponent<BoxCollider2D>();
                safe = root.AddComponent<KeyholePaintGame>();
                safe.fileName = "Key.png";
                safe.keyholeSpriteRenderer = Ui.Node("Keyhole", root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                safe.keyholeIndicatorRenderer = Ui.Node("Indicator", root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                safe.finishedLightbulbs = new SpriteRenderer[3];
                safe.keyholesInfo = new KeyholePaintGame.KeyholeInfo[3];
                for (int i = 0; i < 3; i++)
                {
                    safe.finishedLightbulbs[i] = Ui.Node("Bulb" + i, root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                    var hole = Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
                    safe.keyholesInfo[i] = new KeyholePaintGame.KeyholeInfo { sprite = hole, spriteToDisplay = hole };
                }
                safe.lightTurnedOnSprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            });
            return safe;
        }
    }
}
