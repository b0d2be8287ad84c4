/*
 * Plays a scripted cutscene around a dialogue. Run registers Yarn commands on the stage and leaves
 * desktop mode. It then hides and parks the player and waits for the stage to provide a dog, which
 * it puts to sleep at the bed point. Finally it starts the first dialogue node from a fade
 * callback. The dialogue then drives the scene through the registered commands. Commands that take
 * onComplete call it when their coroutine or tween sequence ends. FinishDogMemory restores desktop
 * mode and control of the player and dog, then deactivates this object. That fires OnDisable,
 * which destroys the spawned bones and restores the player's talk sound saved in Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class SecretDogMemoryCutscene : MonoBehaviour
{
	[SerializeField]
	private IdleStageFunctions _stageFunctions;

	[SerializeField]
	private Stage _stage;

	[SerializeField]
	private Transform _bedRestPoint;

	[SerializeField]
	private StartDialogue _dogMemoryDialogue;

	[SerializeField]
	private Animator _doorAnimator;

	[SerializeField]
	private CinemachineVirtualCamera _zoomInVirtualCamera;

	[SerializeField]
	private CinemachineVirtualCamera _regularZoomVirtualCamera;

	[SerializeField]
	private CinemachineVirtualCamera _boneZoomVirtualCamera;

	[SerializeField]
	private Camera desktopCamera;

	[SerializeField]
	private Camera roomCamera;

	[SerializeField]
	private AudioClip _doorOpensSFX;

	[SerializeField]
	private AudioClip _jumpSFX;

	[SerializeField]
	private AudioClip _landSFX;

	[SerializeField]
	private AudioClip _wakeUpSFX;

	[SerializeField]
	private AudioClip _smolLumiVoice;

	[SerializeField]
	private AudioClip _boneSpawnSFX;

	[SerializeField]
	private AudioClip _holyLoopSFX;

	[SerializeField]
	private AudioClip _fezAngelicSFX;

	[SerializeField]
	private AudioClip _glitchSFX;

	[SerializeField]
	private AudioClip _dogMusic;

	[SerializeField]
	private Rigidbody2D _bonePrefab;

	[Inject]
	private ScreenEffectsManager _screenEffectsManager;

	[Inject]
	private DiContainer _diContainer;

	[Inject]
	private VirtualDesktopManager _virtualDesktopManager;

	[Inject]
	private MetaMenu _metaMenu;

	[Inject]
	private YarnDialogueUIRouter _yarnDialogueUIRouter;

	[Inject]
	private AudioManager _audioManager;

	[Inject]
	private IGameStoreService _gameStore;

	private PlayerInputController _player;

	private CharacterRenderer _dog;

	private AudioClip _lumiVoice;

	private AudioManager.Channel _holyLoopChannel;

	/// <summary>
	/// Every bone spawned by BoneRain is queued here so OnDisable can destroy it.
	/// </summary>
	private Queue<Rigidbody2D> bones = new Queue<Rigidbody2D>();

	private void OnDisable()
	{
		// Destroyed objects compare equal to null in Unity, so bones already gone are skipped.
		while (bones.Count > 0)
		{
			Rigidbody2D r2d = bones.Dequeue();
			if (r2d != null)
			{
				Destroy(r2d.gameObject);
			}
		}
		// Puts back the talk sound that Run saved in _lumiVoice before swapping in the small
		// voice.
		_player.entity.properties.GetObjectOfType<DialogueCharacter>().talkSound = _lumiVoice;
	}

	public void Run()
	{
		StartCoroutine(_Run());
	}

	public IEnumerator _Run()
	{
		_stage.AddYarnCommand("EnterLumi", EnterLumi);
		_stage.AddYarnCommand("DogWakeup", DogWakeup);
		_stage.AddYarnCommand("DogZoom", DogZoom);
		_stage.AddYarnCommand("RegularRoomZoom", RegularRoomZoom);
		_stage.AddYarnCommand("FinishDogMemory", FinishDogMemory);
		_stage.AddYarnCommand("BoneZoom", BoneZoom);
		_stage.AddYarnCommand("BoneRain", BoneRain);
		_virtualDesktopManager.ExitDesktopMode();
		_stage.isDesktopStage = false;
		if (_metaMenu.isOpen)
		{
			_metaMenu.CloseMenuInstant();
		}
		_player = _diContainer.Resolve<PlayerInputController>();
		_player.rigidbody.isKinematic = true;
		// The player is kinematic and its sprite is hidden, so it sits at height 100 until
		// EnterLumi places it at the door.
		_player.rigidbody.MovePosition(new Vector3(0f, 100f, 0f));
		_player.characterMovementController.enabled = false;
		_player.characterRenderer.canSetAnimations = false;
		_player.characterRenderer.mainSpriteRenderer.gameObject.SetActive(false);
		// The original voice must be saved before the next line replaces it, or OnDisable would
		// restore the small voice.
		_lumiVoice = _player.entity.properties.GetObjectOfType<DialogueCharacter>().talkSound;
		_player.entity.properties.GetObjectOfType<DialogueCharacter>().talkSound = _smolLumiVoice;
		_yarnDialogueUIRouter.useSmallDialogueUI = false;
		// Waits at least one frame, then keeps waiting frame by frame until the stage functions
		// expose a dog.
		do
		{
			yield return null;
		}
		while (_stageFunctions.dog == null);
		_dog = _stageFunctions.dog.properties.GetObjectOfType<CharacterRenderer>();
		_dog.characterMovementController.enabled = false;
		_dog.characterMovementController.rigidbody.isKinematic = true;
		_dog.characterMovementController.rigidbody.velocity = Vector2.zero;
		// Position and rotation are set on the dog's parent, and the renderer's own rotation is
		// reset separately.
		_dog.transform.parent.position = _bedRestPoint.position;
		_dog.transform.parent.eulerAngles = Vector2.zero;
		_dog.ResetRotationObject();
		_dog.transform.eulerAngles = Vector2.zero;
		_dog.mainSpriteRenderer.flipX = true;
		_dog.canSetAnimations = false;
		_dog.ForceSetAnimation("sleep");
		_screenEffectsManager.SetFadeColor(Color.black);
		_screenEffectsManager.SetScreenDissolveValue(0f);
		// The dialogue node starts only in the fade's completion callback, after 2 seconds of the
		// black fade.
		_screenEffectsManager.FadeOut(Color.black, 2f, 0f, delegate
		{
			_dogMemoryDialogue.RunDialogueFromNode("K-LevMemory");
		});
	}

	private void EnterLumi(string[] parameters, Action onComplete)
	{
		StartCoroutine(_EnterLumi(onComplete));
	}

	private IEnumerator _EnterLumi(Action onComplete)
	{
		_audioManager.PlaySoundOneShot(_doorOpensSFX, 0.7f);
		_doorAnimator.Play("doorOpen");
		yield return new WaitForSeconds(1f);
		// The 1-second wait lets the door animation play before the player appears 0.55 units left
		// of the door.
		_player.transform.position = _doorAnimator.transform.position + new Vector3(-0.55f, 0f, 0f);
		_player.characterRenderer.mainSpriteRenderer.gameObject.SetActive(true);
		_player.characterRenderer.ForceSetAnimation("spin");
		_audioManager.PlaySoundOneShot(_jumpSFX, 0.7f);
		// One linear jump, 10 units left and 4 high, over 1 second. SetLink ties the tween to the
		// player object. The coroutine waits for it, so the land sound plays on touchdown.
		yield return _player.transform.DOJump(_player.transform.position + new Vector3(-10f, 0f), 4f, 1, 1f).SetLink(_player.gameObject).SetEase(Ease.Linear)
			.WaitForCompletion();
		_audioManager.PlaySoundOneShot(_landSFX, 0.7f);
		_player.characterRenderer.ForceSetAnimation("smolLumi");
		onComplete();
	}

	private void DogWakeup(string[] parameters, Action onComplete)
	{
		StartCoroutine(_DogWakeup(onComplete));
	}

	private IEnumerator _DogWakeup(Action onComplete)
	{
		_audioManager.ChangeMusic(_dogMusic, 0.7f, 0f, 0f);
		_dog.ForceSetAnimation("wakeUp");
		_audioManager.PlaySoundOneShot(_wakeUpSFX, 0.7f);
		yield return new WaitForSeconds(2f);
		_dog.mainSpriteRenderer.flipX = false;
		_dog.ForceSetAnimation("spin");
		_dog.characterMovementController.enabled = false;
		_dog.characterMovementController.rigidbody.isKinematic = true;
		_audioManager.PlaySoundOneShot(_jumpSFX, 0.7f);
		// The two relative moves go up 2 and then down 2, 0.4 seconds each, so the parent ends
		// where it started.
		yield return _dog.transform.parent.DOMoveY(2f, 0.4f).SetLink(_dog.gameObject).SetEase(Ease.OutSine)
			.SetRelative(isRelative: true)
			.WaitForCompletion();
		yield return _dog.transform.parent.DOMoveY(-2f, 0.4f).SetLink(_dog.gameObject).SetEase(Ease.InSine)
			.SetRelative(isRelative: true)
			.WaitForCompletion();
		_audioManager.PlaySoundOneShot(_landSFX, 0.7f);
		_dog.ForceSetAnimation("stand");
		onComplete();
	}

	private void DogZoom(string[] parameters)
	{
		_zoomInVirtualCamera.gameObject.SetActive(value: true);
		_regularZoomVirtualCamera.gameObject.SetActive(value: false);
		roomCamera.gameObject.SetActive(value: true);
		desktopCamera.gameObject.SetActive(value: false);
		// Pixels per unit goes to 256 while the room camera is shown. RegularRoomZoom sets it back
		// to 64 and swaps back to the desktop camera.
		roomCamera.gameObject.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().assetsPPU = 256;
	}

	private void RegularRoomZoom(string[] parameters)
	{
		_zoomInVirtualCamera.gameObject.SetActive(value: false);
		_regularZoomVirtualCamera.gameObject.SetActive(value: true);
		roomCamera.gameObject.SetActive(value: false);
		desktopCamera.gameObject.SetActive(value: true);
		roomCamera.gameObject.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().assetsPPU = 64;
		// A channel exists only after BoneZoom has run. Its volume fades to 0 over 1 second, then
		// it is destroyed.
		if (_holyLoopChannel != null)
		{
			_holyLoopChannel.FadeVolume(0f, 1f, delegate
			{
				_holyLoopChannel.Destroy();
			});
		}
	}

	private void BoneZoom(string[] parameters)
	{
		_boneZoomVirtualCamera.gameObject.SetActive(value: true);
		_regularZoomVirtualCamera.gameObject.SetActive(value: false);
		roomCamera.gameObject.SetActive(value: true);
		desktopCamera.gameObject.SetActive(value: false);
		roomCamera.gameObject.GetComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>().assetsPPU = 256;
		_audioManager.PlaySoundOneShot(_fezAngelicSFX, 0.7f);
		// Kept in a field so RegularRoomZoom can fade it out later.
		_holyLoopChannel = _audioManager.CreateNewChannel(_holyLoopSFX, loop: true, isIndependentOfArea: true, saveChildren: false);
		_holyLoopChannel.audioSource.loop = true;
	}

	private void FinishDogMemory(string[] parameters, Action onComplete)
	{
		_audioManager.StopMusic(0f);
		// Captured by the sequence callbacks. It is filled at about 2.5 seconds, when the mask is
		// cleared, and applied again at about 3.6 seconds.
		int savedCullingMask = 0;
		CameraClearFlags prevClearFlags = desktopCamera.clearFlags;
		// Clear flags are off during the distortion and restored from prevClearFlags at about 2.5
		// seconds.
		desktopCamera.clearFlags = CameraClearFlags.Nothing;
		_yarnDialogueUIRouter.Hide(0.3f);
		AudioManager.Channel glitchChannel = _audioManager.CreateNewChannel(_glitchSFX, loop: true, isIndependentOfArea: true, saveChildren: false);
		glitchChannel.UpdateCurrentVolume(0.5f);
		// Timeline: the Y scale runs 0 to 0.5 s. Snapped scales follow at 1.5, 1.7, 1.9 and 2.1 s.
		// Culling is cleared at 2.5 s, everything is restored at 3.6 s, and the end node runs at
		// 4.6 s.
		Sequence s = DOTween.Sequence();
		s.SetLink(base.gameObject);
		s.Append(desktopCamera.transform.DOScaleY(-3f, 0.5f).SetLink(base.gameObject));
		s.AppendCallback(delegate
		{
			// These tweens run alongside the sequence rather than inside it. The 3-second rotation
			// ends at about 3.5 s, just before the 3.6 s callback zeroes the angles.
			desktopCamera.transform.DOScaleX(-9f, 1f).SetLink(base.gameObject);
			desktopCamera.transform.DORotate(new Vector3(-30f, -20f, -20f), 3f).SetLink(base.gameObject);
		});
		s.AppendInterval(1f);
		s.AppendCallback(delegate
		{
			desktopCamera.transform.localScale = new Vector3(5f, -1f, 1f);
		});
		s.AppendInterval(0.2f);
		s.AppendCallback(delegate
		{
			desktopCamera.transform.localScale = new Vector3(2f, 4f, 1f);
		});
		s.AppendInterval(0.2f);
		s.AppendCallback(delegate
		{
			desktopCamera.transform.localScale = new Vector3(-1f, 2f, 1f);
		});
		s.AppendInterval(0.2f);
		s.AppendCallback(delegate
		{
			desktopCamera.transform.localScale = new Vector3(9f, 1f, 1f);
		});
		s.AppendInterval(0.4f);
		s.AppendCallback(delegate
		{
			savedCullingMask = desktopCamera.cullingMask;
			// A culling mask of 0 draws no layers, so only the background color set below shows.
			desktopCamera.cullingMask = 0;
			desktopCamera.clearFlags = prevClearFlags;
			glitchChannel.Destroy();
			ColorUtility.TryParseHtmlString("#231F20", out var color);
			desktopCamera.backgroundColor = color;
		});
		s.AppendInterval(1.1f);
		s.AppendCallback(delegate
		{
			DesktopCharacter desktopCharacter = _player.entity.properties.GetObjectOfType<DesktopCharacter>();
			// Stops any drag before the player is repositioned.
			if (desktopCharacter.dragState == DesktopCharacter.DragState.dragging)
			{
				desktopCharacter.StopDragging();
			}
			_screenEffectsManager.SetScreenDissolveValue(1f);
			desktopCamera.transform.localScale = Vector3.one;
			desktopCamera.transform.localEulerAngles = Vector3.zero;
			desktopCamera.cullingMask = savedCullingMask;
			_screenEffectsManager.DissolveScreen();
			_virtualDesktopManager.EnterDesktopMode();
			_stage.isDesktopStage = true;
			_dog.transform.parent.SetParent(null);
			_player.transform.SetParent(null);
			// Deactivation fires OnDisable and stops this object's coroutines. The rest of this
			// callback still runs, and the sequence still reaches its last callback, because
			// SetLink's default behaviour kills a tween only when the object is destroyed.
			base.gameObject.SetActive(value: false);
			_dog.characterMovementController.enabled = true;
			_dog.characterMovementController.rigidbody.isKinematic = false;
			_player.rigidbody.isKinematic = false;
			_player.rigidbody.velocity = Vector2.zero;
			_player.characterMovementController.enabled = true;
			_player.characterRenderer.canSetAnimations = true;
			_player.characterRenderer.mainSpriteRenderer.gameObject.SetActive(value: true);
			_player.characterRenderer.mainSpriteRenderer.flipX = true;
			_player.characterRenderer.idleAnimationName = "ohGod";
			_stageFunctions.PlaceTransformOnBottomCollider(_dog.transform.parent);
			// The dog is placed at x -1 and the player at x 0, both on top of the desktop's bottom
			// collider.
			_dog.transform.parent.position = new Vector2(-1f, _virtualDesktopManager.bottomCollider.bounds.max.y);
			_player.transform.position = new Vector2(0f, _virtualDesktopManager.bottomCollider.bounds.max.y);
			_yarnDialogueUIRouter.useSmallDialogueUI = true;
			onComplete();
			_player.characterRenderer.ForceSetAnimation("ohGod");
			_gameStore.UnlockAchievement("GoodBoy", showUnlockPopup: false);
		});
		s.AppendInterval(1f);
		s.AppendCallback(delegate
		{
			_dogMemoryDialogue.RunDialogueFromNode("K-LevMemoryEnd");
		});
	}

	private void BoneRain(string[] parameters, Action onComplete)
	{
		StartCoroutine(_BoneRain(onComplete));
	}

	private IEnumerator _BoneRain(Action onComplete)
	{
		// A fixed seed gives the same horizontal offsets on every run.
		System.Random rand = new System.Random(0);
		float timeToSpawn = 1f / 15f;
		float timePassed = 0f;
		// Frame time not yet spent on bones. It carries over between frames, so bones come 15 a
		// second at any frame rate.
		float unspentTime = 0f;
		int soundCounter = 0;
		// Time is added after the yield, so the last frame can push the total just past 3 seconds.
		while (timePassed < 3f)
		{
			yield return null;
			timePassed += Time.deltaTime;
			unspentTime += Time.deltaTime;
			// Spawns bones while unspent time is positive, taking 1/15 s per bone. At 60 fps
			// (about 0.0167 s per frame), the first frame spawns one bone and leaves about -0.05.
			// About four frames pass before the next one, so roughly 45 bones fall over 3 seconds.
			while (unspentTime > 0f)
			{
				Rigidbody2D newBone = UnityEngine.Object.Instantiate(_bonePrefab);
				bones.Enqueue(newBone);
				float offsetX = -0.1f + (float)rand.NextDouble() * 0.2f;
				newBone.transform.position = _bedRestPoint.transform.position + new Vector3(offsetX, 8f, -2f);
				newBone.velocity = new Vector2(0f, -10f);
				// Bones pass through the dog's collider.
				Physics2D.IgnoreCollision(newBone.GetComponent<Collider2D>(), _dog.characterMovementController.collider);
				soundCounter++;
				// Every fifth bone plays the spawn sound, about 9 times over the rain.
				if (soundCounter == 5)
				{
					_audioManager.PlaySoundOneShot(_boneSpawnSFX, 0.7f);
					soundCounter = 0;
				}
				unspentTime -= timeToSpawn;
			}
		}
		onComplete();
	}
}
