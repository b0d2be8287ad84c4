/*
 * Runs the final boss phase, in which a separate space player fights the outcore while the regular
 * desktop player is parked and its input is disabled. Initialize registers the yarn commands
 * PreBattleToBattle, TryAgainPhase5 and GiveUpPhase5 and the death-sequence listeners once. The
 * rest of the flow is driven by those commands and listeners: Prebattle's cutscene ends in a
 * dialogue, and StartFinalBossFinalPhase starts the fight. Losing every life runs OnLostAllLives,
 * which opens the lose dialogue that leads to a retry or to giving up, and FinishBattle plays the
 * win sequence. Several steps share the camera target group's weights at indices 0 and 1, plus the
 * pinch-mode flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using DG.Tweening.Core;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Zenject;

public class DesktopBossPhase5 : MonoBehaviour
{
	[HeaderAttribute("Misc")]
	[SerializeField]
	private StartDialogue _dialogueStarter;

	public SpacePlayerInputController player { get; private set; }

	public bool isInPinchMode { get; private set; }

	[SerializeField]
	private SpacePlayerInputController _player;

	[SerializeField]
	private CinemachineTargetGroup _targetGroup;

	[SerializeField]
	private MonoStateRunner _ai;

	[SerializeField]
	private OutcoreController _outcore;

	[SerializeField]
	private SetSpawnPointCommand _spawnPoint;

	[SerializeField]
	private GameObject _glitchScreen;

	[SerializeField]
	private Color _screnFadeColor;

	[Inject]
	private ScreenEffectsManager _screenEffectsManager;

	[Inject]
	private PlayerInputController _regularPlayer;

	[Inject]
	private DiContainer _diContainer;

	[Inject]
	private LivesUICounter _livesUI;

	[SerializeField]
	private Desktop4 _desktop4;

	[SerializeField]
	private Camera _desktopCamera;

	[Inject]
	private VirtualDesktopManager _virtualDesktopManager;

	[Inject]
	private YarnDialogueUIRouter _dialogueRouter;

	[SerializeField]
	private GameObject _winEffect;

	[Inject]
	private StoryModeManager _storyModeManager;

	[Inject]
	private MetaMenu _metaMenu;

	[Inject]
	private DebugMenu _debugMenu;

	[Inject]
	private IGameStoreService _gameStore;

	[Inject]
	private SaveManager _saveManager;

	[SerializeField]
	private SpriteRenderer _mainGraphic;

	[SerializeField]
	private Transform[] _objectsToAdjustSizeToScreen;

	[SerializeField]
	private CoreIcon _coreIcon;

	[Header("Background")]
	[SerializeField]
	private ParticleSystem _rainParticleSystem;

	[SerializeField]
	private ParticleSystem _ribbonsParticleSystem;

	[SerializeField]
	private ParticleSystem _backgroundCoreRaysParticleSystem;

	[SerializeField]
	private SpriteRenderer _alertSpriteRenderer;

	[Header("SFX & Music")]
	[SerializeField]
	private ChangeBackgroundMusic _phase5Music;

	[SerializeField]
	private ChangeBackgroundMusic _phase5MusicPinch;

	[SerializeField]
	private PlaySoundMonoCommand _staticSFX;

	[SerializeField]
	private PlaySoundMonoCommand _winSFX2;

	[Header("Volumes")]
	[SerializeField]
	private Volume _hyperDistortedVolume;

	[SerializeField]
	private Volume _colorDistortedVolume;

	public UnityEvent onPhaseStarted;

	public UnityEvent onPhaseLost;

	private bool _isInitialized;

	private bool _isScaledToScreen;

	private float _outcoreCamerWeight;

	private void Awake()
	{
		// Caches the first camera target's starting weight so PreBattleToBattle and
		// OutcoreEnterScreen can tween it back after the cutscene or a loss sets it to zero; this
		// needs the group to already have a target at Awake.
		_outcoreCamerWeight = _targetGroup.m_Targets[0].weight;
	}

	private void OnEnable()
	{
		_metaMenu.onHide.AddListener(OnMetaMenuHide);
		// Also hides the cursor through OnMetaMenuHide while the listener is attached.
		_metaMenu.CloseMenu();
	}

	private void OnDisable()
	{
		_staticSFX.DestroyChannel();
		_metaMenu.onHide.RemoveListener(OnMetaMenuHide);
	}

	private void OnMetaMenuHide()
	{
		Cursor.visible = false;
	}

	public void Initialize()
	{
		// Prebattle, PreBattleCutscene and StartFinalBossFinalPhase all call this, so the guard
		// stops yarn commands and listeners from being registered twice.
		if (_isInitialized)
		{
			return;
		}
		Stage componentInParent = GetComponentInParent<Stage>();
		componentInParent.AddYarnCommand("PreBattleToBattle", PreBattleToBattle);
		componentInParent.AddYarnCommand("TryAgainPhase5", TryAgainPhase5);
		componentInParent.AddYarnCommand("GiveUpPhase5", GiveUpPhase5);
		player = _player;
		player.gameObject.SetActive(true);
		_diContainer.Inject(player);
		player.transform.parent = base.transform;
		// Respawns then use _spawnPoint, which the respawn listener below moves before each
		// respawn.
		player.entity.properties.GetObjectOfType<Despawner>().spawnPoint = _spawnPoint.transform;
		player.entity.properties.GetObjectOfType<Damageable>().isGodmode = _debugMenu.isGodModeActive;
		player.GetComponentInChildren<SpacePlayerDeathSequence>().onSequenceStart.AddListener(delegate
		{
			player.OnDeath();
			// When death starts, any star preparation is cancelled and the star is pulled back, so
			// a dead player keeps no star in flight.
			player.entity.properties.GetObjectOfType<SpaceShadowStarAbility>().CancelPrepration(resetState: false);
			player.entity.properties.GetObjectOfType<SpaceShadowStarAbility>().RetrieveStar();
		});
		player.GetComponentInChildren<SpacePlayerDeathSequence>().onBeforeRespawnHasLivesLeft.AddListener(delegate
		{
			// Respawns on the far side of the origin from the outcore, 4 units out, e.g. outcore
			// at (3,4,0) gives (-2.4,-3.2,0); if the outcore sits on the z axis, the fallback
			// points straight down.
			Vector3 respawnDirection = -_outcore.transform.position.normalized;
			if ((Vector2)respawnDirection == Vector2.zero)
			{
				respawnDirection = new Vector3(0f, -1f, _outcore.transform.position.z);
			}
			_spawnPoint.transform.position = respawnDirection * 4f;
			_spawnPoint.SetSpawnPoint();
		});
		player.GetComponentInChildren<SpacePlayerDeathSequence>().onSequenceEndNoLivesLeft.AddListener(delegate
		{
			StartCoroutine(OnLostAllLives());
		});
		// Adds the ship to the camera group with weight 1 and radius 1.
		_targetGroup.AddMember(player.transform, 1f, 1f);
		GetComponentInParent<Stage>().isDesktopStage = false;
		GetComponentInParent<Stage>().pauseDuringPauseMenu = false;
		_isInitialized = true;
	}

	public void Prebattle()
	{
		Initialize();
		StartCoroutine(PreBattleCutscene());
	}

	private IEnumerator PreBattleCutscene()
	{
		Initialize();
		PrebattleShared();
		_desktopCamera.gameObject.SetActive(value: false);
		_phase5Music.ChangeMusic();
		Cursor.visible = false;
		// Parks the ship at y -9 without input, with the second camera target ignored; after 2
		// seconds the weights cross-fade, moving the first target to 0 and the second to 1 over 2
		// seconds.
		player.transform.position = new Vector3(0f, -9f, player.transform.position.z);
		player.inputEnabled = false;
		_targetGroup.m_Targets[1].weight = 0f;
		yield return new WaitForSeconds(2f);
		// Endless bob between -9 and -9.5; the id lets PreBattleToBattle kill it before moving the
		// ship.
		player.transform.DOMoveY(-9.5f, 1f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutSine)
			.SetId("unstablePlayerPos");
		DOGetter<float> getter = () => _targetGroup.m_Targets[0].weight;
		DOSetter<float> setter = delegate(float value)
		{
			_targetGroup.m_Targets[0].weight = value;
		};
		DOTween.To(getter, setter, 0f, 2f).SetEase(Ease.InOutSine).SetLink(base.gameObject);
		getter = () => _targetGroup.m_Targets[1].weight;
		setter = delegate(float value)
		{
			_targetGroup.m_Targets[1].weight = value;
		};
		yield return DOTween.To(getter, setter, 1f, 2f).SetEase(Ease.InOutSine).SetLink(base.gameObject)
			.WaitForCompletion();
		_dialogueStarter.RunDialogueFromNode("FinalBossFinalPhase");
	}

	private IEnumerator PreBattleToBattle()
	{
		// Killed first so this bob and the move to -3 do not both drive the Y position.
		DOTween.Kill("unstablePlayerPos");
		DOGetter<float> getter = () => _targetGroup.m_Targets[0].weight;
		DOSetter<float> setter = delegate(float value)
		{
			_targetGroup.m_Targets[0].weight = value;
		};
		DOTween.To(getter, setter, _outcoreCamerWeight, 2f).SetEase(Ease.InOutSine).SetLink(base.gameObject);
		yield return player.transform.DOMoveY(-3f, 1f).SetEase(Ease.InOutSine).SetLink(base.gameObject)
			.WaitForCompletion();
		yield return new WaitForSeconds(1f);
		player.inputEnabled = true;
		StartFinalBossFinalPhase();
	}

	private void PrebattleShared()
	{
		// The flag in the loop condition means scaling runs only on the first call, since
		// ScaleToScreen multiplies the current x scale and would compound.
		for (int i = 0; !_isScaledToScreen && i < _objectsToAdjustSizeToScreen.Length; i++)
		{
			ScaleToScreen(_objectsToAdjustSizeToScreen[i]);
		}
		_isScaledToScreen = true;
		_virtualDesktopManager.enableDesktopWindowsColliders = false;
	}

	private void DisableMainPlayerInput()
	{
		// Disabling and re-enabling the ship object reruns its OnDisable and OnEnable handlers.
		_regularPlayer.entity.properties.GetObjectOfType<PlayerInput>().gameObject.SetActive(value: false);
		player.gameObject.SetActive(value: false);
		player.gameObject.SetActive(value: true);
	}

	public void StartFinalBossFinalPhase()
	{
		Initialize();
		DisableMainPlayerInput();
		PrebattleShared();
		_ai.Run();
		_phase5Music.ChangeMusic();
		_coreIcon.enabled = true;
		// Moves the regular player far above the play area and makes it kinematic so physics does
		// not move it back.
		_regularPlayer.transform.position = new Vector3(0f, 300f, 0f);
		_regularPlayer.rigidbody.isKinematic = true;
		player.inputEnabled = true;
		player.GetComponentInChildren<SpacePlayerDeathSequence>().ResetState();
		SpaceShadowStarAbility starAbility = player.entity.properties.GetObjectOfType<SpaceShadowStarAbility>();
		// Setting 0 of starAimType means aiming at the cursor.
		starAbility.aimAtCursor = _saveManager.currentSettingsData.starAimType == 0;
		starAbility.cursorMoveSettingsMultiplier = _saveManager.currentSettingsData.aimSensitivity;
		// The same lives value resets both the ship's health and the UI counter, so every restart
		// through TryAgainPhase5 begins at full lives.
		int maximumPlayerLives = _storyModeManager.GetMaximumPlayerLives();
		player.entity.properties.GetObjectOfType<Damageable>().healthStat.baseValue = maximumPlayerLives;
		_livesUI.lives = maximumPlayerLives;
		onPhaseStarted.Invoke();
	}

	[ContextMenu("Force finish battle")]
	public void FinishBattle()
	{
		StartCoroutine(_FinishBattle());
	}

	/// <summary>
	/// Win sequence: stops music, AI, input and outcore effects, unlocks the achievement, flashes
	/// each win-effect copy in turn, then loads the next story stage.
	/// </summary>
	public IEnumerator _FinishBattle()
	{
		_phase5MusicPinch.StopMusic(0f);
		_staticSFX.CreateChannelLooped();
		_coreIcon.enabled = false;
		_ai.Stop();
		_player.inputEnabled = false;
		_regularPlayer.transform.parent = base.transform;
		_diContainer.Unbind<PlayerInputController>();
		_targetGroup.m_Targets[0].weight = 1f;
		_targetGroup.m_Targets[1].weight = 0f;
		// This loop never ends by itself; it keeps spinning the main graphic until this object is
		// disabled or the stage is unloaded.
		StartCoroutine(RandomMainSpriteRotation());
		TurnOffPinchMode();
		_outcore.TurnOffAllRings();
		_outcore.TurnOffAllShields();
		_outcore.DestroyAllBullets();
		_gameStore.UnlockAchievement("CompletedChapter4", true);
		_winEffect.gameObject.SetActive(value: true);
		// The getter is a constant, so the colour distortion always starts from 0.25 and eases to
		// 0 over 1 second.
		DOTween.To(() => 0.25f, delegate(float value)
		{
			_colorDistortedVolume.weight = value;
		}, 0f, 1f).SetEase(Ease.InOutSine).SetLink(base.gameObject);
		yield return new WaitForSeconds(3f);
		SpriteRenderer[] copies = _winEffect.GetComponentsInChildren<SpriteRenderer>(includeInactive: true);
		for (int i = 0; i < copies.Length; i++)
		{
			// Each flash is shorter than the last; with 4 copies the waits are 2, 1.8125, 1.625
			// and 1.4375 seconds, and they never drop below 1.25.
			float flashWait = 2f - (float)i / copies.Length * 0.75f;
			copies[i].gameObject.SetActive(value: true);
			_screenEffectsManager.SetFadeColor(_screnFadeColor);
			_screenEffectsManager.FadeOut(_screnFadeColor, 1f);
			_winSFX2.PlaySound();
			DOTween.To(() => 0.25f, delegate(float value)
			{
				_colorDistortedVolume.weight = value;
			}, 0f, flashWait * 0.8f).SetEase(Ease.InOutSine).SetLink(base.gameObject);
			yield return new WaitForSeconds(flashWait);
		}
		_screenEffectsManager.SetFadeColor(_screnFadeColor);
		_staticSFX.DestroyChannel();
		yield return new WaitForSeconds(2f);
		_metaMenu.CloseMenu();
		StoryModeManager.StoryModeData data = new StoryModeManager.StoryModeData
		{
			stageIndex = 11,
			entryIndex = 0,
			numberOfPlayers = 1
		};
		// Loads story stage 11 at entry 0 for one player.
		_storyModeManager.LoadStage(data, false);
	}

	private IEnumerator RandomMainSpriteRotation()
	{
		while (true)
		{
			_mainGraphic.transform.eulerAngles = new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 360f));
			yield return new WaitForSeconds(UnityEngine.Random.Range(0.1f, 0.2f));
		}
	}

	/// <summary>
	/// Uses realtime waits because Time.timeScale drops to 0.25 partway through, which would
	/// otherwise stretch the scaled waits fourfold.
	/// </summary>
	private IEnumerator OnLostAllLives()
	{
		_ai.Stop();
		_livesUI.uiFadeable.Hide(0.3f);
		_targetGroup.m_Targets[0].weight = 0f;
		_phase5Music.StopMusic(1.5f);
		yield return new WaitForSecondsRealtime(1.5f);
		TurnOffPinchMode();
		_outcore.TurnOffCriticalMode();
		_glitchScreen.SetActive(value: true);
		_coreIcon.enabled = false;
		// The vibrator is disabled while the outcore is teleported above the screen and re-enabled
		// right after.
		_outcore.GetComponent<Vibrator>().enabled = false;
		_outcore.transform.position = new Vector3(0f, 25f, _outcore.transform.position.z);
		_outcore.GetComponent<Vibrator>().enabled = true;
		player.transform.position = new Vector3(0f, 0f, player.transform.position.z);
		player.inputEnabled = false;
		player.characterRenderer.enabled = false;
		player.characterRenderer.SetAnimation_Lose();
		// Slow motion persists into the lose dialogue until TryAgainPhase5 tweens it back to 1 or
		// GiveUpPhase5 sets it directly.
		Time.timeScale = 0.25f;
		_outcore.DestroyAllBullets();
		yield return new WaitForSecondsRealtime(1.5f);
		_glitchScreen.SetActive(value: false);
		yield return new WaitForSecondsRealtime(3f);
		Cursor.visible = true;
		Cursor.lockState = CursorLockMode.None;
		// Regular player input comes back just before the lose dialogue starts.
		_regularPlayer.entity.properties.GetObjectOfType<PlayerInput>().gameObject.SetActive(value: true);
		_dialogueStarter.RunDialogueFromNode("LosePhase5");
	}

	private IEnumerator TryAgainPhase5()
	{
		Cursor.visible = false;
		OutcoreEnterScreen();
		player.characterRenderer.SetAnimation_Spin();
		// The ship stays hidden for 0.4 seconds of its spin animation before it is shown again.
		DOTween.Sequence().AppendInterval(0.4f).AppendCallback(delegate
		{
			player.characterRenderer.enabled = true;
		})
			.SetLink(base.gameObject);
		// Independent update lets this tween run in unscaled time while it raises the time scale
		// from its slowed value back to 1 over 2 seconds.
		yield return DOTween.To(() => Time.timeScale, delegate(float value)
		{
			Time.timeScale = value;
		}, 1f, 2f).SetEase(Ease.InSine).SetLink(base.gameObject)
			.SetUpdate(isIndependentUpdate: true)
			.WaitForCompletion();
		// Turned off again because OnLostAllLives re-enabled it for the dialogue.
		_regularPlayer.entity.properties.GetObjectOfType<PlayerInput>().gameObject.SetActive(value: false);
		yield return new WaitForSeconds(1f);
		StartFinalBossFinalPhase();
	}

	private void OutcoreEnterScreen()
	{
		Vibrator vibrator = _outcore.GetComponent<Vibrator>();
		vibrator.enabled = false;
		// The vibrator stays off during the 2-second move to local y 5 and is re-enabled in
		// OnComplete.
		_outcore.transform.DOLocalMoveY(5f, 2f).SetLink(_outcore.gameObject).OnComplete(delegate
		{
			vibrator.enabled = true;
		});
		_outcore.transform.eulerAngles = Vector3.zero;
		_outcore.TurnOffAllShields();
		_outcore.TurnOffAllRings();
		_outcore.TurnOffCriticalMode();
		// Unlike the other weight tweens, this one has no SetLink.
		DOTween.To(() => _targetGroup.m_Targets[0].weight, delegate(float value)
		{
			_targetGroup.m_Targets[0].weight = value;
		}, _outcoreCamerWeight, 2f);
	}

	private IEnumerator GiveUpPhase5()
	{
		// The fade length is scaled by the current time scale, e.g. 2 × 0.25 = 0.5 when
		// OnLostAllLives left it slowed.
		yield return _screenEffectsManager.FadeIn(_screnFadeColor, 2f * Time.timeScale).WaitForCompletion();
		_screenEffectsManager.DissolveScreen();
		Time.timeScale = 1f;
		_dialogueRouter.bubbleTransformToFollow = _regularPlayer.transform;
		player.characterRenderer.ghostClonesEffect.StopClones();
		player.characterRenderer.ghostClonesEffect.ClearClones();
		_desktopCamera.gameObject.SetActive(value: true);
		// Cycling the regular player's active state reruns its OnDisable and OnEnable handlers
		// before the desktop resumes.
		_regularPlayer.gameObject.SetActive(value: false);
		_regularPlayer.gameObject.SetActive(value: true);
		// Deactivating this object triggers OnDisable, but the lines below still run because no
		// yield follows.
		base.gameObject.SetActive(value: false);
		GetComponentInParent<Stage>().isDesktopStage = true;
		GetComponentInParent<Stage>().pauseDuringPauseMenu = true;
		_virtualDesktopManager.enableDesktopWindowsColliders = true;
		_desktop4.ReturnToDesktop(5);
	}

	[ContextMenu("Enter pinch mode")]
	public void TurnOnPinchMode()
	{
		// The guard keeps a second call from adding another Vibrator or starting another alert
		// tween.
		if (!isInPinchMode)
		{
			isInPinchMode = true;
			_phase5MusicPinch.ChangeMusic();
			ParticleSystem.MainModule main = _rainParticleSystem.main;
			main.simulationSpeed = 10f;
			main = _ribbonsParticleSystem.main;
			main.simulationSpeed = 10f;
			// TurnOffPinchMode destroys this added Vibrator.
			_backgroundCoreRaysParticleSystem.gameObject.AddComponent<Vibrator>().vibrationStrengh = new Vector2(0.2f, 0.2f);
			_alertSpriteRenderer.gameObject.SetActive(value: true);
			// Alpha starts at 0 and then pulses up to 0.1 forever; the "Pinch" id lets
			// TurnOffPinchMode kill the pulse.
			_alertSpriteRenderer.color = new Color(_alertSpriteRenderer.color.r, _alertSpriteRenderer.color.g, _alertSpriteRenderer.color.b, 0f);
			_alertSpriteRenderer.DOFade(0.1f, 1f).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo)
				.SetLink(_alertSpriteRenderer.gameObject)
				.SetId("Pinch");
		}
	}

	public void TurnOffPinchMode()
	{
		if (isInPinchMode)
		{
			isInPinchMode = false;
			ParticleSystem.MainModule main = _rainParticleSystem.main;
			main.simulationSpeed = 1f;
			main = _ribbonsParticleSystem.main;
			main.simulationSpeed = 1f;
			UnityEngine.Object.Destroy(_backgroundCoreRaysParticleSystem.gameObject.GetComponent<Vibrator>());
			DOTween.Kill("Pinch");
			// Clears any distortion a damage flash left mid-tween.
			_hyperDistortedVolume.weight = 0f;
			_alertSpriteRenderer.gameObject.SetActive(value: false);
		}
	}

	public void OnCoreTakeDamage()
	{
		// Damage flash: the distortion rises from 0 to 0.75 in 0.25 seconds, then falls to 0 over
		// 0.5 seconds; the second tween reads its start weight when it begins, which is 0.75.
		Sequence sequence = DOTween.Sequence();
		sequence.Append(DOTween.To(() => 0f, delegate(float value)
		{
			_hyperDistortedVolume.weight = value;
		}, 0.75f, 0.25f).SetEase(Ease.OutQuad).SetLink(base.gameObject));
		sequence.Append(DOTween.To(() => _hyperDistortedVolume.weight, delegate(float value)
		{
			_hyperDistortedVolume.weight = value;
		}, 0f, 0.5f).SetEase(Ease.InOutSine).SetLink(base.gameObject));
	}

	private void ScaleToScreen(Transform transformToScale)
	{
		// Stretches only the x scale by the aspect ratio, e.g. 1920×1080 gives about 1.78, so an x
		// scale of 1 becomes 1.78; z is forced to 1.
		float aspectRatio = (float)Screen.width / Screen.height;
		transformToScale.localScale = new Vector3(transformToScale.localScale.x * aspectRatio, transformToScale.localScale.y, 1f);
	}
}
