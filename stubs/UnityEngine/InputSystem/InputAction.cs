// Stand-in for the Input System's InputAction, its bindings and callback context: phases and callbacks as Unity raises them.
// Not Unity API: InputAction.Trigger(value, control), the one call with which the host or a test moves an action
// (as if its bound control had moved); it is applied at the start of the next frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    [Serializable]
    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        /// <summary>
        /// Unity's InputBinding.id is a public Guid, and a binding added in code gets a new random
        /// one. Here the id is an internal string that StableId derives from the map name, action
        /// name and binding index, so the same layout gives the same ids every run.
        /// </summary>
        internal string id { get; set; }

        /// <summary>The override when there is one, else the path.</summary>
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    [Serializable]
    public class InputAction
    {
        const float PressPoint = 0.5f;

        [SerializeField] string m_Name = "";
        [SerializeField] InputActionType m_Type;
        [SerializeField] List<InputBinding> m_Bindings = new List<InputBinding>();

        [NonSerialized] internal InputActionMap map;
        [NonSerialized] bool _enabled;
        [NonSerialized] InputActionPhase _phase = InputActionPhase.Waiting;
        [NonSerialized] object _value;
        [NonSerialized] InputControl _activeControl;
        [NonSerialized] int _pressFrame = -1;
        [NonSerialized] int _releaseFrame = -1;
        [NonSerialized] int _performFrame = -1;

        public InputAction() { }

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            m_Name = name ?? "";
            m_Type = type;
            if (binding != null) AddBinding(new InputBinding { path = binding });
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public string name => m_Name;
        public InputActionType type => m_Type;
        public InputActionMap actionMap => map;
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        public bool enabled => _enabled;
        public InputActionPhase phase => _enabled ? _phase : InputActionPhase.Disabled;

        /// <summary>Performed during this frame.</summary>
        public bool triggered => _enabled && _performFrame == Time.frameCount;

        public bool WasPressedThisFrame() => _enabled && _pressFrame == Time.frameCount;
        public bool WasReleasedThisFrame() => _enabled && _releaseFrame == Time.frameCount;

        public TValue ReadValue<TValue>() where TValue : struct => _enabled ? Convert<TValue>(_value) : default;

        public void Enable()
        {
            if (_enabled) return;
            _enabled = true;
            _phase = InputActionPhase.Waiting;
        }

        /// <summary>As Unity: an action in progress is canceled when it is disabled.</summary>
        public void Disable()
        {
            if (!_enabled) return;
            if (_phase == InputActionPhase.Started || _phase == InputActionPhase.Performed)
            {
                _value = null;
                Raise(canceled, InputActionPhase.Canceled);
            }
            _enabled = false;
            _value = null;
            _phase = InputActionPhase.Waiting;
        }

        /// <summary>
        /// Not Unity API: the action's bound control moves to <paramref name="value"/> (a float or bool for a button, a
        /// Vector2 for a stick or composite; zero releases) at the start of the next frame, raising started, performed
        /// and canceled as Unity would for the action's type. The control defaults to the first binding's control.
        /// </summary>
        public void Trigger(object value, InputControl control = null) => InputUpdate.Enqueue(() => Apply(value, control ?? DefaultControl()));

        internal void AddBinding(InputBinding binding)
        {
            binding.action = m_Name;
            binding.id = StableId(m_Bindings.Count);
            m_Bindings.Add(binding);
        }

        internal void SetOverride(int bindingIndex, string overridePath)
        {
            InputBinding binding = m_Bindings[bindingIndex];
            binding.overridePath = overridePath;
            m_Bindings[bindingIndex] = binding;
        }

        /// <summary>Binding ids follow from the map, action and position, so overrides saved in one run load in the next.</summary>
        internal string StableId(int bindingIndex)
        {
            // The map name is part of the key, so ids made in the constructor, before the action
            // joins a map, are recomputed by RefreshIds when InputActionMap.Add attaches the
            // action. For example, binding 0 of action "Fire" in map "Player" hashes
            // "Player/Fire/0".
            string key = (map?.name ?? "") + "/" + m_Name + "/" + bindingIndex;
            byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(key));
            return new Guid(hash).ToString();
        }

        internal void RefreshIds()
        {
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                InputBinding binding = m_Bindings[i];
                binding.id = StableId(i);
                m_Bindings[i] = binding;
            }
        }

        InputControl DefaultControl()
        {
            foreach (InputBinding binding in m_Bindings)
            {
                if (binding.isComposite) continue;
                InputControl control = InputControlPath.Resolve(binding.effectivePath);
                if (control != null) return control;
            }
            return null;
        }

        void Apply(object value, InputControl control)
        {
            if (!_enabled) return;
            _activeControl = control;
            bool wasPressed = Magnitude(_value) >= PressPoint;
            bool wasActuated = Magnitude(_value) > 0f;
            _value = value;
            float magnitude = Magnitude(value);
            if (!wasPressed && magnitude >= PressPoint) _pressFrame = Time.frameCount;
            if (wasPressed && magnitude < PressPoint) _releaseFrame = Time.frameCount;

            switch (m_Type)
            {
                case InputActionType.PassThrough:
                    Perform();
                    break;
                case InputActionType.Button:
                    if (!wasPressed && magnitude >= PressPoint) StartAndPerform();
                    else if (wasActuated && magnitude < PressPoint && _phase != InputActionPhase.Waiting) Cancel();
                    break;
                default:
                    if (magnitude > 0f)
                    {
                        if (_phase == InputActionPhase.Waiting) StartAndPerform();
                        else Perform();
                    }
                    else if (_phase != InputActionPhase.Waiting) Cancel();
                    break;
            }
        }

        void StartAndPerform()
        {
            Raise(started, InputActionPhase.Started);
            Perform();
        }

        void Perform()
        {
            _performFrame = Time.frameCount;
            Raise(performed, InputActionPhase.Performed);
        }

        void Cancel()
        {
            Raise(canceled, InputActionPhase.Canceled);
            _phase = InputActionPhase.Waiting;
        }

        void Raise(Action<CallbackContext> callbacks, InputActionPhase phase)
        {
            _phase = phase;
            if (callbacks == null) return;
            var context = new CallbackContext(this, phase, _activeControl, _value);
            foreach (Action<CallbackContext> callback in callbacks.GetInvocationList().Cast<Action<CallbackContext>>())
            {
                try
                {
                    callback(context);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static float Magnitude(object value)
        {
            switch (value)
            {
                case null: return 0f;
                case bool b: return b ? 1f : 0f;
                case float f: return Mathf.Abs(f);
                case int i: return Mathf.Abs(i);
                case double d: return Mathf.Abs((float)d);
                case Vector2 v: return v.magnitude;
                case Vector3 v3: return v3.magnitude;
                default: return 1f;
            }
        }

        internal static TValue Convert<TValue>(object value) where TValue : struct
        {
            switch (value)
            {
                case null: return default;
                case TValue same: return same;
            }
            object converted = null;
            if (typeof(TValue) == typeof(float)) converted = Magnitude(value) * (value is float f && f < 0f ? -1f : 1f);
            else if (typeof(TValue) == typeof(bool)) converted = Magnitude(value) >= PressPoint;
            else if (typeof(TValue) == typeof(Vector2) && value is Vector3 v3) converted = (Vector2)v3;
            if (converted == null) throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from a {value.GetType().Name}.");
            return (TValue)converted;
        }

        public struct CallbackContext
        {
            readonly object _value;

            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control, object value)
            {
                this.action = action;
                this.phase = phase;
                this.control = control;
                _value = value;
            }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public InputControl control { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(_value);

            /// <summary>Pressed at or past the press point.</summary>
            public bool ReadValueAsButton() => Magnitude(_value) >= PressPoint;
        }
    }
}
