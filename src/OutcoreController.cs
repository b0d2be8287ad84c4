/*
 * Runs a boss core's attacks: a warned straight dash that can kill the player and may spray a ring
 * of slowing bullets, an S-shaped cubic Bézier flight with fading prediction clones, and a danmaku
 * pattern of rotating bullet lines plus repeated mine rings. Each public attack method starts a
 * coroutine, and the dash and S attacks first wait on ForceEnterScreen to pull the core back to
 * the origin when it is out of bounds. Projectiles come from one ObjectPool and stay in
 * _currentProjectiles until their Despawner event removes them, which lets DestroyAllBullets
 * despawn every live bullet. StopAllAttacks ends the attacks by killing tweens whose id is this
 * component, stopping coroutines and clearing the danmaku flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.Events;
using Zenject;

public class OutcoreController : MonoBehaviour
{
    [Header("Dash attack")]
    public float dashLockTime = 0.5f;
    public float dashRotateToPlayerLerpStrength = 0.075f;
    public int numberOfBulletsPerAttack = 9;
    public float bulletSpeed = 1f;
    public float bulletSlowdownTime = 3f;

    [Header("S curve attack")]
    public float sCurveDistance = 10f;
    public float sCurveTangentStrength = 1f;
    public float sCurveAngle = 75;
    public float sCurveTime = 1f;
    public float sCurveRotateToPlayerLerpStrength = 0.025f;

    [Header("Danmaku attack")]
    public float danmakuAttackTimePerBulletInLine = 0.1f;
    public float danmakuLineProjectileSpeed = 10f;
    public int danmakuMinesAmount = 12;
    public float danmakuTimePerMinesWave = 7f;

    [SerializeField] private WarningIndicator[] _warningPrefabs;
    [SerializeField] private Vibrator _vibrator;
    [SerializeField] private DesktopBossPhase5 _phase5;
    [SerializeField] private Transform _coreCameraFollower;
    [SerializeField] private GhostClonesEffect _dashClones;
    [SerializeField] private GameObject[] _ringParents;
    [SerializeField] private GameObject[] _shields;
    [SerializeField] private ProjectileObject _bulletPrefab;
    [SerializeField] private CircleCollider2D _dashTrigger;
    [SerializeField] private ParticleSystem _minesWarningParticleSystem;
    [SerializeField] private Vibrator _criticalModeVibrator;

    [Header("SFX")]
    [SerializeField] private PlaySoundMonoCommand _shotSFX;
    [SerializeField] private PlaySoundMonoCommand _SAttackSFX;
    [SerializeField] private PlaySoundMonoCommand _danmakuWarningSFX;

    [Inject] private DiContainer _diContainer;

    public bool isDanmakuAttackRunning { get; private set; }
    public bool isCritical { get; private set; }

    private HashSet<ProjectileObject> _currentProjectiles = new HashSet<ProjectileObject>();
    private List<SpriteRenderer> _sAttackPredictionClones = new List<SpriteRenderer>();

    private Vector3 _dashTargetPos;

    private SpacePlayerInputController _player => _phase5.player;
    private RaycastHit2D[] _raytcastHits;
    private ObjectPool<ProjectileObject> _projectilesObjectPool;
    private WarningIndicator _warning;
    private System.Random _random;

    private void Awake()
    {
        // The fixed seed of 0 makes the random mine speeds follow the same sequence each time this
        // component is created.
        _random = new System.Random(0);
        // One 32-slot buffer is shared by every RaycastNonAlloc and CircleCastNonAlloc call here,
        // so hits beyond 32 are dropped.
        _raytcastHits = new RaycastHit2D[32];

        // With collectionCheck on, releasing an already released projectile throws. With maxSize
        // 10000, released objects beyond that many are destroyed through actionOnDestroy.
        _projectilesObjectPool = new ObjectPool<ProjectileObject>(
            createFunc: () => Instantiate(_bulletPrefab),
            actionOnGet: (projectile) => projectile.gameObject.SetActive(true),
            actionOnRelease: (projectile) => projectile.gameObject.SetActive(false),
            actionOnDestroy: (projectile) => Destroy(projectile.gameObject),
            collectionCheck: true, defaultCapacity: 100, maxSize: 10000);

        // Create clones prediction over S curve
        for (int i = 0; i < 5; i++)
        {
            // Five hidden clones are built once. Each gets its own copy of the dash clone material
            // so its alpha can be changed without touching the shared material.
            GameObject clone = new GameObject("S curve prediction clone #" + i);
            SpriteRenderer spriteRenderer = clone.AddComponent<SpriteRenderer>();
            spriteRenderer.sharedMaterial = new Material(_dashClones.spriteMaterial);
            spriteRenderer.sprite = _dashClones.sprite;
            clone.gameObject.SetActive(false);
            _sAttackPredictionClones.Add(spriteRenderer);
        }
    }

    private void Update()
    {
        // The follower closes 10% of the remaining gap each frame, so a 10 unit gap becomes 9,
        // then 8.1. The speed depends on the frame rate.
        _coreCameraFollower.transform.position = Vector3.Lerp(_coreCameraFollower.transform.position, transform.position, 0.1f);
    }

    public void SCurveAttack(int numberOfRings)
    {
        StartCoroutine(_SCurveAttack(numberOfRings, Vector2.zero));
    }

    public void SCurveAttackMiss(int numberOfRings)
    {
        // Aiming 3 units to the right of the player makes the curve end beside the player rather
        // than on them.
        StartCoroutine(_SCurveAttack(numberOfRings, new Vector2(3, 0)));
    }

    public IEnumerator _SCurveAttack(int numberOfRings, Vector2 destinationOffset)
    {
        yield return StartCoroutine(ForceEnterScreen());

        Vector2 initialPos = transform.position;
        _SAttackSFX.DestroyChannel();
        _SAttackSFX.CreateChannel();

        // numberOfRings must not exceed _ringParents.Length, or indexing throws.
        for (int i = 0; i < numberOfRings; i++)
        {
            _ringParents[i].gameObject.SetActive(true);
            foreach (ParticleSystem ps in _ringParents[i].transform.GetComponentsInChildren<ParticleSystem>())
            {
                ps.Play();
            }
        }

        // The curve's straight-line direction runs from the start toward the player, shifted by
        // destinationOffset.
        Vector2 dirToPlayer = ((Vector2)_player.transform.position + destinationOffset - initialPos).normalized;
        Vector2 dirToDestination = dirToPlayer * sCurveDistance;

        Vector2 destination = initialPos + dirToDestination;

        // Cast to check if destination is beyond platform wall, it we will shorten it so we wont fly over it
        int hits = Physics2D.RaycastNonAlloc(initialPos, dirToPlayer, _raytcastHits, sCurveDistance + 4);
        // The cast reaches sCurveDistance + 4, which is 14 units with the defaults, so a wall up
        // to 4 units past the planned end still shortens it. The first hit in the buffer that has
        // a handler is used.
        for (int i = 0; i < hits; i++)
        {
            HardSurfaceDashCollisionHandler handler = _raytcastHits[i].collider.GetComponent<HardSurfaceDashCollisionHandler>();

            if (handler != null)
            {
                // Worked example: a wall hit 12 units out gives a destination 8 units out along
                // dirToPlayer.
                dirToDestination = _raytcastHits[i].point - initialPos - (dirToPlayer * 4); // -(dirToPlayer * 4) is offset to make it 4 units away from the wall
                destination = initialPos + dirToDestination;
                break;
            }
        }

        // The two control points are the start plus a tangent turned +sCurveAngle and the
        // destination plus one turned -sCurveAngle. Bending first one way and then the other gives
        // the S shape, and sCurveTangentStrength sets how wide it is.
        Vector2 firstLeftTanget = sCurveTangentStrength * dirToPlayer.Rotate(sCurveAngle);
        Vector2 secondRightTanget = sCurveTangentStrength * dirToPlayer.Rotate(-sCurveAngle);

        for (int i = 0; i < _sAttackPredictionClones.Count; i++)
        {
            SpriteRenderer clone = _sAttackPredictionClones[i];

            clone.gameObject.SetActive(true);
            // Alpha starts at zero so the clones do not show at old positions before their first
            // placement.
            clone.color = new Color(clone.color.r, clone.color.g, clone.color.b, 0);
        }

        PlaceSCurvePredictionClones(0, initialPos, firstLeftTanget, destination, secondRightTanget);

        _vibrator.enabled = false;

        // The tween drives t from 0 to 1 over sCurveTime. The coroutine ends right after starting
        // it, so whatever waits on this coroutine does not wait for the flight to finish.
        DOTween.To(
            () => 0f,
            (t) => {
                RotateToFaceThePlayer(sCurveRotateToPlayerLerpStrength);
                Vector3 position = CalculateCubicBezierPoint(t, initialPos, initialPos + firstLeftTanget, destination + secondRightTanget, destination);
                PlaceSCurvePredictionClones(t, initialPos, firstLeftTanget, destination, secondRightTanget);
                transform.position = new Vector3(position.x, position.y, transform.position.z);
            }, 1f, sCurveTime)
            .SetEase(Ease.InOutSine).SetLink(this.gameObject).SetId(this).OnComplete(() =>
            {
                _vibrator.enabled = true;

                for (int i = 0; i < _sAttackPredictionClones.Count; i++)
                {
                    _sAttackPredictionClones[i].gameObject.SetActive(false);
                }
            });
    }

    private void PlaceSCurvePredictionClones(float t, Vector2 initialPos, Vector2 firstLeftTanget, Vector2 destination, Vector2 secondRightTanget)
    {
        for (int i = 0; i < _sAttackPredictionClones.Count; i++)
        {
            SpriteRenderer spriteRenderer = _sAttackPredictionClones[i];
            // Each clone is placed ahead of the core on the same curve. With 5 clones the offsets
            // are 0, 0.1, 0.2, 0.3 and 0.4, and the result is clamped at 1 so clones bunch up at
            // the destination.
            float clonePositionTime = Mathf.Min(1, t + (((float)i / _sAttackPredictionClones.Count) * 0.5f));
            Vector3 clonePosition = CalculateCubicBezierPoint(clonePositionTime, initialPos, initialPos + firstLeftTanget, destination + secondRightTanget, destination);
            spriteRenderer.transform.position = clonePosition;
            // The curve fraction is passed as the lerp strength, so a clone further ahead turns
            // further from the core's current angle toward the player.
            spriteRenderer.transform.eulerAngles = new Vector3(0, 0, GetRotationToToFacePlayerValue(clonePositionTime));

            // Fading in/out
            float appearFade = Mathf.SmoothStep(0f, 1f, t * 10f);
            // appearFade reaches 1 once t ≥ 0.1. disappearFade drops from 1 to 0 as the clone's
            // own fraction moves from 0.7 to 1.
            float disappearFade = 1f - Mathf.SmoothStep(0.7f, 1f, clonePositionTime);
            float finalFade = appearFade * disappearFade;

            // The combined fade is scaled by the clone's base alpha, so clones further ahead stay
            // fainter.
            spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, GetPredictionCloneBaseFade(i) * finalFade);
        }
    }

    private float GetPredictionCloneBaseFade(float i)
    {
        // Base alpha falls with the index: with 5 clones, index 0 gives 0.6 and index 4 gives 0.1
        // + 0.2 × 0.5 = 0.2.
        return 0.1f + (1f - (i / _sAttackPredictionClones.Count)) * 0.5f;
    }

    public void TurnOnShields(int shieldIndex)
    {
        // Shields turned on earlier stay on; only TurnOffAllShields clears them.
        _shields[shieldIndex].SetActive(true);
    }

    public void TurnOffAllShields()
    {
        foreach (GameObject shield in _shields)
        {
            shield.gameObject.SetActive(false);
        }
    }

    public void TurnOffAllRings()
    {
        for (int i = 0; i < _ringParents.Length; i++)
        {
            GameObject ringParent = _ringParents[i];

            foreach (ParticleSystem ps in ringParent.transform.GetComponentsInChildren<ParticleSystem>())
            {
                ps.Stop();
                // The hitter on the particle object is switched off at once, so a stopping ring
                // can no longer hit the player.
                ps.GetComponent<PlayerHitter>()?.gameObject.SetActive(false);
            }

            // A per-iteration copy makes each delayed callback capture its own index instead of
            // the final loop value.
            int iterator = i;
            // After 0.5 s the whole ring parent is deactivated. The link kills the sequence if
            // that parent is destroyed first.
            DOTween.Sequence().AppendInterval(0.5f).AppendCallback(() =>
            {
                _ringParents[iterator].SetActive(false);
            }).SetLink(_ringParents[iterator]);
        }
    }

    public void DashAtPlayer(int warningIndex)
    {
        StartCoroutine(_DashAtPlayer(_warningPrefabs[warningIndex], false));
    }

    public void DashAtPlayerWithBullets(int warningIndex)
    {
        StartCoroutine(_DashAtPlayer(_warningPrefabs[warningIndex], true));
    }

    private IEnumerator _DashAtPlayer(WarningIndicator _warningPrefab, bool bulletAttackAfterDash)
    {
        yield return StartCoroutine(ForceEnterScreen());

        // The warning is stored in a field that CalculateDashTargetPosition and StopAllAttacks
        // read, so starting another dash replaces the reference.
        _warning = _diContainer.InstantiatePrefabForComponent<WarningIndicator>(_warningPrefab);
        _warning.ActivateWarning(0f);

        // Tracking runs for totalWarningTime minus dashLockTime. For example, a 2 s warning with a
        // 0.5 s lock gives 1.5 s of aiming, then 0.5 s with the target frozen.
        for (float timePassed = 0; timePassed < _warning.totalWarningTime - dashLockTime; timePassed += Time.deltaTime)
        {
            CalculateDashTargetPosition(_phase5.player.transform.position);
            RotateToFaceThePlayer(dashRotateToPlayerLerpStrength);
            yield return null;
        }

        // The target is pulled 2 units back toward the core, away from the wall hit point.
        _dashTargetPos += (transform.position - _dashTargetPos).normalized * 2;

        // Essentially this moves "an invisible overshoot wall" of sorts in case it is closer to the boss. Dangerous for cheese, however.
        Vector3 dirToPlayerOvershoot = (_phase5.player.transform.position - transform.position);
        // The direction to the player is extended 4 units past them. If that is shorter than the
        // wall-limited dash, the dash stops there instead. Example: player 6 units away and wall
        // target 18 away, so the overshoot is 10 and the target becomes 10 units out.
        dirToPlayerOvershoot += dirToPlayerOvershoot.normalized * 4f;
        if (dirToPlayerOvershoot.magnitude < (_dashTargetPos - transform.position).magnitude)
        {
            _dashTargetPos = transform.position + dirToPlayerOvershoot;
        }
        
        yield return new WaitForSeconds(dashLockTime);

        // Check for target hit 
        int hits = Physics2D.CircleCastNonAlloc(transform.position + _dashTrigger.transform.localPosition, _dashTrigger.radius, (_dashTargetPos - transform.position).normalized, _raytcastHits, (_dashTargetPos - transform.position).magnitude);

        // The cast sweeps the dash trigger's circle along the whole dash path before the teleport.
        // Only the first hit player who is not invincible is killed.
        for (int i = 0; i < hits; i++)
        {
            SpacePlayerInputController player = _raytcastHits[i].collider.GetComponentInParent<SpacePlayerInputController>();

            if (player && !player.entity.properties.GetObjectOfType<Damageable>().isInvincible)
            {
                player.entity.properties.GetObjectOfType<Damageable>().ForceDeath();
                break;
            }
        }

        // The core moves by a single position write, and the clones drawn along the path stand in
        // for the motion.
        _dashClones.CreateClonesOverDistance(transform.position, _dashTargetPos);

        _vibrator.enabled = false;
        transform.position = _dashTargetPos;
        _vibrator.enabled = true;

        if (bulletAttackAfterDash)
        {
            _shotSFX.PlaySound();
            // The bullets are spread evenly from straight up: 9 bullets are 40° apart.
            float angle = 360f / numberOfBulletsPerAttack;

            for (int i = 0; i < numberOfBulletsPerAttack; i++)
            {
                ProjectileObject projectile = CreateProjectile();

                projectile.transform.position = transform.position;
                Vector2 velocity = Vector2.up.Rotate(angle * i) * bulletSpeed;
                projectile.ShootInDirection(velocity);

                // The tween scales the starting velocity from 1 down to 0 over bulletSlowdownTime,
                // so the bullets drift to a stop. The null check skips writes once the projectile
                // object is gone.
                DOTween.To(
                    () => 1f,
                    (value) => {
                        if (projectile != null)
                        {
                            projectile.velocity = velocity * value;
                        }
                    }, 0f, bulletSlowdownTime);
            }
        }
    }

    private ProjectileObject CreateProjectile()
    {
        ProjectileObject projectile = _projectilesObjectPool.Get();

        _currentProjectiles.Add(projectile);

        // The listener drops the projectile from the tracked set when its Despawner fires.
        projectile.GetComponent<Despawner>().onDespawnEvent.AddListener(() =>
        {
            if (_currentProjectiles.Contains(projectile))
            {
                _currentProjectiles.Remove(projectile);
            }
        });

        return projectile;
    }

    public void DanmakuAttack(int lines)
    {
        StartCoroutine(_DanmakuAttack(lines));
    }

    /// <summary>
    /// rotateSpeed is the number of degrees each bullet line turns per shot.
    /// </summary>
    private IEnumerator _DanmakuAttack(int lines, float rotateSpeed = 5f)
    {
        // Start in range
        isDanmakuAttackRunning = true;
        _vibrator.enabled = false;
        // Unlike ForceEnterScreen, this always moves the core to the origin over 3 s before
        // firing.
        yield return transform.DOMove(Vector2.zero, 3f).SetEase(Ease.InOutSine).SetLink(this.gameObject).WaitForCompletion();
        _vibrator.enabled = true;

        for (int i = 0; i < lines; i++)
        {
            // The start angles use integer division: with lines = 4 they are 45, 90, 135 and 180.
            // Each line also fires backwards, so 180° covers the full circle.
            StartCoroutine(BulletLine((180 / lines) * (i + 1), rotateSpeed));
        }

        // The flag is only checked at the top of each wave, so a stop during the wait ends the
        // loop only after the wait.
        while (isDanmakuAttackRunning)
        {
            _minesWarningParticleSystem.Play();
            _danmakuWarningSFX.PlaySound();

            yield return new WaitForSeconds(1.5f);

            for (int i = 0; i < danmakuMinesAmount; i++)
            {
                float angle = 360f / danmakuMinesAmount;
                ProjectileObject mine = CreateProjectile();
                // Each mine's speed is bulletSpeed times a random factor from 0.5 up to, but not
                // including, 2.0.
                float speed = bulletSpeed * (0.5f + (float)(_random.NextDouble() * 1.5f));
                Vector2 velocity = Vector2.up.Rotate(angle * i) * speed;

                mine.ShootInDirection(velocity);

                _shotSFX.PlaySound();

                DOTween.To(() => 1f, value => {
                    if (mine != null)
                    {
                        mine.velocity = velocity * value;
                    }
                }, 0f, bulletSlowdownTime);
            }

            yield return new WaitForSeconds(danmakuTimePerMinesWave);
        }
    }

    private IEnumerator BulletLine(float angle, float rotateSpeed)
    {
        // One WaitForSeconds is reused for every shot in the line.
        WaitForSeconds wait = new WaitForSeconds(danmakuAttackTimePerBulletInLine);

        while (isDanmakuAttackRunning)
        {
            Vector2 velocity = Vector2.up.Rotate(angle) * danmakuLineProjectileSpeed;
            CreateProjectile().ShootInDirection(velocity);
            CreateProjectile().ShootInDirection(-velocity);

            _shotSFX.PlaySound();

            // With the defaults, the line turns 5° every 0.1 s, which is 50° per second.
            angle += rotateSpeed;
            yield return wait;
        }
    }

    public void StopDanmakuAttack()
    {
        if (isDanmakuAttackRunning)
        {
            isDanmakuAttackRunning = false;
        }
    }

    public void RotateTo(float angle)
    {
        // This tween has no id, so DOTween.Kill(this) in StopAllAttacks does not stop it.
        transform
            .DORotate(new Vector3(0, 0, angle), 1)
            .SetEase(Ease.OutSine)
            .SetLink(gameObject);
    }

    private void RotateToFaceThePlayer(float lerpStrength)
    {
        float toPlayerAngle = GetRotationToToFacePlayerValue(lerpStrength);
        transform.eulerAngles = new Vector3(0, 0, toPlayerAngle);
    }

    private float GetRotationToToFacePlayerValue(float lerpStrength)
    {
        // The angle is measured from +x. LerpAngle takes the shortest way around the 360° wrap,
        // then moves the given fraction of that gap.
        float toPlayerAngle = Vector2.SignedAngle(Vector2.right, (_player.transform.position - transform.position).normalized);

        return Mathf.LerpAngle(transform.eulerAngles.z, toPlayerAngle, lerpStrength);
    }

    private void CalculateDashTargetPosition(Vector2 targetPos)
    {
        Vector2 dirToPlayer = (targetPos - (Vector2)transform.position).normalized;

        // Cast to check if platform wall hits us
        int hits = Physics2D.RaycastNonAlloc(transform.position, dirToPlayer, _raytcastHits);
        for (int i = 0; i < hits; i++)
        {
            HardSurfaceDashCollisionHandler handler = _raytcastHits[i].collider.GetComponent<HardSurfaceDashCollisionHandler>();

            // Constaint our dash position, so we wont dash over the wall
            if (handler != null)
            {
                // The target changes only when a wall is hit. With no wall, the previous target is
                // kept.
                _dashTargetPos = (Vector3)_raytcastHits[i].point;
                break;
            }
        }

        // The warning is drawn from the core to 5 units past the target along the aim direction.
        _warning.RecalculateTransform(transform.position, _dashTargetPos + (Vector3)dirToPlayer * 5);
    }

    public void StopAllAttacks()
    {
        if (_warning)
        {
            Destroy(_warning.gameObject);
        }

        _SAttackSFX.DestroyChannel();
        _vibrator.enabled = true;
        // This kills only tweens whose id is this component, which here is the S-curve flight.
        DOTween.Kill(this);
        StopAllCoroutines();
        // StopAllCoroutines has already ended the BulletLine loops; clearing the flag lets the
        // next DanmakuAttack start from a clean state.
        StopDanmakuAttack();

        for (int i = 0; i < _sAttackPredictionClones.Count; i++)
        {
            _sAttackPredictionClones[i].gameObject.SetActive(false);
        }
    }

    public void ToggleIntenseVibrator(bool intense)
    {
        // A value of 1 updates the vibrator every frame; 21 updates it far less often.
        _vibrator.framesPerUpdate = intense ? 1 : 21;
    }

    public void DestroyAllBullets()
    {
        // Invoking hitting events, so it can be added to count
        HashSet<ProjectileObject> copy = new HashSet<ProjectileObject>();

        // The CreateProjectile listener removes entries from _currentProjectiles. Iterating a copy
        // keeps the set from changing during the loop if Despawn triggers that listener.
        foreach (ProjectileObject projectile in _currentProjectiles)
        {
            copy.Add(projectile);
        }

        foreach (ProjectileObject projectile in copy)
        {
            projectile.GetComponent<Despawner>().Despawn();
        }

        // Clearing afterwards drops any entries that despawning did not remove.
        _currentProjectiles.Clear();
    }

    private IEnumerator ForceEnterScreen()
    {
        // The bounds are ±22 on x and ±12.25 on y. Outside them, the core takes 3 s to move back
        // to the origin before attacking.
        if (transform.position.x < -22 || transform.position.x > 22 ||
            transform.position.y < -12.25 || transform.position.y > 12.25)
        {
            _vibrator.enabled = false;
            yield return transform.DOMove(Vector2.zero, 3f).SetEase(Ease.InOutSine).SetLink(this.gameObject).WaitForCompletion();
            _vibrator.enabled = true;
        }
    }
    
    public void TurnOnCriticalMode()
    {
        // These guards make both critical-mode calls harmless to repeat.
        if (isCritical == true) { return;}
        // The vibrator is recentred on x and y, keeping its z, before it is shown.
        _criticalModeVibrator.transform.localPosition = new Vector3(0f, 0f, _criticalModeVibrator.transform.localPosition.z);
        _criticalModeVibrator.gameObject.SetActive(true);
        isCritical = true;
    }
    
    public void TurnOffCriticalMode()
    {
        if (isCritical == false) { return;}
        _criticalModeVibrator.gameObject.SetActive(false);
        isCritical = false;
    }

    private Vector3 CalculateCubicBezierPoint(float t, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        float u = 1 - t;
        float tt = t * t;
        float uu = u * u;
        float uuu = uu * u;
        float ttt = tt * t;

        // These are the Bernstein weights: t = 0 gives p0, t = 1 gives p3, and t = 0.5 weights the
        // points 1/8, 3/8, 3/8 and 1/8.
        return (uuu * p0) + (3 * uu * t * p1) + (3 * u * tt * p2) + (ttt * p3);
    }
}
