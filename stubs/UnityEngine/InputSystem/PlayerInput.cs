// Stand-in for the Input System's PlayerInput: one action map of its asset enabled at a time while the component is on.
namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] InputActionAsset m_Actions;
        [SerializeField] string m_DefaultActionMap;

        [System.NonSerialized] InputActionMap _currentActionMap;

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
        }

        void OnDisable() => _currentActionMap?.Disable();
    }
}
