// Stand-in for the Input System's PlayerInput: one action map of its asset enabled at a time while the component is on,
// and (as with the "Invoke Unity Events" behaviour) each action's callbacks raised on its action event.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        /// <summary>The event raised with every started, performed and canceled callback of the action it names.</summary>
        [System.Serializable]
        public class ActionEvent : UnityEvent<InputAction.CallbackContext>
        {
            [SerializeField] string m_ActionName;

            public ActionEvent() { }
            public ActionEvent(string actionName) => m_ActionName = actionName;

            public string actionName => m_ActionName;
        }

        [SerializeField] InputActionAsset m_Actions;
        [SerializeField] string m_DefaultActionMap;
        [SerializeField] List<ActionEvent> m_ActionEvents = new List<ActionEvent>();

        [System.NonSerialized] InputActionMap _currentActionMap;
        [System.NonSerialized] readonly List<(InputAction action, System.Action<InputAction.CallbackContext> handler)> _subscriptions =
            new List<(InputAction, System.Action<InputAction.CallbackContext>)>();

        public List<ActionEvent> actionEvents => m_ActionEvents;

        public InputActionAsset actions { get => m_Actions; set => m_Actions = value; }
        public string defaultActionMap { get => m_DefaultActionMap; set => m_DefaultActionMap = value; }

        /// <summary>Setting it disables the previous map and, while the component is on, enables the new one.</summary>
        public InputActionMap currentActionMap
        {
            get => _currentActionMap;
            set
            {
                _currentActionMap?.Disable();
                _currentActionMap = value;
                if (isActiveAndEnabled) _currentActionMap?.Enable();
            }
        }

        public void SwitchCurrentActionMap(string mapNameOrId) => currentActionMap = m_Actions.FindActionMap(mapNameOrId, true);

        void OnEnable()
        {
            if (_currentActionMap == null && m_Actions != null && !string.IsNullOrEmpty(m_DefaultActionMap))
                _currentActionMap = m_Actions.FindActionMap(m_DefaultActionMap, true);
            _currentActionMap?.Enable();
            foreach (ActionEvent actionEvent in m_ActionEvents)
            {
                InputAction action = m_Actions?.FindAction(actionEvent.actionName);
                if (action == null) continue;
                System.Action<InputAction.CallbackContext> handler = actionEvent.Invoke;
                action.started += handler;
                action.performed += handler;
                action.canceled += handler;
                _subscriptions.Add((action, handler));
            }
        }

        void OnDisable()
        {
            _currentActionMap?.Disable();
            foreach (var (action, handler) in _subscriptions)
            {
                action.started -= handler;
                action.performed -= handler;
                action.canceled -= handler;
            }
            _subscriptions.Clear();
        }
    }
}
