/*
 * Runs the first phase of a desktop boss fight. It lifts the player character into place, then
 * works through a list of attack slots: each slot plays an icon-based attack when a desktop icon
 * matches one not yet used, or otherwise a generic attack in which antivirus popups open on a
 * timer while energy orbs spawn for clicking. Clicking orbs up to the running energy target stops
 * the spawning and raises events. Each wrong popup button costs a life, and losing the last life
 * runs a lose sequence. StartPhase must run first to reset lives and the pool of unused icon
 * attacks; orb spawning and the popup loop share _currentAttackShouldKeepRunning, so stopping orbs
 * also ends the popups.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;
using System;
using UnityEngine.InputSystem;
using Zenject;
using Yarn.Unity;

public class DesktopBossFirstPhase : MonoBehaviour
{
	/// <summary>
	/// Counts orb clicks across all subphases and is reset only at the start of PhaseLogic, so it
	/// is compared against the accumulated currentEnergyTarget rather than a per-attack value.
	/// </summary>
	public int energyCollected { get; set; }
	/// <summary>
	/// Each generic attack adds its energyRequired here, so with the default of 50 the tutorial
	/// targets 50 and the next generic attack targets 100.
	/// </summary>
	public int currentEnergyTarget { get; set; }
	public int totalLives = 5;
	/// <summary>
	/// Set from totalLives in StartPhase; FirstPhaseHitLumi never takes it below zero.
	/// </summary>
	public int lives { get; private set; }

	public bool isRunning { get; private set; }

	public bool skipTutorialPhase;
	[SerializeField] private DesktopBoss _desktopBoss;
	[SerializeField] private AntivirusPopupController _antivirusPopupControllerPrefab;
	[SerializeField] private IconsAttackCondition[] _iconAttacks;
	[SerializeField] private Transform _playerInitialPosition;
	[SerializeField] private Transform[] _orbSpawnPoints;
	[SerializeField] private EnergyOrb _energyOrbPrefab;
	[SerializeField] private FileMarker _fileMarkerPrefab;
	[SerializeField] private GameObject _damageEffectPrefab;
	[SerializeField] private StartDialogue _dialogueStarter;
	[SerializeField] private GameObject _dustPrefab;
	[SerializeField] private DesktopBossPhaseTwo _phaseTwo;

	public AttackData[] attacks;

	[Header("SFX")]
	[SerializeField] private PlaySoundMonoCommand _energyCollectSFX;
	[SerializeField] private PlaySoundMonoCommand _energyReachedTargetSFX;
	[SerializeField] private PlaySoundMonoCommand _subPhaseChangeSFX;
	[SerializeField] private PlaySoundMonoCommand _klevFindsEnergySFX;
	[SerializeField] private PlaySoundMonoCommand _klevThrowsEnergySFX;
	[SerializeField] private PlaySoundMonoCommand _takeDamageSFX;
	[SerializeField] private PlaySoundMonoCommand _lumiRaises;

	[Header("Music")]
	[SerializeField] private ChangeBackgroundMusic _phase1Music;

	/// <summary>
	/// When false, CheckEnergyOrbClicks ignores the mouse entirely.
	/// </summary>
	public bool allowPickingEnergyOrbs { get; set; } = true;

	public UnityEvent subPhaseEnergyReached;
	public UnityEvent lastSubOrbReachedLumi;

	[Inject] private PlayerInputController _player;
	[Inject] private ExtendedWindowController _windowController;
	[Inject] private DiContainer _diContainer;
	[Inject] private VirtualDesktopManager _virtualDesktopManager;
	[Inject] private VariableStorageBehaviour _variableStorage;
	[Inject] private SaveManager _saveManager;
	[Inject] private ScreenEffectsManager _screenEffectsManager;
	[Inject] private AudioManager _audioManager;
	[Inject] private DebugMenu _debugMenu;
	[Inject] private IGameStoreService _gameStore;
	[Inject] private LocalizationService _localizationManager;

	private Coroutine _spawnOrbsCoroutine;
	/// <summary>
	/// Popups opened by OpenAntivirusPopup. Each removes itself when it closes, and
	/// StopGenericAttack and StopFight close and clear the rest.
	/// </summary>
	private HashSet<AntivirusPopupController> _activePopups = new HashSet<AntivirusPopupController>();
	/// <summary>
	/// Orbs spawned and not yet depleted; SpawnOrbs holds off spawning while this contains two.
	/// </summary>
	private HashSet<EnergyOrb> _activeEnergyOrbs = new HashSet<EnergyOrb>();
	private Coroutine _genericAttackCoroutine;
	/// <summary>
	/// Read every frame by the RunGenericAttack loop; set true when a generic attack starts and
	/// false by StopSpawningOrbs.
	/// </summary>
	private bool _currentAttackShouldKeepRunning;

	/// <summary>
	/// Rebuilt from _iconAttacks in StartPhase, with each played icon game removed, so no icon
	/// attack repeats within one run of the phase.
	/// </summary>
	private HashSet<IconsAttackCondition> _iconAttacksHashset;

	/// <summary>
	/// Also serves as the attacks index for the generic fallback in PhaseLogic.
	/// </summary>
	private int _numberOfAttacksRan;

	private IconsAttackCondition _currentIconGame;

	/// <summary>
	/// Buffer for the non-allocating raycast, sized to 32 in Awake; any hits past 32 are dropped.
	/// </summary>
	private RaycastHit2D[] _raycastResults;

	/// <summary>
	/// Time since a click last hit an orb, used to limit a held button to one orb click every 0.3
	/// seconds.
	/// </summary>
	private float _timeSinceLastEnergyClick;

	void Awake()
	{
		_raycastResults = new RaycastHit2D[32];
	}

	public void MoveLumiToStartingPosition()
	{
		// Activated first because a coroutine cannot be started on an inactive GameObject.
		gameObject.SetActive(true);
		StartCoroutine(_MoveLumiToStartingPosition());
	}

	public IEnumerator _MoveLumiToStartingPosition()
	{
		_phase1Music.ChangeMusic();

		// Windows are minimized only in builds; the editor is left alone.
		if (!Application.isEditor)
			_windowController.MinimizeAllToDesktop();

		// Physics and movement are switched off so the tween alone drives the position without the
		// rigidbody fighting it.
		_player.rigidbody.isKinematic = true;
		_player.rigidbody.velocity = Vector2.zero;
		_player.characterMovementController.enabled = false;
		_player.canSetAnimations = false;
		_player.characterMovementController.platformAttachable.DeattachPlatform();

		_lumiRaises.PlaySound();
		_player.animationSystem.ForceSetAnimation("gatherEnergy");
		// SetLink kills the tween if the player object is destroyed; yielding on completion ends
		// this coroutine when the 3-second move finishes.
		yield return _player.transform.DOMove(_playerInitialPosition.position, 3.0f)
			.SetEase(Ease.InOutSine)
			.SetLink(_player.gameObject)
			.WaitForCompletion();
	}

	public void MoveLumiToStartingPositionImmediate()
	{
		_player.transform.position = _playerInitialPosition.position;
	}

	public void FirstPhaseHitLumi()
	{
		// Once lives reach zero further hits are ignored, which also keeps StopFight from running
		// twice.
		if (this.lives == 0 || _debugMenu.isGodModeActive)
			return;

		this.lives--;
		if (this.lives == 0)
		{
			// The last hit still spawns the damage effect and sound below after StopFight starts.
			StopFight();
		}

		var effects = GameObject.Instantiate(_damageEffectPrefab);
		effects.transform.position = _player.spriteRenderer.transform.parent.position;

		_takeDamageSFX.PlaySound();
	}

	[ContextMenu("Force stop fight")]
	private void StopFight()
	{
		// Everything that can still hurt Lumi is stopped first. StopAllCoroutines also ends click
		// polling, PhaseLogic and each popup's wait loop, which is why the popups are closed and
		// the set cleared by hand here.
		_audioManager.StopMusic(2f);

		StopGenericAttack();
		StopSpawningOrbs();
		this._currentIconGame?.ForceStop();
		base.StopAllCoroutines();

		foreach (var attack in this._iconAttacks)
			attack.gameObject.SetActive(false);

		foreach (var popup in this._activePopups)
			popup.Close();

		this._activePopups.Clear();

		_player.animationSystem.ForceSetAnimation("spin");
		_desktopBoss._desktop4.ToggleDogVisibile(true);
		_desktopBoss._desktop4.SetDogAnimationAsIdleMonster();

		// SetSpeedBased makes 8.0 a speed in units per second rather than a duration.
		_player.transform.DOMoveY(_virtualDesktopManager.pointAboveBottomCollider, 8.0f)
			.SetSpeedBased()
			.SetEase(Ease.InSine)
			.SetLink(_player.gameObject)
			.OnComplete(() =>
			{
				this._player.platformAttachable.AttachToPlatform(this._virtualDesktopManager.bottomCollider.GetComponent<Platform>());

				_player.animationSystem.ForceSetAnimation("kneelLost");
				var dust = GameObject.Instantiate(_dustPrefab);
				dust.transform.position = _player.transform.position;

				// Two seconds after landing, the Yarn variable $numberOfLoses is incremented, the
				// game saved and the LosePhase1 node run; the sequence is linked to this object so
				// it dies with it.
				DOTween.Sequence()
				.AppendInterval(2.0f)
				.AppendCallback(() =>
				{
					this._variableStorage.SetValue("$numberOfLoses", this._variableStorage.GetValue("$numberOfLoses").AsNumber + 1);
					_saveManager.SaveGame();
					_dialogueStarter.RunDialogueFromNode("LosePhase1");
				})
				.SetLink(base.gameObject);
			});
	}

	private void Start()
	{
		// Each icon attack is initialized once here, while StartPhase can reset the pool many
		// times.
		foreach (var icon in _iconAttacks)
		{
			icon.Initialize();
		}
	}

	public void StartPhase()
	{
		this.lives = this.totalLives;
		this._numberOfAttacksRan = 0;

		Time.timeScale = 1.0f;

		// Tells the dialogue variables that phase 1 is active.
		this._variableStorage.SetValue("$currentPhase", 1f);
		this._iconAttacksHashset = new HashSet<IconsAttackCondition>();

		foreach (var icon in _iconAttacks)
		{
			this._iconAttacksHashset.Add(icon);
		}

		gameObject.SetActive(true);

		// Click polling and the phase sequence run side by side as separate coroutines.
		StartCoroutine(CheckForClicks());
		StartCoroutine(PhaseLogic());
	}

	private IEnumerator CheckForClicks()
	{
		while (true)
		{
			_timeSinceLastEnergyClick += Time.deltaTime;
			CheckEnergyOrbClicks();
			yield return null;
		}
	}

	private void CheckEnergyOrbClicks()
	{
		// A fresh press always raycasts. A held button raycasts again only once 0.3 seconds have
		// passed since the last orb hit, e.g. last hit 0.1 s ago returns, 0.35 s ago raycasts. The
		// timer resets only on an orb hit, so holding over empty space raycasts every frame.
		if (allowPickingEnergyOrbs && UnityEngine.InputSystem.Mouse.current.leftButton.isPressed)
		{
			if (!UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame && _timeSinceLastEnergyClick < 0.3f)
				return;

			var mousePos = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition);
			// A zero-direction ray returns every collider overlapping the point, so every orb
			// under the cursor gets OnClick, not just the top one.
			int count = Physics2D.RaycastNonAlloc(mousePos, Vector2.zero, _raycastResults);
			for (int i = 0; i < count; ++i)
			{
				var orbClicked = _raycastResults[i].collider.GetComponent<EnergyOrb>();
				if (orbClicked != null)
				{
					_timeSinceLastEnergyClick = 0.0f;
					orbClicked.OnClick();
				}
			}
		}
	}

	void OnApplicationFocus(bool focus)
	{
		if (focus)
		{
			// Checks right away when the window regains focus, so a press held at that moment is
			// handled on that frame.
			CheckEnergyOrbClicks();
		}
	}

	private IEnumerator PhaseLogic()
	{
		this.energyCollected = 0;
		this.currentEnergyTarget = 0;

		// The tutorial generic attack at index 0 always runs in builds; only the editor can skip
		// it through skipTutorialPhase.
		if (!Application.isEditor || !skipTutorialPhase)
		{
			Debug.Log("Final boss: Running phase 1 tutorial subphase");
			this._spawnOrbsCoroutine = this.StartCoroutine(this.SpawnOrbs());
			this._genericAttackCoroutine = this.StartCoroutine(this.RunGenericAttack(0));
			// Resumes only when the generic attack ends, which happens when the orb that reaches
			// the energy target calls StopSpawningOrbs and clears the shared flag.
			yield return this._genericAttackCoroutine;
			Debug.Log("Final boss: Phase 1 tutorial subphase finished");
			yield return new WaitForSeconds(2);
		}

		// Starts at 1 whether or not the tutorial ran, so index 0 is never reused; with four
		// attacks, slots 1, 2 and 3 run.
		this._numberOfAttacksRan = 1;
		while (this._numberOfAttacksRan < attacks.Length)
		{
			// Removes orbs left from the previous slot; if a spawn coroutine was still tracked
			// this also raises subPhaseEnergyReached.
			this.StopSpawningOrbs();

			Debug.Log("Final boss: Phase 1 attempt to run icons attack #" + this._numberOfAttacksRan);

			var runIconsData = new IconAttackCoroutineData();
			// The coroutine cannot return a value, so whether an icon attack played comes back
			// through runIconsData.
			yield return RunIconsAttack(runIconsData);

			// Checked after every slot, so once every icon game reports having been played the
			// unlock call repeats each iteration.
			if (_iconAttacks.Length == _iconAttacks.Count(iconAttack => iconAttack.HasIconGameBeenPlayedBefore()))// Check if All attack where performed
			{
				_gameStore.UnlockAchievement("DiverseDesktop", true);
			}

			// The fallback uses the generic attack at the same index as the slot.
			if (!runIconsData.playedAttack)
			{
				Debug.Log("Final boss: Phase 1 icon attack did not run, running generic attack instead");
				this._spawnOrbsCoroutine = this.StartCoroutine(this.SpawnOrbs());
				this._genericAttackCoroutine = this.StartCoroutine(this.RunGenericAttack(this._numberOfAttacksRan));
				yield return this._genericAttackCoroutine;
			}

			this._numberOfAttacksRan++;
			yield return new WaitForSeconds(2);
		}

		yield return new WaitForSeconds(1);

		StartCoroutine(TransferToPhase2Sequence());
	}

	[ContextMenu("Force win")]
	public void ForceWin()
	{
		// Stops click polling and the phase sequence too, then jumps straight to the handover.
		StopAllCoroutines();
		StartCoroutine(TransferToPhase2Sequence());
	}

	private IEnumerator TransferToPhase2Sequence()
	{
		this.StopGenericAttack();
		this.StopSpawningOrbs();

		// Waits for the dog's transform animation before the white fade begins.
		yield return StartCoroutine(_desktopBoss._desktop4.TransformLumiStartAnimation());

		_screenEffectsManager.SetFadeColor(Color.white);

		_audioManager.StopMusic(4.0f);

		_desktopBoss._desktop4.ToggleDogVisibile(false);
		// Lumi is moved far off-screen while the screen fades to white.
		_player.transform.position = new Vector3(0, 100, 0);

		yield return _screenEffectsManager.FadeOut(Color.white, 3.0f, 3, null).WaitForCompletion();

		_phaseTwo.StartPhase();

		// Deactivated only after phase two has been started.
		this.gameObject.SetActive(false);
	}

	public void RunGenericAttackFromData(AttackData attackData)
	{
		// Stopping the previous attack first keeps a single popup loop running.
		StopGenericAttack();
		_genericAttackCoroutine = StartCoroutine(RunGenericAttack(attackData));
	}

	public void StopGenericAttack()
	{
		if (_genericAttackCoroutine != null)
		{
			// Popups are closed only when a generic attack coroutine is tracked.
			StopCoroutine(_genericAttackCoroutine);
			_genericAttackCoroutine = null;
			foreach (var popup in _activePopups)
			{
				popup.Close();
			}
			_activePopups.Clear();
		}
	}

	/// <summary>
	/// Mutable holder that lets RunIconsAttack report its result to PhaseLogic, since an iterator
	/// cannot take out parameters.
	/// </summary>
	private class IconAttackCoroutineData
	{
		public bool playedAttack;
	}

	private IEnumerator RunIconsAttack(IconAttackCoroutineData iconAttackCoroutineData)
	{
		bool waitingForIcons = true;
		ExtendedWindowController.DesktopItem[] icons = null;
		var culledIcons = new List<ExtendedWindowController.DesktopItem>();
		// The icons arrive through a callback; the loop below polls waitingForIcons each frame
		// until it fires.
		_windowController.GetDesktopIcons(delegate (ExtendedWindowController.DesktopItem[] iconsParam)
		{
			Debug.Log("Final boss: Icons retrieved callback");
			icons = iconsParam;
			waitingForIcons = false;
		}, false);
		float timePassed = 0.0f;
		bool killed = false;
		Debug.Log("Final boss: Waiting for icons info");
		while (waitingForIcons)
		{
			yield return null;
			timePassed += Time.unscaledDeltaTime;
			// Unscaled time keeps the 3-second limit independent of timeScale.
			// KillDesktopController is called at most once, thanks to killed, and the loop keeps
			// waiting for the callback.
			if (!killed && timePassed > 3.0f)
			{
				Debug.Log("Final boss: Wait is taking too long, killing WU to force restart");
				_windowController.KillDesktopController();
				killed = true;
			}
		}
		Debug.Log("Final boss: Done waiting for icons info");

		foreach (var icon in icons)
		{
			var culledIcon = icon;
			// Only icons lying fully inside the main screen's virtual bounds are kept, so icons
			// partly off it or on another screen never start an icon attack.
			if (culledIcon.rect.left >= 0 && culledIcon.rect.right <= _windowController.screenInfo.mainScreen.virtualWidth && culledIcon.rect.bottom >= 0 && culledIcon.rect.top <= _windowController.screenInfo.mainScreen.virtualHeight)
			{
				culledIcons.Add(culledIcon);
			}
		}

		// The first unplayed icon game with a match wins and the loop stops after it; HashSet
		// enumeration order is not defined, so which game wins when several match is not fixed.
		foreach (var iconGame in _iconAttacksHashset)
		{
			var matchingIcon = iconGame.MatchingIcon(culledIcons);
			// A null name means MatchingIcon found no icon for this game.
			if (matchingIcon.name != null)
			{
				iconAttackCoroutineData.playedAttack = true;
				var flagInst = this._diContainer.InstantiatePrefabForComponent<FileMarker>(this._fileMarkerPrefab);
				var transformData = this.GetTransformFromIcon(ref matchingIcon);
				flagInst.transform.position = transformData.position;
				// The marker is centred on the icon and scaled to its size, and its Run finishes
				// before the attack starts.
				yield return flagInst.Run(transformData.scale);

				this._currentIconGame = iconGame;
				// Removing from the set being enumerated works only because the loop breaks right
				// after, without advancing the enumerator.
				this._iconAttacksHashset.Remove(iconGame);

				iconGame.gameObject.SetActive(true);
				yield return iconGame.RunAttack(flagInst);
				iconGame.gameObject.SetActive(false);
				break;
			}
		}
	}

	private IEnumerator RunGenericAttack(int attackIndex)
	{
		// PhaseLogic keeps attackIndex below attacks.Length.
		var attack = attacks[attackIndex];
		Debug.Log("running generic attack #" + attackIndex);
		yield return RunGenericAttack(attack);
	}

	private IEnumerator RunGenericAttack(AttackData attack)
	{
		// Added rather than assigned, because energyCollected also keeps counting across attacks.
		currentEnergyTarget += attack.energyRequired;
		this._currentAttackShouldKeepRunning = true;
		var currentPopupIndex = 0;
		// Popups cycle in order with wrap-around, e.g. three entries open 0, 1, 2, 0, and so on.
		// Each opens in its own coroutine, so several can be open at once, and the delay loop
		// checks the flag every frame, so a stop takes effect mid-delay. An empty popupsData
		// throws at index 0.
		while (this._currentAttackShouldKeepRunning)
		{
			var currentPopup = attack.popupsData[currentPopupIndex];
			for (float timePassed = 0.0f; this._currentAttackShouldKeepRunning && timePassed < currentPopup.delay; timePassed += Time.deltaTime)
				yield return null;

			if (!this._currentAttackShouldKeepRunning)
				yield break;
			this.StartCoroutine(OpenAntivirusPopup(currentPopup));

			currentPopupIndex++;
			if (currentPopupIndex == attack.popupsData.Length)
				currentPopupIndex = 0;
		}
	}

	public void StartSpawningOrbs()
	{
		_spawnOrbsCoroutine = this.StartCoroutine(SpawnOrbs());
	}

	public void StopSpawningOrbs()
	{
		// Only a tracked spawn coroutine clears the flag and raises subPhaseEnergyReached, so
		// repeated calls raise it once; the orbs below are deactivated either way.
		if (this._spawnOrbsCoroutine != null)
		{
			this.StopCoroutine(this._spawnOrbsCoroutine);
			this._spawnOrbsCoroutine = null;
			this._currentAttackShouldKeepRunning = false;

			InvokeSubEnergyReached();
		}

		foreach (var orb in _activeEnergyOrbs)
		{
			orb.SetAsInactive(false);
		}
		_activeEnergyOrbs.Clear();
	}

	private IEnumerator SpawnOrbs()
	{
		var timePassedSinceLastOrbSpawn = 0.0f;

		var spawnPointsList = new List<Transform>();
		spawnPointsList.AddRange(this._orbSpawnPoints);

		//shuffle
		var rng = new System.Random();
		int n = spawnPointsList.Count;
		// Fisher–Yates shuffle: k runs from 0 to n inclusive, so each order of spawn points is
		// equally likely, and orbs then cycle through that order.
		while (n > 1)
		{
			n--;
			int k = rng.Next(n + 1);
			var temp = spawnPointsList[k];
			spawnPointsList[k] = spawnPointsList[n];
			spawnPointsList[n] = temp;
		}

		var currentIndex = 0;

		while (true)
		{
			// The dog's animation and two sounds take 0.075 + 0.3 + 0.375 = 0.75 seconds before
			// each throw.
			_desktopBoss._desktop4.dog.properties.GetObjectOfType<AnimationSystem>().ForceSetAnimation("foundEnergy");
			yield return new WaitForSeconds(0.075f);
			this._klevFindsEnergySFX.PlaySound();
			yield return new WaitForSeconds(0.3f);
			this._klevFindsEnergySFX.PlaySound();
			yield return new WaitForSeconds(0.375f);

			this._klevThrowsEnergySFX.PlaySound();
			var orb = this._diContainer.InstantiatePrefabForComponent<EnergyOrb>(_energyOrbPrefab);
			// The orb appears offset (1, 1) from the dog and grows from zero while moving to its
			// spawn point, both over 0.5 seconds.
			orb.transform.position = _desktopBoss._desktop4.dog.transform.position + new Vector3(1, 1);
			orb.transform.localScale = Vector3.zero;
			orb.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutElastic);

			orb.onDepleted.AddListener(() =>
			{
				// Removing a depleted orb frees a place under the two-orb cap.
				this._activeEnergyOrbs.Remove(orb);
			});

			orb.onEnergyReachedTarget.AddListener(() =>
			{
				this._energyReachedTargetSFX.PlaySound();
			});
			orb.onClick.AddListener(() =>
			{
				this.energyCollected++;
				this._energyCollectSFX.PlaySound();
				// Only the click that makes the count equal the target ends the subphase.
				// StopSpawningOrbs also clears the flag that ends the generic attack, and
				// lastSubOrbReachedLumi fires later from WaitForLastSubOrb.
				if (energyCollected == currentEnergyTarget)
				{
					this.StopSpawningOrbs();
					StartCoroutine(WaitForLastSubOrb(orb));
				}
			});

			_activeEnergyOrbs.Add(orb);

			orb.transform.DOMove(spawnPointsList[currentIndex].position, 0.5f)
				.SetEase(Ease.OutSine)
				.SetLink(orb.gameObject);
			timePassedSinceLastOrbSpawn = 0;

			currentIndex++;
			if (currentIndex == spawnPointsList.Count)
				currentIndex = 0;

			// Waits at least 4 seconds between spawns, and longer while two orbs are active, e.g.
			// after 4 s with one orb active it spawns; with two it waits until one depletes.
			while (_activeEnergyOrbs.Count == 2 || timePassedSinceLastOrbSpawn < 4.0f)
			{
				yield return null;
				timePassedSinceLastOrbSpawn += Time.deltaTime;
			}
		}
	}

	public void InvokeSubEnergyReached()
	{
		this.subPhaseEnergyReached.Invoke();
	}

	private IEnumerator WaitForLastSubOrb(EnergyOrb orb)
	{
		// The delay comes from the orb that completed the target.
		yield return new WaitForSeconds(orb.timeUntilLastSuborbReachesTarget);
		this.lastSubOrbReachedLumi.Invoke();
	}

	[System.Serializable]
	public class AttackData
	{
		[System.Serializable]
		public class PopupData
		{
			/// <summary>
			/// Selects one of the five layouts 0 to 4 built in OpenAntivirusPopup.
			/// </summary>
			public int popupIndex;
			public float delay;
			/// <summary>
			/// Fractions of the virtual screen size, e.g. (0.5, 0.25) on a 1920 by 1080 screen
			/// opens at (960, 270).
			/// </summary>
			public Vector2 viewportCoordinates;
			public int lifetime = 10;
		}
		public string name;
		public PopupData[] popupsData;
		/// <summary>
		/// Added to currentEnergyTarget when the attack starts.
		/// </summary>
		public int energyRequired = 50;
	}

	private IEnumerator OpenAntivirusPopup(AttackData.PopupData popup)
	{
		var wait = true;
		var initData = new AntivirusPopupController.AntivirusInitalizationData
		{
			guid = Guid.NewGuid().ToString(),
			timeLeft = popup.lifetime,
			initialPosX = (int)(popup.viewportCoordinates.x * _windowController.screenInfo.mainScreen.virtualWidth),
			initialPosY = (int)(popup.viewportCoordinates.y * _windowController.screenInfo.mainScreen.virtualHeight)
		};

		// In layout 3 the third button's flag is random, since Random.Range(0, 2) returns 0 or 1.
		switch (popup.popupIndex)
		{
			case 0:
				initData.descriptionText = _localizationManager.GetTranslation("AntiVirusPopup_1");
				initData.buttons = new[] {
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_Yes"), false),
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_No"), true)
				};
				break;
			case 1:
				initData.descriptionText = _localizationManager.GetTranslation("AntiVirusPopup_2");
				initData.buttons = new[] {
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_Yes"), true),
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_No"), false),
				};
				break;
			case 2:
				initData.descriptionText = _localizationManager.GetTranslation("AntiVirusPopup_3");
				initData.buttons = new[] {
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_What"), true),
				};
				break;
			case 3:
				initData.descriptionText = _localizationManager.GetTranslation("AntiVirusPopup_1");
				initData.buttons = new[] {
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_Yes"), false),
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_No"), true),
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData(_localizationManager.GetTranslation("AntiVirusPopup_Answer_Maybe"), UnityEngine.Random.Range(0, 2) > 0),
				};
				break;
			case 4:
				initData.descriptionText = _localizationManager.GetTranslation("AntiVirusPopup_4");
				initData.buttons = new[] {
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData("0", true),
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData("1", false),
					new AntivirusPopupController.AntivirusInitalizationData.ButtonData("2", false),
				};
				break;
		}

		//shuffle buttons
		var rng = new System.Random();
		int n = initData.buttons.Length;
		while (n > 1)
		{
			// Next(n--) picks k from 0 to n-1 before the decrement, then swaps it with the new
			// last index; e.g. with 3 buttons, k is 0 to 2 and swaps with index 2.
			int k = rng.Next(n--);
			var temp = initData.buttons[n];
			initData.buttons[n] = initData.buttons[k];
			initData.buttons[k] = temp;
		}

		var controller = GameObject.Instantiate(_antivirusPopupControllerPrefab);
		this._activePopups.Add(controller);
		// Closing the popup ends the wait below; each wrong button costs a life through
		// FirstPhaseHitLumi.
		controller.onAppClose.AddListener(() =>
		{
			wait = false;
		});
		controller.onIncorrectButtonClicked.AddListener(() =>
		{
			this.FirstPhaseHitLumi();
		});
		controller.Open(initData, null);

		while (wait)
			yield return null;

		this._activePopups.Remove(controller);
		GameObject.Destroy(controller);
	}

	/// <summary>
	/// proportion converts desktop pixels to game screen pixels, e.g. Screen.height 1080 with an
	/// original window height 2160 and screen scale 2 gives 1080 / 1080 = 1. Returns the icon's
	/// world-space centre and a size-based scale.
	/// </summary>
	private (Vector2 position, Vector2 scale) GetTransformFromIcon(ref ExtendedWindowController.DesktopItem icon)
	{
		var desWin = new Vector2(_windowController.uniWin.OriginalWindowSize.x, _windowController.uniWin.OriginalWindowSize.y);
		float proportion = Screen.height / (desWin.y / _windowController.screenInfo.mainScreen.scale);
		var rect = icon.rect;
		rect.left = (int)(rect.left * proportion);
		// Measures top from the bottom of the screen, since Unity screen coordinates grow upward.
		rect.top = (int)((_windowController.screenInfo.mainScreen.virtualHeight - icon.rect.top) * proportion);
		rect.right = (int)(rect.right * proportion);
		float height = Mathf.Abs(icon.rect.bottom - icon.rect.top) * proportion;
		float width = rect.right - rect.left;
		var windowCenter = new Vector2(rect.left + width * 0.5f, rect.top - height * 0.5f);
		windowCenter = Camera.main.ScreenToWorldPoint(windowCenter);
		// At Screen.height 720 a 64-pixel-wide icon gives a scale of 1; at 1440 the same width
		// gives 0.5.
		var proportionConversion = (1.0f / 64f) * (720.0f / Screen.height);
		var scale = new Vector2(width * proportionConversion, height * proportionConversion);
		return (windowCenter, scale);
	}
}
