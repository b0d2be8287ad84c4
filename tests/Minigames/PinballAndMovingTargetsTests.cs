using System.Linq;
using Example;
using UnityEngine;
using Xunit;

public class PinballAndMovingTargetsTests : EngineTestBase
{
    [Fact]
    public void ScoringUpToTheGoalEndsThePinballInTheSalesRoom()
    {
        var arena = new Arena();
        var pinball = arena.Add<PinballSectionManager>("Pinball");
        pinball.scoreGoal = 300;
        pinball.spawnPosition = arena.Add<SetSpawnPointCommand>("Pinball spawn");
        pinball.spawnPosition.spawnPoint = arena.Point("Pinball start", new Vector3(0, -4, 0));
        pinball.virtualCamera = arena.Add<Cinemachine.CinemachineVirtualCamera>("Pinball camera");
        pinball.salesRoomVirtualCamera = arena.Add<Cinemachine.CinemachineVirtualCamera>("Sales camera");
        pinball.salesRoomVirtualCamera.transform.position = new Vector3(50, 0, -10);
        pinball.salesRoom = arena.Point("Sales room", new Vector3(50, 0, 0)).gameObject;
        pinball.salesRoomPlayerPosition = arena.Point("Sales spot", new Vector3(48, -3, 0));
        pinball._postSalesDialogue = arena.Dialogue("Sales", "title: Sales\n---\nCaptain: Welcome to sales.\n===");
        pinball.background = arena.Point("Background", Vector3.zero);
        var bumper = arena.Add<ScoreGranter>("Bumper");
        bumper.scoreToGrant = 100;
        bumper.Set("_scoreGainTextPrefab", EngineHost.CreatePrefab("Gain", go => go.AddComponent<ScoreGainText>().gameObject.AddComponent<SuperTextMesh>()).GetComponent<ScoreGainText>());
        bool reached = false;
        pinball.onGoalReached.AddListener(() => reached = true);
        arena.save.currentGameSave.score = 5000;
        arena.Start();

        pinball.StartPlaying();
        Assert.Equal(0, arena.score.score);
        Assert.Equal(new Vector3(0, -4, 0), arena.player.transform.position);
        Assert.Same(arena.camera.transform, pinball.background.parent);
        Assert.False(pinball.salesRoom.activeSelf);
        bumper.GrantScore();
        bumper.GrantScore();
        Assert.False(reached);
        Assert.Equal("<w>100", Object.FindObjectsOfType<ScoreGainText>().First().GetComponent<SuperTextMesh>().text);
        bumper.GrantScore();
        Assert.True(reached);
        Assert.True(pinball.salesRoom.activeSelf);
        Assert.Equal(new Vector3(48, -3, 0), arena.player.transform.position);
        Assert.False(arena.player.inputEnabled);
        arena.Run(1.05f);
        Assert.True(arena.player.inputEnabled);
        Assert.Equal("Captain: Welcome to sales.", arena.lines.Single());
        // The goal listener removed itself: more score changes nothing.
        bumper.GrantScore();
        Assert.Single(arena.lines);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ConveyorsScrollTheirPatternAndRecycleTheFarthestItem()
    {
        var arena = new Arena();
        Transform holder = arena.Holder("Moving targets");
        var machine = arena.Add<MovingTargetsMachine>("Machine", holder);
        machine.numberOfItemsCoexisting = 4;
        machine.boundryDistance = 8;
        machine.ticksPerItem = 10;
        machine.coinPrefab = EngineHost.CreatePrefab("Coin", go => { });
        machine.enemyPrefab = EngineHost.CreatePrefab("Enemy", go => { });
        machine.spikePrefab = EngineHost.CreatePrefab("Spike", go => { });
        var types = new[] { MovingTargetsMachine.Conveyer.ItemType.coin, MovingTargetsMachine.Conveyer.ItemType.enemy, MovingTargetsMachine.Conveyer.ItemType.spike };
        machine.conveyers = new[] { MovingTargetsMachine.Conveyer.Direction.left, MovingTargetsMachine.Conveyer.Direction.right }.Select(d => new MovingTargetsMachine.Conveyer
        {
            startingPoint = arena.Point(d + " belt", Vector3.zero, machine.transform), direction = d,
            items = new[] { new MovingTargetsMachine.Conveyer.ItemTypeLevelData { itemTypes = types } }
        }).ToArray();
        arena.Start();
        arena.Activate(holder);
        EngineHost.Step();

        var belt = machine.conveyers[1];
        // Two units apart, away from the start in the belt's direction, in the pattern's order (wrapping).
        Assert.Equal(new[] { 0f, -2f, -4f, -6f }, belt.itemGameObjects.Select(i => i.transform.localPosition.x));
        Assert.Equal(new[] { "Coin", "Enemy", "Spike", "Coin" }, belt.itemGameObjects.Select(i => i.name.Replace("(Clone)", "")));
        // An item moves a tenth of the gap per physics step; the one past the boundary leaves, and a new one
        // comes at the start every eleventh pass of the shared counter, so later items are 2.2 apart.
        arena.Run(1);
        foreach (var conveyer in machine.conveyers)
        {
            float[] xs = conveyer.itemGameObjects.Select(i => Mathf.Abs(i.transform.localPosition.x)).ToArray();
            Assert.Equal(4, xs.Length);
            Assert.All(xs.Zip(xs.Skip(1)), pair => Assert.Equal(2.2f, pair.Second - pair.First, 3));
            Assert.True(xs.Last() <= machine.boundryDistance);
        }
        Assert.Equal(new[] { "Enemy", "Coin", "Spike", "Enemy" }, belt.itemGameObjects.Select(i => i.name.Replace("(Clone)", "")));
        Assert.Empty(EngineHost.errors);
    }
}
