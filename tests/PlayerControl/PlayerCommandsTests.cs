using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>PlayerCommands, which stage scripts and dialogue commands call on the player bound in the container.</summary>
public class PlayerCommandsTests : LumiTestBase
{
    public PlayerCommandsTests(HelperProgramsFixture helpers) : base(helpers) { }

    [Fact]
    public void CommandsSwitchTheInputMapToggleInputAndPhysicsAndUnlockTheStar()
    {
        var lumi = LoadLumi();
        var commands = Named("PlayerCommands").GetComponent<PlayerCommands>();
        var dashReady = lumi.characterRenderer.dashReadyParticleSystem;
        string reported = null;
        lumi.onInputMapChanged.AddListener(map => reported = map);

        commands.SetPlayerInputMap("UI");
        Assert.Equal(("UI", "UI"), (Part<PlayerInput>().currentActionMap.name, reported));
        Assert.False(dashReady.isPlaying);
        commands.SetPlayerInputMap("Player");
        Assert.True(dashReady.isPlaying);

        commands.ToggleInput(false);
        Assert.False(lumi.inputEnabled);
        commands.ToggleInput(true);
        lumi.rigidbody.velocity = Vector2.one;
        commands.TogglePhysics(false);
        Assert.True(lumi.rigidbody.isKinematic);
        Assert.Equal(Vector2.zero, lumi.rigidbody.velocity);
        Assert.False(lumi.characterMovementController.enabled);
        commands.TogglePhysics(true);

        Find<SaveManager>().currentSettingsData.aimSensitivity = 0.8f;
        commands.EnableStarAbility();
        var ability = Part<ShadowStarAbility>();
        Assert.True(lumi.hasStarAbility);
        Assert.True(Variables.GetValue("$hasStarAbility").AsBool);
        Assert.True(Find<SettingsManager>().starRebindingEnabled);
        Assert.NotNull(ability.GetComponentInChildren<ShadowStar>());
        Assert.True(ability.aimAtCursor);
        Assert.Equal(0.8f, ability.cursorMoveSettingsMultiplier);

        commands.DashUp();
        Assert.True(Part<Dasher>().isDashing);
        EngineHost.Run(30);
        Assert.True(lumi.transform.position.y > 3.9f);
        Assert.Empty(EngineHost.errors);
    }
}
