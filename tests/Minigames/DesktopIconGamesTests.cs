using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

/// <summary>The minigames a desktop icon starts in the final boss's first phase (the scene hands each its FileMarker).</summary>
public class DesktopIconGamesTests : EngineTestBase
{
    readonly Arena _arena;
    readonly Transform _holder;
    readonly DesktopBossFirstPhase _firstPhase;
    readonly GameObject _orb;

    public DesktopIconGamesTests()
    {
        _arena = new Arena();
        _holder = _arena.Holder("Icon games");
        var desktop4 = _arena.Add<Desktop4>("Desktop 4", _holder).Set("_sonarGame", _arena.Add<SonarGame>("Sonar", _holder));
        desktop4.dog = _arena.Character("Dog", _holder).GetComponent<Entity>();
        var boss = _arena.Add<DesktopBoss>("Boss", _holder);
        boss._desktop4 = desktop4;
        _orb = EngineHost.CreatePrefab("Energy orb", go =>
        {
            go.AddComponent<EnergyOrb>().Set("_spriteRenderers", new SpriteRenderer[0]).Set("_trailparticle", go.AddComponent<ParticleSystem>())
                .Set("_yellowGlowParticles", new GameObject("Glow").AddComponent<ParticleSystem>());
            go.AddComponent<CircleCollider2D>();
        });
        _firstPhase = _arena.Add<DesktopBossFirstPhase>("Phase 1", _holder).Set("_desktopBoss", boss).Set("_energyOrbPrefab", _orb.GetComponent<EnergyOrb>())
            .Set("_orbSpawnPoints", new[] { _arena.Point("Orb spot", new Vector3(2, 1, 0)) });
        _arena.Sounds(_firstPhase);
        _arena.runner.Add(YarnProgram.FromSource("Tutorials", string.Join("\n", new[] { "Digging", "RecycleBin", "Audio", "Shooting", "Brush" }
            .Select(n => $"title: {n}GameTutorial\n---\nLumi: {n}!\n==="))));
    }

    FileMarker Marker()
    {
        var marker = _arena.Add<FileMarker>("File marker", _holder);
        marker.lineRenderer = _arena.Add<LineRenderer>("Line", marker.transform);
        marker.lineRenderer.positionCount = 2;
        marker.lineSparks = _arena.Add<ParticleSystem>("Sparks", marker.transform);
        marker.Set("_highlighter", _arena.Add<SpriteRenderer>("Highlight", marker.transform)).Set("glitchBall", _arena.Point("Glitch ball", Vector3.zero, marker.transform).gameObject)
            .Set("particleSystems", new[] { _arena.Add<ParticleSystem>("Appear", marker.transform), _arena.Add<ParticleSystem>("Complete", marker.transform) });
        _arena.Sounds(marker);
        return marker;
    }

    void Start()
    {
        _arena.Start();
        _arena.ScreenColliders();
        _arena.Activate(_holder);
    }

