using UnityEngine;
using Xunit;

/// <summary>Move and jump: the PlayerInput events drive PlayerInputController, CharacterMovementController and
/// CharacterRenderer. Floors are reached through the collision callback the physics engine would raise.</summary>
public class MoveAndJumpTests : EngineTestBase
{
    [Fact]
    public void RunRightJumpAndLandOnTheFloorCallback()
    {
        var rig = PlayerRig.Spawn();
        var ground = PlayerRig.Ground(new Vector2(0f, -1f));
        rig.Land(ground);
        var movement = rig.player.characterMovementController;
        Assert.True(rig.player.platformAttachable.isOnGround);

        rig.move.Trigger(Vector2.right);
        EngineHost.Run(10);
        Assert.True(movement.rigidbody.velocity.x > 0f);
        Assert.Equal("run", rig.player.animationSystem.currentAnimation);
        Assert.False(rig.player.spriteRenderer.flipX);

        rig.move.Trigger(Vector2.left);
        EngineHost.Step();
        Assert.True(rig.player.spriteRenderer.flipX);

        PlayerRig.Press(rig.jump);
        Assert.True(movement.isJumping);
        Assert.Equal(movement.settings.jumpSpeed, movement.rigidbody.velocity.y);
        Assert.False(rig.player.platformAttachable.isOnGround);
        Assert.Null(rig.player.transform.parent);

        rig.move.Trigger(Vector2.zero);
        PlayerRig.Press(rig.jump, false);
        rig.Land(ground);
        EngineHost.Step();
        Assert.False(movement.isJumping);
        Assert.Same(ground.transform, rig.player.transform.parent);
        Assert.Equal("stand", rig.player.animationSystem.currentAnimation);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void WithoutInputTheBodySlowsToAStopByTheGroundOrAirStep()
    {
        var rig = PlayerRig.Spawn();
        var movement = rig.player.characterMovementController;
        movement.rigidbody.velocity = new Vector2(1.1f, 0f);
        EngineHost.Run(2, () => movement.rigidbody.velocity.x < 1.1f);
        Assert.Equal(1.1f - movement.settings.airMovementDeacceleration, movement.rigidbody.velocity.x, 3);

        rig.Land(PlayerRig.Ground(new Vector2(0f, -1f)));
        EngineHost.Run(10);
        Assert.Equal(0f, movement.rigidbody.velocity.x);
    }

    [Fact]
    public void DisabledInputKeepsTheHeldDirectionForWhenItIsEnabledAgain()
    {
        var rig = PlayerRig.Spawn();
        var movement = rig.player.characterMovementController;
        rig.player.inputEnabled = false;
        rig.move.Trigger(Vector2.right);
        PlayerRig.Press(rig.jump);
        EngineHost.Run(5);
        Assert.Equal(Vector2.zero, movement.inputDirection);
        Assert.False(movement.isJumping);

        rig.player.inputEnabled = true;
        Assert.Equal(Vector2.right, movement.inputDirection);

        rig.player.blockHorizontalInput = true;
        rig.move.Trigger(new Vector2(1f, 1f));
        EngineHost.Step();
        Assert.Equal(0f, movement.inputDirection.x);
    }

    [Fact]
    public void NoSecondJumpInTheAirNorWhileTimeIsStopped()
    {
        var rig = PlayerRig.Spawn();
        var movement = rig.player.characterMovementController;
        var ground = PlayerRig.Ground(new Vector2(0f, -1f));
        rig.Land(ground);
        rig.timeManager.StopTime();
        PlayerRig.Press(rig.jump);
        Assert.False(movement.isJumping);
        PlayerRig.Press(rig.jump, false);

        rig.timeManager.ResumeTime();
        PlayerRig.Press(rig.jump);
        Assert.True(movement.isJumping);
        PlayerRig.Press(rig.jump, false);
        movement.rigidbody.velocity = new Vector2(0f, 2f);
        PlayerRig.Press(rig.jump);
        Assert.Equal(2f, movement.rigidbody.velocity.y);
    }

    [Fact]
    public void HoldingDownInTheAirMakesGravityStrong()
    {
        var rig = PlayerRig.Spawn();
        var body = rig.player.characterMovementController.rigidbody;
        body.velocity = new Vector2(0f, -2f);
        EngineHost.Step();
        Assert.Equal(1.5f, body.gravityScale, 3);

        rig.move.Trigger(Vector2.down);
        EngineHost.Run(3);
        Assert.Equal(rig.player.characterMovementController.settings.maxDownwardsGravity, body.gravityScale, 3);
    }

    [Fact]
    public void ContactsAreSortedIntoLandingImpactsAndWallHits()
    {
        var rig = PlayerRig.Spawn();
        var movement = rig.player.characterMovementController;
        int small = 0, big = 0, walls = 0;
        movement.onLandSmallImpact.AddListener(c => small++);
        movement.onLandBigImpact.AddListener(c => big++);
        movement.onHitNonGround.AddListener(c => walls++);
        var ground = PlayerRig.Ground(new Vector2(0f, -1f));

        rig.Land(ground, 12f);
        rig.player.platformAttachable.DeattachPlatform();
        rig.Land(ground, 25f);
        rig.player.platformAttachable.DeattachPlatform();
        rig.Land(ground, 3f);
        Assert.Equal((1, 1), (small, big));

        var wall = Example.Wiring.Add<BoxCollider2D>("Wall");
        EngineHost.Step();
        PlayerRig.Collide(movement, PlayerRig.Contact(movement.collider, wall, Vector2.left, new Vector2(-4f, 0f)));
        Assert.Equal(1, walls);
        Assert.Equal(-4f, movement.velocity.x);

        movement.canProcessCollision = false;
        PlayerRig.Collide(movement, PlayerRig.Contact(movement.collider, wall, Vector2.left, new Vector2(-4f, 0f)));
        Assert.Equal(1, walls);
    }
}
