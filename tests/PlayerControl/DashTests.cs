/*
 * Tests the dash by holding input actions and running engine steps, then measuring the player's
 * displacement, velocity and dashes left. Collision handlers are called directly: each gets a
 * hand-built RaycastHit2D and a DashPoint passed by reference, and the test reads how the handler
 * rewrote the point's position, velocity and remaining distance. The refill test links a
 * trigger-based collector, a powerup, and an after-dash callback injected through Container.
 */
using UnityEngine;
using Xunit;

/// <summary>The dash: input buffering in PlayerInputController, the Dasher's steps and refills, the three dash
/// collision handlers, GrantDashDashableCallback and DashAmmoCollector/DashAmmoPowerup. Casts find nothing here,
/// so a handler gets the hit a cast would have returned, as Dasher hands it over.</summary>
public class DashTests : LumiTestBase
{
    public DashTests(HelperProgramsFixture helpers) : base(helpers) { }

    [Fact]
    public void LumiDashesInAllEightDirectionsAndLandingGivesTheDashBack()
    {
        var lumi = LoadLumi();
        var dasher = Part<Dasher>();
        var dash = Action("Dash");
        // Landing first fills the single dash.
        var ground = GroundUnderLumi();
        Land(ground);

        // Off the ground diagonally, at once; then each way round, a dash given back before each.
        Vector2[] directions = { new Vector2(1f, 1f), Vector2.up, new Vector2(-1f, 1f), Vector2.left, new Vector2(-1f, -1f), Vector2.down, new Vector2(1f, -1f), Vector2.right };
        foreach (Vector2 direction in directions)
        {
            // The first direction uses the dash that landing gave; each later one needs GrantDash,
            // since the player never lands between dashes.
            if (direction != directions[0]) dasher.GrantDash();
            Vector2 start = lumi.transform.position;
            Hold("Move", direction);
            Press(dash, true);
            // Runs until the dash starts, with 30 steps at most, then until it ends.
            EngineHost.Run(30, () => dasher.isDashing);
            Assert.False(lumi.platformAttachable.isOnGround);
            EngineHost.Run(30, () => !dasher.isDashing);
            Press(dash, false);
            // Each dash moves dashDistance along the normalized direction; for (1,1) that is about
            // 0.707 × dashDistance on each axis, within 0.001.
            Assert.Equal(direction.normalized * dasher.settings.dashDistance, (Vector2)lumi.transform.position - start, new VectorComparer(0.001f));
        }
        // The last dash goes right, so the speed kept afterwards is postDashSpeed on x.
        Assert.Equal(dasher.settings.postDashSpeed, lumi.rigidbody.velocity.x, 3);
        Assert.Equal(0, dasher.numberOfDashesLeft);

        // With no dash left the press starts nothing; landing gives one back.
        Press(dash, true);
        EngineHost.Run(10);
        Assert.False(dasher.isDashing);
        Land(ground);
        Assert.Equal(1, dasher.numberOfDashesLeft);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WithNoDirectionTheDashGoesTheWayThePlayerFacesUnlessHorizontalInputIsBlocked()
    {
        var lumi = LoadLumi();
        var dasher = Part<Dasher>();
        // Flipping the renderer turns the player to face left, so a dash with no direction moves
        // -dashDistance on x.
        lumi.characterRenderer.Flip(true);
        float startX = lumi.transform.position.x;
        Press(Action("Dash"), true);
        EngineHost.Run(40, () => dasher.numberOfDashesLeft == 0 && !dasher.isDashing);
        Assert.Equal(startX - dasher.settings.dashDistance, lumi.transform.position.x, 3);
        // The facing dash leaves no input direction behind.
        Assert.Equal(Vector2.zero, lumi.characterMovementController.inputDirection);

        dasher.GrantDash();
        // With horizontal input blocked, a dash with no direction is not taken and the granted
        // dash stays. The release before the press makes it a fresh press.
        lumi.blockHorizontalInput = true;
        Press(Action("Dash"), false);
        Press(Action("Dash"), true);
        EngineHost.Run(20);
        Assert.Equal(1, dasher.numberOfDashesLeft);
    }

    [Fact]
    public void ADashThatCannotCompleteIsGivenBackOnTheGroundOnly()
    {
        var lumi = LoadLumi();
        var dasher = Part<Dasher>();
        int completedInAir = 0;
        lumi.characterMovementController.onDashCompleteOnAir.AddListener(() => completedInAir++);

        // What Dasher raises when a solid collider without handlers blocks the dash.
        dasher.Dash(Vector2.right);
        dasher.onCantComplete.Invoke();
        // In the air the failed dash is not refunded, and the air-complete event fires once.
        Assert.Equal((0, 1), (dasher.numberOfDashesLeft, completedInAir));

        Land(GroundUnderLumi());
        dasher.Dash(Vector2.right);
        dasher.onCantComplete.Invoke();
        // On the ground the dash is given back, and the air event does not fire again.
        Assert.Equal((1, 1), (dasher.numberOfDashesLeft, completedInAir));
    }

    /// <summary>
    /// Builds a hit as a cast would report it, with the centroid set to the hit point.
    /// </summary>
    static RaycastHit2D Hit(Collider2D collider, Vector2 point, Vector2 normal, float distance) =>
        new RaycastHit2D { collider = collider, point = point, centroid = point, normal = normal, distance = distance };

    static Dasher.DashPoint Point(Vector2 position, Vector2 direction, float left) =>
        new Dasher.DashPoint { position = position, velocity = direction, distanceLeft = left };

    [Fact]
    public void AHardSurfaceBouncesTheDashOffOrStopsItAndAnEffectorOnlyCountsFromAbove()
    {
        LoadLumi();
        var dasher = Part<Dasher>();
        var wall = new GameObject("Wall").AddComponent<BoxCollider2D>();
        wall.transform.position = new Vector3(3f, 0f, 0f);
        var hard = wall.gameObject.AddComponent<HardSurfaceDashCollisionHandler>();
        var hit = Hit(wall, new Vector2(2.5f, 0f), Vector2.left, 2.5f);

        // The wall is hit at x 2.5 with the player at the origin and 4 of distance left.
        Assert.True(hard.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));
        var point = Point(Vector2.zero, Vector2.right, 4f);
        hard.HandleCollision(dasher, hit, ref point);
        // The dash stops 0.005 short of the hit point, turns along the normal and keeps 4 − 2.5 =
        // 1.5 of its distance.
        Assert.Equal(new Vector2(2.495f, 0f), point.position);
        Assert.Equal(Vector2.left, point.velocity);
        Assert.Equal(1.5f, point.distanceLeft, 3);

        var floorHit = Hit(wall, new Vector2(2.5f, -0.5f), Vector2.up, 1f);
        point = Point(Vector2.zero, new Vector2(0f, -5f), 4f);
        hard.HandleCollision(dasher, floorHit, ref point);
        // Velocity (0,-5) against an upward normal reflects to (0,5).
        Assert.Equal(new Vector2(0f, 5f), point.velocity);
        point = Point(Vector2.zero, new Vector2(1f, 5f), 4f);
        hard.HandleCollision(dasher, Hit(wall, Vector2.one, Vector2.down, 1f), ref point);
        // Against a downward normal, velocity (1,5) ends with y at -0.5, a tenth of the -5 a full
        // reflection gives.
        Assert.Equal(-0.5f, point.velocity.y, 3);

        // With reflectStrength 0 the dash ends on the hit point, moving at postDashSpeed along x
        // with no distance left.
        hard.reflectStrength = 0f;
        point = Point(Vector2.zero, Vector2.right, 4f);
        hard.HandleCollision(dasher, hit, ref point);
        Assert.Equal((new Vector2(2.5f, 0f), new Vector2(dasher.settings.postDashSpeed, 0f), 0f), (point.position, point.velocity, point.distanceLeft));

        var oneWay = new GameObject("One-way platform").AddComponent<BoxCollider2D>();
        oneWay.transform.position = new Vector3(0f, -2f, 0f);
        oneWay.gameObject.AddComponent<PlatformEffector2D>();
        var oneWayHandler = oneWay.gameObject.AddComponent<HardSurfaceDashCollisionHandler>();
        // A one-way platform counts only from above: moving down onto its upward normal is
        // processed, and moving up from below is not.
        Assert.True(oneWayHandler.CanProcessCollision(dasher, dasher.activeCollider, Hit(oneWay, new Vector2(0f, -1.5f), Vector2.up, 1f), Vector2.down, 4f));
        Assert.False(oneWayHandler.CanProcessCollision(dasher, dasher.activeCollider, Hit(oneWay, new Vector2(0f, -2.5f), Vector2.down, 1f), Vector2.up, 4f));

        // Once the player is moved onto the wall's position, the same hit is no longer processed.
        dasher.transform.position = new Vector3(3f, 0f, 0f);
        Assert.False(hard.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));
    }

    [Fact]
    public void APassThroughObstacleOnlyTakesTheDashWhenItPlacesOnItsEdgeAndEndsItThere()
    {
        LoadLumi();
        var dasher = Part<Dasher>();
        var block = new GameObject("Block").AddComponent<BoxCollider2D>();
        var passThrough = block.gameObject.AddComponent<PassThroughDashCollisionHandler>();
        var hit = Hit(block, new Vector2(2f, 0.5f), Vector2.left, 2f);
        // Without placeOnEdge the handler declines the hit.
        Assert.False(passThrough.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));

        passThrough.placeOnEdge = true;
        Assert.True(passThrough.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));
        var point = Point(Vector2.zero, Vector2.right, 4f);
        passThrough.HandleCollision(dasher, hit, ref point);
        // With placeOnEdge the dash ends on the hit point at postDashSpeed with no distance left,
        // and the collider's transform itself stays at the origin.
        Assert.Equal((new Vector2(2f, 0.5f), new Vector2(dasher.settings.postDashSpeed, 0f), 0f), (point.position, point.velocity, point.distanceLeft));
        Assert.Equal(Vector3.zero, dasher.activeCollider.transform.position);

        // EventDashHandler accepts the hit and passes on the point it is given, leaving the
        // position at (1,1).
        var events = block.gameObject.AddComponent<EventDashHandler>();
        Dasher.DashPoint reported = default;
        events.onDash.AddListener((d, h, p) => reported = p);
        Assert.True(events.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));
        point = Point(Vector2.one, Vector2.up, 3f);
        events.HandleCollision(dasher, hit, ref point);
        Assert.Equal(Vector2.one, reported.position);
        Assert.Equal(Vector2.one, point.position);
    }

    [Fact]
    public void DashAmmoIsGivenOnTouchOrAfterADashIntoItOnlyWhenTheDasherLacksADash()
    {
        LoadLumi();
        var dasher = Part<Dasher>();
        var collector = Part<DashAmmoCollector>();
        var powerup = Trigger<DashAmmoPowerup>("Dash refill", Vector2.zero);
        var pickup = powerup.GetComponent<Collider2D>();
        var callback = pickup.gameObject.AddComponent<GrantDashDashableCallback>();
        callback.dashAmmoPowerup = powerup;
        Container.Inject(callback);

        // The dash spends the only charge, so there is something to refill.
        dasher.Dash(Vector2.up);
        // With grantOnTrigger off, touching the pickup grants nothing.
        Enter(collector, pickup);
        Assert.Equal(0, dasher.numberOfDashesLeft);

        // The after-dash callback grants the dash, and with the dasher full again, CanGrantDash
        // refuses.
        callback.OnAfterDash(dasher, default);
        Assert.Equal(1, dasher.numberOfDashesLeft);
        Assert.False(powerup.CanGrantDash(dasher));

        dasher.Dash(Vector2.up);
        // With grantOnTrigger and destroyOnCollection on, a touch grants the dash and the pickup
        // is gone after one step.
        powerup.grantOnTrigger = true;
        powerup.destroyOnCollection = true;
        Touch(collector, Player, pickup, Vector2.up, Vector2.zero);
        Assert.Equal(1, dasher.numberOfDashesLeft);
        EngineHost.Step();
        Assert.True(pickup == null);
    }
}
