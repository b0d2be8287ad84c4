using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class PlayerInputController : MonoBehaviour
{
	[Header("Components")]
	public Entity entity;
	public CharacterMovementController characterMovementController;
	public CharacterRenderer characterRenderer;
	public PlayerDeathSequence playerDeathSequence;

	public bool hasStarAbility;

	[SerializeField]
	private Dasher _dasher;

	[SerializeField]
	private ShadowStarAbility _shadowStarAbility;

	[SerializeField]
	private Interactor _interactor;

	[SerializeField]
	private InputAction dashInputAction;

	public PlatformAttachable platformAttachable;

	public UnityEvent<string> onInputMapChanged;
	
	
	
	[Inject, HideInInspector] public DiContainer diContainer;
	[Inject, HideInInspector] public TimeManager timeManager;
	


	#region Properties
	public SpriteRenderer spriteRenderer => characterRenderer.mainSpriteRenderer;
	public AnimationSystem animationSystem => characterRenderer.animationSystem;
	public Rigidbody2D rigidbody => characterMovementController.rigidbody;
	public Vector2 velocity
	{
		get => characterMovementController.velocity;
		set => characterMovementController.velocity = value;
	}

	public Vector2 speedMultiplier
	{
		get => characterMovementController.speedMultiplier;
		set => characterMovementController.speedMultiplier = value;
	}

	public bool canProcessCollision
	{
		get => characterMovementController.canProcessCollision;
		set => characterMovementController.canProcessCollision = value;
	}

	public bool canSetAnimations
	{
		get => characterRenderer.canSetAnimations;
		set => characterRenderer.canSetAnimations = value;
	}
	public string idleAnimationName
	{
		get => characterRenderer.idleAnimationName;
		set => characterRenderer.idleAnimationName = value;
	}

	public bool blockHorizontalInput { get; set; } = false;

	public bool canStopJumping { get; set; } = false;

	public InputDeviceType lastInputDeviceType { get; private set; } = InputDeviceType.keyboard;

	private bool _inputEnabled = true;

	public bool inputEnabled
	{
		get => _inputEnabled;
		set
		{
			_inputEnabled = value;
			characterRenderer.allowDashEffect = value;

			if (_inputEnabled)
			{
				PlayerInput playerInput = entity.properties.GetObjectOfType<PlayerInput>();

				if (playerInput != null)
				{
					if (playerInput.currentActionMap.name == "Player" && _dasher.numberOfDashesLeft > 0)
					{
						characterRenderer.StartDashReadyEffect();

						if (hasStarAbility)
						{
							characterRenderer.StartStarReadyEffect();
							_shadowStarAbility.allowStarToBeVisible = true;
						}
					}
				}

				characterMovementController.inputDirection = _storedInputDirection;
			}
			else
			{
				_storedInputDirection = Vector2.zero;
				characterRenderer.StopDashReadyEffect();
				characterRenderer.StopStarReadyEffect();
				entity.properties.GetObjectOfType<DashTrailRenderer>().GetComponent<TrailRenderer>()
					.Clear(); // in case currently dashing

				//^ clear the trail beacuse, when it restores visibility,
				//it has an unwanted trail, that doesn't desired

				_shadowStarAbility.allowStarToBeVisible = false;

				ResetInput();
			}
		}
	}

	public bool jumpButtonPresesd { get; private set; } = false;

	public InputActionPhase jumpButtonPhase { get; private set; }
	public bool dashButtonPressed { get; private set; } = false;

	public bool dashButtonPressedThisFrame { get; private set; } = false;
	#endregion



	private void Awake()
	{
		if (isActiveAndEnabled && characterRenderer.animationSystem.spriteRenderers[1].gameObject.activeInHierarchy)
		{
			StartCoroutine(FixClownNoseBug());
		}

		_shadowStarLerpValue_Keyboard = _shadowStarAbility.starAimLerpValue;
		_shadowStarLerpValue_Controller = _shadowStarLerpValue_Keyboard * 3;
	}

	private void Start()
	{
		if (hasStarAbility) _shadowStarAbility.CreateStar();

		entity.properties.GetObjectOfType<Damageable>().onDamaageReceived.AddListener(
			(Damageable damageable, DamageData damageData) =>
			{
				_shadowStarAbility.CancelPrepration(true);
				_shadowStarAbility.RetrieveStar();
			});
	}

	private IEnumerator FixClownNoseBug()
	{
        // Wait 1 frame so game can initialize
		yield return null;

		RuntimeAnimatorController anim1 =
			characterRenderer.animationSystem.animator.runtimeAnimatorController;

		RuntimeAnimatorController anim2 =
			characterRenderer.animationSystem.spriteRenderers[1].GetComponent<Animator>()
				.runtimeAnimatorController;

		characterRenderer.animationSystem.animator.runtimeAnimatorController = null;

		// Remove animation controllers
		characterRenderer.animationSystem.spriteRenderers[1].GetComponent<Animator>()
			.runtimeAnimatorController = null;

        // Wait 1 frame so animation controllers get removed
		yield return null;

		//on next frame, reassign animation controllers
		if (characterRenderer.animationSystem.spriteRenderers[1].GetComponent<Animator>()
			    .runtimeAnimatorController == null)
		{
			characterRenderer.animationSystem.spriteRenderers[1].GetComponent<Animator>()
				.runtimeAnimatorController = anim2;
		}

		if (characterRenderer.animationSystem.animator.runtimeAnimatorController == null)
		{
			characterRenderer.animationSystem.animator.runtimeAnimatorController = anim1;
		}
		else
		{
			characterRenderer.animationSystem.spriteRenderers[1].GetComponent<Animator>()
				.Play(characterRenderer.animationSystem.currentAnimation);
		}
	}

	private void Update()
	{
		ExecuteJumpIfAllowed();

		dashButtonPressedThisFrame = dashInputAction.WasPressedThisFrame();
	}

	private void FixedUpdate()
	{
		if (_shadowStarAbility.isLowGravity)
		{
			Vector2 lowGravityVelocity = characterMovementController.velocity;
			lowGravityVelocity.y = Mathf.Max(-0.5f, lowGravityVelocity.y);
			lowGravityVelocity.x = 0;
			characterMovementController.velocity = lowGravityVelocity;
			characterMovementController.rigidbody.velocity = lowGravityVelocity;
			return;
		}

		if (platformAttachable.isOnGround == false
		    && inputEnabled
		    && characterMovementController.inputDirection.y < 0
		    && jumpButtonPresesd == false
		    && dashButtonPressed == false)
		{
			characterMovementController.SetGravityAsStrong();
			return;
		}

		characterMovementController.SetGravityAsNormal();
	}
	
	private Vector2 _storedInputDirection;

    //this could get called multiple times per fame if actions are bound to multiple keys
	public void ResetInput()
	{
		jumpButtonPhase = InputActionPhase.Waiting;
		jumpButtonPresesd = false;
		characterMovementController.inputDirection = Vector2.zero;
		dashButtonPressed = false;
	}

    /// <summary>
    /// Handles jump from keyboard and other types of devices in player action map
    /// </summary>
    /// <param name="callbackContext"></param>
	public void HandleJumpInput(InputAction.CallbackContext callbackContext)
	{
		if (enabled == false)
		{
			return;
		}

		jumpButtonPhase = callbackContext.phase;
		jumpButtonPresesd = callbackContext.ReadValueAsButton();

		SetLastInputDeviceType(callbackContext);
		ExecuteJumpIfAllowed();
	}

	/// <summary>
	/// Called from both evevnt system (ui) and from player control system
	/// </summary>
	/// <param name="callbackContext"></param>
	public void HandleStarAbilityInput(InputAction.CallbackContext callbackContext)
	{
		if (enabled == false
		    || inputEnabled == false // UI
		    || hasStarAbility == false
		    || callbackContext.phase != InputActionPhase.Performed
		    || playerDeathSequence.isDying) return;

		SetLastInputDeviceType(callbackContext);

		_shadowStarAbility.UseAbility();
	}

	public void HandleInteractInput(InputAction.CallbackContext callbackContext)
	{
		if (enabled == false)
		{
			return;
		}

		if (callbackContext.phase != InputActionPhase.Performed) return;
		if (platformAttachable.isOnGround == false) return;

		SetLastInputDeviceType(callbackContext);

		_interactor.Interact();
	}

	private void ExecuteJumpIfAllowed()
	{
		if (inputEnabled
		    && Time.timeScale != 0
		    && jumpButtonPresesd
		    && characterMovementController.isJumping == false
		    && playerDeathSequence.isDying == false)
		{
			if (hasStarAbility && _shadowStarAbility.abilityState == ShadowStarAbility.AbilityState.preparingShot)
			{
				_shadowStarAbility.CancelPrepration(true);
				_shadowStarAbility.ResetNumberofUses(false);
			}

			_shadowStarAbility.ForceStarToCollideWithPlayerIfStarIsInTheAir(); //make player collide with star

			Jump();
		}
	}

	public void HandleMouseMove(InputAction.CallbackContext callbackContext)
	{
		if (enabled == false)
		{
			return;
		}

		if (_shadowStarAbility.aimAtCursor)
		{
			_shadowStarAbility.MoveCursorBy(callbackContext.ReadValue<Vector2>());
		}
	}

	private void SetLastInputDeviceType(InputAction.CallbackContext callbackContext)
	{
		lastInputDeviceType =
			callbackContext.control.device.name.StartsWith("Keyboard") ? InputDeviceType.keyboard : InputDeviceType.controller;

		_shadowStarAbility.snapVerticalAim = lastInputDeviceType == InputDeviceType.keyboard;
	}

    /// <summary>
    /// Handles move from keyboard and other types of devices in player action map
    /// </summary>
    /// <param name="callbackContext"></param>
    public void HandleMoveInput(InputAction.CallbackContext callbackContext)
	{
		if (enabled == false)
		{
            //clear input if controller doesn't exists
            characterMovementController.inputDirection = Vector2.zero;

			return;
		}

		if (inputEnabled == false)
		{
			_storedInputDirection = callbackContext.ReadValue<Vector2>();

			return; //if player input is disabled, store input, and don't follow it
		}

        // otherwise...

		characterMovementController.inputDirection = callbackContext.ReadValue<Vector2>();    //pass input direction
		SetLastInputDeviceType(callbackContext);

		if (blockHorizontalInput && characterMovementController.inputDirection.x != 0)
			characterMovementController.inputDirection = new Vector2(0, characterMovementController.inputDirection.y);
	}

	public void HandleDashInput(InputAction.CallbackContext callbackContext)
	{
		StartCoroutine(_HandleDashInput(callbackContext));
	}

	public IEnumerator _HandleDashInput(InputAction.CallbackContext callbackContext)
	{
		if (enabled == false)
		{
			yield break;
		}

		dashButtonPressed = callbackContext.ReadValueAsButton();

		SetLastInputDeviceType(callbackContext);

		if (inputEnabled
		    && Time.timeScale != 0
		    && dashButtonPressed
		    && callbackContext.started
		    && playerDeathSequence.isDying == false
		    && _dasher.isDashing == false
		    && _dasher.numberOfDashesLeft > 0
		   )
		{
			if (characterMovementController.inputDirection.x != 0
			    && characterMovementController.inputDirection.y != 0)
				//if input direction x is not zero, and similarly y, previous dash code likes to get confused
				//we use this to fix this specific edge-case 
			{
				Dash();
			}
			else
			{
				//"CoyoteTime"
				//wait a few frames for input direction to set itself
				//this is necessary, when pressing direct up/down/side/side...
				//input for some reason is 1 frame later, when changing single axis

				//this will make "dash while standing still" a bit off, but this bug is significantly rarer
				//than just changing and dashing

				//-> this will make dashing(downwards and upwards) a bit more forgiving
				//(maybe too forgiving...)
				//also fixes "neutral-to-positive input lag"
				for (float timePassed = 0; timePassed < 0.06f; timePassed += Time.deltaTime)
				{
					rigidbody.velocity = Vector2.zero;
                    yield return null;
				}

				//if still standing still, just dash to side, or something
				if (characterMovementController.inputDirection != Vector2.zero)
				{
					Dash();
				}
				else if(blockHorizontalInput == false) 
				{
					characterMovementController.inputDirection =
						new Vector2(spriteRenderer.flipX ? -1 : 1, 0);
					Dash();
					characterMovementController.inputDirection = Vector2.zero;
				}
			}
		}
	}

	private void Dash()
	{
		if (characterMovementController.inputDirection.y != 0)
		{
			platformAttachable.DeattachPlatform();
		}

		_dasher.Dash(characterMovementController.inputDirection.normalized);
		canStopJumping = false;

		if (hasStarAbility && _shadowStarAbility.abilityState == ShadowStarAbility.AbilityState.preparingShot)
		{
			_shadowStarAbility.CancelPrepration(true);
			_shadowStarAbility.ResetNumberofUses(false);

			if (characterMovementController.platformAttachable.isOnGround)
			{
				characterRenderer.SetAnimation(characterRenderer.runAnimationName);
				StartCoroutine(DelayedGroundIdleAnim());
			}
		}

		_shadowStarAbility.ForceStarToCollideWithPlayerIfStarIsInTheAir();
	}

	private IEnumerator DelayedGroundIdleAnim()
	{
		for (int i = 0; i < 5; i++)
		{
			yield return null;
		}

		if (characterMovementController.platformAttachable.isOnGround)
		{
			characterRenderer.SetIdleAnimation();
		}
	}

	public void Jump()
	{
		characterMovementController.Jump(characterMovementController.settings.jumpSpeed);
	}

	public void SmallJump()
	{
		characterMovementController.Jump(characterMovementController.settings.jumpSpeed * 0.8f);
	}
	
	public void OnInputMapChangedCallback()
    {
	    if (entity.properties.GetObjectOfType<PlayerInput>().currentActionMap.name == "UI")
        {
            //if player was cancelling jump in beggining, reset anim
            if (_shadowStarAbility.abilityState == ShadowStarAbility.AbilityState.preparingShot
                && characterMovementController.platformAttachable.isOnGround)
            {
	            characterRenderer.animationSystem.SetAnimationByName(characterRenderer.idleAnimationName);
            }

            characterRenderer.StopDashReadyEffect();
            characterRenderer.StopStarReadyEffect();
        }else
	    {
		    //simulate starting
		    if (inputEnabled)
		    {
			    if (_dasher.numberOfDashesLeft > 0)
			    {
				    characterRenderer.StartDashReadyEffect();
			    }
			    
			    if (hasStarAbility)
			    {
				    characterRenderer.StartStarReadyEffect();
				    _shadowStarAbility.allowStarToBeVisible = true;
			    }
		    }
		    
	    }

		onInputMapChanged.Invoke(entity.properties.GetObjectOfType<PlayerInput>().currentActionMap.name);
	}

    
	public void SetAnimationIfInputIsEnabledAndIsAlive(string animationName)
	{
		if (inputEnabled
		    && entity.properties.GetObjectOfType<PlayerDeathSequence>().isDying == false)
		{
			characterRenderer.ForceSetAnimation(animationName);
		}
	}
	
	
	public void TogglePlayerPhysicsAndAnimation(bool toggle)
	{
		characterMovementController.enabled = toggle;
		characterRenderer.canSetAnimations = toggle;
		rigidbody.isKinematic = !toggle;
		if (toggle == false)
		{
            rigidbody.velocity = Vector2.zero;
        }
	}

	[Serializable]
	public class PlayerControllerSettings
	{
		[Header("Movement")]
		public float movementAcceleration;
		public float groundMovementDeacceleration;
		public float airMovementDeacceleration;
		public float movementSpeed;

		[Header("Misc")]
		public float jumpSpeed;
		public float rotateSpeed;

		[Header("Gravity")]
		public float minGravity = 0.75f;
		public float maxDownwardsGravity = 3.5f;
		public float maxUpwardsGravity = 3.5f;
	}

	public enum InputDeviceType
	{
		keyboard,
		controller
	}

	#region Star Aim

	/// <summary>
	/// For star abilities...
	/// </summary>
	private float _shadowStarLerpValue_Keyboard = 5;

	/// <summary>
	/// For star abilities...
	/// </summary>
	private float _shadowStarLerpValue_Controller = 5;

	#endregion
}
