using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Plays the game's audio: the background music (changes, crossfades, fades, an intro before a
/// loop), one-shot sounds, and channels, each an AudioSource of its own for a sound that is
/// looped, faded or stopped later. Music volumes are multiplied by musicVolumeMultiplier, and sound
/// and channel volumes by SFXVolumeMultiplier; a change applies at once to whatever is playing.
/// </summary>
public class AudioManager : MonoBehaviour
{
    public UnityEvent<float> onMusicVolumeMultiplierChanged;
    public UnityEvent<float> onSFXVolumeMultiplierChanged;

    private AudioSource _outgoingMusicPlayer;
    private float _musicVolumeMultiplier = 1f;
    private float _sfxVolumeMultiplier = 1f;

    // The music player's volume is baseMusicVolume * _musicFade * musicVolumeMultiplier; the
    // outgoing player's is _outgoingMusicVolume * _outgoingMusicFade * musicVolumeMultiplier.
    private float _musicFade = 1f;
    private float _outgoingMusicVolume;
    private float _outgoingMusicFade;
    private Tween _musicVolumeTween;
    private Tween _musicFadeTween;
    private Tween _outgoingMusicFadeTween;
    private AudioClip _loopAfterIntro;
    private bool _musicPaused;

    private readonly List<Channel> _channels = new List<Channel>();
    private readonly Stack<AudioSource> _channelPool = new Stack<AudioSource>();

    public AudioSource musicPlayer { get; private set; }

    /// <summary>
    /// Plays the one-shot sounds.
    /// </summary>
    public AudioSource soundPlayer { get; private set; }

    /// <summary>
    /// For the dialogue text's own sounds; it follows SFXVolumeMultiplier.
    /// </summary>
    public AudioSource dialoguePlayer { get; private set; }

    /// <summary>
    /// The music asked for last, or null after StopMusic. With an intro, the loop that follows it.
    /// </summary>
    public AudioClip currentMusic { get; private set; }

    public float currentMusicTime => musicPlayer.time;

    /// <summary>
    /// The music volume asked for by the last music change or FadeVMusicVolume, before the
    /// multiplier.
    /// </summary>
    public float baseMusicVolume { get; private set; }

    public float finalMusicVolume => baseMusicVolume * musicVolumeMultiplier;

    public float musicVolumeMultiplier
    {
        get => _musicVolumeMultiplier;
        set
        {
            _musicVolumeMultiplier = value;
            ApplyMusicVolume();
            onMusicVolumeMultiplierChanged.Invoke(value);
        }
    }

    public float SFXVolumeMultiplier
    {
        get => _sfxVolumeMultiplier;
        set
        {
            float previousMultiplier = _sfxVolumeMultiplier;
            _sfxVolumeMultiplier = value;
            soundPlayer.volume = value;
            dialoguePlayer.volume = value;
            foreach (Channel channel in _channels)
            {
                channel.UpdateCurrentVolume(channel.ReadVolume(previousMultiplier));
            }
            onSFXVolumeMultiplierChanged.Invoke(value);
        }
    }

    private void Awake()
    {
        musicPlayer = gameObject.AddComponent<AudioSource>();
        _outgoingMusicPlayer = gameObject.AddComponent<AudioSource>();
        soundPlayer = gameObject.AddComponent<AudioSource>();
        dialoguePlayer = gameObject.AddComponent<AudioSource>();
        soundPlayer.volume = _sfxVolumeMultiplier;
        dialoguePlayer.volume = _sfxVolumeMultiplier;
    }

    private void Update()
    {
        // An intro that has played to its end hands over to its loop.
        if (_loopAfterIntro != null && !_musicPaused && !musicPlayer.isPlaying)
        {
            musicPlayer.clip = _loopAfterIntro;
            musicPlayer.loop = true;
            musicPlayer.Play();
            _loopAfterIntro = null;
        }

        // Backwards, because a finished channel removes itself.
        for (int i = _channels.Count - 1; i >= 0; i--)
        {
            _channels[i].DestroyIfFinished();
        }
    }

