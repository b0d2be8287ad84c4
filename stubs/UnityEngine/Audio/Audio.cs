// Stand-in for UnityEngine.AudioSource and AudioClip: playback state and time advance with the frame loop; no sound is output.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A clip of the given length in samples per channel; its sample data is not kept (nothing plays it).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> _active = new List<AudioSource>();

        static AudioSource()
        {
            EngineHost.afterUpdate += Tick;
            EngineHost.onReset += _active.Clear;
        }

        [NonSerialized] bool _playing;
        [NonSerialized] bool _paused;
        [NonSerialized] float _time;
        [NonSerialized] float _delay;
        [NonSerialized] List<float> _oneShotsLeft = new List<float>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>Seconds into the clip; it advances each frame by the unscaled frame time times the pitch.</summary>
        public float time
        {
            get => _time;
            set => _time = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f;
        }

        public bool isPlaying => isActiveAndEnabled && !_paused && ((_playing && clip != null) || _oneShotsLeft.Count > 0);

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            _playing = true;
            _paused = false;
            _time = 0f;
            _delay = delay;
            Track();
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            _oneShotsLeft.Add(clip.length);
            Track();
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
            _time = 0f;
            _oneShotsLeft.Clear();
        }

        public void Pause() => _paused = true;
        public void UnPause() => _paused = false;

        void Track()
        {
            if (!_active.Contains(this)) _active.Add(this);
        }

        static void Tick()
        {
            foreach (AudioSource source in _active.ToArray())
            {
                if (source.destroyed || (!source._playing && source._oneShotsLeft.Count == 0))
                {
                    _active.Remove(source);
                    continue;
                }
                if (source._paused || !source.isActiveAndEnabled) continue;
                source.Advance(Time.unscaledDeltaTime);
            }
        }

        /// <summary>Real seconds pass: a delay counts them as they are, the clip at the pitch's rate.</summary>
        void Advance(float seconds)
        {
            float rate = Math.Abs(pitch);
            for (int i = _oneShotsLeft.Count - 1; i >= 0; i--)
            {
                _oneShotsLeft[i] -= seconds * rate;
                if (_oneShotsLeft[i] <= 0f) _oneShotsLeft.RemoveAt(i);
            }
            if (!_playing || clip == null) return;
            if (_delay > 0f)
            {
                float waited = Math.Min(_delay, seconds);
                _delay -= waited;
                seconds -= waited;
            }
            _time += seconds * rate;
            if (_time < clip.length) return;
            if (loop && clip.length > 0f) _time %= clip.length;
            else Stop();
        }
    }
}
