/*
 * Checks damage and death by sending trigger messages between hazard and target colliders, then
 * running the engine and reading health, death state, animation, camera targets and invincibility.
 * A hit lowers health by one and starts the death sequence. With lives left the sequence respawns
 * the player at the stage's checkpoint; when the last life goes it ends the game and switches
 * input to the UI map. Other tests cover which colliders and flags block a hit, how Despawner
 * removes or deactivates objects, the bounce from the player's strike, and the parry's timing.
 */
using Example;
using UnityEngine;
using Xunit;

/// <summary>Damage and death: a PlayerHitter's trigger reaching Lumi's hurtbox (the OnTriggerEnter2D/Stay2D calls the
/// physics engine would make), Damageable, PlayerDeathSequence with its respawn at the stage's checkpoint through the
/// Despawner or the game's end, the strike of her main collider (Hitter) on Hittables, and her parry.</summary>
public class DamageAndDeathTests : LumiTestBase
{
    public DamageAndDeathTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Places the hazard at an offset from the player, so the hit direction follows from that
    /// offset.
    /// </summary>
    static PlayerHitter Spikes(Vector2 offset) => Trigger<PlayerHitter>("Spikes", (Vector2)Player.transform.position + offset);

    /// <summary>
    /// The hurtbox is the collider on the PlayerHittable part, separate from the movement collider.
    /// </summary>
    static Collider2D Hurtbox => Part<PlayerHittable>().GetComponent<Collider2D>();

