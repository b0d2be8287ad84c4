/*
 * Exercises movement, platform attachment and animation choice on the loaded Lumi. Move and Jump
 * are fed through Hold and Press. Velocity is set by hand where gravity would act, and landings
 * and wall touches are raised through the base class's collision call. The assertions read
 * movement state, the playing animation, the sprite flip, the transform's parent and the gravity
 * scale. Jump speed, air deceleration and maximum downward gravity are read from the controller's
 * settings, so the expected values follow the prefab's tuning.
 */
using UnityEngine;
using Xunit;

/// <summary>Move and jump: Lumi's Move and Jump actions reach PlayerInputController through the prefab's PlayerInput
/// events and drive CharacterMovementController with the prefab's settings, and CharacterRenderer picks her
/// animations. Floors are reached through the collision callback the physics engine would raise.</summary>
public class MoveAndJumpTests : LumiTestBase
{
    public MoveAndJumpTests(HelperProgramsFixture helpers) : base(helpers) { }

    [Fact]
    public void LumiRunsJumpsFallsAndLandsOnAPlatform()
    {
        var lumi = LoadLumi();
        var movement = lumi.characterMovementController;
        var ground = GroundUnderLumi();
        // Landing sets isOnGround; the later parent check shows that it also attaches her to the
        // ground's transform.
        Land(ground);
        Assert.True(lumi.platformAttachable.isOnGround);

        // Ten frames with right held give positive x velocity and the run animation; facing right
        // leaves the sprite unflipped, and one frame of left flips it.
        Hold("Move", Vector2.right);
        EngineHost.Run(10);
        Assert.True(movement.rigidbody.velocity.x > 0f);
        Assert.Equal("run", lumi.animationSystem.currentAnimation);
        Assert.False(lumi.spriteRenderer.flipX);
        Hold("Move", Vector2.left);
        Assert.True(lumi.spriteRenderer.flipX);

        // A jump sets vertical velocity to exactly jumpSpeed, clears isOnGround and detaches her
        // from the ground's transform.
        Press(Action("Jump"), true);
        Assert.True(movement.isJumping);
        Assert.True(movement.rigidbody.velocity.y > 0f);
        Assert.Equal(movement.settings.jumpSpeed, movement.rigidbody.velocity.y);
        Assert.False(lumi.platformAttachable.isOnGround);
        Assert.NotSame(ground.transform, lumi.transform.parent);

        // Coming down fast (gravity's part) turns the jump animation on.
        Hold("Move", Vector2.zero);
        Press(Action("Jump"), false);
        // A downward speed of 6 on the next frame is enough for the jump animation to play.
        movement.rigidbody.velocity = new Vector2(0f, -6f);
        EngineHost.Step();
        Assert.Equal(lumi.characterRenderer.jumpAnimationName, lumi.animationSystem.currentAnimation);

        // Landing again ends the jump, parents her under the ground once more and goes back to
        // stand.
        Land(ground);
        EngineHost.Step();
        Assert.False(movement.isJumping);
        Assert.Same(ground.transform, lumi.transform.parent);
        Assert.Equal("stand", lumi.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WithoutInputTheBodySlowsToAStopByTheGroundOrAirStep()
    {
        var movement = LoadLumi().characterMovementController;
        movement.rigidbody.velocity = new Vector2(1.1f, 0f);
        EngineHost.Run(2, () => movement.rigidbody.velocity.x < 1.1f);
        // One air step is expected: 1.1 minus airMovementDeacceleration.
        Assert.Equal(1.1f - movement.settings.airMovementDeacceleration, movement.rigidbody.velocity.x, 3);

        Land(GroundUnderLumi());
        // On the ground, ten frames without input bring x velocity all the way to 0.
        EngineHost.Run(10);
        Assert.Equal(0f, movement.rigidbody.velocity.x);
    }

    [Fact]
    public void DisabledInputKeepsTheHeldDirectionForWhenItIsEnabledAgain()
    {
        var lumi = LoadLumi();
        var movement = lumi.characterMovementController;
        // While input is off, neither the held direction nor the jump reaches the movement
        // controller.
        lumi.inputEnabled = false;
        Hold("Move", Vector2.right);
        Press(Action("Jump"), true);
        EngineHost.Run(5);
        Assert.Equal(Vector2.zero, movement.inputDirection);
        Assert.False(movement.isJumping);

        // Turning input back on applies the still-held right without a new Hold.
        lumi.inputEnabled = true;
        Assert.Equal(Vector2.right, movement.inputDirection);

        lumi.blockHorizontalInput = true;
        // With horizontal input blocked, a diagonal keeps only its vertical part.
        Hold("Move", new Vector2(1f, 1f));
        Assert.Equal(0f, movement.inputDirection.x);
    }

    [Fact]
    public void NoSecondJumpInTheAirNorWhileTimeIsStopped()
    {
        var movement = LoadLumi().characterMovementController;
        var time = Find<TimeManager>();
        var jump = Action("Jump");
        Land(GroundUnderLumi());
        // Even on the ground, a jump pressed while time is stopped does nothing.
        time.StopTime();
        Press(jump, true);
        Assert.False(movement.isJumping);
        // Releasing between presses makes each later press a new one.
        Press(jump, false);

        time.ResumeTime();
        Press(jump, true);
        Assert.True(movement.isJumping);
        Press(jump, false);
        // Already rising at 2 mid-jump, a new press leaves vertical velocity at 2 instead of
        // resetting it to jumpSpeed.
        movement.rigidbody.velocity = new Vector2(0f, 2f);
        Press(jump, true);
        Assert.Equal(2f, movement.rigidbody.velocity.y);
    }

    [Fact]
    public void HoldingDownInTheAirMakesGravityStrong()
    {
        var movement = LoadLumi().characterMovementController;
        // Falling at 2 with no input gives a gravity scale of 1.5.
        movement.rigidbody.velocity = new Vector2(0f, -2f);
        EngineHost.Step();
        Assert.Equal(1.5f, movement.rigidbody.gravityScale, 3);

        // Three frames of down held raise it to maxDownwardsGravity.
        Hold("Move", Vector2.down);
        EngineHost.Run(3);
        Assert.Equal(movement.settings.maxDownwardsGravity, movement.rigidbody.gravityScale, 3);
    }

    [Fact]
    public void ContactsAreSortedIntoLandingImpactsAndWallHits()
    {
        var lumi = LoadLumi();
        var movement = lumi.characterMovementController;
        int small = 0, big = 0, walls = 0;
        movement.onLandSmallImpact.AddListener(c => small++);
        movement.onLandBigImpact.AddListener(c => big++);
        movement.onHitNonGround.AddListener(c => walls++);
        var ground = GroundUnderLumi();

        // Detaching between landings lets each one count as a new landing; the speeds 12, 25 and 3
        // yield one small and one big impact between them, so one landing raises neither.
        Land(ground, 12f);
        lumi.platformAttachable.DeattachPlatform();
        Land(ground, 25f);
        lumi.platformAttachable.DeattachPlatform();
        Land(ground, 3f);
        Assert.Equal((1, 1), (small, big));

        var wall = new GameObject("Wall").AddComponent<BoxCollider2D>();
        EngineHost.Step();
        // A touch whose normal points left counts as a non-ground hit, and its -4 x velocity is
        // passed on to the controller.
        Touch(movement, Player, wall, Vector2.left, new Vector2(-4f, 0f));
        Assert.Equal(1, walls);
        Assert.Equal(-4f, movement.velocity.x);

        // With collision processing off, the same touch is ignored.
        movement.canProcessCollision = false;
        Touch(movement, Player, wall, Vector2.left, new Vector2(-4f, 0f));
        Assert.Equal(1, walls);
    }
}
