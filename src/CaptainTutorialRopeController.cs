/*
 * Lowers a rope, hooks the captain character to it, raises it and then swings it between -20 and
 * +20 degrees of Z rotation. Each swing to a side sets a fly animation; when it finishes it
 * records the side in ropeOrentation and raises onSwingComplete. The duration of the next
 * non-quick swing depends on that recorded side. Lift and knock-back tweens use this component as
 * their id, so DOTween.Kill(this) at the start of a swing cancels them. The swings themselves
 * target _rope and are not killed that way. The swinging loop runs as a coroutine that restarts
 * itself every cycle until StopLooping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class CaptainTutorialRopeController : MonoBehaviour
{
    public enum RopeOrentation { left, middle, right}

    [SerializeField] private Transform _rope;
    [SerializeField] private Transform _hook;
    [SerializeField] private Transform _captainTutorial;
    [SerializeField] private AnimationSystem _captainTutorialAnimationSystem;
    [SerializeField] private StretchAndSquasher _captainTutorialStretchher;

    public float ropeMaximumAngle = 20.0f;
    public float fullSwingTime = 1.5f;
    public float semiSwingTime = 1f;
    public float quickFullSwingTime = 1f;

    public UnityEvent onSwingComplete;
    [SerializeField] private AudioClip drumrollSFX;
    [Inject] private AudioManager _audioManager;

    private Coroutine _loopingCoroutine;
    private DirectionComponent _ctDirection;

    /// <summary>
    /// Starts as middle and changes only when a swing to the left or right completes.
    /// </summary>
    public RopeOrentation ropeOrentation { get; private set; } = RopeOrentation.middle;

    public bool isLooping { get; private set; } = false;

    public void LiftCaptainTutorial(Action onComplete)
    {
        StartCoroutine(_LiftCaptainTutorial(onComplete));
    }

    private IEnumerator _LiftCaptainTutorial(Action onComplete)
    {
        _ctDirection = _captainTutorial.GetComponentInChildren<DirectionComponent>();

        // The looping drum roll plays during the descent, then fades out over 3 s and is destroyed
        // after pickup.
        AudioManager.Channel drumRollChannel = _audioManager.CreateNewChannel(drumrollSFX, isPooled:true, playOnStart:true, isUiSound:false);
        drumRollChannel.audioSource.loop = true;

        // A relative move of 10.5 units down; the coroutine yields until it completes.
        yield return _rope.DOMoveY(-10.5f, 3.0f).SetEase(Ease.Linear).SetRelative().SetId(this).WaitForCompletion();

        // Once parented to the hook, the character follows the rope's moves and rotations.
        _captainTutorial.SetParent(_hook);
        _captainTutorial.GetComponent<ForceTransform>().enabled = true;

        _captainTutorialAnimationSystem.SetAnimationByName("laugh_fly");
        // Player tracking is turned off so the fixed +X facing set next is kept.
        _captainTutorial.GetComponentInChildren<LookAtPlayerDirection>().enabled = false;
        _ctDirection.direction = new Vector2(1.0f, 0.0f);

        drumRollChannel.FadeVolume(0.0f, 3.0f, () => drumRollChannel.Destroy());

        // Rises 6 units with the default ease, a net 4.5 below where the rope started.
        yield return _rope.DOMoveY(6.0f, 3.0f).SetRelative().SetId(this).WaitForCompletion();

        onComplete?.Invoke();
    }

    public void StartSwingingLoop()
    {
        // Stopping the previous loop keeps only one swinging coroutine running.
        if (_loopingCoroutine != null)
            StopCoroutine(_loopingCoroutine);

        _loopingCoroutine = StartCoroutine(_StartSwingingLoop());
    }

    public IEnumerator _StartSwingingLoop()
    {
        isLooping = true;

        yield return SwingToRight(false);
        yield return SwingToLeft(false);

        // Starts a fresh coroutine for the next right-left cycle and stores it, so
        // _loopingCoroutine always refers to the live loop that StopLooping must stop.
        StartSwingingLoop();
    }

    public void StopLooping()
    {
        isLooping = false;
        // A swing already in flight is not killed, so its OnComplete still fires afterwards.
        if (_loopingCoroutine != null)
            StopCoroutine(_loopingCoroutine);
    }

    /// <summary>
    /// Lasts 0.6 s: the rope rises 1 unit over 0.3 s while the stretch value goes 0 to 1 and back
    /// in two 0.15 s yoyo halves, then it drops 1 unit over 0.3 s. The returned instruction waits
    /// on the sequence, whose length comes from its two intervals.
    /// </summary>
    public YieldInstruction KnockBackUp()
    {
        float animationTime = 0.6f;
        float halfAnimationTime = animationTime * 0.5f;
        float quarterAnimationTime = halfAnimationTime * 0.5f;

        var seq = DOTween.Sequence();

        seq.SetId(this);

        seq.AppendCallback(() => 
        {
            _rope.transform.DOMoveY(1.0f, halfAnimationTime).SetEase(Ease.OutSine).SetRelative().SetId(this);

            DOTween.To(()=> 0.0f, (value) =>
            {
               // Passes the negated tween value to SetStretch along with a fixed 0.5.
               _captainTutorialStretchher.SetStretch(-1.0f * value, 0.5f);
            }, 1, quarterAnimationTime).SetEase(Ease.InOutSine).SetLoops(2, LoopType.Yoyo).SetId(this);
        });

        seq.AppendInterval(halfAnimationTime);

        seq.AppendCallback(()=>
        {
            _rope.transform.DOMoveY(-1.0f, halfAnimationTime).SetEase(Ease.InSine).SetRelative().SetId(this);
        });

        seq.AppendInterval(halfAnimationTime);


        return seq.WaitForCompletion();
    }

    public YieldInstruction SwingToRight(bool quickSwing)
    {
        // Cancels any knock-back or lift tweens still running before the swing starts.
        DOTween.Kill(this);

        _captainTutorialAnimationSystem.SetAnimationByName("flyRight");

        var swingTime = quickSwing ? quickFullSwingTime : GetTweenTimeForOrentation(RopeOrentation.right);
        // DORotate sets an absolute Z angle, so repeated swings to the right do not accumulate.
        return _rope.DORotate(new Vector3(0, 0, 20.0f), swingTime).SetEase(Ease.InOutSine).OnComplete(()=> 
        {
            _captainTutorialAnimationSystem.SetAnimationByName("laugh_fly");
            ropeOrentation = RopeOrentation.right;
            onSwingComplete.Invoke();
        }).WaitForCompletion();
    }

    public YieldInstruction SwingToLeft(bool quickSwing)
    {
        DOTween.Kill(this);

        _captainTutorialAnimationSystem.SetAnimationByName("flyLeft");

        var swingTime = quickSwing ? quickFullSwingTime : GetTweenTimeForOrentation(RopeOrentation.left);
        return _rope.DORotate(new Vector3(0, 0, -20.0f), swingTime).SetEase(Ease.InOutSine).OnComplete(()=> 
        {
            _captainTutorialAnimationSystem.SetAnimationByName("laugh_fly");
            ropeOrentation = RopeOrentation.left;
            onSwingComplete.Invoke();
        }).WaitForCompletion();
    }

    public void SwingToMiddle()
    {
        // From left the rope eases to +5 degrees; from right or middle it eases to -5.
        // ropeOrentation stays unchanged, so the next swing is timed from the previous side.
        var offset = ropeOrentation == RopeOrentation.left ? 5 : -5;
        _rope.DORotate(new Vector3(0, 0, offset), GetTweenTimeForOrentation(RopeOrentation.middle)).SetEase(Ease.InOutSine).WaitForCompletion();
    }

    public YieldInstruction MoveToOppositeDirection(bool quickSwing)
    {
        // Both middle and right lead to a swing to the left.
        if (ropeOrentation == RopeOrentation.left)
            return SwingToRight(quickSwing);
        else
            return SwingToLeft(quickSwing);
    }

    private float GetTweenTimeForOrentation(RopeOrentation targetOrentation)
    {
        // From a side, swinging to middle takes semiSwingTime and any other target takes
        // fullSwingTime, including the same side. From middle every swing takes semiSwingTime.
        // With the defaults, left to right takes 1.5 s and middle to right takes 1 s.
        switch (ropeOrentation)
        {
            case RopeOrentation.left:
            case RopeOrentation.right:
                if (targetOrentation == RopeOrentation.middle)
                    return semiSwingTime;
                return fullSwingTime;

            case RopeOrentation.middle:
                return semiSwingTime;
        }

        throw new Exception("Should not be reached");
    }
}
