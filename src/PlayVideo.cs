/*
 * Forwards a video clip, its subtitle program and the loop flag to the injected YarnVideoPlayer,
 * which prepares against the main camera and plays with optional start and completion callbacks.
 */
using System;
using UnityEngine;
using UnityEngine.Video;
using Yarn.Unity;
using Zenject;

public class PlayVideo : MonoBehaviour
{
    [Inject] private YarnVideoPlayer _videoPlayer;

    public VideoClip videoClip;
    public YarnProgram subtitles;
    public bool loop;

    public void PrepareVideo()
    {
        _videoPlayer.PrepareVideo(videoClip, Camera.main);
    }

    public void Play()
    {
        Play(null, null);
    }

    public void Play(Action onVideoStarted, Action onComplete)
    {
        _videoPlayer.PlayVideo(subtitles, loop, "en", true, onVideoStarted, onComplete);
    }

    public void StopCurrentVideo()
    {
        _videoPlayer.StopCurrentVideo();
    }
}
