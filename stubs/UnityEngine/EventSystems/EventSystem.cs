// Stand-in for UnityEngine.EventSystems: the current event system and its selection; no pointer raycasts, so the pointer is over no UI.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem _current;

        static EventSystem() => EngineHost.onReset += () => _current = null;

        /// <summary>The most recently enabled event system, as Unity keeps it.</summary>
        public static EventSystem current { get => _current != null && _current.isActiveAndEnabled ? _current : null; set => _current = value; }

        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable() => _current = this;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>UI raycasts are not simulated, so no pointer is ever over a UI object.</summary>
        public bool IsPointerOverGameObject(int pointerId) => false;
    }
}
