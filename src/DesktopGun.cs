/*
 * Moves a gun with the mouse cursor and fires it at the missiles that the shooting game tracks.
 * Each frame it moves to the cursor, turns toward the nearest live missile and, once enough time
 * has built up, takes a bullet from a pool, shoots it and arms a half-second timeout. A bullet
 * goes back to the pool either when it hits a missile, through its hit event, or when the timeout
 * fires. Both paths go through ReleaseBullet, so the listener is always removed. The bullet
 * interval is only set by SetShootingSpeed; until then it is zero and the gun fires every frame.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Pool;

public class DesktopGun : MonoBehaviour
{
	public float lerpStrength = 0.25f;

	[SerializeField]
	private float _bulletsPerSecond;
	public float bulletSpeed = 5f;

	[SerializeField]
	private Transform _gunRoot;

	[SerializeField]
	private Transform _bulletSpawnPoint;

	[SerializeField]
	private DesktopShootingGame _shootingGame;

	[SerializeField]
	private SpriteRenderer _gunSprite;

	[SerializeField]
	private ProjectileObject _gunBulletPrefab;

	[SerializeField]
	private PlaySoundMonoCommand _shootSFX;

	[SerializeField]
	private PlaySoundMonoCommand _enemyDestroyedSFX;

	private float _lastAngle;

	private float _timePerBullet;

	private float _timeSinceLastBullet;

	private ObjectPool<ProjectileObject> _gunBulletsPool;

	private void Awake()
	{
		base.transform.localScale = Vector3.zero;
		// The gun starts at zero scale and pops in with an elastic ease; SetLink kills the tween
		// if the object is destroyed.
		base.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutElastic).SetLink(base.gameObject);
		// Collection checking is on, the default capacity is 150 and the maximum size is 10000;
		// bullets are activated on take and deactivated on return.
		_gunBulletsPool = new ObjectPool<ProjectileObject>(CreatePooledGunBullet, OnTakeFromPool, OnReturnedToPool, null, true, 150, 10000);
	}

	private void Update()
	{
		Vector3 mousePosition = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
		base.transform.position = new Vector3(mousePosition.x, mousePosition.y, 0f);
		// With no missiles there is nothing to aim at, so neither the rotation nor the fire timer
		// advances.
		if (_shootingGame.projectiles.Count <= 0)
		{
			return;
		}
		ProjectileObject closestTarget = GetClosestTarget();
		Vector3 position = closestTarget.transform.position;
		Rotate(position);
		_timeSinceLastBullet += Time.deltaTime;
		if (_timeSinceLastBullet < _timePerBullet)
		{
			return;
		}
		ProjectileObject item = _gunBulletsPool.Get();
		DesktopGunBullet desktopGunBullet = item.GetComponent<DesktopGunBullet>();
		// The listener is added on every shot and removed in ReleaseBullet, so a reused bullet
		// carries only one subscription.
		desktopGunBullet.onHitTraget.AddListener(TargetHit);
		item.transform.position = _bulletSpawnPoint.position;
		item.ShootInDirection((closestTarget.transform.position - item.transform.position).normalized * bulletSpeed, default(Vector2));
		// The coroutine runs on the bullet itself, and its handle is stored so the bullet can stop
		// it if it hits something first.
		desktopGunBullet.killCoroutine = desktopGunBullet.StartCoroutine(DestroyBullet(desktopGunBullet));
		_shootSFX.PlaySound();
		_timeSinceLastBullet = 0f;
	}

	private void TargetHit(DesktopGunBullet bullet)
	{
		_enemyDestroyedSFX.PlaySound();
		ReleaseBullet(bullet);
	}

	private void ReleaseBullet(DesktopGunBullet bullet)
	{
		bullet.onHitTraget.RemoveListener(TargetHit);
		_gunBulletsPool.Release(bullet.projectile);
	}

	private IEnumerator DestroyBullet(DesktopGunBullet bullet)
	{
		yield return new WaitForSeconds(0.5f);
		ReleaseBullet(bullet);
	}

	private void Rotate(Vector3 closestTargetPos)
	{
		Vector2 direction = (closestTargetPos - base.transform.position).normalized;
		float targetAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
		// LerpAngle moves a fixed fraction (0.25 by default) of the shortest angular gap each
		// frame and handles wraparound; for example, from 350 toward 10 degrees it steps to 355,
		// not backwards through 180.
		_lastAngle = Mathf.LerpAngle(_lastAngle, targetAngle, lerpStrength);
		_gunRoot.transform.eulerAngles = new Vector3(0f, 0f, _lastAngle);
		// eulerAngles.z is reported in the range 0 to 360, so values between 90 and 270 mean the
		// gun points left; flipping Y keeps the sprite upright.
		_gunSprite.flipY = _gunRoot.transform.eulerAngles.z > 90f && _gunRoot.transform.eulerAngles.z < 270f;
	}

	public void SetShootingSpeed(float speed)
	{
		_bulletsPerSecond = speed;
		// For example, a speed of 4 gives a bullet every 0.25 seconds.
		_timePerBullet = 1f / _bulletsPerSecond;
	}

	private ProjectileObject GetClosestTarget()
	{
		// Squared distances skip the square root and keep the same ordering. The result is null
		// only when the set is empty, and Update returns before calling this in that case.
		float closestSqrDistance = float.PositiveInfinity;
		ProjectileObject result = null;
		foreach (ProjectileObject projectile in _shootingGame.projectiles)
		{
			float sqrMagnitude = (base.transform.position - projectile.transform.position).sqrMagnitude;
			if (sqrMagnitude < closestSqrDistance)
			{
				closestSqrDistance = sqrMagnitude;
				result = projectile;
			}
		}
		return result;
	}

	private ProjectileObject CreatePooledGunBullet()
	{
		return Object.Instantiate(_gunBulletPrefab);
	}

	private void OnReturnedToPool(ProjectileObject projectile)
	{
		projectile.gameObject.SetActive(false);
	}

	private void OnTakeFromPool(ProjectileObject projectile)
	{
		projectile.gameObject.SetActive(true);
	}
}