    [Fact]
    public void DiggingThroughTheTerrainFreesOrbsWhoseEnergyEndsTheGame()
    {
        var game = _arena.Add<DiggingGame>("Digging", _holder);
        game.grid = _arena.Add<Grid>("Grid", game.transform);
        game.tilemap = _arena.Add<Tilemap>("Terrain", game.grid.transform);
        // The tile type is the last digit of the tile's name: an energy tile on the top row, dirt below it.
        game.tilemap.SetTile(new Vector3Int(0, -5, 0), new Tile { name = "Energy 3" });
        game.tilemap.SetTile(new Vector3Int(0, -6, 0), new Tile { name = "Dirt 0" });
        var burst = EngineHost.CreatePrefab("Burst", go => go.AddComponent<ParticleSystem>()).GetComponent<ParticleSystem>();
        var tile = EngineHost.CreatePrefab("Tile", go =>
        {
            go.AddComponent<DiggingTile>().Set("_spriteRenderer", go.AddComponent<SpriteRenderer>()).Set("diggingParticles", new[] { burst, burst, burst, burst }).Set("_diggingDoneParticles", burst);
            go.SetActive(false);
        });
        bool complete = false, energy = false;
        game.onDiggingGameComplete.AddListener(() => complete = true);
        _firstPhase.subPhaseEnergyReached.AddListener(() => energy = true);
        game.Set("_firstPhase", _firstPhase).Set("_tilePrefab", tile.GetComponent<DiggingTile>()).Set("_tileSprites", new Sprite[4])
            .Set("_highlighter", _arena.Add<SpriteRenderer>("Highlight", game.transform)).Set("_diggingHighlighter", _arena.Add<SpriteRenderer>("Dig highlight", game.transform))
            .Set("_energyOrbPrefab", _orb.GetComponent<EnergyOrb>())
            .Set("_attackData", new DesktopBossFirstPhase.AttackData { energyRequired = 2, popupsData = new[] { new DesktopBossFirstPhase.AttackData.PopupData { delay = 1000 } } });
        _arena.Sounds(game);
        Start();

        game.StartAttack(Marker());
        Assert.True(_arena.RunUntil(() => _arena.nodes.Contains("DiggingGameTutorial"), 1));
        var tiles = (DiggingTile[])game.Get("_diggingTiles");
        DiggingTile top = tiles.Single(t => t.gameObject.activeSelf && t.tileType == 3), below = tiles.Single(t => t.gameObject.activeSelf && t.tileType == 0);
        Assert.Equal(new Vector3(0.25f, -1.25f, 0), top.transform.position);
        Assert.True(top.IsDiggable(ref tiles));
        Assert.False(below.IsDiggable(ref tiles));
        // What a click on a diggable tile does (the click finds it through a physics query).
        for (int i = 0; i < 8; i++)
        {
            top.Dig();
        }
        Assert.True(top.isHollow);
        Assert.True(below.IsDiggable(ref tiles));
        Assert.False(complete);
        Assert.True(_arena.RunUntil(() => complete, 1.1f));
        Assert.True(energy);
        _arena.Run(0.7f);
        Assert.Empty(Object.FindObjectsOfType<DiggingTile>());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void IconsSortedIntoTheRightBinsGiveEnergyUntilTheGameEnds()
    {
        var game = _arena.Add<RecycleBinIconGame>("Recycle bins", _holder);
        var bins = new[] { 0, 1 }.Select(i => _arena.Add<RecycleBin>("Bin " + i, game.transform)).ToArray();
        var belt = _arena.Add<RecycleBinConveyorBelt>("Belt", game.transform).Set("_edge", _arena.Add<SpriteRenderer>("Edge", game.transform))
            .Set("_centerPart", _arena.Add<SpriteRenderer>("Belt piece", game.transform));
        var icon = EngineHost.CreatePrefab("Icon", go => go.AddComponent<RecycleBinIcon>().Set("nameText", go.AddComponent<SuperTextMesh>())
            .Set("shadowText", new GameObject("Shadow").AddComponent<SuperTextMesh>()).Set("_destructionEffect", new GameObject("Poof"))
            .gameObject.AddComponent<BoxCollider2D>().gameObject.AddComponent<Rigidbody2D>());
        game.Set("extensionTypes", new[] { ("png", "cat"), ("mp3", "song") }.Select(t => new RecycleBinIconGame.ExtensionType { extensions = new[] { t.Item1 }, fileNames = new[] { t.Item2 } }).ToArray())
            .Set("recycleBins", bins).Set("conveyorBelts", new[] { belt }).Set("iconPrefab", icon.GetComponent<RecycleBinIcon>())
            .Set("attacks", new[] { 0, 1 }.Select(t => new RecycleBinIconGame.AttackData { iconType = t, delay = 0.5f }).ToArray())
            .Set("_energyNeeded", 2).Set("_energyOrbPrefab", _orb.GetComponent<EnergyOrb>());
        _arena.Sounds(game);
        int mistakes = 0;
        bool finished = false;
        game.onIncorrect.AddListener(() => mistakes++);
        game.onFinish.AddListener(() => finished = true);
        Start();

        game.StartAttack(Marker());
        RecycleBinIcon[] icons = null;
        Assert.True(_arena.RunUntil(() => (icons = Object.FindObjectsOfType<RecycleBinIcon>()).Length == 2, 10));
        Assert.Equal(new[] { "cat.png", "song.mp3" }, icons.OrderBy(i => i.index).Select(i => ((SuperTextMesh)i.Get("nameText")).text));
        Assert.All(icons, i => Assert.Equal(belt.transform.position.y + 1, i.transform.position.y));
        // The physics engine's call as a dropped icon falls into a bin.
        void Drop(RecycleBin bin, int type) => EngineHost.SendMessage(bin.gameObject, "OnTriggerEnter2D",
            Object.FindObjectsOfType<RecycleBinIcon>().First(i => i.index == type).GetComponent<Collider2D>());
        Drop(bins[0], 1);
        Assert.Equal(1, mistakes);
        Drop(bins[0], 0);
        Assert.True(_arena.RunUntil(() => Object.FindObjectsOfType<RecycleBinIcon>().Any(i => i.index == 0), 2));
        Object.FindObjectsOfType<RecycleBinIcon>().First().transform.position = new Vector3(0, -11, 0);
        EngineHost.Step();
        Assert.Equal(2, mistakes);
        Assert.True(_arena.RunUntil(() => Object.FindObjectsOfType<RecycleBinIcon>().Any(i => i.index == 1), 2));
        Drop(bins[1], 1);
        Assert.True(_arena.RunUntil(() => finished, 1.1f));
        _arena.Run(0.6f);
        Assert.False(game.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    static byte[] Midi(params (int delta, int[] bytes)[] events)
    {
        var track = new System.Collections.Generic.List<byte>();
        foreach (var (delta, bytes) in events)
        {
            if (delta >= 128) track.Add((byte)(0x80 | (delta >> 7)));
            track.Add((byte)(delta & 0x7F));
            track.AddRange(bytes.Select(b => (byte)b));
        }
        var file = new System.Collections.Generic.List<byte> { (byte)'M', (byte)'T', (byte)'h', (byte)'d', 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0 };
        file.AddRange(new[] { (byte)'M', (byte)'T', (byte)'r', (byte)'k', (byte)0, (byte)0, (byte)0, (byte)track.Count });
        file.AddRange(track);
        return file.ToArray();
    }

    [Fact]
    public void TheMidiSongsNotesFallOntoThePianoAndAMissedNoteHurtsOnlyAfterTheFirstThreeSeconds()
    {
        var game = _arena.Add<AudioDesktopGame>("Piano game", _holder);
        game.distancePerSecond = 4;
        // 480 ticks a beat at 120 beats a minute: notes 72 at 0 s, 74 at 3.5 s and 76 at 4 s, half a second each.
        byte[] song = Midi((0, new[] { 0xFF, 0x51, 3, 0x07, 0xA1, 0x20 }), (0, new[] { 0x90, 72, 100 }), (480, new[] { 0x80, 72, 0 }),
            (2880, new[] { 0x90, 74, 100 }), (480, new[] { 0x80, 74, 0 }), (0, new[] { 0x90, 76, 100 }), (480, new[] { 0x80, 76, 0 }), (0, new[] { 0xFF, 0x2F, 0 }));
        var notes = _arena.Point("Notes", Vector3.zero, game.transform);
        game.Set("_midiAsset", TextAsset.FromBytes("Song", song)).Set("_notePrefab", EngineHost.CreatePrefab("Note", go => go.AddComponent<SpriteRenderer>()).GetComponent<SpriteRenderer>())
            .Set("_notesRoot", notes).Set("_notePlayingParticle", _arena.Add<ParticleSystem>("Note glow", game.transform))
            .Set("_energyOrb", Object.Instantiate(_orb, game.transform).GetComponent<EnergyOrb>()).Set("_pianoRoot", _arena.Point("Piano", Vector3.zero, game.transform));
        _arena.Sounds(game);
        var hits = new System.Collections.Generic.List<float>();
        bool finished = false;
        game.onHitPlayer.AddListener(() => hits.Add(Time.time));
        game.onFinish.AddListener(() => finished = true);
        Start();

        game.StartAttack(Marker());
        Assert.True(_arena.RunUntil(() => _arena.nodes.Contains("AudioGameTutorial"), 2));
        float songStart = Time.time + 1;
        var bars = notes.GetComponentsInChildren<SpriteRenderer>();
        Assert.Equal(new[] { new Vector3(-1.5f, 1, 0), new Vector3(-1, 15, 0), new Vector3(-0.5f, 17, 0) }, bars.Select(b => b.transform.localPosition));
        Assert.All(bars, b => Assert.Equal(2f, b.size.y, 3));
        Assert.True(_arena.RunUntil(() => finished, 7));
        Assert.Single(hits);
        Assert.Equal(songStart + 3.6f, hits[0], 1);
        Assert.False(game.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheCursorGunShootsTheMissilesAndGatheredEnergyEndsTheGame()
    {
        var game = _arena.Add<DesktopShootingGame>("Shooting", _holder);
        game.attacks = new[] { new DesktopShootingGame.AttackData { delay = 0.5f, numberOfMissiles = 2, speed = 0.05f, screenViewportLeftXSpawn = 0.4f, screenViewportRightXSpawn = 0.6f } };
        game.energyNeeded = 1;
        var missile = EngineHost.CreatePrefab("Missile", go =>
        {
            var m = go.AddComponent<DesktopMissile>();
            m.trail = go.transform;
            m.smoke = go.AddComponent<ParticleSystem>();
            m.projectileObject = go.AddComponent<ProjectileObject>();
            go.AddComponent<Rigidbody2D>();
            go.AddComponent<CircleCollider2D>();
        });
        var bullet = EngineHost.CreatePrefab("Bullet", go => go.AddComponent<DesktopGunBullet>().projectile = go.AddComponent<ProjectileObject>().gameObject.AddComponent<Rigidbody2D>().GetComponent<ProjectileObject>());
        var gun = _arena.Add<DesktopGun>("Cursor gun", game.transform).Set("_gunRoot", _arena.Point("Gun root", Vector3.zero, game.transform)).Set("_shootingGame", game)
            .Set("_bulletSpawnPoint", _arena.Point("Muzzle", Vector3.zero, game.transform)).Set("_gunSprite", _arena.Add<SpriteRenderer>("Gun", game.transform))
            .Set("_gunBulletPrefab", bullet.GetComponent<ProjectileObject>());
        gun.gameObject.SetActive(false);
        var destroyer = _arena.Add<DesktopBulletDestroyer>("Lumi's shield", game.transform);
        destroyer.gameObject.AddComponent<CircleCollider2D>();
        game.Set("_missilePrefab", missile.GetComponent<ProjectileObject>()).Set("_glitchExplosion", EngineHost.CreatePrefab("Glitch", go => { })).Set("_cursorGun", gun.gameObject)
            .Set("_firstPhase", _firstPhase).Set("_smallExplosionParticleSystem", _arena.Add<ParticleSystem>("Explosion", game.transform))
            .Set("_damageTakenParticleSystems", new ParticleSystem[0]).Set("_redLine", _arena.Add<SpriteRenderer>("Red line", game.transform));
        _arena.Sounds(game, gun);
        int hits = 0;
        bool finished = false;
        game.onHitPlayer.AddListener(() => hits++);
        game.onFinish.AddListener(() => finished = true);
        Start();

        game.StartAttack(Marker());
        Assert.True(_arena.RunUntil(() => game.projectiles.Count == 2, 5));
        Assert.True(gun.gameObject.activeSelf);
        // The physics engine's calls: gun bullets meeting a missile (three take one down), missiles reaching Lumi.
        DesktopMissile[] missiles = game.projectiles.Select(p => p.GetComponent<DesktopMissile>()).ToArray();
        for (int i = 0; i < 3; i++)
        {
            Assert.True(_arena.RunUntil(() => Object.FindObjectsOfType<DesktopGunBullet>().Length > 0, 1));
            EngineHost.SendMessage(Object.FindObjectsOfType<DesktopGunBullet>()[0].gameObject, "OnTriggerEnter2D", missiles[0].GetComponent<Collider2D>());
        }
        Assert.DoesNotContain(missiles[0].projectileObject, game.projectiles);
        EngineHost.SendMessage(missiles[1].gameObject, "OnTriggerEnter2D", destroyer.GetComponent<Collider2D>());
        Assert.Equal(1, hits);
        Assert.False(game.canTakeDamage);

        Assert.True(_arena.RunUntil(() => Object.FindObjectsOfType<EnergyOrb>().Length > 0, 2));
        Object.FindObjectsOfType<EnergyOrb>()[0].OnClick();
        Assert.True(_arena.RunUntil(() => finished, 2));
        Assert.Empty(game.projectiles);
        Assert.False(game.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheBrushPaintsThreeTrailsTowardTheCursorBetweenRefillsThenLeaves()
    {
        var game = _arena.Add<IconBrushGame>("Brush game", _holder);
        var trails = new[] { 0, 1, 2 }.Select(i => _arena.Add<LineRenderer>("Trail " + i, game.transform)).ToArray();
        foreach (LineRenderer trail in trails)
        {
            trail.gameObject.AddComponent<EdgeCollider2D>();
            trail.sharedMaterial = new Material(Shader.Find("Trail"));
            trail.positionCount = 2;
        }
        GameObject brush = Arena.Sprite(_arena.Point("Brush", Vector3.zero, game.transform).gameObject).gameObject, palette = _arena.Point("Palette", Vector3.zero, game.transform).gameObject;
        brush.AddComponent<Vibrator>();
        palette.AddComponent<Vibrator>();
        var colors = new[] { 0, 1, 2 }.Select(i => _arena.Add<SpriteRenderer>("Paint " + i, palette.transform)).ToArray();
        game.Set("_brush", brush).Set("_brushTrails", trails).Set("_brushColliders", trails.Select(t => t.GetComponent<EdgeCollider2D>()).ToArray())
            .Set("_palette", palette.AddComponent<SpriteRenderer>()).Set("_paletteColors", colors).Set("_glitchExplosion", _arena.Point("Glitch", Vector3.zero, game.transform).gameObject)
            .Set("_cursorHitEffect", EngineHost.CreatePrefab("Hit", go => { }));
        _arena.Sounds(game);
        bool finished = false;
        game.onFinish.AddListener(() => finished = true);
        Start();
        UnityEngine.InputSystem.Mouse.current.position.Set(new Vector2(1300, 700));

        game.StartAttack(Marker());
        Assert.True(_arena.RunUntil(() => _arena.nodes.Contains("BrushGameTutorial"), 8));
        Assert.Equal(Vector3.zero, colors[0].transform.localScale);
        _arena.Run(3);
        Assert.True(trails[0].gameObject.activeSelf);
        Assert.True(Vector2.Distance(brush.transform.position, Vector2.zero) > 1);
        // No hit by the cursor (the cursor finds the trails through a physics query): each round ends when its trail is full.
        var longest = new int[3];
        Assert.True(_arena.RunUntil(() =>
        {
            for (int i = 0; i < 3; i++) longest[i] = System.Math.Max(longest[i], trails[i].positionCount);
            return finished;
        }, 60));
        Assert.Equal(new[] { 513, 257, 257 }, longest);
        Assert.All(trails, t => Assert.Equal(1, t.positionCount));
        Assert.False(game.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }
}
