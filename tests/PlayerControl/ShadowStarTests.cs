using Example;
using UnityEngine;
using Xunit;

/// <summary>The ShadowStar ability: aim, throw, stick, pick up and fly to targets. The star's contacts are the
/// OnTriggerEnter2D calls the physics engine would make on it.</summary>
public class ShadowStarTests : EngineTestBase
{
    static ShadowStar StarOf(PlayerRig rig) => rig.Part<ShadowStarAbility>().GetComponentInChildren<ShadowStar>(true);

    [Fact]
    public void AimThrowStickAndPickTheStarBackUp()
    {
        var rig = PlayerRig.Spawn(withStar: true);
        var ability = rig.Part<ShadowStarAbility>();
        var star = StarOf(rig);
        Assert.NotNull(star);
        Assert.Equal(1, ability.numberOfUsesLeft);

        rig.move.Trigger(Vector2.up);
        PlayerRig.Press(rig.star);
        Assert.Equal(ShadowStarAbility.AbilityState.preparingShot, ability.abilityState);
        Assert.True(ability.isLowGravity);
        Assert.Equal(0, ability.numberOfUsesLeft);
        Assert.Equal(new Vector2(0f, 1f), ability.GetStarDirection());
        EngineHost.Run(60);
        Assert.Equal(0f, ability.currentStarDirection.x, 2);

        PlayerRig.Press(rig.star, false);
        PlayerRig.Press(rig.star);
        Assert.Equal(ShadowStarAbility.AbilityState.afterShot, ability.abilityState);
        Assert.Equal(ShadowStar.State.shooting, star.state);
        Assert.Null(star.transform.parent);
        Assert.Equal(new Vector2(0f, 10f), rig.player.rigidbody.velocity, new VectorComparer(0.1f));
        float startY = star.transform.position.y;
        EngineHost.Run(5);
        Assert.True(star.transform.position.y > startY);

        var ceiling = Wiring.Add<BoxCollider2D>("Ceiling");
        PlayerRig.Enter(star, ceiling);
        Assert.Equal(ShadowStar.State.collided, star.state);
        Assert.Same(ceiling.transform, star.transform.parent);

        var hurtbox = rig.player.GetComponentInChildren<PlayerHittable>().GetComponent<Collider2D>();
        PlayerRig.Enter(star, hurtbox);
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.Same(ability.transform, star.transform.parent);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AStarTargetPullsThePlayerToItAndIsTargetableAgainAfterTheNextLanding()
    {
        var rig = PlayerRig.Spawn(withStar: true);
        var ability = rig.Part<ShadowStarAbility>();
        var star = StarOf(rig);
        var target = Wiring.Add<CircleCollider2D>("Star target");
        target.isTrigger = true;
        target.transform.position = new Vector3(4f, 3f, 0f);
        var starTarget = target.gameObject.AddComponent<StarTarget>();
        bool reached = false;
        starTarget.onPlayerReachedStar.AddListener(() => reached = true);

        PlayerRig.Press(rig.star);
        PlayerRig.Press(rig.star, false);
        PlayerRig.Press(rig.star);
        PlayerRig.Enter(star, target);
        Assert.False(starTarget.isTargetable);
        Assert.Equal(1, ability.numberOfUsesLeft);
        EngineHost.Run(10);
        Assert.True(rig.Part<Damageable>().isInvincible);

        EngineHost.Run(120, () => reached);
        Assert.True(reached);
        Assert.Equal(target.transform.position, rig.player.transform.position);
        Assert.False(rig.Part<Damageable>().isInvincible);
        Assert.False(rig.player.rigidbody.isKinematic);
        Assert.Equal(new Vector2(4f, 3f).normalized * 10f, rig.player.rigidbody.velocity, new VectorComparer(0.01f));

        rig.Land(PlayerRig.Ground(new Vector2(4f, 2f)));
        Assert.True(starTarget.isTargetable);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AThrownStarHitsEachHittableOnceAndTouchingThePlayerInFlightGivesTheUseBack()
    {
        var rig = PlayerRig.Spawn(withStar: true);
        var ability = rig.Part<ShadowStarAbility>();
        var star = StarOf(rig);
        var enemy = Wiring.Add<CircleCollider2D>("Enemy");
        enemy.isTrigger = true;
        var hittable = enemy.gameObject.AddComponent<Hittable>();
        hittable.invurnerabilityCooldown = 0f;
        int hits = 0;
        hittable.onHit.AddListener(() => hits++);

        PlayerRig.Press(rig.star);
        PlayerRig.Press(rig.star, false);
        PlayerRig.Press(rig.star);
        PlayerRig.Enter(star, enemy);
        EngineHost.Run(3);
        PlayerRig.Enter(star, enemy);
        Assert.Equal(1, hits);
        Assert.Equal(ShadowStar.State.shooting, star.state);

        PlayerRig.Enter(star, rig.player.characterMovementController.collider);
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.Equal(1, ability.numberOfUsesLeft);
    }

    [Fact]
    public void PreparingIsCanceledByJumpingOrDamageAndGravityComesBackAfterTwoSeconds()
    {
        var rig = PlayerRig.Spawn(withStar: true);
        var ability = rig.Part<ShadowStarAbility>();
        PlayerRig.Press(rig.star);
        EngineHost.Run(60 * 2 + 5);
        Assert.False(ability.isLowGravity);
        Assert.Equal(ShadowStarAbility.AbilityState.preparingShot, ability.abilityState);

        PlayerRig.Press(rig.jump);
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.Equal(1, ability.numberOfUsesLeft);
        Assert.Equal(Vector2.one, rig.player.characterMovementController.speedMultiplier);

        PlayerRig.Press(rig.star, false);
        PlayerRig.Press(rig.star);
        rig.Part<Damageable>().ReceiveDamage(new DamageData());
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.Equal(0, ability.numberOfUsesLeft);

        PlayerRig.Press(rig.star, false);
        PlayerRig.Press(rig.star);
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
    }

    [Fact]
    public void MouseAimMovesAClampedCursorAndWithoutTheAbilityThePressIsIgnored()
    {
        var rig = PlayerRig.Spawn(withStar: true);
        var ability = rig.Part<ShadowStarAbility>();
        ability.aimAtCursor = true;
        rig.look.Trigger(new Vector2(0f, 4f));
        EngineHost.Step();
        PlayerRig.Press(rig.star);
        EngineHost.Step();
        Assert.Equal(Vector2.up, ability.currentStarDirection, new VectorComparer(0.001f));

        // The cursor offset stays within 2 units: far left, then 2 units back right lands near straight up.
        rig.look.Trigger(new Vector2(-100f, 0f));
        EngineHost.Step();
        Assert.Equal(new Vector2(-25f, 1f).normalized, ability.GetStarDirection(), new VectorComparer(0.001f));
        rig.look.Trigger(new Vector2(8f, 0f));
        EngineHost.Step();
        Assert.True(ability.GetStarDirection().y > 0.99f);

        rig.player.hasStarAbility = false;
        PlayerRig.Press(rig.star, false);
        PlayerRig.Press(rig.star);
        Assert.Equal(ShadowStarAbility.AbilityState.preparingShot, ability.abilityState);
    }
}

sealed class VectorComparer : System.Collections.Generic.IEqualityComparer<Vector2>
{
    readonly float _tolerance;

    public VectorComparer(float tolerance) => _tolerance = tolerance;

    public bool Equals(Vector2 a, Vector2 b) => (a - b).magnitude <= _tolerance;

    public int GetHashCode(Vector2 v) => 0;
}
