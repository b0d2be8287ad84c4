/*
 * Drives the star ability through Lumi's own input actions and checks its state machine. Each test
 * loads her on stage 8, either plainly or with the story variable that grants the star. A
 * StarAbility press and release followed by a second press prepares and then throws. The star's
 * hits are stood in for by OnTriggerEnter2D sent to it. Assertions read the ability's state and
 * use count, the star's state and parent, and her rigidbody, with VectorComparer allowing small
 * float error.
 */
using UnityEngine;
using Xunit;

/// <summary>The ShadowStar ability: aim, throw, stick, pick up and fly to targets. The star's contacts are the
/// OnTriggerEnter2D calls the physics engine would make on it.</summary>
public class ShadowStarTests : LumiTestBase
{
    public ShadowStarTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Passing true to GetComponentInChildren also finds the star while its object is inactive.
    /// </summary>
    static ShadowStar Star => Part<ShadowStarAbility>().GetComponentInChildren<ShadowStar>(true);

    /// <summary>Loads Lumi with the star (the story has given it: the stage spawns her with it), aimed by the keys.</summary>
    ShadowStarAbility LoadWithStar()
    {
        // The variable is set in the before-load hook, so it is already in storage when the stage
        // spawns her.
        LoadLumi(1, () => Variables.SetValue("$hasStarAbility", true));
        var ability = Part<ShadowStarAbility>();
        ability.aimAtCursor = false;
        return ability;
    }

