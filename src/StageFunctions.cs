using System;
using System.Collections;
using UnityEngine;
using Zenject;
using Debug         = UnityEngine.Debug;
using YarnDialogue  = Yarn.Unity.DialogueRunner;
using Random        = UnityEngine.Random;

/// <summary>
/// Base class for stage scripts. Zenject injects the shared services, and each subclass implements
/// InitializeStage as a coroutine keyed by an entry index. It provides helpers to switch to the
/// free desktop state, to place the player on the ground found by a raycast, and to jump a
/// character to a spot with sounds and animation.
/// </summary>
public abstract class StageFunctions : MonoBehaviour
{
    [SerializeField] protected AudioClip _jumpSFX;
    [SerializeField] protected AudioClip _landSFX;

    [Inject] protected ScreenEffectsManager _screenEffectsManager;
    [Inject] protected PlayerInputController _player;
    [Inject] protected YarnDialogue _dialogueRunner;
    [Inject] protected VirtualDesktopManager _virtualDesktopManager;
    [Inject] protected SaveManager _saveManager;
    [Inject] protected YarnDialogueUIRouter  _dialogueRouter;
    [Inject] protected AudioManager _audioManager;
    [Inject] protected StoryModeManager _storyModeManager;

    public YarnDialogueUIRouter dialogueUI
    {
        // The cast throws InvalidCastException if the runner's dialogueUI is not a
        // YarnDialogueUIRouter.
        get => (YarnDialogueUIRouter) _dialogueRunner.dialogueUI;
    }

    public DialogueBubble dialogueBubble
    {
        get => dialogueUI.dialogueBubble;
    }

    public abstract IEnumerator InitializeStage(int entryIndex);

    public void DissolveScreen()
    {
        _screenEffectsManager.DissolveScreen();
    }

    public void PlayFreeState()
    {
        // Enables the character menu and the small dialogue UI, then applies the free state stored
        // in the current save.
        _player.entity.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu = true;

        dialogueUI.useSmallDialogueUI = true;
        
        _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.freeState, true);
    }

    public void PlaceLumi()
    {
        _player.canProcessCollision = true;

        dialogueBubble.transformToFollow                = _player.transform;

        _player.characterMovementController.rigidbody.isKinematic = false;
        _player.characterMovementController.rigidbody.position = new Vector3(0, 0, 10);

        PlaceTransformOnBottomCollider(_player.transform);

        _player.characterRenderer.canSetAnimations = false;
        _player.characterRenderer.SetIdleAnimation();
    }

    public void PlaceTransformOnBottomCollider(Transform transformToPlace)
    {
        // Casts straight down from (0, -1) and places the transform 0.1 above the hit, with z
        // becoming 0. If nothing is hit, the hit point is the zero vector, so the transform lands
        // at (0, 0.1).
        RaycastHit2D raycast = Physics2D.Raycast(new Vector3(0, -1), Vector2.down);

        transformToPlace.position = raycast.point + new Vector2(0, 0.1f);
    }

    public Vector3 GetColliderUnderLumi()
    {
        // Uses the same ray as PlaceTransformOnBottomCollider but with a 0.025 offset; the result
        // has z = 0.
        RaycastHit2D raycast = Physics2D.Raycast(new Vector3(0, -1), Vector2.down);

        return raycast.point + new Vector2(0, 0.025f);
    }

    protected IEnumerator JumpToDesignatedSpot(CharacterMovementController characterMovementController,
        CharacterRenderer characterRenderer,
        string jumpAnimation,
        Vector2 targetPos,
        bool flipX)
    {
		// The jump is skipped when x matches exactly and y is within 0.2. For example, from (3,
		// 1.1) to (3, 1.0) nothing happens, while any x difference triggers a jump.
		if (characterMovementController.transform.position.x != targetPos.x || Mathf.Abs(characterMovementController.transform.position.y - targetPos.y) > 0.2f)
		{
			bool wasCharacterMovementControllerEnabled = characterMovementController.enabled;
			// The controller is disabled and the body made kinematic so that movement code and
			// physics don't fight the arc tween.
			characterMovementController.enabled = false;
			characterMovementController.rigidbody.isKinematic = true;

			float jumpTime = 1.0f;

			_audioManager.PlaySoundOneShot(_jumpSFX, 0.7f);
			ShinobiUtility.JumpObjectInArc(characterMovementController.transform,
				targetPos,
				1.0f,
				jumpTime,
				AnimationCurve.EaseInOut(0, 0, 1, 1));

			characterRenderer.animationSystem.SetAnimationByName(jumpAnimation);

			// Waits the same jumpTime passed to the tween, so the landing steps run when the arc
			// finishes.
			yield return new WaitForSeconds(jumpTime);

			characterRenderer.mainSpriteRenderer.flipX = flipX;

			_audioManager.PlaySoundOneShot(_landSFX, 0.7f);

			// One extra frame passes before control is restored.
			yield return null;

			characterMovementController.enabled = wasCharacterMovementControllerEnabled;
			// Physics is restored only if the controller was enabled before; a controller that was
			// disabled leaves the body kinematic.
			characterMovementController.rigidbody.isKinematic = !wasCharacterMovementControllerEnabled;
		}
	}
}
