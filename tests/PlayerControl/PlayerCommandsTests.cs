using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>PlayerCommands, which stage scripts and dialogue commands call on the player bound in the container.</summary>
public class PlayerCommandsTests : EngineTestBase
{
    [Fact]
    public void CommandsSwitchTheInputMapToggleInputAndPhysicsAndUnlockTheStar()
    {
        var rig = PlayerRig.Spawn();
        var settings = SettingsRig.Build(player: rig);
        var commands = settings.container.Resolve<PlayerCommands>();
        var dashReady = rig.player.characterRenderer.dashReadyParticleSystem;
        string reported = null;
        rig.player.onInputMapChanged.AddListener(map => reported = map);

        commands.SetPlayerInputMap("UI");
        Assert.Equal(("UI", "UI"), (rig.Part<PlayerInput>().currentActionMap.name, reported));
        Assert.False(dashReady.isPlaying);
        commands.SetPlayerInputMap("Player");
        Assert.True(dashReady.isPlaying);

        commands.ToggleInput(false);
        Assert.False(rig.player.inputEnabled);
        commands.ToggleInput(true);
        rig.player.rigidbody.velocity = Vector2.one;
        commands.TogglePhysics(false);
        Assert.True(rig.player.rigidbody.isKinematic);
        Assert.Equal(Vector2.zero, rig.player.rigidbody.velocity);
        Assert.False(rig.player.characterMovementController.enabled);
        commands.TogglePhysics(true);

        settings.saveManager.currentSettingsData.aimSensitivity = 0.8f;
        commands.EnableStarAbility();
        var ability = rig.Part<ShadowStarAbility>();
        Assert.True(rig.player.hasStarAbility);
        Assert.True(settings.dialogueRunner.variableStorage.GetValue("$hasStarAbility").AsBool);
        Assert.True(settings.settings.starRebindingEnabled);
        Assert.NotNull(ability.GetComponentInChildren<ShadowStar>());
        Assert.True(ability.aimAtCursor);
        Assert.Equal(0.8f, ability.cursorMoveSettingsMultiplier);

        commands.DashUp();
        Assert.True(rig.Part<Dasher>().isDashing);
        EngineHost.Run(30);
        Assert.True(rig.player.transform.position.y > 3.9f);
        Assert.Empty(EngineHost.errors);
    }
}
