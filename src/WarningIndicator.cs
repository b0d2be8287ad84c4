/*
 * Shows a timed attack warning that runs from an origin along the object's local -Y axis. It has a
 * zone that grows in width, an outer zone that fades, and a timing ring that shrinks onto the
 * zone, and after these a hit collider can appear for a few frames. Each Activate method starts
 * _ActivateWarning, which runs the timed sequence and tweens target widths into the _current*Size
 * fields. Each also starts OnUpdate, which applies those widths and the shared _distance to the
 * sprites every frame. _distance comes from two points, a followed target, or a raycast.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class WarningIndicator : MonoBehaviour
{
    public float warningEnterTime;
    public float waitTimeBeforeRingAppears;
    public float ringWarningTime;
    public float warningRingXSize;
    public float timingRingXMultiplier = 3f;
    /// <summary>
    /// Number of frames the hit collider stays active after completion; 0 skips the collider.
    /// </summary>
    public float framesToHoldPlayerHitter = 0;
    
    public Transform origin;
    public Transform targetToFollow;
    
    public bool destroyOnComplete = true;
    
    [SerializeField] private SpriteRenderer _warningZone;
    [SerializeField] private SpriteRenderer _overWarningZone;
    [SerializeField] private SpriteRenderer _timingRing;
    
    [SerializeField] private AnimationCurve _warningRingCurve;
    
    [SerializeField] private Collider2D _playerHitterCollider;
    
    public UnityEvent onRingCountdown;
    public UnityEvent onComplete;
    
    /// <summary>
    /// Length of the warning, used as the height of all three sprites.
    /// </summary>
    private float _distance;
    
    /// <summary>
    /// Tweens write these widths and UpdateSize applies them each frame, so widths keep animating
    /// while _distance changes.
    /// </summary>
    private float _currentWarningZoneSize;
    private float _currentOverWarningZoneSize;
    private float _currentTimingRingSize;

    /// <summary>
    /// Stored so OnDestroy can kill them.
    /// </summary>
    private List<Tween> _tweens = new List<Tween>();

    /// <summary>
    /// For example, 0.5 + 0.3 + 1.0 gives 1.8 seconds, which matches the waits in _ActivateWarning
    /// before onComplete.
    /// </summary>
    public float totalWarningTime
    {
        get
        {
            return warningEnterTime + waitTimeBeforeRingAppears + ringWarningTime;
        }
    }


    private void OnDestroy()
    {
        for(int i = 0; i < _tweens.Count; i++)
            _tweens[i].Kill();
        
        _warningZone.DOKill();
        _timingRing.DOKill();
        // Tweens are tagged with SetId(this), so this call also stops the fade tweens that are not
        // kept in _tweens.
        this.DOKill();
        
        StopAllCoroutines();
    }

    /// <summary>
    /// Places and aims once from the two points. Afterwards OnUpdate only resizes, unless origin
    /// and targetToFollow are both set.
    /// </summary>
    public void ActivateWarningAtPoints(Vector3 originPos, Vector3 targetPos)
    {
        RecalculateTransform(originPos, targetPos);

        StartCoroutine(_ActivateWarning(_distance));
        StartCoroutine(OnUpdate());
    }

    /// <summary>
    /// _ActivateWarning replaces the 0 distance with the origin-to-target distance, and OnUpdate
    /// re-aims the warning every frame.
    /// </summary>
    public void ActivateWarningAndFollowTarget(Transform origin, Transform targetToFollow)
    {
        this.origin = origin;
        this.targetToFollow = targetToFollow;
        
        StartCoroutine(_ActivateWarning(0));
        StartCoroutine(OnUpdate());
    }

    /// <summary>
    /// origin must already be set, because the raycast starts from it and refreshes _distance every
    /// frame.
    /// </summary>
    public void ActivateAndRaycast()
    {
        StartCoroutine(_ActivateWarning(0));
        StartCoroutine(UpdateTargetRaycast());
        StartCoroutine(OnUpdate());
    }

    public void ActivateWarning(float distance = 0)
    {
        StartCoroutine(_ActivateWarning(distance));
        StartCoroutine(OnUpdate());
    }

    /// <summary>
    /// Reused buffer for RaycastNonAlloc; hits past 128 are dropped.
    /// </summary>
    private RaycastHit2D[] _hits = new RaycastHit2D[128];
    private IEnumerator UpdateTargetRaycast()
    {
        while (true)
        {
            // Casts along the zone's direction and takes the distance of the first non-trigger hit
            // in the array. If every hit is a trigger, or nothing is hit, _distance keeps its
            // previous value.
            int hits = Physics2D.RaycastNonAlloc(origin.position, -transform.up, _hits);
            for (int i = 0; i < hits; i++)
            {
                if (_hits[i].collider.isTrigger)
                    continue;

                _distance = _hits[i].distance;
                break;
            }

            yield return null;
        }
    }
    
    private IEnumerator _ActivateWarning(float distance)
    {
        if (origin != null && targetToFollow != null)
        {
            // With both transforms set, the distance argument is ignored.
            distance = Vector3.Distance(origin.position, targetToFollow.position);
        }
        
        _distance = distance;
        
        ///Set warning zone to initial size
        ///Set color to original color
        ///Make warning zone grow
        ///
        ///After 'times before ring appears' 
        ///Set timing ring to initial size
        ///Make timing ring start flashing like crazy
        ///
        ///Set warning zone to final color
        ///Wait seconds 
        ///
        /// Make timing ring shrink in seconds
        var timingRingVisibleColor = _timingRing.color;
        timingRingVisibleColor.a = 0f;
        _timingRing.color = timingRingVisibleColor;
        
        _warningZone.color = Color.yellow;
        _overWarningZone.color = Color.yellow;
        _timingRing.color = Color.white;
        
        // Starts with the ring invisible and both zones at zero width but full length.
        ChangeColorAlpha(_timingRing, 0);
        ChangeSize(_warningZone, 0, _distance);
        ChangeSize(_overWarningZone, 0, _distance);
        
        // Over warningEnterTime the zone grows to warningRingXSize and the outer zone grows to
        // twice that.
        _tweens.Add(
            DOTween.To(() => _warningZone.size.x, value =>
            {
                _currentWarningZoneSize = value;
            }, warningRingXSize, warningEnterTime).SetId(this)
        );
        
        _tweens.Add(
            DOTween.To(() => _overWarningZone.size.x, value =>
            {
                _currentOverWarningZoneSize = value;
            }, warningRingXSize * 2, warningEnterTime).SetId(this)
        );

        // Halfway through the entry, the outer zone starts fading out over the remaining half.
        yield return new WaitForSeconds(warningEnterTime * 0.5f);
        
        _overWarningZone.DOFade(0, warningEnterTime * 0.5f).SetId(this);

        yield return new WaitForSeconds(warningEnterTime * 0.5f + waitTimeBeforeRingAppears);

        onRingCountdown.Invoke();
        
        // The ring starts at warningRingXSize times timingRingXMultiplier, for example 1 × 3 = 3.
        // It fades in over the first quarter of ringWarningTime and shrinks to warningRingXSize
        // along _warningRingCurve.
        ChangeSize(_timingRing, warningRingXSize * timingRingXMultiplier, _distance);
        
        _timingRing.DOFade(1, ringWarningTime * 0.25f).SetId(this);
        
        _tweens.Add(
            DOTween.To(() => _timingRing.size.x, value =>
            {
                _currentTimingRingSize = value;
            }, warningRingXSize, ringWarningTime).SetEase(_warningRingCurve).SetId(this)
        );
        
        // The zone flashes from red to yellow twice, each pass taking ringWarningTime / 2 and
        // snapping back to red after it. The end of this tween marks the end of the countdown.
        int loops = 2;
        
        _warningZone.color = Color.red;
        var warningRingTween = _warningZone.DOColor(Color.yellow, ringWarningTime / loops).SetLoops(loops).OnStepComplete(() =>
        {
            _warningZone.color = Color.red;
        }).SetId(this);
        
        _tweens.Add(warningRingTween);

        yield return warningRingTween.WaitForCompletion();
        
        // Zeroing the tracked widths keeps OnUpdate from redrawing the sprites after they
        // collapse.
        _currentWarningZoneSize = 0;
        _currentOverWarningZoneSize = 0;
        _currentTimingRingSize = 0;
        
        ChangeSize(_warningZone, 0, _distance);
        ChangeSize(_overWarningZone, 0, _distance);
        ChangeSize(_timingRing, 0, _distance);
        
        
        onComplete.Invoke();

        if (framesToHoldPlayerHitter > 0)
        {
            // The hitter collider must be a BoxCollider2D. It covers the zone's width and length
            // and sits half the length below the pivot; for example, a _distance of 6 puts it at y
            // −3.
            BoxCollider2D boxCollider = (BoxCollider2D)_playerHitterCollider;
            boxCollider.gameObject.SetActive(true);
            boxCollider.size = new Vector2(warningRingXSize, _distance);

            float y = -_distance * 0.5f;
            boxCollider.transform.localPosition = new Vector3(0, y, 0);
            for (var i = 0; i < framesToHoldPlayerHitter; i++)
            {
                yield return null;
            }
            boxCollider.gameObject.SetActive(false);
        }
        
        if(destroyOnComplete)
            Destroy(gameObject);
        
        // Ends OnUpdate and the raycast loop, which otherwise run without end.
        StopAllCoroutines();
    }

    private IEnumerator OnUpdate()
    {
        while (true)
        {
            if (origin != null && targetToFollow != null)
            {
                RecalculateTransform(origin.position, targetToFollow.position);
            }
            else
            {
                UpdateSize();
            }
            
            yield return null;
        }
    }
    
    /// <summary>
    /// Works in 2D: z is dropped from the direction, and the object moves to from while keeping its
    /// own z. It then rotates so that local down points at to. For example, direction (1,0) gives
    /// SignedAngle 90, and a rotation of 90 about Z turns down toward +X.
    /// </summary>
    public void RecalculateTransform(Vector3 from, Vector3 to)
    {
        var direction = (Vector2) (to - from);
        _distance = direction.magnitude;
        var position = from;
        position.z = transform.position.z;
        transform.position = position;
        transform.localEulerAngles = new Vector3(0, 0, Vector2.SignedAngle(Vector2.down, direction.normalized));
        
        UpdateSize();
    }

    private void UpdateSize()
    {
        ChangeSize(_warningZone, _currentWarningZoneSize, _distance);
        ChangeSize(_overWarningZone, _currentOverWarningZoneSize, _distance);
        ChangeSize(_timingRing, _currentTimingRingSize, _distance);
    }
    
    /// <summary>
    /// Sets width and height through SpriteRenderer.size.
    /// </summary>
    private void ChangeSize(SpriteRenderer spriteRenderer, float x, float y)
    {
        if (spriteRenderer == null)
            return;
        
        var warningSize = spriteRenderer.size;
        warningSize.x = x;
        warningSize.y = y;
        spriteRenderer.size = warningSize;
    }

    private void ChangeColorAlpha(SpriteRenderer spriteRenderer, float alpha)
    {
        if (spriteRenderer == null)
            return;

        var color = spriteRenderer.color;
        color.a = alpha;
        spriteRenderer.color = color;
    }
}
