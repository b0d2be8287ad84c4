// Stand-in for UnityEngine.Playables.PlayableDirector: a timeline's clock (play on awake, time advancing with the frame
// loop, wrap at its end, stopped event); the timeline's tracks are not played.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }

    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }

    /// <summary>A timeline or other playable asset; its length comes from the asset (a subclass gives it).</summary>
    public abstract class PlayableAsset : ScriptableObject
    {
        /// <summary>
        /// Zero in this stub, where Unity's base property gives positive infinity. With zero, a
        /// director whose asset keeps this default reaches its end on the first frame it advances.
        /// </summary>
        public virtual double duration => 0d;
    }

    public class PlayableDirector : Behaviour
    {
        static readonly List<PlayableDirector> _directors = new List<PlayableDirector>();

        static PlayableDirector()
        {
            EngineHost.afterUpdate += Tick;
            EngineHost.onReset += _directors.Clear;
        }

        [NonSerialized] bool _wasActive;

        public PlayableAsset playableAsset { get; set; }
        public bool playOnAwake { get; set; } = true;
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        public double time { get; set; }
        public PlayState state { get; private set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0d;

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        internal override void Attach(GameObject owner)
        {
            base.Attach(owner);
            _directors.Add(this);
        }

        public void Play()
        {
            if (state == PlayState.Playing) return;
            state = PlayState.Playing;
            played?.Invoke(this);
        }

        public void Pause()
        {
            if (state != PlayState.Playing) return;
            state = PlayState.Paused;
            paused?.Invoke(this);
        }

        public void Stop()
        {
            bool wasPlaying = state == PlayState.Playing;
            state = PlayState.Paused;
            time = 0d;
            if (wasPlaying) stopped?.Invoke(this);
        }

        /// <summary>Starts a director that plays on awake when it becomes active; stops one whose object goes inactive; advances the playing ones.</summary>
        static void Tick()
        {
            foreach (PlayableDirector director in _directors.ToArray())
            {
                if (director.destroyed)
                {
                    _directors.Remove(director);
                    continue;
                }
                bool active = director.isActiveAndEnabled;
                if (active && !director._wasActive && director.playOnAwake)
                {
                    director._wasActive = true;
                    director.time = 0d;
                    director.Play();
                    continue;
                }
                if (!active && director._wasActive) director.Stop();
                director._wasActive = active;
                if (active && director.state == PlayState.Playing) director.Advance(Time.deltaTime);
            }
        }

        void Advance(float seconds)
        {
            time += seconds;
            double length = duration;
            if (time < length) return;
            switch (extrapolationMode)
            {
                case DirectorWrapMode.Loop:
                    time = length > 0d ? time % length : 0d;
                    break;
                case DirectorWrapMode.Hold:
                    time = length;
                    break;
                default:
                    Stop();
                    break;
            }
        }
    }
}
