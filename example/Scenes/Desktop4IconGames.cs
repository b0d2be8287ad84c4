/*
 * Builds the five icon minigames of the boss's first phase and pairs each with an
 * IconsAttackCondition on the game's own object. Build makes each game with its builder, then the
 * local Join ties the game's start, force stop, finish and hit to the condition and the phase. The
 * conditions are collected in build order: digging, recycle bins, piano, shooting, brush. The
 * digging and recycle games keep the energy orb as a prefab, the piano gets an instantiated copy,
 * and shooting and brush take no orb. FileMarker builds the marker prefab on its own, and the
 * digging tiles' sprites come from Desktop4Boss.Blank.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Tilemaps;

namespace Example
{
    /// <summary>
    /// The minigames a desktop icon starts in the final boss's first phase, each on one object with the condition that
    /// matches its icons: the condition's start runs the game, the game's end finishes the condition's attack, a forced
    /// stop stops the game, and the game's hits on Lumi cost her a life of the phase. Names are matched lower-cased.
    /// </summary>
    internal static class Desktop4IconGames
    {
        /// <summary>
        /// Returns the conditions in the order they were built; phase supplies the handler for hits
        /// on Lumi, and orb the energy orb.
        /// </summary>
        public static IconsAttackCondition[] Build(Transform phaseTransform, DesktopBossFirstPhase phase, EnergyOrb orb)
        {
            var conditions = new List<IconsAttackCondition>();
            // start and stop are the game's methods; finish and hit are the game's events, to
            // which the condition's FinishAttack and the phase's hit handler are added.
            IconsAttackCondition Join(GameObject game, UnityAction<FileMarker> start, UnityAction stop, UnityEvent finish, UnityEvent hit,
                string played, params string[] icons)
            {
                var condition = game.AddComponent<IconsAttackCondition>();
                condition.iconNames = icons;
                // No localized name keys, so only iconNames are given.
                condition.localizedIconNameKeys = new string[0];
                condition.iconAchievementName = played;
                condition.onAttackStart.AddListener(start);
                condition.onForceStop.AddListener(stop);
                finish.AddListener(condition.FinishAttack);
                // A null hit event skips this, so a game without one, here only digging, never
                // costs Lumi a life through Join.
                hit?.AddListener(phase.FirstPhaseHitLumi);
                // This runs after the condition is added, so the condition is among the components
                // passed.
                Clips.FillUnset(game.GetComponents<MonoBehaviour>());
                conditions.Add(condition);
                return condition;
            }

            var digging = Digging(phaseTransform, phase, orb);
            // Digging passes null for hit and its own completion event as finish.
            Join(digging.gameObject, digging.StartAttack, digging.ForceStop, digging.onDiggingGameComplete, null, "$playedDiggingGame", "minecraft", "terraria");
            var bins = RecycleBins(phaseTransform, orb);
            Join(bins.gameObject, bins.StartAttack, bins.ForceStop, bins.onFinish, bins.onIncorrect, "$playedRecycleBinGame", "recycle");
            var piano = Piano(phaseTransform, orb);
            // The piano's icon names include the extensions ".mp3" and ".wav".
            Join(piano.gameObject, piano.StartAttack, piano.ForceStop, piano.onFinish, piano.onHitPlayer, "$playedAudioGame", ".mp3", ".wav", "music");
            var shooting = Shooting(phaseTransform, phase);
            Join(shooting.gameObject, shooting.StartAttack, shooting.ForceStop, shooting.onFinish, shooting.onHitPlayer, "$playedShootingGame", "doom", "shooter");
            var brush = Brush(phaseTransform);
            Join(brush.gameObject, brush.StartAttack, brush.ForceStop, brush.onFinish, brush.onHit, "$playedBrushGame", "paint", "photoshop");
            return conditions.ToArray();
        }

        /// <summary>The marker a matching icon gets: its highlight, its two effects, the line and the glitch ball it sends.</summary>
        public static FileMarker FileMarker() => EngineHost.CreatePrefab("FileMarker", root =>
        {
            // The marker gets a two-point line, its sparks, a glitch ball with a particle child,
            // the highlight and two particle systems, Appear then Complete.
            var marker = root.AddComponent<FileMarker>();
            marker.lineRenderer = Wiring.Add<LineRenderer>("Line", root.transform);
            marker.lineRenderer.positionCount = 2;
            marker.lineSparks = Wiring.Add<ParticleSystem>("Sparks", root.transform);
            var glitchBall = StageNodes.Off("GlitchBall", root.transform);
            Wiring.Add<ParticleSystem>("Particles", glitchBall.transform);
            marker.Set("_highlighter", Wiring.Add<SpriteRenderer>("Highlight", root.transform)).Set("glitchBall", glitchBall)
                .Set("particleSystems", new[] { Wiring.Add<ParticleSystem>("Appear", root.transform), Wiring.Add<ParticleSystem>("Complete", root.transform) });
            Clips.FillUnset(marker);
        }).GetComponent<FileMarker>();

        /// <summary>
        /// Every game object is made with StageNodes.Off under the phase.
        /// </summary>
        static GameObject Game(string name, Transform parent) => StageNodes.Off(name, parent);

        /// <summary>
        /// The terrain to dig through, 8 cells wide in the middle of the screen and 8 high (the game reads 8 rows): dirt
        /// (type 0) over stone (2), with an energy cell (3) under the top row and two deeper. A cell's type is the last
        /// digit of its tile's name.
        /// </summary>
        static DiggingGame Digging(Transform parent, DesktopBossFirstPhase phase, EnergyOrb orb)
        {
            var game = Game("DiggingGame", parent).AddComponent<DiggingGame>();
            game.grid = Wiring.Add<Grid>("Grid", game.transform);
            // The tilemap is a child of the grid.
            game.tilemap = Wiring.Add<Tilemap>("Terrain", game.grid.transform);
            Tile Cell(string name)
            {
                // A bare tile whose name carries the type digit.
                var tile = ScriptableObject.CreateInstance<Tile>();
                tile.name = name;
                return tile;
            }
            Tile dirt = Cell("Dirt 0"), stone = Cell("Stone 2"), energy = Cell("Energy 3");
            // y runs from -12 to -5 and x from -4 to 3, 8 by 8 cells. The top three rows (y -5 to
            // -7) are dirt and the five below are stone, except the energy cells at (0, -6), (-3,
            // -10) and (2, -10); for example (1, -7) is dirt and (1, -8) stone.
            for (int y = -12; y <= -5; y++)
            {
                for (int x = -4; x < 4; x++)
                {
                    bool energyCell = (x == 0 && y == -6) || (y == -10 && (x == -3 || x == 2));
                    game.tilemap.SetTile(new Vector3Int(x, y, 0), energyCell ? energy : y >= -7 ? dirt : stone);
                }
            }
            // One dig particle system fills all four digging slots and the done slot.
            var burst = IdleChapterScene.Effect("DigParticles", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            var tilePrefab = EngineHost.CreatePrefab("DiggingTile", go =>
            {
                go.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
                go.AddComponent<DiggingTile>().Set("_spriteRenderer", go.AddComponent<SpriteRenderer>()).Set("_hollowSprite", Desktop4Boss.Blank())
                    .Set("diggingParticles", new[] { burst, burst, burst, burst }).Set("_diggingDoneParticles", burst);
                // The prefab's root is inactive.
                go.SetActive(false);
            });
            // Four blank tile sprites, indices 0 to 3, cover the type digits 0, 2 and 3 used
            // above. The attack needs 8 energy and shows popup 1 after 15 at viewport (0.7, 0.7).
            return game.Set("_firstPhase", phase).Set("_tilePrefab", tilePrefab.GetComponent<DiggingTile>())
                .Set("_tileSprites", Enumerable.Range(0, 4).Select(i => Desktop4Boss.Blank()).ToArray())
                .Set("_highlighter", Wiring.Add<SpriteRenderer>("Highlight", game.transform))
                .Set("_diggingHighlighter", Wiring.Add<SpriteRenderer>("DigHighlight", game.transform))
                .Set("_energyOrbPrefab", orb)
                .Set("_attackData", new DesktopBossFirstPhase.AttackData
                {
                    name = "Digging",
                    energyRequired = 8,
                    popupsData = new[] { new DesktopBossFirstPhase.AttackData.PopupData { popupIndex = 1, delay = 15f, viewportCoordinates = new Vector2(0.7f, 0.7f) } }
                });
        }

        /// <summary>Two bins for two kinds of file, one conveyor belt bringing the files in turn.</summary>
        static RecycleBinIconGame RecycleBins(Transform parent, EnergyOrb orb)
        {
            var game = Game("RecycleBinGame", parent).AddComponent<RecycleBinIconGame>();
            // Each bin gets a trigger box collider; Pictures comes before Songs, as png comes
            // before mp3 in the extension types below.
            var bins = new[] { "Pictures", "Songs" }.Select(name =>
            {
                var bin = Wiring.Add<RecycleBin>(name + "Bin", game.transform);
                bin.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
                return bin;
            }).ToArray();
            var belt = Wiring.Add<RecycleBinConveyorBelt>("ConveyorBelt", game.transform)
                .Set("_edge", Wiring.Add<SpriteRenderer>("Edge", game.transform)).Set("_centerPart", Wiring.Add<SpriteRenderer>("BeltPiece", game.transform));
            // The icon carries its name text on the root, a shadow text child and a Poof child.
            var icon = EngineHost.CreatePrefab("FileIcon", go =>
            {
                go.AddComponent<BoxCollider2D>();
                go.AddComponent<Rigidbody2D>();
                go.AddComponent<RecycleBinIcon>().Set("nameText", go.AddComponent<SuperTextMesh>())
                    .Set("shadowText", Wiring.Add<SuperTextMesh>("Shadow", go.transform)).Set("_destructionEffect", StageNodes.Off("Poof", go.transform));
            });
            RecycleBinIconGame.ExtensionType Kind(string extension, params string[] names) =>
                new RecycleBinIconGame.ExtensionType { extensions = new[] { extension }, fileNames = names };
            // Four files, png, mp3, mp3 and png, each with a delay of 1.5; the energy needed is 4,
            // the same as the number of files.
            return game.Set("extensionTypes", new[] { Kind("png", "cat", "holiday"), Kind("mp3", "song", "theme") })
                .Set("recycleBins", bins).Set("conveyorBelts", new[] { belt }).Set("iconPrefab", icon.GetComponent<RecycleBinIcon>())
                .Set("attacks", new[] { 0, 1, 1, 0 }.Select(type => new RecycleBinIconGame.AttackData { iconType = type, delay = 1.5f }).ToArray())
                .Set("_energyNeeded", 4).Set("_energyOrbPrefab", orb).Set("incorrectEffect", StageNodes.Off("IncorrectEffect", game.transform));
        }

        /// <summary>The piano (a key for each note from 72 to 83 where the notes fall) and the song its notes come from.</summary>
        static AudioDesktopGame Piano(Transform parent, EnergyOrb orb)
        {
            var game = Game("AudioGame", parent).AddComponent<AudioDesktopGame>();
            Transform piano = Ui.Node("Piano", game.transform).transform;
            float x = -1.5f;
            // Twelve keys, notes 72 to 83. Each key sits 0.25 after the last, except that the step
            // after 76 is 0.5, so 72 is at -1.5, 76 at -0.5, 77 at 0 and 83 at 1.5.
            for (int note = 72; note <= 83; note++)
            {
                var key = Wiring.Add<PianoKey>("Key" + note, piano);
                key.noteIndex = note;
                key.gameObject.AddComponent<SpriteRenderer>();
                key.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.25f, 1f);
                key.transform.localPosition = new Vector3(x, 0f, 0f);
                x += note == 76 ? 0.5f : 0.25f;
            }
            // A copy of the orb as a child of the game, while the digging and recycle games take
            // the prefab itself.
            var energy = Object.Instantiate(orb, game.transform);
            energy.name = "PianoEnergy";
            // _pianoKeys come from GetComponentsInChildren in hierarchy order, which here is
            // creation order, 72 to 83.
            return game.Set("_midiAsset", TextAsset.FromBytes("PianoSong", Song()))
                .Set("_notePrefab", EngineHost.CreatePrefab("Note", go => go.AddComponent<SpriteRenderer>()).GetComponent<SpriteRenderer>())
                .Set("_notesRoot", Ui.Node("Notes", game.transform).transform)
                .Set("_pianoKeys", piano.GetComponentsInChildren<PianoKey>())
                .Set("_notePlayingParticle", Wiring.Add<ParticleSystem>("NoteGlow", game.transform))
                .Set("_energyOrb", energy).Set("_pianoRoot", piano);
        }

        /// <summary>
        /// The song as a MIDI file (one track, 480 ticks a beat at 120 beats a minute, channel 1): eight notes of half
        /// a second on the white keys, one after another.
        /// </summary>
        static byte[] Song()
        {
            // The track starts with these seven bytes; each of the eight notes then adds nine
            // bytes with its note number in two places, and four bytes end it: 7 + 72 + 4 = 83.
            var track = new List<byte> { 0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20 };
            // All eight notes lie within 72 to 83, so each has a key.
            foreach (int note in new[] { 72, 74, 76, 77, 79, 77, 76, 74 })
            {
                track.AddRange(new byte[] { 0, 0x90, (byte)note, 100, 0x83, 0x60, 0x80, (byte)note, 0 });
            }
            track.AddRange(new byte[] { 0, 0xFF, 0x2F, 0 });
            // Only the last of the track's four length bytes is filled, from track.Count, which
            // needs the track to stay below 256 bytes; here it is 83.
            var file = new List<byte> { (byte)'M', (byte)'T', (byte)'h', (byte)'d', 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0, (byte)'M', (byte)'T', (byte)'r', (byte)'k', 0, 0, 0, (byte)track.Count };
            file.AddRange(track);
            return file.ToArray();
        }

        /// <summary>Missiles falling from the top, the cursor's gun shooting them, and Lumi's shield they break on.</summary>
        static DesktopShootingGame Shooting(Transform parent, DesktopBossFirstPhase phase)
        {
            var game = Game("ShootingGame", parent).AddComponent<DesktopShootingGame>();
            // Two waves: 4 missiles at speed 2 after 1, spread over viewport x 0.2 to 0.8, then 8
            // at speed 3 after 3, over 0.1 to 0.9.
            game.attacks = new[]
            {
                new DesktopShootingGame.AttackData { delay = 1f, numberOfMissiles = 4, speed = 2f, screenViewportLeftXSpawn = 0.2f, screenViewportRightXSpawn = 0.8f },
                new DesktopShootingGame.AttackData { delay = 3f, numberOfMissiles = 8, speed = 3f, screenViewportLeftXSpawn = 0.1f, screenViewportRightXSpawn = 0.9f }
            };
            game.energyNeeded = 15;
            // 20 prewarmed missiles, more than the 12 that both waves send together.
            game.prewarmedMissilesCount = 20;
            var missile = EngineHost.CreatePrefab("Missile", go =>
            {
                var m = go.AddComponent<DesktopMissile>();
                // The trail is the missile's own transform, and the smoke and projectile sit on
                // the same object.
                m.trail = go.transform;
                m.smoke = go.AddComponent<ParticleSystem>();
                m.projectileObject = go.AddComponent<ProjectileObject>();
                go.AddComponent<Rigidbody2D>();
                go.AddComponent<CircleCollider2D>().isTrigger = true;
            });
            var bullet = EngineHost.CreatePrefab("GunBullet", go =>
            {
                go.AddComponent<Rigidbody2D>();
                go.AddComponent<CircleCollider2D>().isTrigger = true;
                go.AddComponent<DesktopGunBullet>().projectile = go.AddComponent<ProjectileObject>();
            });
            var gun = Wiring.Add<DesktopGun>("CursorGun", game.transform);
            // The gun starts inactive.
            gun.gameObject.SetActive(false);
            // Fires 10 bullets a second from the Muzzle child.
            Clips.FillUnset(gun.Set("_bulletsPerSecond", 10f).Set("_gunRoot", gun.transform).Set("_shootingGame", game)
                .Set("_bulletSpawnPoint", Ui.Node("Muzzle", gun.transform).transform).Set("_gunSprite", Wiring.Add<SpriteRenderer>("Gun", gun.transform))
                .Set("_gunBulletPrefab", bullet.GetComponent<ProjectileObject>()));
            // Lumi's shield is a trigger circle.
            var shield = Wiring.Add<DesktopBulletDestroyer>("LumiShield", game.transform).Set("_shootingGame", game);
            shield.gameObject.AddComponent<CircleCollider2D>().isTrigger = true;
            return game.Set("_missilePrefab", missile.GetComponent<ProjectileObject>()).Set("_glitchExplosion", IdleChapterScene.Effect("GlitchExplosion"))
                .Set("_cursorGun", gun.gameObject).Set("_firstPhase", phase).Set("_smallExplosionParticleSystem", Wiring.Add<ParticleSystem>("Explosion", game.transform))
                .Set("_damageTakenParticleSystems", new[] { Wiring.Add<ParticleSystem>("DamageTaken", game.transform) })
                .Set("_redLine", Wiring.Add<SpriteRenderer>("RedLine", game.transform));
        }

        /// <summary>The brush painting its three trails (each with the edge the cursor must not touch) and its palette.</summary>
        static IconBrushGame Brush(Transform parent)
        {
            var game = Game("BrushGame", parent).AddComponent<IconBrushGame>();
            // Three trails, each a two-point line with an edge collider and its own material made
            // from the Trail shader.
            var trails = Enumerable.Range(0, 3).Select(i =>
            {
                var trail = Wiring.Add<LineRenderer>("Trail" + i, game.transform);
                trail.gameObject.AddComponent<EdgeCollider2D>();
                trail.sharedMaterial = new Material(Shader.Find("Trail"));
                trail.positionCount = 2;
                return trail;
            }).ToArray();
            var brush = Ui.Node("Brush", game.transform, typeof(SpriteRenderer), typeof(Vibrator));
            var palette = Ui.Node("Palette", game.transform, typeof(SpriteRenderer), typeof(Vibrator));
            var colors = Enumerable.Range(0, 3).Select(i => Wiring.Add<SpriteRenderer>("Paint" + i, palette.transform)).ToArray();
            // _brushColliders is taken from the trails in order, so collider i belongs to trail i.
            return game.Set("_brush", brush).Set("_brushTrails", trails).Set("_brushColliders", trails.Select(t => t.GetComponent<EdgeCollider2D>()).ToArray())
                .Set("_palette", palette.GetComponent<SpriteRenderer>()).Set("_paletteColors", colors)
                .Set("_glitchExplosion", StageNodes.Off("GlitchExplosion", game.transform)).Set("_cursorHitEffect", IdleChapterScene.Effect("CursorHit"));
        }
    }
}