    [Fact]
    public void OnceTheHeartPowerGivesHerTheStarLumiAimsItWithTheMouseThrowsItAndGetsItBack()
    {
        var lumi = LoadLumi();
        var ability = Part<ShadowStarAbility>();
        // Before the heart power she has no star, so a press leaves the ability ready. The release
        // that follows makes the press further down a fresh one.
        Press(Action("StarAbility"), true);
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Press(Action("StarAbility"), false);

        Yarn("<<LumiAwakensHeartPower>>");
        // PlayUntil returns false if the dialogue is still running when the limit runs out, and
        // the message then names the cause.
        Assert.True(PlayUntil(() => !Runner.IsDialogueRunning, 10), "the heart power did not end");
        var star = Star;
        Assert.True(lumi.hasStarAbility);
        Assert.True(ability.aimAtCursor);
        Assert.Equal(1, ability.numberOfUsesLeft);

        // A mouse offset of (0, 4) points straight up. The direction only reads up after one more
        // frame, hence the extra step before checking it.
        Hold("MouseMove", new Vector2(0f, 4f));
        Press(Action("StarAbility"), true);
        Assert.Equal(ShadowStarAbility.AbilityState.preparingShot, ability.abilityState);
        Assert.True(ability.isLowGravity);
        Assert.Equal(0, ability.numberOfUsesLeft);
        EngineHost.Step();
        Assert.Equal(Vector2.up, ability.currentStarDirection, new VectorComparer(0.001f));

        // The first press prepares and the second press, after a release, throws.
        Press(Action("StarAbility"), false);
        Press(Action("StarAbility"), true);
        Assert.Equal(ShadowStarAbility.AbilityState.afterShot, ability.abilityState);
        Assert.Equal(ShadowStar.State.shooting, star.state);
        Assert.Null(star.transform.parent);
        // The throw pushes her upward at 10 units along the aim.
        Assert.Equal(new Vector2(0f, 10f), lumi.rigidbody.velocity, new VectorComparer(0.1f));
        float startY = star.transform.position.y;
        EngineHost.Run(5);
        Assert.True(star.transform.position.y > startY);

        // A bare collider stands for a ceiling: the star sticks to it and becomes its child.
        var ceiling = new GameObject("Ceiling").AddComponent<BoxCollider2D>();
        Enter(star, ceiling);
        Assert.Equal(ShadowStar.State.collided, star.state);
        Assert.Same(ceiling.transform, star.transform.parent);

        // Touching her hittable collider while the star is stuck picks it up and puts it back
        // under her.
        Enter(star, Part<PlayerHittable>().GetComponent<Collider2D>());
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.True(star.transform.IsChildOf(lumi.transform));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AStarTargetPullsThePlayerToItAndIsTargetableAgainAfterTheNextLanding()
    {
        var ability = LoadWithStar();
        var star = Star;
        // The offset (4, 3) has length 5, so the final check expects (0.8, 0.6) * 10 = (8, 6) as
        // her velocity on arrival.
        var starTarget = Trigger<StarTarget>("Star target", Player.transform.position + new Vector3(4f, 3f, 0f));
        var target = starTarget.GetComponent<Collider2D>();
        bool reached = false;
        starTarget.onPlayerReachedStar.AddListener(() => reached = true);

        Press(Action("StarAbility"), true);
        Press(Action("StarAbility"), false);
        Press(Action("StarAbility"), true);
        // Hitting a target makes it untargetable and refunds the use straight away.
        Enter(star, target);
        Assert.False(starTarget.isTargetable);
        Assert.Equal(1, ability.numberOfUsesLeft);
        EngineHost.Run(10);
        Assert.True(Part<Damageable>().isInvincible);

        // The star thrown again on the way hits a second target, which starts no second flight.
        var second = Trigger<StarTarget>("Second star target", Player.transform.position + new Vector3(-4f, 3f, 0f));
        // Two release-then-press pairs: one prepares and one throws again while she is in flight.
        Press(Action("StarAbility"), false);
        Press(Action("StarAbility"), true);
        Press(Action("StarAbility"), false);
        Press(Action("StarAbility"), true);
        Enter(star, second.GetComponent<Collider2D>());
        Assert.True(second.isTargetable);

        // Runs up to 120 frames and stops early once the reached event has fired.
        EngineHost.Run(120, () => reached);
        Assert.True(reached);
        Assert.Equal(target.transform.position, Player.transform.position);
        Assert.False(Part<Damageable>().isInvincible);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.Equal(new Vector2(4f, 3f).normalized * 10f, Player.rigidbody.velocity, new VectorComparer(0.01f));

        // Landing on the ground below the target makes that target targetable again.
        Land(Ground(target.transform.position + Vector3.down));
        Assert.True(starTarget.isTargetable);
        Assert.True(EngineHost.errors.Count == 0, string.Join("\n", EngineHost.errors));
    }

    [Fact]
    public void AThrownStarHitsEachHittableOnceAndTouchingThePlayerInFlightGivesTheUseBack()
    {
        var ability = LoadWithStar();
        var star = Star;
        var hittable = Trigger<Hittable>("Enemy", Vector2.zero);
        var enemy = hittable.GetComponent<Collider2D>();
        // With no cooldown, a second hit would count if the star allowed it, so a single hit shows
        // the star itself hits each hittable once.
        hittable.invurnerabilityCooldown = 0f;
        int hits = 0;
        hittable.onHit.AddListener(() => hits++);

        Press(Action("StarAbility"), true);
        Press(Action("StarAbility"), false);
        Press(Action("StarAbility"), true);
        Enter(star, enemy);
        EngineHost.Run(3);
        Enter(star, enemy);
        Assert.Equal(1, hits);
        Assert.Equal(ShadowStar.State.shooting, star.state);

        // A touch on her movement collider while the star is still flying returns the use and
        // readies the ability.
        Enter(star, Player.characterMovementController.collider);
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.Equal(1, ability.numberOfUsesLeft);
    }

    [Fact]
    public void PreparingIsCanceledByJumpingOrDamageAndGravityComesBackAfterTwoSeconds()
    {
        var ability = LoadWithStar();
        Press(Action("StarAbility"), true);
        // This is 125 frames, a little past two seconds at 60 frames each.
        EngineHost.Run(60 * 2 + 5);
        Assert.False(ability.isLowGravity);
        Assert.Equal(ShadowStarAbility.AbilityState.preparingShot, ability.abilityState);

        // Jumping cancels preparing, refunds the use and puts her speed multiplier back to one.
        Press(Action("Jump"), true);
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.Equal(1, ability.numberOfUsesLeft);
        Assert.Equal(Vector2.one, Player.characterMovementController.speedMultiplier);

        Press(Action("StarAbility"), false);
        Press(Action("StarAbility"), true);
        // Damage also cancels preparing but keeps the use spent, leaving 0.
        Part<Damageable>().ReceiveDamage(new DamageData());
        Assert.Equal(ShadowStarAbility.AbilityState.ready, ability.abilityState);
        Assert.Equal(0, ability.numberOfUsesLeft);
    }

    [Fact]
    public void MouseAimMovesAClampedCursorAndWithoutTheAbilityThePressIsIgnored()
    {
        var ability = LoadWithStar();
        ability.aimAtCursor = true;
        Action("MouseMove").Trigger(new Vector2(0f, 4f));
        EngineHost.Step();
        Press(Action("StarAbility"), true);
        EngineHost.Step();
        Assert.Equal(Vector2.up, ability.currentStarDirection, new VectorComparer(0.001f));

        // The cursor offset stays within 2 units: far left, then 2 units back right lands near straight up.
        Action("MouseMove").Trigger(new Vector2(-100f, 0f));
        EngineHost.Step();
        Assert.Equal(new Vector2(-25f, 1f).normalized, ability.GetStarDirection(), new VectorComparer(0.001f));
        Action("MouseMove").Trigger(new Vector2(8f, 0f));
        EngineHost.Step();
        Assert.True(ability.GetStarDirection().y > 0.99f);

        // Without the ability, the new press changes nothing, so the state stays as the earlier
        // press left it.
        Player.hasStarAbility = false;
        Press(Action("StarAbility"), false);
        Press(Action("StarAbility"), true);
        Assert.Equal(ShadowStarAbility.AbilityState.preparingShot, ability.abilityState);
    }
}

/// <summary>
/// Compares vectors by distance, so tolerances can be passed to xUnit's Assert.Equal.
/// </summary>
sealed class VectorComparer : System.Collections.Generic.IEqualityComparer<Vector2>
{
    readonly float _tolerance;

    public VectorComparer(float tolerance) => _tolerance = tolerance;

    /// <summary>
    /// For example, with a tolerance of 0.01, (8, 6) equals (8.005, 6.005), because the distance is
    /// about 0.0071.
    /// </summary>
    public bool Equals(Vector2 a, Vector2 b) => (a - b).magnitude <= _tolerance;

    /// <summary>
    /// A single hash for every vector keeps vectors within tolerance in the same bucket, since no
    /// finer hash agrees with distance-based equality.
    /// </summary>
    public int GetHashCode(Vector2 v) => 0;
}
