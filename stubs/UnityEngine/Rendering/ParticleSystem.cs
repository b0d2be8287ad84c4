// Stand-in for UnityEngine.ParticleSystem and the modules the scripts touch: settings kept, play state timed by the clock; no particles.
using System;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        bool? _playing;
        [NonSerialized] float _playStartTime;

        // Module settings, kept here because Unity's modules are views onto their system.
        bool _loop = true;
        float _duration = 5f;
        float _simulationSpeed = 1f;
        float _startSizeMultiplier = 1f;
        MinMaxCurve _startLifetime = 5f;
        MinMaxGradient _startColor = Color.white;
        MinMaxCurve _rateOverTime = 10f;
        bool _playOnAwake = true;

        /// <summary>A system that plays on awake starts when it is made (until Play or Stop is called, playOnAwake decides).</summary>
        internal override void Attach(GameObject owner)
        {
            base.Attach(owner);
            _playStartTime = Time.time;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>
        /// Playing since Play (or since it was made, when it plays on awake) while its object is active; a system that
        /// does not loop stops once its duration and its particles' lifetime have passed at its simulation speed.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (!(_playing ?? _playOnAwake) || !gameObject.activeInHierarchy) return false;
                return _loop || (Time.time - _playStartTime) * _simulationSpeed < _duration + _startLifetime.constant;
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (system.isPlaying) continue;
                system._playing = true;
                system._playStartTime = Time.time;
            }
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren)) system._playing = false;
        }

        /// <summary>No particles exist here, so there are none to remove or to emit.</summary>
        public void Clear() { }

        public void Emit(int count) { }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public bool loop { get => _system._loop; set => _system._loop = value; }
            public float duration { get => _system._duration; set => _system._duration = value; }
            public float simulationSpeed { get => _system._simulationSpeed; set => _system._simulationSpeed = value; }
            public float startSizeMultiplier { get => _system._startSizeMultiplier; set => _system._startSizeMultiplier = value; }
            public MinMaxCurve startLifetime { get => _system._startLifetime; set => _system._startLifetime = value; }
            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
            public bool playOnAwake { get => _system._playOnAwake; set => _system._playOnAwake = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system) => _system = system;

            public MinMaxCurve rateOverTime { get => _system._rateOverTime; set => _system._rateOverTime = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) => this.constant = constant;

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                color = max;
                colorMin = min;
                colorMax = max;
            }

            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
