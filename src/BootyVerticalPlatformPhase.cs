/*
 * Runs a vertically scrolling boss phase. Once Run is called, a fixed-update loop raises _booty by
 * currentBootySpeed each step, spawns floors from the current floor set until the top floor is
 * above it, and moves the listed objects up at stage speed. Speeds change only through DOTween
 * tweens, so player hits, BoostBootySpeed and changes of currentSetIndex ease them rather than
 * jump. Setting currentSetIndex to the last set stops the loop and runs SendSequence. That
 * sequence stacks ten more floors, waits for the player to climb past them, then hands over to the
 * final cutscene and ends the battle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class BootyVerticalPlatformPhase : MonoBehaviour {
	public SettingsData settings;
	[SerializeField] Transform _booty;
	[SerializeField] Transform _bottomOfStage;
	[SerializeField] Transform[] _objectsToMoveAtStageSpeed;
	[SerializeField] int _randomSeed;
	[SerializeField] SpriteRenderer _background;
	[SerializeField] Transform _deathFloor;
	[SerializeField] Transform _cameraCollider;
	[SerializeField] Transform _whiteScreenPrefab;
	[SerializeField] GameObject _finalCutscene;

	[SerializeField] PlayerCommands _playerCommands;
	[SerializeField] MonoEvent _endBattleEventInvoker;
	[SerializeField] int numberOfFloorsBeforeSpawnIsSet;

	//AUDIO
	[SerializeField] AudioClip _lavaRiseSFX;
	[SerializeField] AudioClip _bootyRiseSFX2;
	[SerializeField] AudioClip _bootyLavaAppearSFX;

	public UnityEvent onBattleOver;
	
	[Inject] DiContainer _diContainer;
	[Inject] AudioManager audioManager;
	[Inject] PlayerInputController _player;
	[Inject] IGameStoreService _gameStore;

	/// <summary>
	/// Holds respawn commands from spawned floors in spawn order, so the active checkpoint lags
	/// behind the newest floors; SetSpawn fills and drains it.
	/// </summary>
	Queue<SetSpawnPointCommand> _spawnPointsQueue = new Queue<SetSpawnPointCommand>();
	/// <summary>
	/// Built in _Run from _randomSeed, so the same seed gives the same floor layout; it stays null
	/// until Run starts.
	/// </summary>
	System.Random _random;
	int _currentSetIndex;
	int _numberOfFloorsSinceLastSpawn;

	/// <summary>
	/// Setting the index eases the stage speed to the new set's value over 3 s. The last index
	/// stops the loop and starts the ending, and the second-to-last index starts a background
	/// pulse.
	/// </summary>
	public int currentSetIndex {
		get {
			return _currentSetIndex;
		}
		set {
			_currentSetIndex = value;

			if (_currentSetIndex == settings.floorSets.Length - 1) {
				currentBootySpeed = currentFloorSet.bootyMoveSpeedPerFixedUpdate;

				// Stop calls StopAllCoroutines, so it must run before SendSequence is started or
				// the new coroutine would be stopped as well.
				Stop();
				StartCoroutine(SendSequence());
			}

			DOTween.To(() => currentStageSpeed, (newValue) => currentStageSpeed = newValue, currentFloorSet.stageMoveSpeedPerFixedUpdate, 3)
				.SetEase(Ease.InOutSine);

			// Pulses the background 0.2 redder and back every 0.75 s; -1 loops means it repeats
			// without end.
			if (_currentSetIndex == settings.floorSets.Length - 2)
				_background.DOColor(_background.color + new Color(0.2f, 0, 0, 0), 0.75f).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);
		}
	}

	/// <summary>
	/// Reads and writes the settings entry at currentSetIndex; an index outside floorSets throws.
	/// </summary>
	public BootyVerticalFloorSet currentFloorSet {
		get {
			return settings.floorSets[currentSetIndex];
		}
		set {
			settings.floorSets[currentSetIndex] = value;
		}
	}

	/// <summary>
	/// Like stageMoveSpeedPerFixedUpdate below, the getter returns the set's base value while the
	/// setter writes the live speed, so a written value is not read back through this property.
	/// </summary>
	public float bootyMoveSpeedPerFixedUpdate {
		get {
			return currentFloorSet.bootyMoveSpeedPerFixedUpdate;
		}
		set {
			currentBootySpeed = value;
		}
	}

	public float stageMoveSpeedPerFixedUpdate {
		get {
			return currentFloorSet.stageMoveSpeedPerFixedUpdate;
		}
		set {
			currentStageSpeed = value;
		}
	}

	public float currentBootySpeed { get; set; }
	public float currentStageSpeed { get; set; }
	/// <summary>
	/// World y where the next floor goes; starts at _bottomOfStage and is replaced by the height
	/// each Spawn returns.
	/// </summary>
	public float currentFloorHeight { get; private set; }

	void Start() {
		currentFloorHeight = _bottomOfStage.position.y;
	}

	public void PlayLavaRiseSFX() {
		audioManager.PlaySoundOneShot(_lavaRiseSFX, 0.7f);
	}

	public void PlayBootyLavaAppearSFX() {
		audioManager.PlaySoundOneShot(_bootyLavaAppearSFX, 0.7f);
	}

	public void Run() {
		StartCoroutine(_Run());
	}

	IEnumerator _Run() {
		// Hits on the player slow the stage; Stop removes this listener again.
		_player.entity.properties.GetObjectOfType<Damageable>().onDamaageReceived.AddListener(OnPlayerHit);

		WaitForFixedUpdate waitFixedUpdate = new WaitForFixedUpdate();
		_random = new System.Random(_randomSeed);

		// Eases the boss speed in over 0.5 s and the stage speed over 7 s, starting from their
		// current values.
		DOTween.To(() => currentBootySpeed, (newValue) => currentBootySpeed = newValue, currentFloorSet.bootyMoveSpeedPerFixedUpdate, 0.5f)
				.SetEase(Ease.InOutSine);
		DOTween.To(() => currentStageSpeed, (newValue) => currentStageSpeed = newValue, currentFloorSet.stageMoveSpeedPerFixedUpdate, 7)
				.SetEase(Ease.InOutSine);

		while (_player != null) {
			// Keeps spawning until the newest floor height is above the boss, so a fast boss can
			// add several floors in one step.
			while (_booty.position.y > currentFloorHeight)
				SpawnFloor();

			_booty.Translate(0, currentBootySpeed, 0);

			float playerToStageMoveSpeed;

			// If the player is more than 15 units above the first moved object, the stage moves at
			// double speed to catch up; for example, a stage speed of 0.02 becomes 0.04 per step.
			if (_player.transform.position.y - _objectsToMoveAtStageSpeed[0].transform.position.y > 15)
				playerToStageMoveSpeed = currentStageSpeed * 2;
			else
				playerToStageMoveSpeed = currentStageSpeed;

			foreach (Transform transform in _objectsToMoveAtStageSpeed) {
				transform.Translate(0, playerToStageMoveSpeed, 0);
			}			

			yield return waitFixedUpdate;
		}
	}
	
	public void Stop() {
		StopAllCoroutines();
		_player.entity.properties.GetObjectOfType<Damageable>().onDamaageReceived.RemoveListener(OnPlayerHit);
	}

	public void SpawnFloor() {
		// Spawn returns the new floor and the height at which the next floor starts.
		var pair = currentFloorSet.Spawn(_random, currentFloorHeight);
		SetSpawn(pair.Item1);
		currentFloorHeight = pair.Item2;
	}

	/// <summary>
	/// Queues the floor's spawn command, if it has one, and counts it. Once the count passes
	/// numberOfFloorsBeforeSpawnIsSet, every later floor, with or without a command, activates the
	/// oldest queued point. For example, with the setting at 2, the third floor with a command sets
	/// the first one's point.
	/// </summary>
	void SetSpawn(BootyVerticalPhaseFloor floor) {
		SetSpawnPointCommand setSpawnPointCommand = floor.GetComponentInChildren<SetSpawnPointCommand>();

		if (setSpawnPointCommand != null) {
			_spawnPointsQueue.Enqueue(setSpawnPointCommand);
			_numberOfFloorsSinceLastSpawn += 1;
		}

		SetSpawnPointCommand spawnPointToReturn = null;
		if (_numberOfFloorsSinceLastSpawn > numberOfFloorsBeforeSpawnIsSet) {
			if (_spawnPointsQueue.Count > 0)
				spawnPointToReturn = _spawnPointsQueue.Dequeue();
			else
				_numberOfFloorsSinceLastSpawn = 0;
		}

		if (spawnPointToReturn != null)
			spawnPointToReturn.SetSpawnPoint();
	}

	/// <summary>
	/// Ramps the boss to six times the set's speed over 0.5 s, then back to the base over 2 s,
	/// while also slowing the stage.
	/// </summary>
	public void BoostBootySpeed() {
		audioManager.PlaySoundOneShot(_bootyRiseSFX2, 0.7f);
		DOTween.To(() => currentBootySpeed, (newValue) => currentBootySpeed = newValue, currentFloorSet.bootyMoveSpeedPerFixedUpdate * 6f, 0.5f)
			.SetEase(Ease.InOutSine)
			.OnComplete(() => DOTween.To(() => currentBootySpeed, (newValue) => currentBootySpeed = newValue, currentFloorSet.bootyMoveSpeedPerFixedUpdate, 2)
			.SetEase(Ease.InOutSine));

		SlowDownStageSpeed();
	}

	/// <summary>
	/// Halves the stage speed over 2 s, waits 1 s, then eases back to the set's value over 5 s.
	/// </summary>
	void SlowDownStageSpeed() {
		DOTween.To(() => currentStageSpeed, (newValue) => currentStageSpeed = newValue, currentFloorSet.stageMoveSpeedPerFixedUpdate * 0.5f, 2)
				.SetEase(Ease.InOutSine).OnComplete(
				() => DOTween.To(() => currentStageSpeed, (newValue) => currentStageSpeed = newValue, currentFloorSet.stageMoveSpeedPerFixedUpdate, 5)
				.SetEase(Ease.InOutSine).SetDelay(1));
	}

	void OnPlayerHit(Damageable damageable, DamageData damageData) {
		SlowDownStageSpeed();
	}

	IEnumerator SendSequence() {
		WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();

		Transform whiteScreen = Instantiate(_whiteScreenPrefab, ShinobiUtility.GetRootTransform(transform));
		whiteScreen.transform.position = new Vector2(0, currentFloorHeight);
		
		// Ten floors, one every 0.25 s, each setting its own respawn point at once; a floor
		// without a SetSpawnPointCommand throws here.
		for (int i = 0; i < 10; i++) {
			var pair = currentFloorSet.Spawn(_random, currentFloorHeight);
			currentFloorHeight = pair.Item2;
			pair.Item1.GetComponentInChildren<SetSpawnPointCommand>().SetSpawnPoint();

			for (float timePassed = 0; timePassed < 0.25f; timePassed += Time.deltaTime) {
				foreach (Transform transform in _objectsToMoveAtStageSpeed) {
					// Uses a fixed 0.035 per frame rather than the stage speed, so this rise
					// follows the frame rate.
					transform.Translate(0, 0.035f, 0);
				}

				yield return waitFrame;
			}
		}

		// Keeps scrolling until the player climbs to the top floor's height.
		while (_player.transform.position.y < currentFloorHeight) {
			foreach (Transform transform in _objectsToMoveAtStageSpeed) {
				transform.Translate(0, 0.035f, 0);
			}
			
			yield return waitFrame;
		}

		// Moves the camera collider to 0.25 + 5.625 above the top floor; the cutscene is placed at
		// the same offset below.
		_cameraCollider.DOMoveY(currentFloorHeight + 0.25f + 5.625f, 2).SetEase(Ease.InOutQuad);
		_playerCommands.TogglePlayerUILives(false);
		_player.inputEnabled = false;

		int finalCutsceneDelay = 3;
		yield return new WaitForSeconds(finalCutsceneDelay);

		// Removes every floor in the scene, not only the ones spawned here.
		foreach (BootyVerticalPhaseFloor floor in FindObjectsOfType<BootyVerticalPhaseFloor>()) {
			if (floor != null)
				Destroy(floor.gameObject);
		}
		
		// A zero default blend makes the cutscene's camera switches cut instead of blend.
		Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time = 0;

		_booty.transform.parent.gameObject.SetActive(false);
		_background.gameObject.SetActive(false);
		_finalCutscene.SetActive(true);
		_finalCutscene.GetComponentInChildren<StartDialogue>().RunDialogue();
		// Duration 0 places the cutscene at once.
		_finalCutscene.transform.DOMoveY(currentFloorHeight + 0.25f + 5.625f, 0, false);

		_player.canSetAnimations = false;
		_player.animationSystem.SetAnimationByName("standSerious");
		_player.spriteRenderer.flipX = false;
		_player.transform.position = new Vector3(0, _player.transform.position.y, _player.transform.position.z);
		_player.transform.eulerAngles = Vector3.zero;

		_endBattleEventInvoker.InvokeEvent();
		_gameStore.UnlockAchievement("CompletedChapter2", true);

		GetComponentInParent<Stage>().GrantBossMasterAchievementIfEligible("BootyMaster");
		GetComponentInParent<Stage>().DisableResetBossButton();

		// The white screen fades out over 4 s after a 2 s delay.
		foreach (SpriteRenderer spriteRenderer in whiteScreen.GetComponentsInChildren<SpriteRenderer>()) {
			spriteRenderer.DOFade(0, 4).SetDelay(2);
		}
	}

	public void ResetBootyPosition() {
		_booty.transform.position = Vector3.zero;
	}

	public void SpawnFlyingEnemy(Instantiator minionInstantiator) {
		// Places the spawn 7 units above the main camera, keeping the instantiator's own x and z.
		minionInstantiator.position = new Vector3(minionInstantiator.transform.position.x, Camera.main.transform.position.y + 7, minionInstantiator.transform.position.z);
		minionInstantiator.InstantiateObject();
	}

	public void DestroyAllMinions() {
		// Forces death on every Damageable under every minion in the scene.
		foreach (BootyMinion bootyMinion in FindObjectsOfType<BootyMinion>()) {
			foreach (Damageable damageable in bootyMinion.GetComponentsInChildren<Damageable>()) {
				damageable.ForceDeath();
			}
		}
	}

	[Serializable]
	public class SettingsData {
		public BootyVerticalFloorSet[] floorSets;
	}
}
