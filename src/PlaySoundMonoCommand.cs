/*
 * Plays a clip through the injected AudioManager, either as a one-shot or through a single owned
 * channel that can loop, change pitch, and be destroyed or faded out. The _channel field holds at
 * most one channel, and each create call releases the previous one first.
 */
using System.Collections;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class PlaySoundMonoCommand : MonoBehaviour
{
    [Inject] private AudioManager _audioManager;

    public AudioClip clip;
    public float defaultVolume = 0.7f;

    private AudioManager.Channel _channel;

    /// <summary>
    /// Exposed to Yarn dialogue under the command name "PlaySound".
    /// </summary>
    [YarnCommand("PlaySound")]
    public void PlaySound()
    {
        _audioManager.PlaySoundOneShot(clip, defaultVolume);
    }

    /// <summary>
    /// Runs as a Unity coroutine, so the pending sound is dropped if this object is disabled or
    /// destroyed before the delay ends.
    /// </summary>
    public void PlaySoundDelayed(float delay)
    {
        StartCoroutine(_PlaySoundDelayed(delay));
    }

    public IEnumerator _PlaySoundDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        _audioManager.PlaySoundOneShot(clip, defaultVolume);
    }

    public void CreateChannel()
    {
        // Destroying first keeps at most one channel owned by this component.
        if (_channel != null)
        {
            DestroyChannel();
        }

        _channel = _audioManager.CreateNewChannel(clip);
        _channel.UpdateCurrentVolume(defaultVolume);
    }

    public void CreateChannelLooped()
    {
        if (_channel != null)
        {
            DestroyChannel();
        }

        _channel = _audioManager.CreateNewChannel(clip);
        _channel.UpdateCurrentVolume(defaultVolume);
        _channel.audioSource.loop = true;
    }

    public void CreateChannelLoopedDelay(float delay)
    {
        StartCoroutine(_CreateChannelLoopedDelay(delay));
    }

    private IEnumerator _CreateChannelLoopedDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        CreateChannelLooped();
    }

    /// <summary>
    /// Needs a channel from one of the create methods, because _channel is dereferenced without a
    /// null check.
    /// </summary>
    public void SetChannelPitch(float pitch)
    {
        _channel.audioSource.pitch = pitch;
    }

    public void DestroyChannel()
    {
        _channel?.Destroy();
        _channel = null;
    }

    public void DestroyChannelFade(float time)
    {
        _channel?.FadeVolumeAndDestroy(0, time);
        // The field is cleared at once while the old channel fades, so a new channel can be
        // created during the fade.
        _channel = null;
    }
}
