using System.Linq;
using Example;
using UnityEngine;
using Xunit;

public class BootyVerticalClimbTests : EngineTestBase
{
    readonly Arena _arena;
    readonly BootyVerticalPlatformPhase _phase;
    readonly Transform _booty, _cameraCollider;
    readonly GameObject _finalCutscene;
    bool _ended;

    public BootyVerticalClimbTests()
    {
        _arena = new Arena();
        _phase = _arena.Add<BootyVerticalPlatformPhase>("Vertical phase");
        var bossRoot = _arena.Point("Booty root", Vector3.zero);
        _booty = _arena.Point("Booty", new Vector3(0, -6, 0), bossRoot);
        _cameraCollider = _arena.Point("Camera collider", Vector3.zero);

        // Floors 2 units apart, the second kind a checkpoint.
        var floor = EngineHost.CreatePrefab("Floor", go => Floor(go, false));
        var checkpoint = EngineHost.CreatePrefab("Checkpoint floor", go => Floor(go, true));
        var climb = Set("Climb", 0.05f, 0.02f, (floor, 2), (checkpoint, 2));
        var last = Set("Top", 0.05f, 0.02f, (checkpoint, 1.5f));

        _finalCutscene = _arena.Point("Final cutscene", Vector3.zero).gameObject;
        _arena.Dialogue("Cutscene dialogue", "title: BootyDefeated\n---\nBooty: Fine, fine.\n===").transform.SetParent(_finalCutscene.transform, false);
        _finalCutscene.SetActive(false);
        var endEvent = _arena.Add<MonoEvent>("End battle");
        endEvent.eventToInvoke.AddListener(() => _ended = true);

        _phase.settings = new BootyVerticalPlatformPhase.SettingsData { floorSets = new[] { climb, last } };
        _phase.Set("_booty", _booty).Set("_bottomOfStage", _arena.Point("Bottom", new Vector3(0, -5, 0)))
            .Set("_objectsToMoveAtStageSpeed", new[] { _cameraCollider }).Set("_background", _arena.Add<SpriteRenderer>("Background"))
            .Set("_cameraCollider", _cameraCollider).Set("_whiteScreenPrefab", EngineHost.CreatePrefab("White screen", go => go.AddComponent<SpriteRenderer>()).transform)
            .Set("_finalCutscene", _finalCutscene).Set("_playerCommands", _arena.playerCommands).Set("_endBattleEventInvoker", endEvent)
            .Set("numberOfFloorsBeforeSpawnIsSet", 1);
        _arena.Start();
    }

    BootyVerticalFloorSet Set(string name, float bootySpeed, float stageSpeed, params (GameObject prefab, float gap)[] floors)
    {
        var set = _arena.Add<BootyVerticalFloorSet>(name);
        set.bootyMoveSpeedPerFixedUpdate = bootySpeed;
        set.stageMoveSpeedPerFixedUpdate = stageSpeed;
        set.floorsToSpawn = floors.Select(f => new BootyVerticalFloorSet.FloorSpawnData
        {
            floorPrefab = f.prefab.GetComponent<BootyVerticalPhaseFloor>(), heightFromPreviousFloor = f.gap, width = 4, maximumXDistanceBetweenFloors = 4
        }).ToArray();
        return set;
    }

    static void Floor(GameObject go, bool checkpoint)
    {
        var floor = go.AddComponent<BootyVerticalPhaseFloor>();
        var bounds = new[] { new GameObject("Left bound").transform, new GameObject("Right bound").transform };
        foreach (Transform bound in bounds)
        {
            bound.SetParent(go.transform);
        }
        floor.Set("bounds", bounds);
        if (checkpoint)
        {
            go.AddComponent<SetSpawnPointCommand>().spawnPoint = go.transform;
        }
    }

    static float[] FloorHeights() => Object.FindObjectsOfType<BootyVerticalPhaseFloor>().Select(f => f.transform.position.y).OrderBy(y => y).ToArray();

    Transform SpawnPoint => _arena.player.GetComponent<Despawner>().spawnPoint;

    [Fact]
    public void FloorsRiseAheadOfTheBossAndTheTopEndsInTheCutscene()
    {
        _phase.Run();
        _arena.Run(3);
        float[] heights = FloorHeights();
        Assert.True(_booty.position.y > -4);
        Assert.True(heights.Length >= 2);
        Assert.True(heights.Last() >= _booty.position.y);
        Assert.Equal(-3f, heights[0], 3);
        Assert.All(heights.Zip(heights.Skip(1)), pair => Assert.Equal(2f, pair.Second - pair.First, 3));
        Assert.True(_cameraCollider.position.y > 0);

        _arena.stage.isEligibleForMasterAchievement = true;
        _arena.playerHealth.healthStat.baseValue = 3;
        _phase.currentSetIndex = 1;
        // Ten more floors, each a checkpoint set at once.
        Assert.True(_arena.RunUntil(() => FloorHeights().Length >= heights.Length + 10, 5));
        Assert.Equal(_phase.currentFloorHeight, SpawnPoint.position.y, 3);
        _arena.Run(1);
        Assert.False(_ended);
        // The player climbs to the top floor.
        _arena.player.transform.position = new Vector3(3, _phase.currentFloorHeight + 0.1f, 0);
        Assert.True(_arena.RunUntil(() => _ended, 5));
        Assert.False(_arena.player.inputEnabled);
        Assert.Empty(FloorHeights());
        Assert.False(_booty.parent.gameObject.activeSelf);
        Assert.True(_finalCutscene.activeSelf);
        Assert.Equal(new[] { "Booty: Fine, fine." }, _arena.lines);
        Assert.Equal(0f, _arena.player.transform.position.x);
        Assert.Equal(new[] { "CompletedChapter2", "BootyMaster" }, _arena.store.achievements);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ACheckpointBecomesTheSpawnPointOnlyOnceTheNextOneIsBuilt()
    {
        _phase.Run();
        _arena.RunUntil(() => FloorHeights().Length == 2, 5);
        // The first checkpoint floor (the second floor) is queued, not yet the spawn point.
        Assert.Null(SpawnPoint);
        _arena.RunUntil(() => FloorHeights().Length == 4, 5);
        Assert.Equal(FloorHeights()[1], SpawnPoint.position.y, 3);
    }

    [Fact]
    public void AHitOnThePlayerSlowsTheStageForAWhile()
    {
        _phase.Run();
        _arena.Run(8);
        Assert.Equal(0.02f, _phase.currentStageSpeed, 4);
        _arena.playerHealth.ReceiveDamage(new DamageData());
        _arena.Run(2.1f);
        Assert.Equal(0.01f, _phase.currentStageSpeed, 4);
        _arena.Run(6.5f);
        Assert.Equal(0.02f, _phase.currentStageSpeed, 4);
    }
}
