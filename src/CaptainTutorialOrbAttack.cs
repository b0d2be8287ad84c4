/*
 * Runs an orb attack: orbs spinning on a rotator speed up, get thrown one by one along a Bezier
 * arc toward the player's x position, grind there, then fly back to slots on the rotator.
 * `_RunAttack` paces the phases with one-second waits and starts a `ThrowBallAtPlayer` coroutine
 * per orb; each landing queues a looping grind sound that the return phase dequeues in the same
 * order. `ForceResetOrbs` interrupts everything: it stops coroutines, kills throw tweens and
 * tweens tagged with this component, reparents every star to its rotator slot and restores the
 * default spin. The rotator's `rotationPerFrame`, `_throwTweens` and `grindingChannels` are the
 * state these methods share.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class CaptainTutorialOrbAttack : MonoBehaviour
{
    [SerializeField] private Transform captainTutorial;
    [SerializeField] private Rotator orbsRotator;
    [SerializeField] private AnimationCurve orbFlyCurve;
    [SerializeField] private WarningIndicator _warningPrefab;
    [SerializeField] private Transform _groundPoint;
    [SerializeField] private CaptainTutorialFight _captainTutorialFight;
    [SerializeField] private AudioClip _speedupSFX;
    [SerializeField] private AudioClip _shootSFX;
    [SerializeField] private AudioClip _starHitsGroundSFX;
    [SerializeField] private AudioClip _starGrindSFX;
    [SerializeField] private AudioClip _starReturnSFX;

    /// <summary>
    /// Throw tweens still in flight, so `ForceResetOrbs` can kill them; each is removed once its
    /// orb lands.
    /// </summary>
    private List<Tween> _throwTweens = new List<Tween>();

    [Inject] private AudioManager _audioManager;
    [Inject] private PlayerInputController _player;

    public UnityEvent onAttackComplete;
        
    private float _originalRotationSpeed;
    /// <summary>
    /// Grind sounds in landing order; the return loop dequeues one per orb.
    /// </summary>
    private Queue<AudioManager.Channel> grindingChannels = new Queue<AudioManager.Channel>();
    
    private void Awake()
    {
        _originalRotationSpeed = orbsRotator.rotationPerFrame.z;
    }
    
    public void RunAttack()
    {
        StartCoroutine(_RunAttack());
    }

    private IEnumerator _RunAttack()
    {
        WaitForSeconds waitSecond = new WaitForSeconds(1.0f);

        _originalRotationSpeed = _captainTutorialFight.defaultOrbsRotateSpeed;
        _audioManager.PlaySoundOneShot(_speedupSFX, 0.7f);
        // Ramps the spin from the default to five times it over 2 s with InSine, e.g. 2 to 10, and
        // waits for it to finish.
        yield return DOTween.To(()=> _originalRotationSpeed, (value) =>
        {
            orbsRotator.rotationPerFrame.z = value;
        }, _originalRotationSpeed * 5f, 2f).SetEase(Ease.InSine).WaitForCompletion();

        yield return waitSecond;
        
        // Collected before any throw unparents an orb, so this array stays the fixed list the
        // return loop walks by index.
        var activeOrbs = orbsRotator.gameObject.GetComponentsInChildren<PlayerHitter>();
        foreach (var orb in activeOrbs)
        {
            // Throws start 1 s apart and overlap; each takes 0.4 + 0.25 + 1.25 = 1.9 s, so orbs
            // land in the order thrown.
            StartCoroutine(ThrowBallAtPlayer(orb.transform));
            yield return waitSecond;
        }
        
        orbsRotator.rotationPerFrame.z = _originalRotationSpeed;

        for(int i = 0; i < activeOrbs.Length; i++)
        {
            var orb = activeOrbs[i];
            
            // Only the first orb gets an extra second before vibrating; later orbs follow at the
            // pace of the one-second vibrations.
            if (i == 0)
            {
                yield return waitSecond;
            }

            orb.GetComponent<Vibrator>().enabled = true;
            yield return waitSecond;
            
            orb.GetComponent<Vibrator>().enabled = false;
            orb.transform.GetChild(1).GetComponent<ParticleSystem>().Stop();

            // Because landings follow throw order, the dequeued channel belongs to orb i.
            var grindChannel = grindingChannels.Dequeue();
            // The channel is destroyed in the fade's completion callback.
            grindChannel.FadeVolume(0.0f, 0.5f, () =>
            {
                grindChannel.Destroy();
            });
            
            _audioManager.PlaySoundOneShot(_starReturnSFX, 0.7f);
            
            var initialOrbPos = orb.transform.position;
            // The slot is picked by index i, matching the order of `activeOrbs`.
            var offsetParent = orbsRotator.transform.GetChild(i);
            var star = offsetParent.GetChild(0);
            // The star is pushed out to the orbit radius so its world position marks where the orb
            // returns; on completion it is zeroed and the orb is parented to it.
            star.transform.localPosition = new Vector3(-_captainTutorialFight.currentOrbsDistance, 0, 0);

            // The star's position is read on every step, so the target moves with the spinning
            // rotator over the 0.75 s flight.
            DOTween.To(() => 0.0f, (value) =>
            {
                Vector2 pos = new Vector2();
                pos.x = Mathf.Lerp(initialOrbPos.x, star.position.x, value); 
                pos.y = Mathf.Lerp(initialOrbPos.y, star.position.y, value);
                orb.transform.position = pos;
            }, 1.0f, 0.75f).SetEase(Ease.InSine).OnComplete(()=>
            {
                star.transform.localPosition = Vector3.zero;
                orb.transform.SetParent(star);
            }).SetId(this);
        }

        // The final second lets the last 0.75 s return tween finish before `onAttackComplete`
        // fires.
        yield return waitSecond;
        onAttackComplete.Invoke();
    }

    /// <summary>
    /// Keeps `follower` under the player's x at ground height each frame, until the player is gone.
    /// </summary>
    private IEnumerator UpdatePlayerFollower(Transform follower)
    {
        while (_player != null)
        {
            follower.position = new Vector3(
                _player.transform.position.x, _groundPoint.position.y, 0);

            yield return null;
        }
    }

    public void ForceResetOrbs(bool turnOnAfterDelay)
    {
        StopAllCoroutines();
        foreach (var tween in _throwTweens)
        {
            tween.Kill();
        }
        _throwTweens.Clear();
        
        // Return tweens carry the id `this`, while throw tweens use the orb as id and are killed
        // through the list above.
        DOTween.Kill(this);
        for (int i = 0; i < _captainTutorialFight.stars.Length; i++)
        {
            var star = _captainTutorialFight.stars[i];
            star.GetComponent<Vibrator>().enabled = false;
            star.transform.GetChild(1).GetComponent<ParticleSystem>().Stop();
            // Each star is parented to child 0 of slot i, which is zeroed first, then eased to
            // −defaultOrbsDistance on x over 0.35 s.
            var offsetParent = orbsRotator.transform.GetChild(i).GetChild(0);
            offsetParent.localPosition = Vector3.zero;
            star.transform.SetParent(offsetParent);
            star.transform.DOLocalMove(new Vector3(-_captainTutorialFight.defaultOrbsDistance, 0, 0), 0.35f);
            
            // Colliders turn off and come back after a 0.5 s interval.
            if (turnOnAfterDelay)
            {
                var orbCollider = star.GetComponent<Collider2D>();
                orbCollider.enabled = false;
                DOTween.Sequence().AppendInterval(0.5f).OnComplete(() =>
                {
                    orbCollider.enabled = true;
                });
            }
        }

        // Destroys any grind sounds still queued, since the return loop that would dequeue them
        // has been stopped.
        ClearGrindingChannels();
        orbsRotator.rotationPerFrame.z = _captainTutorialFight.defaultOrbsRotateSpeed;
    }
    
    private void ClearGrindingChannels()
    {
        foreach (var grindChannel in grindingChannels)
        {
            grindChannel.Destroy();
        }
        
        grindingChannels.Clear();
    }
    
    private IEnumerator ThrowBallAtPlayer(Transform orb)
    {
        // Detached so the rotator no longer carries it while it flies.
        orb.SetParent(null);
        if (orbsRotator == null)
        {
            Debug.LogError("orbRotator is null");
        }
        if (_player == null)
        {
            Debug.LogError("_player is null");
        }
        if (captainTutorial == null)
        {
            Debug.LogError("captainTutorial is null");
        }
        // The orb rises to 2 units above the rotator centre in 0.4 s and then pauses 0.25 s.
        yield return orb.DOMove(orbsRotator.transform.position + new Vector3(0, 2, 0), 0.4f).WaitForCompletion();
        yield return new WaitForSeconds(0.25f);
        
        var originalPosition = orb.position;
        // The target is fixed at launch: the player's x at the captain's y, so the orb does not
        // track later movement.
        var targetPosition = new Vector2(_player.transform.position.x,
            captainTutorial.transform.position.y);
        var distance = Mathf.Abs(originalPosition.x - targetPosition.x);
        _audioManager.PlaySoundOneShot(_shootSFX, 0.7f);
        // Both Bezier control points are raised by the horizontal distance, so wider throws arc
        // higher; from (0,3) to (4,3) the controls are (0,7) and (4,7). Progress from 0 to 1 over
        // 1.25 s is shaped by `orbFlyCurve`.
        var tween = DOTween.To(() => 0.0f, (value) =>
        {
            orb.position = BezierPathCalculation(originalPosition, 
                originalPosition + new Vector3(0, distance, 0), 
                targetPosition + new Vector2(0, distance), 
                targetPosition, value);
        }, 1.0f, 1.25f).SetEase(orbFlyCurve).SetId(orb);
        _throwTweens.Add(tween);
        
        yield return tween.WaitForCompletion();

        // Child 1's particle system is the grind effect that the return loop later stops.
        orb.GetChild(1).GetComponent<ParticleSystem>().Play();
        var grindChannel = _audioManager.CreateNewChannel(_starGrindSFX, true, true,
            false);
        grindChannel.audioSource.loop = true;
        grindChannel.FadeVolume(0.8f, 0.0f);
        grindingChannels.Enqueue(grindChannel);

        _audioManager.PlaySoundOneShot(_starHitsGroundSFX, 0.7f);
        
        // Dropped from the list once landed so `ForceResetOrbs` only kills throws still in flight.
        _throwTweens.Remove(tween);
        
        Camera.main.GetComponent<CameraController>().ShakeScreenWeak();
    }

    /// <summary>
    /// A warning tracks a temporary player follower until its ring countdown; on completion chain
    /// links are laid evenly from orb to follower and the orb snaps to it. With 4 links over 8
    /// units, the links sit at 0, 2, 4 and 6 units.
    /// </summary>
    private IEnumerator ShootOrbAtPlayer(Transform orb, int orbIndex)
    {
        
        Transform playerFollower = new GameObject("PlayerFollower").transform;
        var followerCoroutine = StartCoroutine(UpdatePlayerFollower(playerFollower));
        yield return orb.DOMove(orbsRotator.transform.position + new Vector3(0, -2, 0), 0.4f);
        WarningIndicator warning = Instantiate(_warningPrefab);
        warning.origin = orb;
        warning.targetToFollow = playerFollower.transform;
        warning.framesToHoldPlayerHitter = 1.0f;
        warning.waitTimeBeforeRingAppears = 0.25f;
        warning.ringWarningTime = 0.5f;
        warning.transform.position = new Vector3(0, 0, -1);
        warning.ActivateWarning(0);
        warning.onRingCountdown.AddListener(() =>
        {
            StopCoroutine(followerCoroutine);
        });
        orb.SetParent(null);
        orb.DOMove(orbsRotator.transform.position + new Vector3(0, -1, 0), 0.4f);
        warning.onComplete.AddListener(() =>
        {
            int chainCount = _captainTutorialFight.chains[orbIndex].Count;
            for(int i = 0; i < chainCount; i++)
            {
                _captainTutorialFight.chains[orbIndex][i].gameObject.SetActive(true);
                _captainTutorialFight.chains[orbIndex][i].transform.SetParent(null);
                var vectorBetweenStarAndPlayer = playerFollower.transform.position - orb.transform.position;
                var normalizedVectorBetweenStarAndPlayer = vectorBetweenStarAndPlayer.normalized;
                var distanceBetweenChainParts = (vectorBetweenStarAndPlayer.magnitude / chainCount);
                _captainTutorialFight.chains[orbIndex][i].transform.position = orb.transform.position + normalizedVectorBetweenStarAndPlayer *
                    distanceBetweenChainParts * i;
            }
            orb.transform.position = playerFollower.transform.position;
            Destroy(playerFollower.gameObject);
            Camera.main.GetComponent<CameraController>().ShakeScreenWeak();
        });
        
        yield return new WaitForSeconds(warning.totalWarningTime);

    }
    
    /// <summary>
    /// Cubic Bezier: weights (1−t)³, 3(1−t)²t, 3(1−t)t² and t³ give `fromPoint` at t=0 and
    /// `targetPoint` at t=1; at t=0.5 they are 1/8, 3/8, 3/8 and 1/8.
    /// </summary>
    private Vector3
        BezierPathCalculation(Vector3 fromPoint, Vector3 tangentA, Vector3 tangentB, Vector3 targetPoint, float t)
    {
        float tSqr = t * t;
        float tCubed = tSqr * t;
        float oneMinusT = 1f - t;
        float oneMinusTSqr = oneMinusT * oneMinusT;
        return oneMinusT * oneMinusTSqr * fromPoint 
               + 3f * oneMinusTSqr * t * tangentA 
               + 3f * oneMinusT * tSqr * tangentB 
               + tCubed * targetPoint;
    }
}
