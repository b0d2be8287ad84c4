/*
 * Moves a 2D rigidbody toward a destination with DOTween. A horizontal tween eases x toward the
 * destination's x, while an endlessly looping sequence raises and lowers y over jumpTime. Both
 * tweens write into one captured position copy. Only the vertical setters push that copy to the
 * rigidbody with MovePosition, so the x change shows up when the next vertical step runs. Each
 * finished jump cycle triggers an optional squash and the onLoopComplete event. StopBouncing kills
 * both tweens.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class BounceToPoint : MonoBehaviour
{
    [Serializable]
    public class Data
    {
        [Header("Objects")]
        public Rigidbody2D objectToMove;
        public Transform destinationPoint;
        public AnimationCurve horizontalCurve;
        public AnimationCurve jumpUpCurve;
        public AnimationCurve jumpDownCurve;
        [Header("Loop")] 
        public int loops;
        public LoopType loopType;
        [Header("Stretch and squash")]
        public StretchAndSquasher stretchAndSquasher;
        public UnityEvent onLoopComplete;
        [Header("Movement")]
        public float horizontalTime = 1;
        public float jumpStrength = 1;
        public float jumpTime = 1;
        public Vector2 stretchAndSquashPower = Vector2.one;
        public float stretchAmount = 0.5f;
    }
    
    public Data data;
    private Tween _horizontalTween;
    private Sequence _verticalJumpSequence;
    
    public void StartBouncing()
    {
        // objectPosition is a local copy captured by every setter lambda, so x and y updates build
        // up in one shared value rather than being read back from the rigidbody.
        var objectPosition = data.objectToMove.position;
        _horizontalTween = DOTween.To(() => objectPosition.x,
                value => { objectPosition.x = value; },
                data.destinationPoint.position.x, data.horizontalTime)
            .SetLink(data.objectToMove.gameObject)
            .SetEase(data.horizontalCurve);
        
        _verticalJumpSequence = DOTween.Sequence().SetLink(data.objectToMove.gameObject);
        // The end values are worked out here, before any tween runs, so both steps use the
        // starting height; for example, start y 0 with jumpStrength 1 goes up to 1 and back down
        // to 0, each half taking jumpTime * 0.5.
        _verticalJumpSequence.Append(
            DOTween.To(() => objectPosition.y,
                value =>
                {
                    objectPosition.y = value; 
                    data.objectToMove.MovePosition(objectPosition);
                },
                    objectPosition.y + data.jumpStrength, data.jumpTime * 0.5f)
                .SetLink(data.objectToMove.gameObject)
                .SetEase(data.jumpUpCurve)
            )
            .Append(
                DOTween.To(() => objectPosition.y,
                        value =>
                        {
                            objectPosition.y = value; 
                            data.objectToMove.MovePosition(objectPosition);
                        },
                        objectPosition.y, data.jumpTime * 0.5f)
                    .SetLink(data.objectToMove.gameObject)
                    .SetEase(data.jumpDownCurve)
                )
            .SetLoops(-1, LoopType.Restart)
            .OnStepComplete(() =>
            {
                // Fires after each full up-and-down cycle of the endlessly restarting sequence;
                // the squash is skipped when no squasher is assigned.
                data.stretchAndSquasher?.SquashAnimation(Vector2.down * data.stretchAndSquashPower, data.stretchAmount);
                data.onLoopComplete.Invoke();
            });
        
        // Only the horizontal tween uses the configured loop count and type; the vertical sequence
        // loops until it is killed.
        _horizontalTween.SetLoops(data.loops, data.loopType);
    }

    public void StopBouncing()
    {
        // Null checks let StopBouncing run before StartBouncing without error.
        _horizontalTween?.Kill();
        _verticalJumpSequence?.Kill();
    }
}