    public void PlaySoundOneShot(AudioClip clip, float volume = 1f)
    {
        soundPlayer.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// The music in play fades out over crossFadeTime while the new one, from startTime, fades in
    /// over the same time. With no crossfade the change is immediate.
    /// </summary>
    public void ChangeMusic(AudioClip clip, float volume = 1f, float crossFadeTime = 0f, float startTime = 0f)
    {
        FadeOutMusic(crossFadeTime);
        PlayMusic(clip, null, volume, startTime, crossFadeTime);
    }

    /// <summary>
    /// The music in play stops at once and the new one fades in from silence.
    /// </summary>
    public void ChangeMusicWithFadein(AudioClip clip, float fadeInTime, float volume, float startTime)
    {
        FadeOutMusic(0f);
        PlayMusic(clip, null, volume, startTime, fadeInTime);
    }

    /// <summary>
    /// Plays intro once, then loop on repeat. The crossfade works as in ChangeMusic.
    /// </summary>
    public void ChangeMusicWithIntro(AudioClip intro, AudioClip loop, float volume, float crossFadeTime)
    {
        FadeOutMusic(crossFadeTime);
        PlayMusic(intro, loop, volume, 0f, crossFadeTime);
    }

    public void StopMusic(float fadeTime = 0f)
    {
        currentMusic = null;
        _loopAfterIntro = null;
        FadeOutMusic(fadeTime);
        _musicPaused = false;
    }

    public void PauseMusic()
    {
        musicPlayer.Pause();
        _outgoingMusicPlayer.Pause();
        _musicPaused = true;
    }

    public void ResumeMusic()
    {
        musicPlayer.UnPause();
        _outgoingMusicPlayer.UnPause();
        _musicPaused = false;
    }

    /// <summary>
    /// Fades baseMusicVolume; a time of 0 or less sets it at once. The next music change sets its
    /// own volume and ends the fade.
    /// </summary>
    public void FadeVMusicVolume(float targetVolume, float time)
    {
        _musicVolumeTween?.Kill();
        if (time <= 0f)
        {
            baseMusicVolume = targetVolume;
            ApplyMusicVolume();
            return;
        }
        _musicVolumeTween = DOTween.To(() => baseMusicVolume, value =>
        {
            baseMusicVolume = value;
            ApplyMusicVolume();
        }, targetVolume, time).SetEase(Ease.Linear).SetLink(gameObject);
    }

    /// <summary>
    /// A channel whose clip is set and, with playOnStart, playing. isPooled: its object is reused
    /// after Destroy rather than destroyed. destroyAfter: it destroys itself once its clip has
    /// played to the end. isUiSound: PauseAllChannels leaves it playing. isIndependentOfArea: heard
    /// the same wherever the listener is; otherwise a 3D sound at the channel's position.
    /// saveChildren: objects put under the channel's object are kept when it is destroyed.
    /// </summary>
    public Channel CreateNewChannel(AudioClip clip, bool isPooled = true, bool playOnStart = true, bool destroyAfter = false,
        bool isUiSound = false, bool loop = false, bool isIndependentOfArea = true, bool saveChildren = false)
    {
        AudioSource source;
        if (isPooled && _channelPool.Count > 0)
        {
            source = _channelPool.Pop();
            source.gameObject.SetActive(true);
        }
        else
        {
            var channelObject = new GameObject("Audio channel");
            channelObject.transform.SetParent(transform);
            source = channelObject.AddComponent<AudioSource>();
        }

        // A pooled source still has what its last channel set.
        source.transform.position = transform.position;
        source.clip = clip;
        source.loop = loop;
        source.pitch = 1f;
        source.spatialBlend = isIndependentOfArea ? 0f : 1f;
        source.minDistance = 1f;
        source.maxDistance = 500f;

        var channel = new Channel(this, source, isPooled, destroyAfter, isUiSound, saveChildren);
        _channels.Add(channel);
        channel.UpdateCurrentVolume(1f);
        if (playOnStart)
        {
            source.Play();
        }
        return channel;
    }

    /// <summary>
    /// Pauses every channel that is not a UI sound, so that menu sounds still play.
    /// </summary>
    public void PauseAllChannels()
    {
        foreach (Channel channel in _channels)
        {
            channel.Pause();
        }
    }

    public void UnpauseAllChannels()
    {
        foreach (Channel channel in _channels)
        {
            channel.UnPause();
        }
    }

    /// <summary>
    /// Stops the music and every sound at once and destroys every channel.
    /// </summary>
    public void ClearAllSoundsAndMusic()
    {
        StopMusic();
        soundPlayer.Stop();
        dialoguePlayer.Stop();
        foreach (Channel channel in _channels.ToArray())
        {
            channel.Destroy();
        }
    }

    private void PlayMusic(AudioClip clip, AudioClip loopAfter, float volume, float startTime, float fadeInTime)
    {
        _musicVolumeTween?.Kill();
        _musicFadeTween?.Kill();
        baseMusicVolume = volume;
        currentMusic = loopAfter != null ? loopAfter : clip;
        _loopAfterIntro = loopAfter;
        _musicPaused = false;

        // The time is set once playing: starting playback goes back to the clip's beginning.
        musicPlayer.clip = clip;
        musicPlayer.loop = loopAfter == null;
        musicPlayer.Play();
        musicPlayer.time = startTime;

        _musicFade = fadeInTime > 0f ? 0f : 1f;
        ApplyMusicVolume();
        if (fadeInTime > 0f)
        {
            _musicFadeTween = DOTween.To(() => _musicFade, value =>
            {
                _musicFade = value;
                ApplyMusicVolume();
            }, 1f, fadeInTime).SetEase(Ease.Linear).SetLink(gameObject);
        }
    }

    /// <summary>
    /// Frees the music player. With a fade time, the outgoing player takes the music over where it
    /// is and fades it out, replacing any music it was still fading. Paused music stops at once.
    /// </summary>
    private void FadeOutMusic(float time)
    {
        _outgoingMusicFadeTween?.Kill();
        _outgoingMusicPlayer.Stop();
        if (time > 0f && musicPlayer.isPlaying)
        {
            _outgoingMusicPlayer.clip = musicPlayer.clip;
            _outgoingMusicPlayer.loop = musicPlayer.loop;
            _outgoingMusicPlayer.pitch = musicPlayer.pitch;
            _outgoingMusicPlayer.Play();
            _outgoingMusicPlayer.time = musicPlayer.time;
            _outgoingMusicVolume = baseMusicVolume * _musicFade;
            _outgoingMusicFade = 1f;
            _outgoingMusicFadeTween = DOTween.To(() => _outgoingMusicFade, value =>
            {
                _outgoingMusicFade = value;
                ApplyMusicVolume();
            }, 0f, time).SetEase(Ease.Linear).SetLink(gameObject).OnComplete(() => _outgoingMusicPlayer.Stop());
        }

        _musicFadeTween?.Kill();
        musicPlayer.Stop();
        ApplyMusicVolume();
    }

    private void ApplyMusicVolume()
    {
        musicPlayer.volume = baseMusicVolume * _musicFade * _musicVolumeMultiplier;
        _outgoingMusicPlayer.volume = _outgoingMusicVolume * _outgoingMusicFade * _musicVolumeMultiplier;
    }

    /// <summary>
    /// One sound on an AudioSource of its own, under SFXVolumeMultiplier. After Destroy the channel
    /// does nothing more.
    /// </summary>
    public class Channel
    {
        private readonly AudioManager _manager;
        private readonly bool _isPooled;
        private readonly bool _destroyAfter;
        private readonly bool _isUiSound;
        private readonly bool _saveChildren;
        private float _volume;
        private Tween _fadeTween;
        private bool _isPaused;
        private bool _wasPlaying;
        private bool _isDestroyed;

        public AudioSource audioSource { get; }

        internal Channel(AudioManager manager, AudioSource audioSource, bool isPooled, bool destroyAfter, bool isUiSound,
            bool saveChildren)
        {
            _manager = manager;
            this.audioSource = audioSource;
            _isPooled = isPooled;
            _destroyAfter = destroyAfter;
            _isUiSound = isUiSound;
            _saveChildren = saveChildren;
        }

        /// <summary>
        /// Sets the channel's volume, which the source plays at times SFXVolumeMultiplier.
        /// </summary>
        public void UpdateCurrentVolume(float volume)
        {
            if (_isDestroyed)
            {
                return;
            }
            _volume = volume;
            audioSource.volume = volume * _manager.SFXVolumeMultiplier;
        }

        /// <summary>
        /// Fades from the current volume, replacing a fade still running; onComplete is called at
        /// the end. A time of 0 or less sets the volume at once.
        /// </summary>
        public void FadeVolume(float targetVolume, float time, System.Action onComplete = null)
        {
            if (_isDestroyed)
            {
                return;
            }
            _fadeTween?.Kill();
            if (time <= 0f)
            {
                UpdateCurrentVolume(targetVolume);
                onComplete?.Invoke();
                return;
            }
            _fadeTween = DOTween.To(() => ReadVolume(_manager.SFXVolumeMultiplier), UpdateCurrentVolume, targetVolume, time)
                .SetEase(Ease.Linear).SetLink(audioSource.gameObject).OnComplete(() => onComplete?.Invoke());
        }

        public void FadeVolumeAndDestroy(float targetVolume, float time)
        {
            FadeVolume(targetVolume, time, Destroy);
        }

        /// <summary>
        /// Stops the sound and frees the channel's object. Calling it again does nothing.
        /// </summary>
        public void Destroy()
        {
            if (_isDestroyed)
            {
                return;
            }
            _isDestroyed = true;
            _fadeTween?.Kill();
            audioSource.Stop();
            _manager._channels.Remove(this);

            Transform channelTransform = audioSource.transform;
            for (int i = channelTransform.childCount - 1; i >= 0; i--)
            {
                Transform child = channelTransform.GetChild(i);
                if (_saveChildren)
                {
                    child.SetParent(null);
                }
                else
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            if (_isPooled)
            {
                audioSource.gameObject.SetActive(false);
                _manager._channelPool.Push(audioSource);
            }
            else
            {
                UnityEngine.Object.Destroy(audioSource.gameObject);
            }
        }

        /// <summary>
        /// The channel's volume as its source plays it: a caller may have set audioSource.volume
        /// itself, and that counts. With a multiplier of 0 the last volume set is kept.
        /// </summary>
        internal float ReadVolume(float multiplier)
        {
            if (multiplier > 0f)
            {
                _volume = audioSource.volume / multiplier;
            }
            return _volume;
        }

        internal void Pause()
        {
            if (_isUiSound || !audioSource.isPlaying)
            {
                return;
            }
            audioSource.Pause();
            _isPaused = true;
        }

        internal void UnPause()
        {
            if (!_isPaused)
            {
                return;
            }
            audioSource.UnPause();
            _isPaused = false;
        }

        /// <summary>
        /// For destroyAfter: once the source has been seen playing and has stopped by itself.
        /// </summary>
        internal void DestroyIfFinished()
        {
            bool isPlaying = audioSource.isPlaying;
            if (_destroyAfter && _wasPlaying && !isPlaying && !_isPaused)
            {
                Destroy();
                return;
            }
            _wasPlaying = isPlaying;
        }
    }
}
