using Example;
using UnityEngine;
using Xunit;

/// <summary>Damage and death: a PlayerHitter's trigger reaching the player's hurtbox (the OnTriggerEnter2D/Stay2D
/// calls the physics engine would make), Damageable, PlayerDeathSequence with its respawn through the Despawner,
/// and the player's own Hitter striking Hittables.</summary>
public class DamageAndDeathTests : EngineTestBase
{
    static PlayerHitter Spikes(Vector2 position)
    {
        var spikes = Wiring.Add<PlayerHitter>("Spikes");
        spikes.transform.position = position;
        spikes.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
        return spikes;
    }

    static Collider2D Hurtbox(PlayerRig rig) => rig.player.GetComponentInChildren<PlayerHittable>().GetComponent<Collider2D>();

    [Fact]
    public void SpikesTakeALifeAndTheLastLifeEndsInGameOver()
    {
        var rig = PlayerRig.Spawn(lives: 2);
        var damageable = rig.Part<Damageable>();
        var death = rig.Part<PlayerDeathSequence>();
        var spikes = Spikes(new Vector2(-2f, 0f));
        DamageData received = null;
        damageable.onDamaageReceived.AddListener((d, data) => received = data);
        bool gameOver = false, respawned = false;
        death.onSequenceEndNoLivesLeft.AddListener(() => gameOver = true);
        death.onSequenceEndAndHasLivesLeft.AddListener(() => respawned = true);

        PlayerRig.Enter(spikes, Hurtbox(rig));
        Assert.Equal(1, rig.health.finalValue);
        Assert.Same(spikes, received.damageSource);
        Assert.Equal(Vector2.left, received.direction);
        Assert.False(death.isDying);

        PlayerRig.Enter(spikes, Hurtbox(rig));
        Assert.Equal(0, rig.health.finalValue);
        Assert.True(death.isDying);
        Assert.True(damageable.isInvincible);
        Assert.Equal("deathMovingDown", rig.player.animationSystem.currentAnimation);
        Vector3 start = rig.player.transform.position;
        EngineHost.Run(40);
        Assert.True(rig.player.transform.position.y > start.y);
        Assert.False(rig.player.rigidbody.simulated);

        EngineHost.Run(300, () => gameOver);
        Assert.True(gameOver);
        Assert.False(respawned);
        Assert.True(death.isDying);
        Assert.True(rig.player.transform.position.x < start.x - 4f);
        PlayerRig.Enter(spikes, Hurtbox(rig));
        Assert.Equal(0, rig.health.finalValue);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AForcedDeathWithLivesLeftRespawnsAtTheSpawnPointAndStaysInvincibleTwoMoreSeconds()
    {
        var rig = PlayerRig.Spawn(lives: 2);
        var damageable = rig.Part<Damageable>();
        var death = rig.Part<PlayerDeathSequence>();
        var group = rig.cameraController.followTargetGroup;
        bool respawned = false;
        death.onSequenceEndAndHasLivesLeft.AddListener(() => respawned = true);

        damageable.ForceDeath();
        Assert.Equal(1, rig.health.finalValue);
        Assert.DoesNotContain(group.m_Targets, t => t.target == rig.player.transform);
        EngineHost.Run(60 * 4, () => respawned);
        Assert.True(respawned);
        Assert.False(death.isDying);
        Assert.Equal(rig.spawnPoint.position, rig.player.transform.position);
        Assert.True(rig.player.rigidbody.simulated);
        Assert.Single(group.m_Targets, t => t.target == rig.player.transform);
        Assert.True(damageable.isInvincible);

        EngineHost.Run(60 * 2 + 2);
        Assert.False(damageable.isInvincible);
        Assert.Equal(1f, rig.player.spriteRenderer.color.a);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void InvincibilityAndGodModeBlockDamageAndStayingInsideHitsOnceInvincibilityEnds()
    {
        var rig = PlayerRig.Spawn(lives: 3);
        var damageable = rig.Part<Damageable>();
        var spikes = Spikes(Vector2.right);

        damageable.isInvincible = true;
        PlayerRig.Enter(spikes, Hurtbox(rig));
        Assert.Equal(3, rig.health.finalValue);
        spikes.ignoreInvincibility = true;
        PlayerRig.Enter(spikes, Hurtbox(rig));
        Assert.Equal(2, rig.health.finalValue);

        spikes.ignoreInvincibility = false;
        damageable.isInvincible = false;
        damageable.isGodmode = true;
        PlayerRig.Enter(spikes, Hurtbox(rig));
        damageable.ForceDeath();
        Assert.Equal(2, rig.health.finalValue);
        Assert.False(rig.Part<PlayerDeathSequence>().isDying);

        damageable.isGodmode = false;
        damageable.isInvincible = true;
        EngineHost.SendMessage(spikes.gameObject, "OnTriggerStay2D", Hurtbox(rig));
        Assert.Equal(2, rig.health.finalValue);
        damageable.isInvincible = false;
        EngineHost.SendMessage(spikes.gameObject, "OnTriggerStay2D", Hurtbox(rig));
        Assert.Equal(1, rig.health.finalValue);

        damageable.lowerHealthOnDamageRecieved = false;
        PlayerRig.Enter(spikes, Hurtbox(rig));
        Assert.Equal(1, rig.health.finalValue);
        PlayerRig.Enter(spikes, rig.player.characterMovementController.collider);
        Assert.Equal(1, rig.health.finalValue);
    }

    [Fact]
    public void DespawnDestroysOrDeactivatesItsObjectAndTellsItsListeners()
    {
        var enemy = Wiring.Add<Despawner>("Enemy");
        int told = 0;
        enemy.onDespawnEvent.AddListener(() => told++);
        enemy.Despawn();
        Assert.Equal(1, told);
        EngineHost.Step();
        Assert.True(enemy == null);

        var pooled = Wiring.Add<Despawner>("Pooled enemy");
        var body = new GameObject("Body");
        pooled.Set("objectToDestroy", body).Set("deactivateInsteadOfDestroying", true);
        pooled.Despawn();
        EngineHost.Step();
        Assert.False(body.activeSelf);
        Assert.True(pooled != null && body != null);
    }

    static Hittable Target(Vector2 position, bool attackable)
    {
        var target = Wiring.Add<CircleCollider2D>("Hittable");
        target.isTrigger = true;
        target.transform.position = position;
        var hittable = target.gameObject.AddComponent<Hittable>();
        hittable.attackable = attackable;
        return hittable;
    }

    [Fact]
    public void StrikingAnAttackableStopsTimeBouncesThePlayerAwayAndThenCoolsDown()
    {
        var rig = PlayerRig.Spawn();
        var hitter = rig.player.GetComponentInChildren<Hitter>();
        var enemy = Target(new Vector2(0f, -1f), attackable: true);
        enemy.timeStopOnHit = 0.1f;
        int attacks = 0, completes = 0;
        hitter.onAttack.AddListener(() => attacks++);
        enemy.onHitComplete.AddListener(() => completes++);
        rig.container.Inject(hitter);

        PlayerRig.Enter(hitter, enemy.GetComponent<Collider2D>());
        Assert.Equal(1, attacks);
        Assert.Equal("slash", rig.player.animationSystem.currentAnimation);
        Assert.Equal(new Vector2(0f, enemy.bounceMultiplier), rig.player.rigidbody.velocity);
        Assert.False(enemy.canBeHit);
        EngineHost.Step();
        Assert.True(rig.timeManager.isTimeStopped);

        PlayerRig.Enter(hitter, enemy.GetComponent<Collider2D>());
        Assert.Equal(1, attacks);
        EngineHost.Run(10);
        Assert.False(rig.timeManager.isTimeStopped);
        Assert.Equal(1, completes);
        Assert.Equal("slash", rig.player.animationSystem.currentAnimation);
        // The jump asked for after the time stop waits for the slash lock, which counts scaled time.
        EngineHost.Run(20);
        Assert.Equal("jump", rig.player.animationSystem.currentAnimation);
        Assert.True(enemy.canBeHit);

        // From above, the downward bounce is cut to a tenth.
        var bumper = Target(new Vector2(0f, 1f), attackable: false);
        int touches = 0;
        hitter.onHitNonAttackable.AddListener(() => touches++);
        PlayerRig.Enter(hitter, bumper.GetComponent<Collider2D>());
        Assert.Equal(1, touches);
        Assert.Equal(new Vector2(0f, -0.1f * bumper.bounceMultiplier), rig.player.rigidbody.velocity);
        Assert.True(bumper.canBeHit);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AParryLastsTwentyFramesAndAMissCostsThirtyMore()
    {
        var rig = PlayerRig.Spawn();
        var parrier = Wiring.Add<Parrier>("Parrier", rig.player.transform);
        rig.container.Inject(parrier);

        parrier.Parry();
        Assert.True(parrier.isParrying);
        Assert.False(parrier.canParry);
        parrier.GetHit();
        EngineHost.Step();
        Assert.True(rig.timeManager.isTimeStopped);
        EngineHost.Run(19);
        Assert.False(parrier.isParrying);
        Assert.True(parrier.canParry);
        EngineHost.Run(12);
        Assert.False(rig.timeManager.isTimeStopped);

        parrier.Parry();
        EngineHost.Run(20);
        Assert.False(parrier.isParrying);
        Assert.False(parrier.canParry);
        EngineHost.Run(30);
        Assert.True(parrier.canParry);
    }
}
