using UnityEngine;

namespace Example
{
    /// <summary>
    /// Stage 1, the pre-intro on the desktop: the glitch ball the new game starts with and the particles of its
    /// transformation into Lumi, its dialogue program (a blank placeholder with the nodes the code starts by name), the
    /// stage's own player commands, and the paint-game safe the puzzle entries restore, with the key it makes of the
    /// painted picture and its explosion.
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
                "UnexpectedMemoryLoaderQuit", "LumiFiledDeleted", "File2Found", "File2Dropped", "PaintMiniGame1B", "PaintMiniGame2",
                "PaintMiniGame3", "PaintMiniGameFinished", "PaintMiniGameKeyIsTooBig", "PaintMiniGameKeyIsTooSmall");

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
                .Set("_safeExplosionPrefab", EngineHost.CreatePrefab("SafeExplosion", go => go.AddComponent<ParticleSystem>()))
                .Set("_safeDecryptionKeyParticlePrefab", EngineHost.CreatePrefab("DecryptionKeyParticles", go => go.AddComponent<ParticleSystem>()).GetComponent<ParticleSystem>())
                .Set("_festivalDemoEndScreen", Ui.Fadeable("FestivalDemoEnd", root))
                .Set("_creepyEyes", Ui.Node("CreepyEyes", root));
            Clips.FillUnset(functions);
        }

        /// <summary>
        /// The paint-game safe: its three keyholes (each a mask of the shape a key must fill, larger at each level), the
        /// indicator and a bulb per level, its body and collider, and the key it makes of the picture.
        /// </summary>
        static KeyholePaintGame SafePrefab()
        {
            KeyholePaintGame safe = null;
            EngineHost.CreatePrefab("Safe", root =>
            {
                root.AddComponent<Rigidbody2D>();
                root.AddComponent<BoxCollider2D>();
                safe = root.AddComponent<KeyholePaintGame>();
                safe.fileName = "Lumi_safe_key.png";
                safe.keyholeSpriteRenderer = Ui.Node("Keyhole", root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                safe.keyholeIndicatorRenderer = Ui.Node("Indicator", root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                safe.finishedLightbulbs = new SpriteRenderer[3];
                safe.keyholesInfo = new KeyholePaintGame.KeyholeInfo[3];
                for (int i = 0; i < 3; i++)
                {
                    safe.finishedLightbulbs[i] = Ui.Node("Bulb" + i, root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                    var hole = Sprite.Create(Keyhole(64, 40 + 8 * i), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
                    safe.keyholesInfo[i] = new KeyholePaintGame.KeyholeInfo { sprite = hole, spriteToDisplay = hole };
                }
                safe.lightTurnedOnSprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                safe._safeKeyPrefab = SafeKeyPrefab();
            });
            Clips.FillUnset(safe);
            return safe;
        }

        /// <summary>A size x size mask, opaque in a centred square of side <paramref name="hole"/>.</summary>
        static Texture2D Keyhole(int size, int hole)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color32[size * size];
            int from = (size - hole) / 2;
            for (int i = 0; i < pixels.Length; i++)
            {
                int x = i % size - from, y = i / size - from;
                if (x >= 0 && x < hole && y >= 0 && y < hole) pixels[i] = new Color32(0, 0, 0, 255);
            }
            texture.SetPixels32(pixels);
            return texture;
        }

        /// <summary>The key: a body dragged on the desktop by its sprite, kept upright at the key's own scale.</summary>
        static DesktopSafeKey SafeKeyPrefab()
        {
            DesktopSafeKey key = null;
            EngineHost.CreatePrefab("SafeKey", root =>
            {
                key = root.AddComponent<DesktopSafeKey>();
                key.spriteRenderer = Ui.Node("Sprite", root.transform, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                var upright = key.spriteRenderer.gameObject.AddComponent<ForceTransform>();
                upright.targetTransform = root.transform;
                upright.forcePosition = false;
                key.movementController = root.AddComponent<CharacterMovementController>();
                key.movementController.rigidbody = root.AddComponent<Rigidbody2D>();
                key.desktopCharacter = key.spriteRenderer.gameObject.AddComponent<DesktopCharacter>()
                    .Set("_characterRootTransform", root.transform).Set("_rigidbody", key.movementController.rigidbody)
                    .Set("_renderer", key.spriteRenderer).Set("_spriteRenderer", key.spriteRenderer)
                    .Set("_characterMovementController", key.movementController);
                key.desktopCharacter.flipRendererAccordingToMoveDirection = false;
            });
            return key;
        }
    }
}
