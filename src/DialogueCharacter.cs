/*
 * Passes this character to the injected dialogue UI router once injection has filled that field,
 * and removes it again on disable. Sprite entries are indexed by lowercased name, so portrait,
 * overlay and talk sound lookups ignore case. It also moves the character: a hop-walk toward an x
 * position with a hop sound per hop, and looping jumps that StopJumping ends by easing to the
 * stored target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Zenject;

public class DialogueCharacter : MonoBehaviour {

	[Serializable] 
	public class DialogueCharacterData {
		public string name;
		public Sprite portraitSprite;
		public Sprite overlaySprite;
		public AudioClip talkSound;
	}

	[Header("Settings")]
	public string setName;
	public string displayName;
	public DialogueCharacterData[] spritesData;
	public Dictionary<string, DialogueCharacterData> spritesDictionary = new Dictionary<string, DialogueCharacterData>();
	public AudioClip talkSound;
	public AudioClip hopSound;
	public DirectionComponent directionComponent;

	[Header("Components")]
	public AnimationSystem characterAnimationSystem;
	public PlayerInputController playerController;
	
	[Inject]
	private YarnDialogueUIRouter _dialogueUI;

	[Inject]
	private AudioManager _audioManager;

	private Sequence jumpTween;
	private Vector3 jumpTargetPos;
	private float jumpTime;

	private void OnEnable() {
		StartCoroutine(WaitForInject());
	}

	/// <summary>
	/// Polls once per frame because injection may not be done when OnEnable runs;
	/// AddDialogueCharacter dereferences the router, so calling it earlier would throw.
	/// </summary>
	private IEnumerator WaitForInject() {
		while (_dialogueUI == null) {
			yield return null;
		}
		
        AddDialogueCharacter();
	}

	private void OnDisable() {
		RemoveDialogueCharacter();
	}

	public void SetCharacterAnimation(string animationName, bool alsoSetDefaultIsleAnimation = false) {
		if (characterAnimationSystem && characterAnimationSystem.ContainsAnimation(animationName)) {
			characterAnimationSystem.animator.enabled = true;
			characterAnimationSystem.SetAnimationByName(animationName);

			if (alsoSetDefaultIsleAnimation && playerController != null) {
				playerController.idleAnimationName = animationName;
			}
		}
	}
	
	/// <summary>
	/// The dictionary is built only while empty, so re-enabling keeps it; ReplaceSpriteData is the
	/// path that rebuilds it.
	/// </summary>
	public void AddDialogueCharacter() {
		if (spritesDictionary.Count == 0) {
			RegisterSpriteData();
		}
		_dialogueUI.AddDialogueCharacter(this);
	}

	public void ReplaceSpriteData(DialogueCharacterData[] newSpriteData) {
		spritesData = newSpriteData;
		RegisterSpriteData();
	}
	
	private void RegisterSpriteData() {
		spritesDictionary.Clear();
		foreach (var sprite in spritesData) {
			// Names must be unique ignoring case: Add throws on a repeated key, so entries named
			// Happy and happy cannot coexist.
			spritesDictionary.Add(sprite.name.ToLower(), sprite);
		}
	}

	public void RemoveDialogueCharacter() {
		_dialogueUI?.RemoveDialogueCharacter(this);
	}

	public (Tween, Tween) MoveCharacter(float xPos, bool reverseDir = false, float speed = 5f, float jumpTime = 0.25f, Action onComplete = null) {
		// Uses the first sprite renderer, falling back to the first generic renderer; one of the
		// two arrays must be non-empty.
		var spriteRenderer = (characterAnimationSystem.spriteRenderers.Length > 0) ?
			characterAnimationSystem.spriteRenderers[0] : characterAnimationSystem.renderers[0];
		return ShinobiUtility.HopWalkSpeedBased(transform, spriteRenderer, xPos, reverseDir, speed, jumpTime, Ease.Linear, onComplete,
			() => {
				if (hopSound != null) {
					_audioManager.PlaySoundOneShot(hopSound, 0.7f);
				}
			});
	}

	public void Jump(Vector3 pos, float jumpPower, int loops, float jumpTime = 0.25f, float startDelay = 0f) {
		// Target and time are stored before StopJumping runs, so a running jump is killed and its
		// settle move heads to the new position.
		this.jumpTargetPos = pos;
		this.jumpTime = jumpTime;
		StopJumping();
		jumpTween = characterAnimationSystem.transform.DOJump(pos, jumpPower, 1, jumpTime).SetLoops(loops).SetDelay(startDelay).SetLink(characterAnimationSystem.gameObject);
	}

	public void StopJumping() {
		if (jumpTween == null) {
			return;
		}

		jumpTween.Kill();
		// Settles in half the jump time, e.g. 0.25 gives 0.125 seconds; jumpTween is not cleared,
		// so a later call repeats this move.
		characterAnimationSystem.transform.DOMove(jumpTargetPos, jumpTime * 0.5f).SetEase(Ease.Linear).SetLink(characterAnimationSystem.gameObject);
	}
}
