/*
 * Forwards music changes to the injected AudioManager, either as the Yarn dialogue command
 * ChangeMusic or through public methods that pick the fade style and start position for the
 * configured clip. Each change goes through the same guard. StopMusicAndRememberTime stores the
 * playback position that ResumeFromSavedMusicTime later restarts from, so those two are meant to
 * be called in that order.
 */
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class ChangeBackgroundMusic : MonoBehaviour
{
    public bool overrideIfMusicIsAlreadyPlaying = true;
    public float volume = 0.7f;
    
    public AudioClip introClip;
    public AudioClip clip;
    public float crossFadeTime;
    public string yarnName;
    
    [Inject] private AudioManager _audioManager;
    private float _currentMusicTime;

    [YarnCommand("ChangeMusic")]
    public void ChangeMusic()
    {
        // The condition reduces to "override or current music differs from clip": with
        // overrideIfMusicIsAlreadyPlaying false, asking for the track already playing does nothing
        // instead of restarting it.
        if (overrideIfMusicIsAlreadyPlaying || (!overrideIfMusicIsAlreadyPlaying && _audioManager.currentMusic != clip))
        {
            if (introClip == null)
            {
                _audioManager.ChangeMusic(clip, volume, crossFadeTime, 0);
            }
            else
            {
                _audioManager.ChangeMusicWithIntro(introClip, clip, volume, crossFadeTime);
            }
        }
    }
    
    public void ChangeMusicWithFadein(float fadeInTime)
    {
        if (overrideIfMusicIsAlreadyPlaying || (!overrideIfMusicIsAlreadyPlaying && _audioManager.currentMusic != clip))
        {
            _audioManager.ChangeMusicWithFadein(clip, fadeInTime, volume, 0);
        }
    }

    public void StopMusicAndRememberTime()
    {
        // Captured before StopMusic so the stored value is the position of the track being
        // stopped.
        _currentMusicTime = _audioManager.currentMusicTime;
        _audioManager.StopMusic(0);
    }

    public void ResumeFromSavedMusicTime()
    {
        if (overrideIfMusicIsAlreadyPlaying || (!overrideIfMusicIsAlreadyPlaying && _audioManager.currentMusic != clip))
        {
            _audioManager.ChangeMusic(clip, volume, crossFadeTime, _currentMusicTime);
        }
    }
    
    public void ChangeMusicAtTime(float time)
    {
        if (overrideIfMusicIsAlreadyPlaying || (!overrideIfMusicIsAlreadyPlaying && _audioManager.currentMusic != clip))
        {
            _audioManager.ChangeMusic(clip, volume, crossFadeTime, time);
        }
    }
    
    public void ChangeMusicWithCrossfade(float crossfade)
    {
        if (overrideIfMusicIsAlreadyPlaying || (!overrideIfMusicIsAlreadyPlaying && _audioManager.currentMusic != clip))
        {
            _audioManager.ChangeMusic(clip, volume, crossfade, 0);
        }
    }

    public void ChangeMusicWithCrossfadeAtCurrentTime(float crossfade)
    {
        if (overrideIfMusicIsAlreadyPlaying || (!overrideIfMusicIsAlreadyPlaying && _audioManager.currentMusic != clip))
        {
            // Passes the playing track's position as the start position, so the new clip continues
            // from the same point instead of from zero.
            _audioManager.ChangeMusic(clip, volume, crossfade, _audioManager.currentMusicTime);
        }
    }

    public void StopMusic(float time)
    {
        _audioManager.StopMusic(time);
    }
}
