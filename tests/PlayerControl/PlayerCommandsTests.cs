/*
 * Checks PlayerCommands and CameraController on the loaded Lumi. The first test calls each command
 * in turn and reads the result off the player, her PlayerInput and rigidbody, the dialogue
 * variables, SettingsManager and the star ability. The second test adds and removes camera
 * targets, then checks the camera's position, its frustum tests, clamping and the volume switch
 * against the stage's shot.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>PlayerCommands, which stage scripts and dialogue commands call on the player bound in the container, and the
/// stage camera that follows her.</summary>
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

        // The map name is reported through onInputMapChanged; the UI map stops the dash-ready
        // particles, and the Player map starts them again.
        commands.SetPlayerInputMap("UI");
        Assert.Equal(("UI", "UI"), (Part<PlayerInput>().currentActionMap.name, reported));
        Assert.False(dashReady.isPlaying);
        commands.SetPlayerInputMap("Player");
        Assert.True(dashReady.isPlaying);

        commands.ToggleInput(false);
        Assert.False(lumi.inputEnabled);
        commands.ToggleInput(true);
        lumi.rigidbody.velocity = Vector2.one;
        // Physics off makes the body kinematic, clears its velocity of (1, 1) and disables the
        // movement controller.
        commands.TogglePhysics(false);
        Assert.True(lumi.rigidbody.isKinematic);
        Assert.Equal(Vector2.zero, lumi.rigidbody.velocity);
        Assert.False(lumi.characterMovementController.enabled);
        commands.TogglePhysics(true);

        // Aim sensitivity is set before unlocking, so the ability is expected to take 0.8 as its
        // cursor multiplier.
        Find<SaveManager>().currentSettingsData.aimSensitivity = 0.8f;
        commands.EnableStarAbility();
        var ability = Part<ShadowStarAbility>();
        Assert.True(lumi.hasStarAbility);
        Assert.True(Variables.GetValue("$hasStarAbility").AsBool);
        Assert.True(Find<SettingsManager>().starRebindingEnabled);
        Assert.NotNull(ability.GetComponentInChildren<ShadowStar>());
        Assert.True(ability.aimAtCursor);
        Assert.Equal(0.8f, ability.cursorMoveSettingsMultiplier);

        // DashUp starts a dash that lifts her above 3.9 within 30 frames.
        commands.DashUp();
        Assert.True(Part<Dasher>().isDashing);
        EngineHost.Run(30);
        Assert.True(lumi.transform.position.y > 3.9f);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheCameraKeepsEachTargetOnceAndTellsWhatIsOnScreen()
    {
        var lumi = LoadLumi();
        var camera = Find<CameraController>();
        var group = camera.followTargetGroup;
        int targets = group.m_Targets.Length;
        Assert.Contains(group.m_Targets, t => t.target == lumi.transform);
        var boss = new GameObject("Boss").transform;
        // Adding the same transform twice leaves one entry, and removing it restores the original
        // count.
        camera.AddCameraTarget(boss);
        camera.AddCameraTarget(boss);
        Assert.Equal(targets + 1, group.m_Targets.Length);
        camera.RemoveCameraTarget(boss);
        Assert.Equal(targets, group.m_Targets.Length);

        lumi.transform.position = new Vector3(30f, 2f, 0f);
        camera.ForceMoveToPlayerPosition();
        Assert.Equal(new Vector3(30f, 2f, 0f), camera.transform.position);
        // The stage's shot shows 20 world units over the 720 pixels of the screen; margins count 64 pixels a unit.
        Assert.True(camera.IsWorldPositionWithinCameraFrustum(new Vector2(47f, 11f)));
        Assert.False(camera.IsWorldPositionWithinCameraFrustum(new Vector2(30f, 13f)));
        Assert.True(camera.IsWorldPositionWithinCameraFrustumNotIncludingTop(new Vector2(30f, 62f)));
        // At 36 pixels a unit, the shot around (30, 2) spans x from 12.22 to 47.78 and y from -8
        // to 12. Clamping (50, -18) with a one-unit margin gives 47.78 - 1.78 = 46 and -8 + 1.78 =
        // -6.22.
        float margin = 64f / 36f;
        Assert.Equal(new Vector2(30f + 640f / 36f - margin, -8f + margin), camera.ClampWorldPosToCameraFrustom(new Vector2(50f, -18f), Vector2.one), new VectorComparer(0.001f));
        camera.volumes = new[] { new GameObject("Day"), new GameObject("Night") };
        // Only the volume at the given index stays active.
        camera.SetActiveVolume(1);
        Assert.Equal((false, true), (camera.volumes[0].activeSelf, camera.volumes[1].activeSelf));
    }
}
