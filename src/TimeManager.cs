/*
 * Controls Unity's global Time.timeScale through immediate stops and resumes, timed pauses and
 * DOTween-driven ramps. Stop requests are counted in stopTimeRequests, and a timed pause restores
 * normal speed only when no other request is outstanding. A scaled-frame counter advances by the
 * time scale on each real frame. It runs registered callbacks and drives the
 * WaitForFrameTimescaled yield instruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class TimeManager : MonoBehaviour
{
    Coroutine _animateTimeCoroutine;
    Tween _animateTimeTween;
    int _scaledFrameCount;

    [SerializeField] float _normalTimeScale = 1;

    public float normalTimeScale
    {
        get { return _normalTimeScale; }
        // Writing the value applies it to Time.timeScale at once, even while time is stopped.
        set
        {
            _normalTimeScale = value;
            Time.timeScale = _normalTimeScale;
        }
    }

    public bool isTimeStopped => Time.timeScale == 0f;

    public float timeFramePassed { get; private set; }

    public float worldTimeScale => Time.timeScale;

    HashSet<Action> _scaledUpdateCallbacks = new HashSet<Action>();

    public void ResumeTime()
    {
        Time.timeScale = _normalTimeScale;
        // Restores normal speed whatever the remaining count. The count is floored at zero so
        // extra resumes cannot push it below zero.
        stopTimeRequests = Math.Max(0, stopTimeRequests - 1);
    }

    public void StopTime()
    {
        Time.timeScale = 0;
        stopTimeRequests++;
    }

    public void ToggleTime()
    {
        float targetTime = Time.timeScale == 0 ? normalTimeScale : 0;
        AnimateTime(targetTime, 0.25f, Ease.Linear);
    }

    public Tween AnimateTime(float targetTime, float animationTime = 0.25f, Ease easeType = Ease.Linear)
    {
        // SetUpdate(true) runs the tween on unscaled time, so it keeps moving even when the scale
        // it animates reaches 0.
        Tween animTween = DOTween.To(() => Time.timeScale, (value) => Time.timeScale = value, targetTime, animationTime).SetEase(easeType).SetUpdate(true);
        return animTween;
    }

    Coroutine _pauseCoroutine;
    int stopTimeRequests;

    public void PauseTimeForDuration(float duration, System.Action onComplete = null)
    {
        if (_pauseCoroutine != null) //force stop the running pause and drop its request
        {
            StopCoroutine(_pauseCoroutine);
            // The cancelled coroutine will never reach its own decrement, so its request is
            // dropped here. Any running ramp is also stopped so it cannot raise the scale during
            // the pause.
            stopTimeRequests--;
        }

        if (_animateTimeCoroutine != null)
        {
            StopCoroutine(_animateTimeCoroutine);
        }
        _animateTimeTween?.Kill();

        _pauseCoroutine = StartCoroutine(_PauseTimeForDuration(duration, onComplete));
    }

    private IEnumerator _PauseTimeForDuration(float duration, System.Action onComplete)
    {
        stopTimeRequests++;
        Time.timeScale = 0;
        yield return new WaitForSecondsRealtime(duration);
        stopTimeRequests--;

        if (stopTimeRequests == 0)
        {
            Time.timeScale = normalTimeScale;
        }
        onComplete?.Invoke();

        _pauseCoroutine = null;
    }

    public void AnimateTimeInOut(float targetValue, float inTime, float hold, float outTime, Ease inEase = Ease.Linear, Ease outEase = Ease.Linear, System.Action onComplete = null)
    {
        if (_animateTimeCoroutine != null)
        {
            StopCoroutine(_animateTimeCoroutine);
        }

        _animateTimeCoroutine = StartCoroutine(_AnimateTimeInOut(targetValue, inTime, hold, outTime, inEase, outEase, onComplete));
    }

    public IEnumerator _AnimateTimeInOut(float targetValue, float inTime, float hold, float outTime, Ease inEase, Ease outEase, System.Action onComplete)
    {
        // The scale to return to is captured before the ramp starts. Going from 1 to 0.2 with in
        // 0.1, hold 0.5 and out 0.3, the scale reaches 0.2 at 0.1 s of real time, starts back at
        // 0.6 s and is 1 again at 0.9 s.
        float currentTime = worldTimeScale;

        _animateTimeTween = AnimateTime(targetValue, inTime, inEase);

        yield return new WaitForSecondsRealtime(inTime + hold);

        _animateTimeTween = AnimateTime(currentTime, outTime, outEase);

        yield return new WaitForSecondsRealtime(outTime);
        onComplete?.Invoke();
    }

    public void AddScaledUpdateCallback(Action updateCallback)
    {
        _scaledUpdateCallbacks.Add(updateCallback);
    }

    public class WaitForFrameTimescaled : CustomYieldInstruction
    {
        TimeManager _timeManager;
        int _startFrame;
        public WaitForFrameTimescaled(TimeManager timeManager) //Note: time must not be 0 to skip a frame
        {
            _timeManager = timeManager;
            _startFrame = timeManager._scaledFrameCount;
        }

        public override bool keepWaiting => _timeManager._scaledFrameCount == _startFrame;
    }

    private void Update() //this is to make a timescaled frame mimic
    {
        timeFramePassed += Time.timeScale;
        // At scale 0.5 the callbacks run every second frame, at 2 they run twice in one frame, and
        // at 0 they never run.
        while (timeFramePassed >= 1f)
        {
            foreach (var callback in _scaledUpdateCallbacks)
            {
                callback.Invoke();
            }
            timeFramePassed -= 1;
            _scaledFrameCount++;
        }
    }
}
