/*
 * Spawns projectiles through the Zenject container from Data entries and launches each by calling
 * ProjectileObject.ShootInDirection. ShootUsingInternalData fires the serialized entries in order
 * with an optional pause between them, then raises onAllProjectilesShot. Shoot chooses the prefab,
 * places the projectile, aims it by mode, and then adds the sprite angle offset.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class ProjectileSpawner : MonoBehaviour
{
    public enum ShootMode
    {
        shootInDirection,
        shootAtTarget,
    }

    [System.Serializable]
    public class Data
    {
        public ShootMode shootMode;

        public float speed;
        public float acceleration;
        public float angleOffset;
        public float objectAngleOffset;
        public Transform target;
        public Transform spawnFromTarget;
        public Vector2 spawnOffset;
        public bool aimAtPlayer;
        public int playerIndex;
        public bool homeAtTarget;
        public Vector2 direction;
        public ProjectileObject projectileOverride;
    }

    [SerializeField] private Data[] _internalData;

    public float timeBetweenShots;

    [Header("Components")]
    [SerializeField] private ProjectileObject _projectilePrefab;

    public UnityEvent onAnyProjectileShot;
    public UnityEvent onAllProjectilesShot;

    public ProjectileObject projectilePrefab {
        get => _projectilePrefab;
        set => _projectilePrefab = value;
    }

    public Data[] internalData {
        get => _internalData;
        set => _internalData = value;
    }

    [Inject] private PlayerInputController _player;
    [Inject] private DiContainer _diContainer;

    public void ShootUsingInternalData()
    {
        StartCoroutine(_ShootUsingInternalData());
    }

    private IEnumerator _ShootUsingInternalData()
    {
        // One wait object is reused for every pause; with timeBetweenShots at 0 or below, all
        // entries fire in the same frame.
        var waitTime = new WaitForSeconds(timeBetweenShots);

        foreach (var data in _internalData)
        {
            Shoot(data);
            if (timeBetweenShots > 0)
            {
                yield return waitTime;
            }
        }

        onAllProjectilesShot.Invoke();
    }

    public ProjectileObject Shoot(Data data)
    {
        // Writes back into the Data instance, so this default, and the player target set further
        // down, stay on the entry for later shots.
        if (data.spawnFromTarget == null)
        {
            data.spawnFromTarget = transform;
        }

        // Instantiating through the container fills the projectile's injected fields; a per-entry
        // override takes precedence over the shared prefab.
        ProjectileObject instantProjectile = _diContainer.InstantiatePrefabForComponent<ProjectileObject>((data.projectileOverride != null ? data.projectileOverride : _projectilePrefab));
        instantProjectile.transform.position = data.spawnFromTarget.position + (Vector3)data.spawnOffset;

        switch (data.shootMode)
        {
            case ShootMode.shootInDirection:
                {
                    // data.direction is not normalized, so its length scales both speed and
                    // acceleration.
                    Vector2 finalDirection = data.direction.Rotate(data.angleOffset);
                    instantProjectile.ShootInDirection(finalDirection * data.speed, finalDirection * data.acceleration);
                }
                break;
            case ShootMode.shootAtTarget:
                {
                    if (data.aimAtPlayer)
                    {
                        data.target = _player.transform;
                    }

                    // Aims from the spawn transform rather than the offset spawn position.
                    Vector2 destination = data.target.position - data.spawnFromTarget.position;
                    destination.Normalize();
                    destination = destination.Rotate(data.angleOffset);

                    instantProjectile.ShootInDirection(destination * data.speed, destination * data.acceleration);
                }
                break;
            default:
                break;
        }

        instantProjectile.onShot.Invoke();

        // Applied after the shot has set the rotation, so it turns only the sprite and leaves the
        // velocity unchanged.
        instantProjectile.transform.eulerAngles += new Vector3(0, 0, data.objectAngleOffset);
        onAnyProjectileShot.Invoke();

        return instantProjectile;
    }
}
