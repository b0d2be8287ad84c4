/*
 * Exposes player-control commands that other components or dialogue can call, such as toggling
 * input, physics, lives, UI, animations and the star ability. Each command resolves the player
 * controller from the Zenject container by the id in playerindex. It caches the controller and the
 * lives counter in fields that the rest of the command then uses. Enabling the star ability also
 * sets a dialogue variable and turns on the settings rebind button.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;
using Yarn.Unity;

public class PlayerCommands : MonoBehaviour
{
    [Inject] private DiContainer _diContainer;
    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private StoryModeManager _storyModeManager;
    [Inject] private SettingsManager _settingsManager;
    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private SaveManager _saveManager;

    /// <summary>
    /// Id under which the target PlayerInputController is bound in the container.
    /// </summary>
    public int playerindex = 0;
    
    private PlayerInputController _playerController;
    private LivesUICounter _playerLivesUICounter;

    /// <summary>
    /// Resolves the player bound to id 0.
    /// </summary>
    public PlayerInputController playerController => GetPlayer();
    
    public void ToggleInput(bool enabled)
    {
        if (!GetPlayer(playerindex))
            return;
        
        _playerController.inputEnabled = enabled;
    }
    
    public void TogglePlayerUILives(bool enabled)
    {
        if (!GetPlayer(playerindex))
            return;
        
        // Showing fades in over 0.3 seconds, while hiding is instant. In both cases life loss is
        // switched to match, so lives cannot be lost while they are hidden.
        if (enabled)
        {
            _playerLivesUICounter.uiFadeable.Show(0.3f);
        }
        else
        {
            _playerLivesUICounter.uiFadeable.Hide(0f);
        }
        ToggleCanLoseLives(enabled);
    }
    
    public void TogglePlayerScoreUI(bool enabled)
    {
        if (!GetPlayer(playerindex))
            return;

        if(enabled)
        {
            _screenEffectsManager.ToggleScoreUI(true);
        }
        else
        {
            _screenEffectsManager.ToggleScoreUI(false);
        }
    }

    public void TogglePlayerCanStopJumping(bool enabled)
    {
        if (!GetPlayer(playerindex))
            return;

        _playerController.canStopJumping = enabled;
    }
    
    public void TogglePlayerEnabled(bool enabled)
    {
        _playerController = _diContainer.ResolveId<PlayerInputController>(playerindex);
        _playerController.enabled = enabled;
    }

    public void TogglePlayerCanSetAnimations(bool enabled)
    {
        _playerController = _diContainer.ResolveId<PlayerInputController>(playerindex);
        _playerController.canSetAnimations = enabled;
    }

    public void TogglePlayerCanProcessCollision(bool enabled)
    {
        _playerController = _diContainer.ResolveId<PlayerInputController>(playerindex);
        _playerController.canProcessCollision = enabled;
    }

    public void TogglePlayerRendersAboveTransparentMasks(bool enabled)
    {
        _playerController = _diContainer.ResolveId<PlayerInputController>(playerindex);
        _playerController.GetComponentInChildren<CharacterRenderer>().SetRenderAboveTransparentMasks(enabled);
    }

    /// <summary>
    /// Disables movement and gravity
    /// </summary>
    /// <param name="enabled"></param>
    public void TogglePhysics(bool enabled)
    {
        // A kinematic body ignores gravity and forces, but it still travels at its set velocity,
        // so velocity is zeroed when physics is disabled.
        _playerController = _diContainer.ResolveId<PlayerInputController>(playerindex);
        _playerController.rigidbody.isKinematic = !enabled;
        if(!enabled)
        {
            _playerController.rigidbody.velocity = Vector2.zero;
        }
        _playerController.characterMovementController.enabled = enabled;
    }

    public void ToggleFlipX(bool enabled)
    {
        _playerController = _diContainer.ResolveId<PlayerInputController>(playerindex);
        _playerController.spriteRenderer.flipX = enabled;
    }

    public void ToggleCanLoseLives(bool enabled)
    {
        GetPlayer(playerindex);
        _playerController.entity.properties.GetObjectOfType<Damageable>().lowerHealthOnDamageRecieved = enabled;
    }

    public void TogglePlatformSnap(bool enabled)
    {
        GetPlayer(playerindex);
        _playerController.entity.properties.GetObjectOfType<CharacterMovementController>().settings.allowPlatformSnapping = enabled;
    }

    /// <summary>
    /// Sets the ability flag and the star's visibility together, and starts or stops the ready
    /// effect to match.
    /// </summary>
    public void ToggleStarAbility(bool enabled)
    {
        GetPlayer(playerindex);
        _playerController.hasStarAbility = enabled;
        _playerController.entity.properties.GetObjectOfType<ShadowStarAbility>().allowStarToBeVisible = enabled;
        if(enabled)
        {
            _playerController.characterRenderer.StartStarReadyEffect();
        }
        else
        {
            _playerController.characterRenderer.StopStarReadyEffect();
        }
    }
    
    public void SetPlayerInputMap(string mapName)
    {
        if (!GetPlayer(playerindex))
            return;
        
        // The controller is notified only after the action map has switched.
        _playerController.entity.properties.GetObjectOfType<PlayerInput>().SwitchCurrentActionMap(mapName);
        _playerController.OnInputMapChangedCallback();
    }

    public void SetPlayerIdleAnimationAsStand()
    {
        if (!GetPlayer(playerindex))
            return;

        // Changes the controller's idle animation name, which PlayIdleAnimation reads.
        _playerController.idleAnimationName = "stand";
    }

    public void SetPlayerAsSerious()
    {
        GetPlayer(playerindex);
        // Swaps the renderer's idle, run and jump-end animations for their serious variants; other
        // animations are left unchanged.
        _playerController.characterRenderer.idleAnimationName = "standSerious";
        _playerController.characterRenderer.runAnimationName = "runSerious";
        _playerController.characterRenderer.jumpEndAnimationName = "jumpSerious";
    }

    public void SetAnimation(string animationName)
    {
        if (!GetPlayer(playerindex))
            return;
        
        _playerController.animationSystem.SetAnimationByName(animationName);
    }

    public void PlayIdleAnimation()
    {
        if (!GetPlayer(playerindex))
            return;
        
        // Leaves the current animation alone while input is disabled, unless the stage is a
        // desktop stage.
        if(_playerController.inputEnabled == false && _storyModeManager.currentStage.isDesktopStage == false)
            return;

        _playerController.characterRenderer.animationSystem.SetAnimationByName(_playerController.idleAnimationName);
    }
    
    public void EnableStarAbility()
    {
        if (!GetPlayer(playerindex))
            return;

        _playerController.hasStarAbility = true;
        // Also records the ability in the dialogue variable storage so that dialogue can test
        // $hasStarAbility.
        _dialogueRunner.variableStorage.SetValue("$hasStarAbility", true);

        _settingsManager.EnableStarRebindButton();

        ShadowStarAbility starAbility = _playerController.entity.properties.GetObjectOfType<ShadowStarAbility>();
        starAbility.CreateStar();
        
        // aimAtCursor is true only when the saved starAimType equals the mouse control type.
        // Sensitivity is also copied from the saved settings.
        starAbility.aimAtCursor = _saveManager.currentSettingsData.starAimType == (int)SettingsManager.StarControlType.mouse;
        starAbility.cursorMoveSettingsMultiplier = _saveManager.currentSettingsData.aimSensitivity;
    }

    public void Jump()
    {
        if (!GetPlayer(playerindex))
            return;
        
        _playerController.Jump();
    }
    
    public void DashUp()
    {
        if (!GetPlayer(playerindex))
            return;
        
        _playerController.entity.properties.GetObjectOfType<Dasher>().Dash(Vector2.up);
    }
    
    public void ResetPlayerLives()
    {
        _storyModeManager.ResetPlayerLives();
    }
    
    public PlayerInputController GetPlayer()
    {
        GetPlayer(0);
        return _playerController;
    }

    /// <summary>
    /// Resolves the controller bound to playerIndex and the single LivesUICounter, and caches both
    /// in fields that the calling command reads next.
    /// </summary>
    private bool GetPlayer(int playerIndex)
    {
        _playerController = _diContainer.ResolveId<PlayerInputController>(playerIndex);
        _playerLivesUICounter = _diContainer.Resolve<LivesUICounter>();
        return true;
    }

    public void DetachPlatform()
    {
        GetPlayer(playerindex);
        // Unparents the player and notifies the platform through
        // PlatformAttachable.DeattachPlatform.
        _playerController.characterMovementController.platformAttachable.DeattachPlatform();
    }
}
