// Stand-in for UnityEngine.Animator and its controller: parameters and the current state kept; no clips are played.
// Not Unity API: the RuntimeAnimatorController constructor (host and tests declare a controller's states and parameters,
// which Unity reads from the controller asset).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<string> states;
        internal readonly List<AnimatorControllerParameter> parameters;

        RuntimeAnimatorController() : this("", new string[0]) { }

        /// <summary>Not Unity API: a controller with its states (the first is the default) and parameters, as the asset would hold.</summary>
        public RuntimeAnimatorController(string name, IEnumerable<string> states, params AnimatorControllerParameter[] parameters)
        {
            this.name = name;
            this.states = states.ToList();
            this.parameters = parameters.ToList();
        }
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int shortNameHash) => this.shortNameHash = shortNameHash;

        public int shortNameHash { get; }

        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController _controller;
        // Runtime state, not serialized: a copy starts in the default state with default parameters, as in Unity.
        [NonSerialized] string _state;
        [NonSerialized] RuntimeAnimatorController _valuesFor;
        [NonSerialized] Dictionary<string, float> _floats = new Dictionary<string, float>();
        [NonSerialized] Dictionary<string, int> _ints = new Dictionary<string, int>();
        [NonSerialized] Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public float speed { get; set; } = 1f;

        /// <summary>A new controller starts in its default state with its parameters at their defaults.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                _state = null;
                _valuesFor = null;
            }
        }

        public AnimatorControllerParameter[] parameters => _controller != null ? _controller.parameters.ToArray() : new AnimatorControllerParameter[0];

        /// <summary>Unity's name hash: the CRC-32 of the name.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return (int)(crc ^ 0xFFFFFFFF);
        }

        public bool HasState(int layerIndex, int stateID) =>
            layerIndex == 0 && _controller != null && _controller.states.Any(s => StringToHash(s) == stateID);

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);

        public void Play(string stateName, int layer, float normalizedTime)
        {
            if (_controller == null || !_controller.states.Contains(stateName))
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found ({stateName} on {name})");
                return;
            }
            _state = stateName;
        }

        /// <summary>Playback (replaying a recording) is never started here, so there is nothing to stop.</summary>
        public void StopPlayback() { }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            string state = _state ?? _controller?.states.FirstOrDefault();
            return new AnimatorStateInfo(state != null ? StringToHash(state) : 0);
        }

        public void SetFloat(string name, float value) { if (Has(_floats, name)) _floats[name] = value; }
        public float GetFloat(string name) => Has(_floats, name) ? _floats[name] : 0f;
        public void SetInteger(string name, int value) { if (Has(_ints, name)) _ints[name] = value; }
        public int GetInteger(string name) => Has(_ints, name) ? _ints[name] : 0;
        public void SetBool(string name, bool value) { if (Has(_bools, name)) _bools[name] = value; }
        public bool GetBool(string name) => Has(_bools, name) && _bools[name];

        /// <summary>A trigger stays set until a transition would use it; no state machine runs here, so until ResetTrigger.</summary>
        public void SetTrigger(string name) => SetBool(name, true);
        public void ResetTrigger(string name) => SetBool(name, false);

        bool Has<T>(Dictionary<string, T> values, string name)
        {
            if (_valuesFor != _controller) ResetParameters();
            if (values.ContainsKey(name)) return true;
            Debug.LogWarning($"Parameter '{name}' does not exist.");
            return false;
        }

        void ResetParameters()
        {
            _valuesFor = _controller;
            _floats.Clear();
            _ints.Clear();
            _bools.Clear();
            if (_controller == null) return;
            foreach (AnimatorControllerParameter p in _controller.parameters)
            {
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: _floats[p.name] = p.defaultFloat; break;
                    case AnimatorControllerParameterType.Int: _ints[p.name] = p.defaultInt; break;
                    default: _bools[p.name] = p.defaultBool; break;
                }
            }
        }
    }
}
