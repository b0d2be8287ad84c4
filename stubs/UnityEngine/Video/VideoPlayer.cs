// Stand-in for UnityEngine.Video: a clip's length and frame rate, and a player whose time and frame advance with the frame loop; no picture or sound.
// Not Unity API: the VideoClip constructor (the host or a test describes a clip, which Unity imports from a file).
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        VideoClip() { }

        /// <summary>Not Unity API: a clip of that length in seconds, frame rate and number of audio tracks.</summary>
        public VideoClip(string name, double length, double frameRate, ushort audioTrackCount)
        {
            this.name = name;
            this.length = length;
            this.frameRate = frameRate;
            this.audioTrackCount = audioTrackCount;
        }

        public double length { get; private set; }
        public double frameRate { get; private set; }
        public ushort audioTrackCount { get; private set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        static readonly List<VideoPlayer> _playing = new List<VideoPlayer>();

        static VideoPlayer()
        {
            EngineHost.afterUpdate += Tick;
            EngineHost.onReset += _playing.Clear;
        }

        VideoClip _clip;
        [System.NonSerialized] Dictionary<ushort, float> _volumes = new Dictionary<ushort, float>();
        [System.NonSerialized] Dictionary<ushort, AudioSource> _audioTargets = new Dictionary<ushort, AudioSource>();

        public bool isLooping { get; set; }
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public bool isPlaying { get; private set; }
        public bool isPrepared { get; private set; }
        public double time { get; set; }

        /// <summary>The frame shown: -1 before the first, then the time times the clip's frame rate.</summary>
        public long frame => isPlaying || time > 0d ? (long)(time * (_clip != null ? _clip.frameRate : 0d)) : -1;

        public event EventHandler loopPointReached;

        public VideoClip clip
        {
            get => _clip;
            set
            {
                if (value == _clip) return;
                Stop();
                _clip = value;
                isPrepared = false;
            }
        }

        public ushort audioTrackCount => _clip != null ? _clip.audioTrackCount : (ushort)0;

        public void Prepare() => isPrepared = _clip != null;

        public void Play()
        {
            if (_clip == null || !isActiveAndEnabled) return;
            isPrepared = true;
            isPlaying = true;
            if (!_playing.Contains(this)) _playing.Add(this);
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = false;
            time = 0d;
        }

        public void SetDirectAudioVolume(ushort trackIndex, float volume) => _volumes[trackIndex] = Mathf.Clamp01(volume);
        public float GetDirectAudioVolume(ushort trackIndex) => _volumes.TryGetValue(trackIndex, out float volume) ? volume : 1f;
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => _audioTargets[trackIndex] = source;
        public AudioSource GetTargetAudioSource(ushort trackIndex) => _audioTargets.TryGetValue(trackIndex, out AudioSource source) ? source : null;

        static void Tick()
        {
            foreach (VideoPlayer player in _playing.ToArray())
            {
                if (player.destroyed || !player.isPlaying || !player.isActiveAndEnabled)
                {
                    if (player.destroyed || !player.isPlaying) _playing.Remove(player);
                    continue;
                }
                player.Advance(Time.deltaTime);
            }
        }

        /// <summary>Reaching the end raises loopPointReached, then starts over when looping or stops.</summary>
        void Advance(float seconds)
        {
            time += seconds;
            if (time < _clip.length) return;
            if (isLooping)
            {
                time = _clip.length > 0d ? time % _clip.length : 0d;
                loopPointReached?.Invoke(this);
            }
            else
            {
                time = _clip.length;
                isPlaying = false;
                loopPointReached?.Invoke(this);
            }
        }
    }
}
