/*
 * Routes Input System callbacks to the movement controller, the dasher and the shadow star
 * ability. Each handler checks whether the component is enabled, whether the player is dying and
 * whether input is enabled. While input is disabled, movement callbacks are stored instead of
 * applied, and the stored direction is restored when input is enabled again. Re-enabling input
 * also restarts the ready effects when the "Player" action map is active and dashes remain.
 * OnDeath decrements the injected lives counter only for damageables that lower health.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

public class SpacePlayerInputController : MonoBehaviour
{
    [Header("References")]
    public SpaceCharacterMovementController _movementController;
    public SpaceShadowStarAbility _shadowStarAbility;
    public Dasher _dasher;
    public SpaceCharacterRenderer characterRenderer;
    public Entity entity;

    public PlayerDeathSequenceBase deathSEquence;
    [Inject] LivesUICounter _livesUICounter;

    public bool dashButtonPressed { get; private set; }
    public bool dashButtonPressedThisFrame { get; private set; }

    private bool _inputEnabled = true;

    private Vector2 _storedInputDirection;

    public bool inputEnabled {
        get
        {
            return _inputEnabled;
        }
        set
        {
            // Turning input off clears the stored direction. Any move callbacks that arrive while
            // it is off then overwrite it, and the last one is applied when input is turned back
            // on.
            _inputEnabled = value;

            if (_inputEnabled)
            {
                if (entity.properties.GetObjectOfType<UnityEngine.InputSystem.PlayerInput>().currentActionMap.name == "Player" && _dasher.numberOfDashesLeft > 0)
                {
                    characterRenderer.StartDashReadyEffect();
                    characterRenderer.StartStarReadyEffect();
                    _shadowStarAbility.allowStarToBeVisible = true;
                }

                _movementController.inputDirection = _storedInputDirection;
            }
            else
            {
                _storedInputDirection = Vector2.zero;
                _shadowStarAbility.allowStarToBeVisible = false;
                // This zeroes the live direction and the dash flag, so a held button or stick does
                // not carry over.
                ResetInput();
            }
        }
    }

    void Start()
    {
        _shadowStarAbility.CreateStar();
    }

    public void ResetInput()
    {
        _movementController.inputDirection = Vector2.zero;
        dashButtonPressed = false;
    }

    public void HandleMoveInput(InputAction.CallbackContext callbackContext)
    {
        if (!this.enabled || deathSEquence.isDying)
        {
            // While dying, or while this component is disabled, movement is forced to zero and
            // nothing is stored.
            _movementController.inputDirection = Vector2.zero;
            return;
        }
        else
        {
            if (!inputEnabled)
            {
                _storedInputDirection = callbackContext.ReadValue<Vector2>();
            }
            else
            {
                _movementController.inputDirection = callbackContext.ReadValue<Vector2>();
            }
        }
    }

    public void HandleDashInput(InputAction.CallbackContext callbackContext)
    {
        if (!this.enabled) { return; }

        // The pressed state is updated before the checks, so it follows the button even when no
        // dash happens.
        dashButtonPressed = callbackContext.ReadValueAsButton();

        // A dash fires only on the started phase of a press, when the game is not paused, no dash
        // is running, the player is alive, a dash is left and a direction is held.
        if(inputEnabled && Time.timeScale != 0 && dashButtonPressed && callbackContext.started && !_dasher.isDashing && !deathSEquence.isDying && _dasher.numberOfDashesLeft > 0 && _movementController.inputDirection != Vector2.zero)
        {
            // The direction is normalized, so diagonal input (1, 1) dashes along (0.707, 0.707) at
            // the same length as a straight dash.
            _dasher.Dash(_movementController.inputDirection.normalized);

            // Dashing cancels a shot being prepared and resets the ability's uses.
            if(_shadowStarAbility.abilityState == SpaceShadowStarAbility.AbilityState.preparingShot)
            {
                _shadowStarAbility.CancelPrepration(true);
                _shadowStarAbility.ResetNumberofUses(false);
            }

            _shadowStarAbility.ForceStarToCollideWithPlayerIfStarIsInTheAir();
        }
    }

    public void HandleStarAbilityInput(InputAction.CallbackContext callbackContext)
    {
        // Only the Performed phase passes, so each press triggers the ability once rather than
        // also on its started and canceled callbacks.
        if (!this.enabled || deathSEquence.isDying || !inputEnabled || callbackContext.phase != InputActionPhase.Performed) { return; }

        _shadowStarAbility.UseAbility();
    }

    public void HandleMouseMove(InputAction.CallbackContext callbackContext)
    {
        if (!this.enabled) { return; }

        if (_shadowStarAbility.aimAtCursor)
        {
            // Mouse deltas reach the star's cursor only while it aims at the cursor.
            _shadowStarAbility.MoveCursorBy(callbackContext.ReadValue<Vector2>());
        }
    }

    public void OnDeath()
    {
        if(entity.properties.GetObjectOfType<Damageable>().lowerHealthOnDamageRecieved)
        {
            _livesUICounter.lives--;
        }
    }   
}
