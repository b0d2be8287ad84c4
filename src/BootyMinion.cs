/*
 * Drives a minion that closes in on the injected player and then leaps at them. Start picks one
 * coroutine from the serialized behaviour. Walking does timed hops along x toward the player, and
 * flying drifts toward a point above the player. Either loop ends once the minion is close enough,
 * then a blink effect plays, there is a half-second pause, and Jump tweens x and y on their own
 * curves to the player's x. Every tween copies a local float back into transform.position and is
 * linked to the GameObject, so DOTween kills it when the object is destroyed.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

/// <summary>
/// Touching a BootyDeathfloor trigger forces death through damageable, and a jump that ends while
/// damageable is dying skips onJumpComplete.
/// </summary>
public class BootyMinion : MonoBehaviour
{
    /// <summary>
    /// Read only once, in Start, so changing it later starts no new movement; none starts nothing
    /// at all.
    /// </summary>
    [SerializeField] public Behaviour behaviour;

    [HeaderAttribute("Components")]
    [SerializeField] public EntityVisualEffectFactory blinkFactory;
    [SerializeField] public Damageable damageable;
    [HeaderAttribute("Events")]
    [SerializeField] public UnityEvent onJumpStart;
    [SerializeField] public UnityEvent onJumpComplete;

    [Inject] private PlayerInputController _player;


    public float horizontalDistanceBeforeJump = 1;
    public float distancePerHop = 1;
    public float hopHeight = 1;
    public float timePerHop = 1;

    public float finalJumpHeight = 3; // not like max height or anything
    public float finalJumpTime = 2;

    [SerializeField] public AnimationCurve jumpCurveY;
    [SerializeField] public AnimationCurve jumpCurveX;

    public enum Behaviour
    {
        none,
        walkToTarget,
        flyToTarget
    }
    private void Start()
    {
        switch (behaviour)
        {
            case Behaviour.walkToTarget:
                StartCoroutine(_MoveOnGroundBehaviour());
                break;
            case Behaviour.flyToTarget:
                StartCoroutine(_FlyToTarget());
                break;
        }
    }

    private System.Collections.IEnumerator _MoveOnGroundBehaviour()
    {
        // One WaitForSeconds is reused for every hop, so each iteration waits exactly one hop's
        // duration before measuring again.
        WaitForSeconds waitForHop = new WaitForSeconds(timePerHop);
        float distanceToPlayer = 0;
        do
        {
            // Distance is sampled before the hop starts, so the hop that brings the minion within
            // range still runs; with threshold 1, step 1 and a gap of 2.5 there are three hops
            // (2.5, 1.5, 0.5).
            distanceToPlayer = Mathf.Abs(_player.transform.position.x - transform.position.x);

            // Both the y and x tween lambdas capture this same posCurrent variable, so each writes
            // its own axis and the combined position is what reaches the transform.
            Vector3 posCurrent = transform.position;
            float posX = posCurrent.x;
            float posY = posCurrent.y;

            float direction = Mathf.Sign(_player.transform.position.x - transform.position.x);
            Vector3 scaleCurrent = transform.localScale;
            // localScale.x becomes exactly 1 or -1 to face the player; Mathf.Sign gives 1 when the
            // x values are equal.
            scaleCurrent.x = direction;
            transform.localScale = scaleCurrent;

            // Rises by hopHeight relative to the start y over half the hop, then the OnComplete
            // tween drops the same amount, so each hop ends at the starting height.
            DOTween.To(() => posY, (newValue) => posY = newValue, hopHeight, timePerHop * 0.5f)
                .SetEase(Ease.OutSine)
                .SetRelative()
                .OnUpdate(() =>
                {
                    posCurrent.y = posY;
                    transform.position = posCurrent;
                })
                .OnComplete(() =>
                {
                    DOTween.To(() => posY, (newValue) => posY = newValue, -hopHeight, timePerHop * 0.5f)
                        .SetEase(Ease.InSine)
                        .SetRelative()
                        .OnUpdate(() =>
                        {
                            posCurrent.y = posY;
                            transform.position = posCurrent;
                        })
                        .SetLink(gameObject);
                }).SetLink(gameObject);

            // Runs across the whole hop time, so the arc's peak falls at the middle of the
            // horizontal step.
            DOTween.To(() => posX, (newValue) => posX = newValue, distancePerHop * direction, timePerHop)
                .SetEase(Ease.InOutSine)
                .SetRelative()
                .OnUpdate(() =>
                {
                    posCurrent.x = posX;
                    transform.position = posCurrent;
                })
                .SetLink(gameObject);
            yield return waitForHop;
        } while (distanceToPlayer > horizontalDistanceBeforeJump);

        blinkFactory.CreateAndRunEffect(GetComponent<Entity>());
        yield return new WaitForSeconds(0.5f);
        Jump(_player);
    }

    private System.Collections.IEnumerator _FlyToTarget()
    {
        WaitForSeconds waitForHop = new WaitForSeconds(timePerHop);
        float distanceToPlayer;
        do
        {
            // Flying uses the full 2D distance to the aim point 3 units above the player and stops
            // at 0.75 times the walking threshold.
            distanceToPlayer = Vector2.Distance(_player.transform.position + Vector3.up * 3, transform.position);

            // Points at the player's position raised by 3; the relative DOMove then covers 40% of
            // this gap per hop, so a gap of 10 shrinks to about 6, then 3.6.
            Vector2 direction = _player.transform.position - transform.position;
            direction.y += 3;

            Vector3 scaleCurrent = transform.localScale;
            scaleCurrent.x = Mathf.Sign(direction.x);
            transform.localScale = scaleCurrent;

            transform.DOMove(direction * 0.4f, timePerHop).SetRelative().SetLink(gameObject);

            yield return waitForHop;
        } while (distanceToPlayer > horizontalDistanceBeforeJump * 0.75f);

        blinkFactory.CreateAndRunEffect(GetComponent<Entity>());
        yield return new WaitForSeconds(0.5f);
        Jump(_player);
    }

    private void Jump(PlayerInputController player)
    {
        onJumpStart.Invoke();
        Vector3 posCurrent = transform.position;
        float posX = posCurrent.x;
        float posY = posCurrent.y;

        // The landing target is the player's x at this moment; later player movement does not
        // change it.
        float maximumXDistance = player.transform.position.x - transform.position.x;
        float direction = Mathf.Sign(maximumXDistance);
        Vector3 scaleCurrent = transform.localScale;
        scaleCurrent.x = direction;
        transform.localScale = scaleCurrent;

        // The vertical change is finalJumpHeight shaped by jumpCurveY over finalJumpTime, so the
        // path's height and end point depend on the curve's values.
        DOTween.To(() => posY, (newValue) => posY = newValue, finalJumpHeight, finalJumpTime)
            .SetEase(jumpCurveY)
            .SetRelative()
            .OnUpdate(() =>
            {
                posCurrent.y = posY;
                transform.position = posCurrent;
            })
            .SetLink(gameObject);
        DOTween.To(() => posX, (newValue) => posX = newValue, maximumXDistance, finalJumpTime)
            .SetEase(jumpCurveX)
            .SetRelative()
            .OnUpdate(() =>
            {
                posCurrent.x = posX;
                transform.position = posCurrent;
            })
            .OnComplete(() =>
            {
                // Only the x tween reports completion, because both tweens share finalJumpTime.
                if(!damageable.isDying)
                    onJumpComplete.Invoke();
            })
            .SetLink(gameObject);
    }

    public void UnparentSelf()
    {
        // Detaches the minion to the scene root, leaving its world position unchanged.
        transform.SetParent(null);
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (collision.GetComponent<BootyDeathfloor>() != null)
        {
            damageable.ForceDeath();
        }
    }
}
