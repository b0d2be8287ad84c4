using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AldeVan;
using Zenject;

/// <summary>
/// Integral to this script (LaceSpawner) is Lace (a script that sets the distance of the lace based off its state), its latent requirement it to set the scale of lace via startscale multiplied by distance,
/// and this script (in this case LaceSpawner) decides that distance with a raycast at spawntime;
/// </summary>
public class LaceSpawner : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public int amount;
        public float timePerSpawn = 0.1f;
        public float timeToStay = 2;
        public float spawnRadius; //how many untis away from the center of the circle should the lace spawn; basically 0 is the target point and 10 is ten above target point
        public int randomSeed = 2;
        public float endPointOffset;
        public bool aimAtPlayer; //we aim towards the player
        public int numberOfWallsToIgnore; //we miss stuff basically;
        public bool spawnFromInverseRaycast;

        public Vector2 aimPosition;
    }

    [SerializeField] SpawnData data;
    [SerializeField] Lace _lacePrefab;

    [SerializeField] private Transform _parent;
    [Inject] DiContainer _diContainer;
    [Inject] PlayerInputController _mainPlayer;

    System.Random _random;
    public void SpawnUsingLocalData()
    {
        StartCoroutine(_Spawn(data));
    }

    IEnumerator _Spawn(SpawnData data)
    {
        // The generator is seeded only once, so later calls continue the sequence and later seed
        // changes are ignored.
        if (_random == null)
            _random = new System.Random(data.randomSeed);

        int baseWallsToIgnore = data.numberOfWallsToIgnore;
        for (int i = 0; i < data.amount; i++)
        {
            Lace.Data lData = new Lace.Data();
            lData.timeToStay = data.timeToStay;
            Lace lace = _diContainer.InstantiatePrefabForComponent<Lace>(_lacePrefab, _parent ? _parent : transform.GetRootTransform());
            lace.transform.position = GetSpawnPoint(data);
            int wallsToIgnore = data.numberOfWallsToIgnore;
            data.numberOfWallsToIgnore = baseWallsToIgnore;

            if (data.aimAtPlayer)
            {
                // Direction is taken from the spawner, not the lace, so laces spread by
                // spawnRadius fly parallel. The ray itself starts at the lace.
                var dir = (GetTargetPosition(data) - (Vector2)transform.position).normalized;

                // Angle is measured from straight down, counterclockwise positive; a direction of
                // (1, 0) gives 90.
                lData.angle = Vector2.SignedAngle(Vector2.down, dir);

                var hits = Physics2D.RaycastNonAlloc(lace.transform.position, dir, rayResults);
                // 50 applies when there are hits but none is a screen edge. 14 applies only when
                // nothing is hit.
                lData.distance = 50;
                if (hits > 0)
                {
                    for (int j = 0; j < hits; j++)
                    {
                        var hit = rayResults[j];
                        var tag = hit.collider.GetComponent<EntityTag>();
                        if (tag != null && tag.key == "screenEdge")
                        {
                            if (wallsToIgnore > 0)
                            {
                                // This decrements a per-lace count, so each lace skips its own edges.
                                wallsToIgnore--;
                                continue;
                            }
                            // The extra unit stretches the lace just past the edge.
                            lData.distance = hit.distance + 1;
                            lData.hitTarget = hit.collider.gameObject;
                            break;
                        }
                    }
                }
                else
                {
                    lData.distance = 14;
                }
            }

            lace.Activate(lData);
            yield return new WaitForSeconds(data.timePerSpawn);
        }
    }

    Vector2 GetTargetPosition(SpawnData data)
    {
        return new Vector2(_mainPlayer.transform.position.x + data.endPointOffset, _mainPlayer.transform.position.y);
    }

    Vector3 GetSpawnPoint(SpawnData data)
    {
        if (data.spawnFromInverseRaycast)
        {
            var dist = 50;
            var dir = -(GetTargetPosition(data) - (Vector2)transform.position).normalized;

            var hits = Physics2D.RaycastNonAlloc(transform.position, dir, rayResults, dist);
            RaycastHit2D nearestHit = default;
            for (int i = 0; i < hits; i++)
            {
                var hit = rayResults[i];
                var tag = hit.collider.GetComponent<EntityTag>();
                if (tag != null && tag.key == "screenEdge")
                {
                    // Each screen edge behind the spawner is counted, so the forward ray later
                    // skips the edges it must cross to get back on screen.
                    data.numberOfWallsToIgnore++;
                    nearestHit = hit;
                }
            }
            var extraOffset = RandomCInsideUnitCircle() * data.spawnRadius;
            if (nearestHit)
            {
                // The lace starts 4 units beyond the last tagged edge found. With no tagged hit,
                // it starts at the full 50-unit ray length.
                return nearestHit.point + dir * 4 + extraOffset;
            }
            else
            {
                return (Vector2)transform.position + dir * dist + extraOffset;
            }
        }
        else
        {
            return (Vector2)transform.position + RandomCInsideUnitCircle() * data.spawnRadius;
        }
    }

    Vector2 RandomCInsideUnitCircle()
    {
        // Each component is in [-1, 1); NextDouble 0.75 gives 0.5.
        return new Vector2(-1 + (float)_random.NextDouble() * 2, -1 + (float)_random.NextDouble() * 2);
    }

    /// <summary>
    /// Hits beyond 128 are dropped.
    /// </summary>
    RaycastHit2D[] rayResults = new RaycastHit2D[128];
}
