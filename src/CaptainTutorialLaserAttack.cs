/*
 * Runs a repeated laser strike aimed at the player: each round shows warning beams that chase a
 * smoothed ground point under the player, then swaps in the real beams, drops a fire there and
 * shrinks the beams away. `_RunAttack` sequences the rounds while `OnUpdateDuringAttack` runs
 * alongside it, easing `_playerFollower` toward the player by `_playerFollowerLerpStrength`, which
 * `_RunAttack` sets to 0.025 for the warning and 0 for the strike. `LaserFollowPlayer` stretches
 * each sprite from its start point to that follower. `CancelAttack` stops coroutines and tweens
 * tagged with this component and puts out tracked fires; `ShootFakeLaser` fires a harmless beam at
 * a random point.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using Random = System.Random;


public class CaptainTutorialLaserAttack : MonoBehaviour
{
    [Inject] private AudioManager _audioManager;
    [Inject] private PlayerInputController _player;
    [Inject] private TimeManager _timeManager;
    
    public float laserWarningWidth = 1f;
    public float laserWidth = 1f;
    public float laserWarningTime = 1.5f;
    public int numberOfLasers = 1;
    public float delayBetweenLasers = 0f;
    
    /// <summary>
    /// Indexed in step with the sprite arrays in `LaserFollowPlayer` and `SetFakeLaser`, so it
    /// needs at least as many entries as each of them.
    /// </summary>
    public Transform[] _laserStartPoints;

    [SerializeField]
    private SpriteRenderer[] _laserPreperationSprites;
    [SerializeField]
    private SpriteRenderer[] _laserSpriteRenderers;
    [SerializeField] 
    private GameObject _firePrefab;
    [SerializeField]
    private GameObject _explosionPrefab;
    [SerializeField]
    private Transform _groundPoint;
    
    [SerializeField]
    private AudioClip _laserSFX;
    [SerializeField]
    private AudioClip _explosionSFX;

    public UnityEvent onAttackComplete;
    
    private Coroutine _laserPreperationFollowCoroutine;
    private Coroutine _laserFollowCoroutine;
    private Transform _playerFollower;
    /// <summary>
    /// Fraction of the remaining gap the follower closes each frame, multiplied by
    /// `Time.timeScale`.
    /// </summary>
    private float _playerFollowerLerpStrength = 0f;
    private Random _fakeLaserRandom;
    /// <summary>
    /// Kept in a field so `CancelAttack` can destroy the warning sound of the current round; it
    /// stays null until the first round.
    /// </summary>
    private AudioManager.Channel laserChannel;

    /// <summary>
    /// Fires spawned by strikes that have not despawned yet; each fire removes itself through its
    /// `Despawner`.
    /// </summary>
    private HashSet<GameObject> _fires = new HashSet<GameObject>();

    private void Awake()
    {
        // One follower object is the shared aim point for the warning and strike beams.
        _playerFollower = new GameObject("PlayerFollower").transform;
        foreach (var sr in _laserSpriteRenderers)
        {
            sr.gameObject.SetActive(false);
        }

        _fakeLaserRandom = new Random();
    }

    public void RunAttack()
    {
        // Both coroutines run in parallel; the `StopAllCoroutines` at the end of `_RunAttack` also
        // ends `OnUpdateDuringAttack`.
        StartCoroutine(_RunAttack());
        StartCoroutine(OnUpdateDuringAttack());
    }
    
    private IEnumerator _RunAttack()
    {
        if (_player == null)
        {
            yield break;
        }

        // Snaps the follower under the player so the first warning does not ease in from a stale
        // position.
        _playerFollower.position =
            new Vector3(_player.transform.position.x, _groundPoint.position.y, 0);

        for (int i = 0; i < numberOfLasers; i++)
        {
            // At 0.025 and timeScale 1, the follower closes 2.5% of the gap per frame, so the
            // warning trails a moving player.
            _playerFollowerLerpStrength = 0.025f;
            foreach (var sr in _laserPreperationSprites)
            {
                sr.gameObject.SetActive(true);
            }

            _laserPreperationFollowCoroutine =
                StartCoroutine(LaserFollowPlayer(_laserPreperationSprites, false, laserWarningWidth));
            
            laserChannel = _audioManager.CreateNewChannel(_laserSFX, true, true, false);
            // Pitch rises each round: round 0 plays at 1.0, round 2 at 1.4.
            laserChannel.audioSource.pitch = 1f + (0.2f * i);
            
            yield return new WaitForSeconds(laserWarningTime * 0.5f);

            yield return new WaitForSeconds(laserWarningTime * 0.5f);

            laserChannel.Destroy();

            StopCoroutine(_laserPreperationFollowCoroutine);

            foreach (var sr in _laserPreperationSprites)
            {
                sr.gameObject.SetActive(false);
            }

            foreach (var sr in _laserSpriteRenderers)
            {
                sr.gameObject.SetActive(true);
            }

            // Zero freezes the follower, so the strike lands where the warning last pointed.
            _playerFollowerLerpStrength = 0f;
            // `StartCoroutine` runs the first loop pass at once, so the beams and their colliders
            // are placed here before the coroutine is stopped further down in this same frame.
            _laserFollowCoroutine =
                StartCoroutine(LaserFollowPlayer(_laserSpriteRenderers, true, laserWidth));

            var fire = Instantiate(_firePrefab);
            fire.transform.position = _playerFollower.position;
            _fires.Add(fire);
            // Removing the fire on despawn keeps `CancelAttack` from iterating destroyed fires.
            fire.GetComponent<Despawner>().onDespawnEvent.AddListener((() =>
            {
                _fires.Remove(fire);
            }));

            var explosionChannel = _audioManager.CreateNewChannel(_explosionSFX, true, true, true);
            explosionChannel.audioSource.pitch = 1f + (0.2f * i);

            Camera.main.GetComponent<CameraController>().ShakeScreen();
            float tweenDuration = 0.35f;
            foreach (var laser in _laserSpriteRenderers)
            {
                // The collider stays off while the beam shrinks and is re-enabled only after the
                // object is deactivated, so the next activation starts with it on.
                laser.GetComponent<Collider2D>().enabled = false;
                // The getter returns the `laserWidth` field, so each beam narrows from that width
                // to 0 over 0.35 s; the id `this` lets `DOTween.Kill(this)` stop it.
                DOTween.To(() => laserWidth, 
                        (value) => { laser.size = new Vector2(value, laser.size.y); }, 
                        0f, 
                        tweenDuration).SetId(this).SetEase(Ease.OutSine)
                    .OnComplete(() =>
                    {
                        laser.GetComponent<Collider2D>().enabled = true;
                        laser.gameObject.SetActive(false);                       
                    });
            }
            
            StopCoroutine(_laserFollowCoroutine);
            // Even with a delay of 0, `WaitForSeconds` yields so the next round starts on a later
            // frame.
            yield return new WaitForSeconds(delayBetweenLasers);
        }

        // Stopping all coroutines also ends the follower update before listeners of
        // `onAttackComplete` run.
        StopAllCoroutines();
        onAttackComplete.Invoke();
    }

    private IEnumerator OnUpdateDuringAttack()
    {
        while (_player != null)
        {
            _playerFollower.position = Vector3.Lerp(
                _playerFollower.position,
                new Vector3(_player.transform.position.x, _groundPoint.position.y, 0),
                _playerFollowerLerpStrength * Time.timeScale);

            yield return null;   
        }
    }

    public void ShootFakeLaser()
    {
        // x is +10 or −10 picked by `Next(2)`, and y is uniform in [−5.5, 5.5).
        Vector2 fakeLaserShootPoint = new Vector2(10f * (_fakeLaserRandom.Next(2) == 1 ? 1 : -1),
            -5.5f + (float)_fakeLaserRandom.NextDouble() * 11f);
        
        SetFakeLaser(_laserSpriteRenderers, fakeLaserShootPoint);
        var explosionChannel = _audioManager.CreateNewChannel(_explosionSFX, true, true, true);
        // Pitch falls between 1.0 and 1.4.
        explosionChannel.audioSource.pitch = 1f + (0.2f * UnityEngine.Random.Range(0f, 2f));
        explosionChannel.FadeVolume(0.5f, 0f);
        var fakeExplosion = Instantiate(_explosionPrefab);
        // The explosion is visual only, with its collider disabled.
        fakeExplosion.GetComponentInChildren<Collider2D>().enabled = false;
        fakeExplosion.transform.position = fakeLaserShootPoint;
    }

    public void CancelAttack()
    {
        StopAllCoroutines();
        DOTween.Kill(this);
        
        // Fires are not destroyed here; their particles stop and their colliders turn off, and
        // they leave `_fires` only when they despawn.
        foreach (var fire in _fires)
        {
            if (fire == null)
            {
                Debug.LogError("Fire is null for some reason!");
                continue;
            }
            foreach(var particles in fire.GetComponentsInChildren<ParticleSystem>())
            {
                particles.GetComponent<ParticleSystem>().Stop();
            }
            var fireCollider = fire.GetComponentInChildren<Collider2D>();
            if (fireCollider)
            {
                fireCollider.enabled = false;
            }
        }
        
        laserChannel?.Destroy();

        foreach (var laser in _laserPreperationSprites)
        {
            laser.gameObject.SetActive(false);
        }

        foreach (var laser in _laserSpriteRenderers)
        {
            laser.gameObject.SetActive(false);
        }

        if (_laserFollowCoroutine != null)
        {
            StopCoroutine(_laserFollowCoroutine);
        }
    }
    
    private IEnumerator LaserFollowPlayer(SpriteRenderer[] lasers, bool hasColliders, float laserWidth)
    {
        // Entries stay null when `hasColliders` is false and are read only when it is true.
        BoxCollider2D[] colliders = new BoxCollider2D[lasers.Length];
        if (hasColliders)
        {
            for (int i = 0; i < lasers.Length; i++)
            {
                colliders[i] = lasers[i].GetComponent<BoxCollider2D>();
            }
        }
        while (true)
        {
            for(int i = 0; i < lasers.Length; i++)
            {
                SpriteRenderer laser = lasers[i];
                // The sprite is centred on the midpoint with its height set to the length, so it
                // spans start to follower; start (0,5) and follower (3,1) give offset (3,−4),
                // length 5 and midpoint (1.5,3).
                Vector2 offset = _playerFollower.position - _laserStartPoints[i].position;
                Vector2 midPoint = (Vector2) _laserStartPoints[i].position + (offset * 0.5f);
                float laserLength = offset.magnitude;
                laser.size = new Vector2(laserWidth, laserLength);
                if (hasColliders)
                {
                    colliders[i].size = laser.size;
                }
                laser.transform.position = midPoint;
                // The beam's length lies along the sprite's local y axis, so the rotation is the
                // signed angle from up to the offset.
                laser.transform.localEulerAngles = new Vector3(0, 0, Vector2.SignedAngle(Vector2.up,
                    offset.normalized));
            }
            
            yield return null;
        }
    }

    /// <summary>
    /// Places each beam once toward `to`, with no follow, then narrows it from 0.5 to 0 over 0.15
    /// s; `size` is a local copy that the tween setter edits and reassigns.
    /// </summary>
    private void SetFakeLaser(SpriteRenderer[] lasers, Vector3 to, float laserWidth = 0.5f)
    {
        for (int i = 0; i < lasers.Length; i++)
        {
            SpriteRenderer laser = lasers[i];
            laser.gameObject.SetActive(true);
            // The collider is off so the fake beam cannot hit anything.
            laser.GetComponent<Collider2D>().enabled = false;
            Vector2 offset = to - _laserStartPoints[i].position;
            Vector2 midPoint = (Vector2) _laserStartPoints[i].position + (offset * 0.5f);
            float laserLength = offset.magnitude;
            Vector2 size = new Vector2(laserWidth, laserLength);
            laser.size = size;
            DOTween.To(()=> laserWidth, (value) =>
            {
                size.x = value;
                laser.size = size;
            }, 0.0f, 0.15f).SetId(this);
            laser.transform.position = midPoint;
            laser.transform.localEulerAngles = new Vector3(0, 0, Vector2.SignedAngle(Vector2.up,
                offset.normalized));
        }
    }
}
