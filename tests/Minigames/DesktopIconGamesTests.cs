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
}