    [Fact]
    public void AHazardTakesALifeAndLumiRespawnsAtTheCheckpointUntilTheLastLifeEndsTheGame()
    {
        var lumi = LoadLumi(22);
        var damageable = Part<Damageable>();
        var death = lumi.playerDeathSequence;
        var group = Camera.main.GetComponent<CameraController>().followTargetGroup;
        var spikes = Spikes(new Vector2(-2f, 0f));
        DamageData received = null;
        // Keeps the last damage data so its source and direction can be checked.
        damageable.onDamaageReceived.AddListener((d, data) => received = data);
        bool gameOver = false, respawned = false;
        death.onSequenceEndNoLivesLeft.AddListener(() => gameOver = true);
        death.onSequenceEndAndHasLivesLeft.AddListener(() => respawned = true);
        Vector3 start = lumi.transform.position;

        Enter(spikes, Hurtbox);
        Assert.Equal(2, Health.finalValue);
        Assert.Same(spikes, received.damageSource);
        // With the spikes 2 to the left, the reported direction is Vector2.left.
        Assert.Equal(Vector2.left, received.direction);
        Assert.True(death.isDying);
        Assert.True(damageable.isInvincible);
        Assert.Equal("deathMovingDown", lumi.animationSystem.currentAnimation);
        // The player leaves the camera's follow group while dying and is added back exactly once
        // on respawn.
        Assert.DoesNotContain(group.m_Targets, t => t.target == lumi.transform);
        // After 40 steps the body has risen above its start while physics is off, so the death
        // motion is not the rigidbody's doing.
        EngineHost.Run(40);
        Assert.True(lumi.transform.position.y > start.y);
        Assert.False(lumi.rigidbody.simulated);

        Assert.True(PlayUntil(() => respawned, 4), "she did not respawn");
        Assert.False(death.isDying);
        // Respawn puts the player exactly on the CorridorsSpawn object.
        Assert.Equal(Named("CorridorsSpawn").transform.position, lumi.transform.position);
        Assert.True(lumi.rigidbody.simulated);
        Assert.Single(group.m_Targets, t => t.target == lumi.transform);
        // Invincibility outlasts the respawn and is gone after Play(2.1), with the sprite's alpha
        // back at 1.
        Assert.True(damageable.isInvincible);
        Play(2.1);
        Assert.False(damageable.isInvincible);
        Assert.Equal(1f, lumi.spriteRenderer.color.a);

        respawned = false;
        // With base health 1 the next hit empties it, so the sequence ends the game instead of
        // respawning.
        Health.baseValue = 1;
        Enter(spikes, Hurtbox);
        Assert.True(PlayUntil(() => gameOver, 4), "the game did not end");
        Assert.False(respawned);
        Assert.True(death.isDying);
        Assert.Equal("UI", Part<UnityEngine.InputSystem.PlayerInput>().currentActionMap.name);
        // Another hit during the final death leaves health at 0.
        Enter(spikes, Hurtbox);
        Assert.Equal(0, Health.finalValue);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void OnlyTheHurtboxIsHitAndDyingGodModeOrInvincibilityBlockTheHitUntilTheyEnd()
    {
        LoadLumi(22);
        var damageable = Part<Damageable>();
        var spikes = Spikes(Vector2.right);

        // A touch on the movement collider does nothing, because only the hurtbox counts.
        Enter(spikes, Player.characterMovementController.collider);
        // Invincibility blocks both enter and stay, and god mode blocks the hit and ForceDeath, so
        // health stays 3 and no death starts.
        damageable.isInvincible = true;
        Enter(spikes, Hurtbox);
        EngineHost.SendMessage(spikes.gameObject, "OnTriggerStay2D", Hurtbox);
        damageable.isInvincible = false;
        damageable.isGodmode = true;
        Enter(spikes, Hurtbox);
        damageable.ForceDeath();
        Assert.Equal(3, Health.finalValue);
        Assert.False(Player.playerDeathSequence.isDying);

        damageable.isGodmode = false;
        damageable.isInvincible = true;
        // ignoreInvincibility lets the first hit through. The second enter comes during the death
        // that hit started and is blocked, so health stays 2.
        spikes.ignoreInvincibility = true;
        Enter(spikes, Hurtbox);
        Assert.Equal(2, Health.finalValue);
        Enter(spikes, Hurtbox);
        Assert.Equal(2, Health.finalValue);

        // Once she is back and no longer invincible, staying inside hits; a damageable that keeps its health still plays the death.
        spikes.ignoreInvincibility = false;
        // Waits, within PlayUntil's limit of 7, for the respawn's invincibility to end.
        Assert.True(PlayUntil(() => !damageable.isInvincible, 7));
        // With lowerHealthOnDamageRecieved off, the stay hit leaves health at 2 yet still starts
        // the death sequence.
        damageable.lowerHealthOnDamageRecieved = false;
        EngineHost.SendMessage(spikes.gameObject, "OnTriggerStay2D", Hurtbox);
        Assert.Equal(2, Health.finalValue);
        Assert.True(Player.playerDeathSequence.isDying);
    }

    [Fact]
    public void DespawnDestroysOrDeactivatesItsObjectAndTellsItsListeners()
    {
        var enemy = Wiring.Add<Despawner>("Enemy");
        int told = 0;
        enemy.onDespawnEvent.AddListener(() => told++);
        // The listener runs at once, but Unity destroys the object at the end of the frame, so one
        // step is needed before its null check holds.
        enemy.Despawn();
        Assert.Equal(1, told);
        EngineHost.Step();
        Assert.True(enemy == null);

        var pooled = Wiring.Add<Despawner>("Pooled enemy");
        var body = new GameObject("Body");
        // With deactivateInsteadOfDestroying, only the object named in objectToDestroy is
        // deactivated, and both objects survive.
        pooled.Set("objectToDestroy", body).Set("deactivateInsteadOfDestroying", true);
        pooled.Despawn();
        EngineHost.Step();
        Assert.False(body.activeSelf);
        Assert.True(pooled != null && body != null);
    }

    /// <summary>
    /// The attackable flag picks between the attack path and the non-attackable touch path of the
    /// player's strike.
    /// </summary>
    static Hittable Target(Vector2 position, bool attackable)
    {
        var hittable = Trigger<Hittable>("Hittable", position);
        hittable.attackable = attackable;
        return hittable;
    }

    [Fact]
    public void StrikingAnAttackableStopsTimeBouncesThePlayerAwayAndThenCoolsDown()
    {
        var lumi = LoadLumi();
        var time = Find<TimeManager>();
        var hitter = Part<Hitter>();
        var enemy = Target(new Vector2(0f, -1f), attackable: true);
        // The stop set here has ended by the time the 10 steps below have run.
        enemy.timeStopOnHit = 0.1f;
        int attacks = 0, completes = 0;
        hitter.onAttack.AddListener(() => attacks++);
        enemy.onHitComplete.AddListener(() => completes++);

        Enter(hitter, enemy.GetComponent<Collider2D>());
        Assert.Equal(1, attacks);
        Assert.Equal("slash", lumi.animationSystem.currentAnimation);
        // The enemy sits 1 below the player, so the bounce points straight up at bounceMultiplier.
        Assert.Equal(new Vector2(0f, enemy.bounceMultiplier), lumi.rigidbody.velocity);
        // The enemy cannot be hit again until its hit completes, so the second enter below adds no
        // attack.
        Assert.False(enemy.canBeHit);
        // The time stop starts on the next step.
        EngineHost.Step();
        Assert.True(time.isTimeStopped);

        Enter(hitter, enemy.GetComponent<Collider2D>());
        Assert.Equal(1, attacks);
        EngineHost.Run(10);
        Assert.False(time.isTimeStopped);
        Assert.Equal(1, completes);
        Assert.Equal("slash", lumi.animationSystem.currentAnimation);
        // The jump asked for after the time stop waits for the slash lock, which counts scaled time.
        EngineHost.Run(20);
        Assert.Equal("jump", lumi.animationSystem.currentAnimation);
        Assert.True(enemy.canBeHit);

        // From above, the downward bounce is cut to a tenth.
        var bumper = Target(new Vector2(0f, 1f), attackable: false);
        int touches = 0;
        hitter.onHitNonAttackable.AddListener(() => touches++);
        Enter(hitter, bumper.GetComponent<Collider2D>());
        Assert.Equal(1, touches);
        // The bumper sits 1 above, so the bounce points down and is cut to a tenth: -0.1 ×
        // bounceMultiplier. A non-attackable target stays hittable.
        Assert.Equal(new Vector2(0f, -0.1f * bumper.bounceMultiplier), lumi.rigidbody.velocity);
        Assert.True(bumper.canBeHit);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LumisParryKeyParriesForTwentyFramesAndAMissCostsThirtyMore()
    {
        LoadLumi();
        var parrier = Part<Parrier>();
        var time = Find<TimeManager>();
        var parry = Action("Parry");

        // Holding parry starts the parry and clears canParry; a hit during the parry stops time on
        // the next step.
        Press(parry, true);
        Assert.True(parrier.isParrying);
        Assert.False(parrier.canParry);
        parrier.GetHit();
        EngineHost.Step();
        Assert.True(time.isTimeStopped);
        Press(parry, false);
        // After 17 more steps the parry has ended, and since it landed, canParry is back at once.
        EngineHost.Run(17);
        Assert.False(parrier.isParrying);
        Assert.True(parrier.canParry);
        // The stop from a landed parry outlasts the parry and has ended after 12 more steps.
        EngineHost.Run(12);
        Assert.False(time.isTimeStopped);

        // A parry with no hit: released and pressed again 10 steps later, it has ended after 8
        // more steps. The miss keeps canParry false until 30 steps after that.
        Press(parry, true);
        Press(parry, false);
        EngineHost.Run(10);
        Press(parry, true);
        EngineHost.Run(8);
        Assert.False(parrier.isParrying);
        Assert.False(parrier.canParry);
        EngineHost.Run(30);
        Assert.True(parrier.canParry);
        Assert.Empty(EngineHost.errors);
    }
}
