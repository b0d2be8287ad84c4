/*
 * Plays a DOTween scale animation on a target transform to show or hide it, and raises UnityEvents
 * around it. Awake runs Initialize, which falls back to this component's own transform when no
 * target is set. Both public entry points call Initialize again, so they work even if called
 * before Awake. Entrance scales to entranceSize, starting from the current scale or from zero.
 * Exit stops running tweens and shrinks to zero. It can then move the target to a destination and
 * restore its prior scale before raising onHideComplete.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

public class ToggelableObject : MonoBehaviour
{
    #region Data

    [System.Serializable]
    public class Data
    {
        public enum AnimationType
        {
            size,
            fadeout,
        }
        
        [Header("Entrance parameters")]
        public AnimationType entranceType;
        public float enterTime;
        public bool entranceStartSizeIsZero;
        public Vector3 entranceSize;
        public AnimationCurve enterAnimationCurve;
        
        
        [Header("Exit parameters")]
        public AnimationType exitType;
        public float exitTime;
        public AnimationCurve exitAnimationCurve;

        [Header("Objects")]
        [FormerlySerializedAs("objectToExit")]
        public Transform objectToAnimate;
        public Transform destinationPoint;
        public bool restoreSizeOnExitComplete = true;
    }

    #endregion

    public Data data;
    
    public UnityEvent onShowStart;
    public UnityEvent onShowComplete;
    public UnityEvent onHideStart;
    public UnityEvent onHideComplete;

    public bool isInitialized { get; private set; }
    
    private void Awake()
    {
        Initialize();
    }

    public void Initialize()
    {
        // Repeat calls return here, so the target chosen on the first call is kept.
        if (isInitialized)
        {
            return;
        }

        if (data.objectToAnimate == null)
        {
            data.objectToAnimate = transform;
        }
            
        isInitialized = true;
    }
    
    public void StartEntranceAnimation()
    {
        Initialize();
        switch (data.entranceType)
        {
            case Data.AnimationType.size:
                SizeUp();
                break;
            case Data.AnimationType.fadeout:
                Fadein();
                break;
        }
        
        // Runs in the same call right after the tween is created, so listeners see the animation
        // already started.
        onShowStart.Invoke();
    }
    
    public void StartExitAnimation()
    {
        Initialize();
        switch (data.exitType)
        {
            case Data.AnimationType.size:
                SizeDown();
                break;
            case Data.AnimationType.fadeout:
                Fadeout();
                break;
        }
        
        onHideStart.Invoke();
    }

    private void SizeUp()
    {
        // When false, the tween starts from the current scale, so a target left at 0.5 grows from
        // 0.5 to entranceSize.
        if (data.entranceStartSizeIsZero)
        {
            data.objectToAnimate.localScale = Vector3.zero;    
        }
        
        // SetLink ends the tween if the target's GameObject is destroyed.
        data.objectToAnimate.DOScale(data.entranceSize, data.enterTime)
            .SetLink(data.objectToAnimate.gameObject)
            .SetEase(data.enterAnimationCurve)
            .OnComplete(() => onShowComplete.Invoke());
    }
    
    private void SizeDown()
    {
        // Captured before the kill, so an entrance interrupted at scale 0.4 is restored to 0.4,
        // not to entranceSize.
        var initialSize = data.objectToAnimate.localScale;
        // Stops any scale tween still running on the target so it cannot fight the shrink.
        data.objectToAnimate.DOKill();
        data.objectToAnimate.DOScale(Vector3.zero, data.exitTime)
            .SetLink(data.objectToAnimate.gameObject)
            .SetEase(data.exitAnimationCurve)
            .OnComplete(delegate
            {
                if (data.destinationPoint != null)
                {
                    // Runs only after the shrink has finished.
                    data.objectToAnimate.transform.position = data.destinationPoint.position;
                }

                if (data.restoreSizeOnExitComplete)
                {
                    data.objectToAnimate.localScale = initialSize;
                }

                onHideComplete.Invoke();
            });
    }

    private void Fadein()
    {
    }

    private void Fadeout()
    {
    }
}
