using System.Linq;
using Example;
using UnityEngine;
using Xunit;

public class HighStrikerTests : EngineTestBase
{
    readonly Arena _arena;
    readonly HighStrikerMachine _machine;
    bool _exited;

    public HighStrikerTests()
    {
        _arena = new Arena();
        Transform room = _arena.Holder("High striker room");
        _machine = _arena.Add<HighStrikerMachine>("Machine", room);
        var segment = EngineHost.CreatePrefab("Segment", go => go.AddComponent<HighStrikerSegment>()
            .Set("coinsText", go.AddComponent<SuperTextMesh>()).Set("graphicScaler", go.transform).Set("graphic", go.AddComponent<SpriteRenderer>()));
        Transform left = _arena.Point("Left lights", Vector3.zero, room), right = _arena.Point("Right lights", Vector3.zero, room);
        for (int i = 0; i < 4; i++)
        {
            _arena.Add<Toggler>("Light", left).transform.position = new Vector3(-1, i * 3, 0);
            _arena.Add<Toggler>("Light", right).transform.position = new Vector3(1, i * 3, 0);
        }
        var coin = EngineHost.CreatePrefab("Coin", go => go.AddComponent<Rigidbody2D>());
        _machine.segmentsData = new[] { 1f, 1f, 2f }.Select((w, i) => new HighStrikerMachine.SegmentData { weight = w, coins = i * 2 }).ToArray();
        _machine.jackpotSegmentData = new HighStrikerMachine.SegmentData { coins = 4, largeCoins = 1, frameDelayPerCoin = 1 };
        _machine.Set("movingPart", _arena.Point("Puck", Vector3.zero, room)).Set("virtualCamera", _arena.Add<Cinemachine.CinemachineVirtualCamera>("Striker camera", room))
            .Set("coinPrefab", coin).Set("LargeCoinPrefab", coin).Set("coinCannons", new[] { _arena.Point("Cannon", new Vector3(0, 10, 0), room) })
            .Set("riseParticles", new ParticleSystem[0]).Set("coinExplosionParticle", _arena.Add<ParticleSystem>("Burst", room))
            .Set("cameraFollowTarget", _arena.Point("Camera target", Vector3.zero, room)).Set("segmentPrefab", segment.GetComponent<HighStrikerSegment>())
            .Set("floor", _arena.Point("Floor", new Vector3(0, -2, 0), room)).Set("spawnPosition", _arena.Point("Spawn", new Vector3(-3, -2, 0), room))
            .Set("mainLightQuad", _arena.Add<SpriteRenderer>("Light quad", room)).Set("leftFrame", left).Set("rightFrame", right);
        _arena.Sounds(_machine);
        _machine.onExitStrikerMachine.AddListener(() => _exited = true);
        _arena.Start();
        _arena.Activate(room);
        _machine.StartPlaying(_arena.player.transform);
    }

    void JumpTo(float height)
    {
        _arena.player.transform.position = new Vector3(-3, -2 + height, 0);
        EngineHost.Step();
        _arena.player.transform.position = new Vector3(-3, -2, 0);
        // The machine's collision callback when the player lands on its pad.
        _machine.OnPlayerCollision(new Collision2D());
    }

    [Fact]
    public void SegmentsShareTheHeightByTheirNormalisedWeights()
    {
        var segments = _machine.GetComponentsInChildren<HighStrikerSegment>();
        Assert.Equal(new[] { 0f, 2.5f, 5f, 10f }, segments.Select(s => s.transform.localPosition.y));
        Assert.Equal(new[] { 2.5f, 2.5f, 5f, 10f }, segments.Select(s => s.transform.localScale.y));
        Assert.Equal(new[] { "0", "20", "40", "" }, segments.Select(s => s.Get("coinsText") is SuperTextMesh t ? t.text : null));
        Assert.Equal(new[] { 0.25f, 0.25f, 0.5f }, _machine.segmentsData.Select(d => d.weight));
    }

    [Fact]
    public void AJumpOverTheTopPaysTheJackpot()
    {
        JumpTo(30);
        _arena.Run(1.99f);
        Assert.Equal(10f, ((Transform)_machine.Get("movingPart")).localPosition.y, 2);
        Assert.Equal(new[] { "HighStriker" }, _arena.store.achievements);
        Assert.True(_arena.RunUntil(() => _exited, 15));
        // Four coins in two batches with the large coin between them.
        Assert.Equal(5, _machine.GetComponentsInChildren<Rigidbody2D>().Length);
        Assert.Equal(0f, ((Transform)_machine.Get("movingPart")).localPosition.y, 2);
        Assert.False(_machine.isPlaying);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ALowJumpLandsInTheBottomSegmentAndMisses()
    {
        JumpTo(5);
        _arena.Run(14);
        Assert.False(_exited);
        Assert.True(_machine.listenToPlayerHit);
        Assert.Empty(_arena.store.achievements);
        JumpTo(10);
        Assert.False(_machine.listenToPlayerHit);
    }
}
