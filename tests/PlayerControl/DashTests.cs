using Example;
using UnityEngine;
using Xunit;

/// <summary>The dash: input buffering in PlayerInputController, the Dasher's steps and refills, the three dash
/// collision handlers, GrantDashDashableCallback and DashAmmoCollector/DashAmmoPowerup. Casts find nothing here,
/// so a handler gets the hit a cast would have returned, as Dasher hands it over.</summary>
public class DashTests : EngineTestBase
{
    [Fact]
    public void DashRightCarriesTheDashDistanceAndLandingGivesTheDashBack()
    {
        var rig = PlayerRig.Spawn();
        var dasher = rig.Part<Dasher>();
        var ground = PlayerRig.Ground(new Vector2(0f, -1f));
        rig.Land(ground);
        float startX = rig.player.transform.position.x;

        rig.move.Trigger(Vector2.right);
        PlayerRig.Press(rig.dash);
        EngineHost.Run(30, () => dasher.isDashing);
        Assert.True(dasher.isDashing);
        Assert.Equal(0, dasher.numberOfDashesLeft);
        EngineHost.Run(30, () => !dasher.isDashing);
        Assert.Equal(startX + dasher.settings.dashDistance, rig.player.transform.position.x, 3);
        Assert.Equal(dasher.settings.postDashSpeed, rig.player.rigidbody.velocity.x, 3);

        PlayerRig.Press(rig.dash, false);
        PlayerRig.Press(rig.dash);
        EngineHost.Run(10);
        Assert.False(dasher.isDashing);

        rig.player.platformAttachable.DeattachPlatform();
        rig.Land(ground);
        Assert.Equal(1, dasher.numberOfDashesLeft);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WithNoDirectionTheDashGoesTheWayThePlayerFacesUnlessHorizontalInputIsBlocked()
    {
        var rig = PlayerRig.Spawn();
        var dasher = rig.Part<Dasher>();
        rig.player.characterRenderer.Flip(true);
        float startX = rig.player.transform.position.x;
        PlayerRig.Press(rig.dash);
        EngineHost.Run(40, () => dasher.numberOfDashesLeft == 0 && !dasher.isDashing);
        Assert.Equal(startX - dasher.settings.dashDistance, rig.player.transform.position.x, 3);
        Assert.Equal(Vector2.zero, rig.player.characterMovementController.inputDirection);

        dasher.GrantDash();
        rig.player.blockHorizontalInput = true;
        PlayerRig.Press(rig.dash, false);
        PlayerRig.Press(rig.dash);
        EngineHost.Run(20);
        Assert.Equal(1, dasher.numberOfDashesLeft);
    }

    [Fact]
    public void ADiagonalDashStartsAtOnceAndLeavesThePlatform()
    {
        var rig = PlayerRig.Spawn();
        var dasher = rig.Part<Dasher>();
        rig.Land(PlayerRig.Ground(new Vector2(0f, -1f)));
        rig.move.Trigger(new Vector2(1f, 1f));
        PlayerRig.Press(rig.dash);
        Assert.True(dasher.isDashing);
        Assert.False(rig.player.platformAttachable.isOnGround);
        EngineHost.Run(30, () => !dasher.isDashing);
        Vector2 travelled = (Vector2)rig.player.transform.position;
        Assert.Equal(dasher.settings.dashDistance, travelled.magnitude, 3);
        Assert.Equal(travelled.x, travelled.y, 3);
    }

    [Fact]
    public void ADashThatCannotCompleteIsGivenBackOnTheGroundOnly()
    {
        var rig = PlayerRig.Spawn();
        var dasher = rig.Part<Dasher>();
        var movement = rig.player.characterMovementController;
        int completedInAir = 0;
        movement.onDashCompleteOnAir.AddListener(() => completedInAir++);

        // What Dasher raises when a solid collider without handlers blocks the dash.
        dasher.Dash(Vector2.right);
        dasher.onCantComplete.Invoke();
        Assert.Equal((0, 1), (dasher.numberOfDashesLeft, completedInAir));

        rig.Land(PlayerRig.Ground(new Vector2(0f, -1f)));
        dasher.Dash(Vector2.right);
        dasher.onCantComplete.Invoke();
        Assert.Equal((1, 1), (dasher.numberOfDashesLeft, completedInAir));
    }

    static RaycastHit2D Hit(Collider2D collider, Vector2 point, Vector2 normal, float distance) =>
        new RaycastHit2D { collider = collider, point = point, centroid = point, normal = normal, distance = distance };

    static Dasher.DashPoint Point(Vector2 position, Vector2 direction, float left) =>
        new Dasher.DashPoint { position = position, velocity = direction, distanceLeft = left };

    [Fact]
    public void AHardSurfaceBouncesTheDashOffOrStopsItAndAnEffectorOnlyCountsFromAbove()
    {
        var rig = PlayerRig.Spawn();
        var dasher = rig.Part<Dasher>();
        var wall = Wiring.Add<BoxCollider2D>("Wall");
        wall.transform.position = new Vector3(3f, 0f, 0f);
        var hard = wall.gameObject.AddComponent<HardSurfaceDashCollisionHandler>();
        var hit = Hit(wall, new Vector2(2.5f, 0f), Vector2.left, 2.5f);

        Assert.True(hard.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));
        var point = Point(Vector2.zero, Vector2.right, 4f);
        hard.HandleCollision(dasher, hit, ref point);
        Assert.Equal(new Vector2(2.495f, 0f), point.position);
        Assert.Equal(Vector2.left, point.velocity);
        Assert.Equal(1.5f, point.distanceLeft, 3);

        var floorHit = Hit(wall, new Vector2(2.5f, -0.5f), Vector2.up, 1f);
        point = Point(Vector2.zero, new Vector2(0f, -5f), 4f);
        hard.HandleCollision(dasher, floorHit, ref point);
        Assert.Equal(new Vector2(0f, 5f), point.velocity);
        point = Point(Vector2.zero, new Vector2(1f, 5f), 4f);
        hard.HandleCollision(dasher, Hit(wall, Vector2.one, Vector2.down, 1f), ref point);
        Assert.Equal(-0.5f, point.velocity.y, 3);

        hard.reflectStrength = 0f;
        point = Point(Vector2.zero, Vector2.right, 4f);
        hard.HandleCollision(dasher, hit, ref point);
        Assert.Equal((new Vector2(2.5f, 0f), new Vector2(dasher.settings.postDashSpeed, 0f), 0f), (point.position, point.velocity, point.distanceLeft));

        var oneWay = Wiring.Add<BoxCollider2D>("One-way platform");
        oneWay.transform.position = new Vector3(0f, -2f, 0f);
        oneWay.gameObject.AddComponent<PlatformEffector2D>();
        var oneWayHandler = oneWay.gameObject.AddComponent<HardSurfaceDashCollisionHandler>();
        Assert.True(oneWayHandler.CanProcessCollision(dasher, dasher.activeCollider, Hit(oneWay, new Vector2(0f, -1.5f), Vector2.up, 1f), Vector2.down, 4f));
        Assert.False(oneWayHandler.CanProcessCollision(dasher, dasher.activeCollider, Hit(oneWay, new Vector2(0f, -2.5f), Vector2.down, 1f), Vector2.up, 4f));

        dasher.transform.position = new Vector3(3f, 0f, 0f);
        Assert.False(hard.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));
    }

    [Fact]
    public void APassThroughObstacleOnlyTakesTheDashWhenItPlacesOnItsEdgeAndEndsItThere()
    {
        var rig = PlayerRig.Spawn();
        var dasher = rig.Part<Dasher>();
        var block = Wiring.Add<BoxCollider2D>("Block");
        var passThrough = block.gameObject.AddComponent<PassThroughDashCollisionHandler>();
        var hit = Hit(block, new Vector2(2f, 0.5f), Vector2.left, 2f);
        Assert.False(passThrough.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));

        passThrough.placeOnEdge = true;
        Assert.True(passThrough.CanProcessCollision(dasher, dasher.activeCollider, hit, Vector2.right, 4f));
        var point = Point(Vector2.zero, Vector2.right, 4f);
        passThrough.HandleCollision(dasher, hit, ref point);
        Assert.Equal((new Vector2(2f, 0.5f), new Vector2(dasher.settings.postDashSpeed, 0f), 0f), (point.position, point.velocity, point.distanceLeft));
        Assert.Equal(Vector3.zero, dasher.activeCollider.transform.position);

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
        var rig = PlayerRig.Spawn();
        var dasher = rig.Part<Dasher>();
        var collector = rig.player.GetComponentInChildren<DashAmmoCollector>();
        var pickup = Wiring.Add<CircleCollider2D>("Dash refill");
        pickup.isTrigger = true;
        var powerup = pickup.gameObject.AddComponent<DashAmmoPowerup>();
        var callback = pickup.gameObject.AddComponent<GrantDashDashableCallback>();
        callback.dashAmmoPowerup = powerup;
        rig.container.Inject(callback);

        dasher.Dash(Vector2.up);
        PlayerRig.Enter(collector, pickup);
        Assert.Equal(0, dasher.numberOfDashesLeft);

        callback.OnAfterDash(dasher, default);
        Assert.Equal(1, dasher.numberOfDashesLeft);
        Assert.False(powerup.CanGrantDash(dasher));

        dasher.Dash(Vector2.up);
        powerup.grantOnTrigger = true;
        powerup.destroyOnCollection = true;
        PlayerRig.Collide(collector, PlayerRig.Contact(rig.player.characterMovementController.collider, pickup, Vector2.up, Vector2.zero));
        Assert.Equal(1, dasher.numberOfDashesLeft);
        EngineHost.Step();
        Assert.True(pickup == null);
    }
}
