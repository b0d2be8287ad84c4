/*
 * Runs the missile-dodging minigame, from a file marker flying to the cursor until the boss's
 * energy target is met. _StartAttack plays the intro, shows a tutorial dialogue, sets up the first
 * phase's energy goal and then starts PhaseLoop, which cycles through the attack list and launches
 * batches of missiles from a pool. Each missile taken from the pool is added to the projectiles
 * set that the gun aims at, and each release removes it. When the last orb reaches the boss, or
 * when ForceStop is called, Cleanup halts spawning, releases the missiles, shrinks the gun away,
 * then raises onFinish and deactivates this object.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Pool;
using Yarn.Unity;
using Zenject;

public class DesktopShootingGame : MonoBehaviour
{
	/// <summary>
	/// Settings for one batch: the wait before it starts, how many missiles it fires, their
	/// vertical speed, the time between missiles, and the viewport x range (0 is left, 1 is right)
	/// they spawn across.
	/// </summary>
	[Serializable]
	public class AttackData
	{
		public float delay;

		public int numberOfMissiles;

		public float speed;

		public float timeBetweenMissiles = 0.1f;

		public float screenViewportLeftXSpawn;

		public float screenViewportRightXSpawn;
	}

	public AttackData[] attacks;

	public float damageCooldown = 3f;

	public int randomSeed;

	public int energyNeeded = 40;

	public int prewarmedMissilesCount = 300;

	[Header("References")]
	[SerializeField]
	private ProjectileObject _missilePrefab;

	[SerializeField]
	private GameObject _glitchExplosion;

	[SerializeField]
	private GameObject _cursorGun;

	[SerializeField]
	private DesktopBossFirstPhase _firstPhase;

	[SerializeField]
	private ParticleSystem _smallExplosionParticleSystem;

	[SerializeField]
	private ParticleSystem[] _damageTakenParticleSystems;

	[SerializeField]
	private SpriteRenderer _redLine;

	[Header("SFX")]
	[SerializeField]
	private PlaySoundMonoCommand _glitchExplosionSFX;

	[Inject]
	private DialogueRunner _dialogueRunner;

	[Inject]
	private PlayerInputController _player;

	public HashSet<ProjectileObject> projectiles { get; private set; } = new HashSet<ProjectileObject>();

	public bool canTakeDamage { get; private set; } = true;

	public UnityEvent onStart;

	public UnityEvent onFinish;

	public UnityEvent onHitPlayer;

	private ObjectPool<ProjectileObject> _missilesPool;

	private System.Random _random;

	private bool _isRunning;

	private Coroutine _phaseLoopCoroutine;

	private float _timeSinceLastDamageTaken;

	private void Awake()
	{
		_redLine.color = new Color(1f, 0f, 0f, 0f);
		_missilesPool = new ObjectPool<ProjectileObject>(CreatePooledMissile, OnTakeFromPool, OnReturnedToPool, null, true, prewarmedMissilesCount, 10000);
		// A fixed seed makes spawn positions and sway identical on every run.
		_random = new System.Random(randomSeed);
	}

	public void StartAttack(FileMarker fileMarker)
	{
		StartCoroutine(_StartAttack(fileMarker));
	}

	private IEnumerator _StartAttack(FileMarker fileMarker)
	{
		_isRunning = true;
		onStart.Invoke();
		yield return Intro(fileMarker);
		_redLine.DOFade(0.5f, 0.5f).SetEase(Ease.InOutSine).SetLink(_redLine.gameObject);
		_dialogueRunner.StartDialogue("ShootingGameTutorial");
		yield return new WaitForSeconds(3f);
		_firstPhase.energyCollected = 0;
		_firstPhase.currentEnergyTarget = energyNeeded;
		_firstPhase.lastSubOrbReachedLumi.AddListener(OnEnergyReached);
		_firstPhase.StartSpawningOrbs();
		_isRunning = true;
		_phaseLoopCoroutine = StartCoroutine(PhaseLoop());
	}

	public void ForceStop()
	{
		// Stopping all coroutines halts PhaseLoop, any running batches and the damage cooldown
		// before the normal cleanup runs.
		StopAllCoroutines();
		OnEnergyReached();
	}

	private void OnEnergyReached()
	{
		Cleanup();
	}

	private void Cleanup()
	{
		_isRunning = false;
		StopCoroutine(_phaseLoopCoroutine);
		_firstPhase.lastSubOrbReachedLumi.RemoveListener(OnEnergyReached);
		_firstPhase.StopSpawningOrbs();
		// The set is copied first because releasing a missile removes it from projectiles through
		// OnReturnedToPool, and the set cannot change while it is being iterated.
		List<ProjectileObject> list = new List<ProjectileObject>();
		foreach (ProjectileObject projectile in projectiles)
		{
			list.Add(projectile);
		}
		for (int i = list.Count - 1; i >= 0; i--)
		{
			ReleaseMissile(list[i].GetComponent<DesktopMissile>());
		}
		_missilesPool.Dispose();
		projectiles.Clear();
		_cursorGun.GetComponent<DesktopGun>().enabled = false;
		_cursorGun.transform.DOScale(Vector3.zero, 0.5f).SetEase(Ease.InBack).SetLink(_cursorGun.gameObject)
			.OnComplete(delegate
			{
				_cursorGun.SetActive(value: false);
				onFinish.Invoke();
				base.gameObject.SetActive(value: false);
			});
	}

	private IEnumerator Intro(FileMarker fileMarker)
	{
		Vector3 initialPos = fileMarker.transform.position;
		// Tweens a value from 0 to 1 over one second and lerps the marker toward the current
		// cursor position on each update, so the marker follows the mouse even if it moves during
		// the flight.
		yield return DOTween.To(() => 0f, delegate(float value)
		{
			fileMarker.transform.position = Vector3.Lerp(initialPos, Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue()), value);
		}, 1f, 1f).SetEase(Ease.InOutSine).SetLink(base.gameObject)
			.WaitForCompletion();
		UnityEngine.Object.Instantiate(_glitchExplosion).transform.position = fileMarker.transform.position;
		fileMarker.gameObject.SetActive(value: false);
		_cursorGun.gameObject.SetActive(value: true);
		_cursorGun.GetComponent<DesktopGun>().enabled = true;
		_cursorGun.transform.localScale = Vector3.one;
		_glitchExplosionSFX.PlaySound();
	}

	private IEnumerator PhaseLoop()
	{
		while (_isRunning)
		{
			// Each pass walks the whole attack list. A batch is started without waiting for it to
			// finish, so batches overlap when one outlasts the next delay.
			foreach (AttackData attackData in attacks)
			{
				yield return new WaitForSeconds(attackData.delay);
				StartCoroutine(ShootBatch(attackData));
			}
		}
	}

	private IEnumerator ShootBatch(AttackData attackData)
	{
		WaitForSeconds waitTime = new WaitForSeconds(attackData.timeBetweenMissiles);
		for (int i = 0; i < attackData.numberOfMissiles; i++)
		{
			CreateProjectile(attackData);
			yield return waitTime;
			// The check comes after the wait, so a batch stops adding missiles once the game has
			// ended.
			if (!_isRunning)
			{
				break;
			}
		}
	}

	private void CreateProjectile(AttackData attackData)
	{
		ProjectileObject projectileObject = _missilesPool.Get();
		DesktopMissile missile = projectileObject.GetComponent<DesktopMissile>();
		missile.onHitPlayer.AddListener(OnPlayerHit);
		missile.onDestroy.AddListener(ReleaseMissile);
		// Picks a random x between the left and right viewport bounds; for example, bounds of 0.2
		// and 0.8 with a draw of 0.5 give 0.5 (0.2 + 0.5 × 0.6).
		float spawnX = attackData.screenViewportLeftXSpawn + (float)_random.NextDouble() * (attackData.screenViewportRightXSpawn - attackData.screenViewportLeftXSpawn);
		// Viewport y 0 is the bottom edge of the camera view, so missiles start at the bottom; z
		// is then set to 0 instead of the camera's depth.
		Vector3 position = Camera.main.ViewportToWorldPoint(new Vector3(spawnX, 0f, 0f));
		position.z = 0f;
		projectileObject.transform.position = position;
		float xScale = (float)_random.NextDouble();
		// For the time value passed in, y grows by speed × 60 per unit of that time, and x sways
		// on a sine at 4 radians per unit with an amplitude between 2 and 20 set by xScale. The
		// random phase passed as the parameter keeps missiles from swaying in step.
		projectileObject.ShootUsingFunction(delegate(float startTime, Vector2 direction, object funcParam)
		{
			float phase = (float)funcParam;
			Vector2 zero = Vector2.zero;
			zero.y = startTime * attackData.speed * 60f;
			zero.x = Mathf.Sin(phase + startTime * 4f) * (2f + xScale * 18f);
			return zero;
		}, Vector2.up, (float)_random.NextDouble());
	}

	private void OnPlayerHit(DesktopMissile projectileToRelease)
	{
		// While the cooldown runs, a hit still consumes the missile but causes no damage and no
		// effects.
		if (canTakeDamage)
		{
			foreach (ParticleSystem particleSystem in _damageTakenParticleSystems)
			{
				particleSystem.transform.position = _player.transform.position;
				particleSystem.Play();
			}
			onHitPlayer.Invoke();
			StartCoroutine(DamageCooldown());
		}
		ReleaseMissile(projectileToRelease);
	}

	private IEnumerator DamageCooldown()
	{
		canTakeDamage = false;
		yield return new WaitForSeconds(damageCooldown);
		canTakeDamage = true;
	}

	private void ReleaseMissile(DesktopMissile projectileToRelease)
	{
		_smallExplosionParticleSystem.transform.position = projectileToRelease.transform.position;
		_smallExplosionParticleSystem.Play();
		projectileToRelease.onHitPlayer.RemoveListener(OnPlayerHit);
		projectileToRelease.onDestroy.RemoveListener(ReleaseMissile);
		DestroyProjectile(projectileToRelease.projectileObject);
	}

	public void DestroyProjectile(ProjectileObject projectile)
	{
		_missilesPool.Release(projectile);
	}

	private ProjectileObject CreatePooledMissile()
	{
		return UnityEngine.Object.Instantiate(_missilePrefab);
	}

	private void OnReturnedToPool(ProjectileObject projectile)
	{
		projectile.gameObject.SetActive(value: false);
		// Keeps projectiles in step with the pool, so the gun only targets missiles that are
		// currently out of the pool.
		projectiles.Remove(projectile);
	}

	private void OnTakeFromPool(ProjectileObject projectile)
	{
		projectile.gameObject.SetActive(value: true);
		projectiles.Add(projectile);
	}
}
