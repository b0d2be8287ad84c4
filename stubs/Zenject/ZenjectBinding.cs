// Stand-in for Zenject's ZenjectBinding: a scene component listing components that its context (scene or GameObjectContext) binds when it starts.
using UnityEngine;

namespace Zenject
{
    public class ZenjectBinding : MonoBehaviour
    {
        public enum BindTypes { Self, AllInterfaces, AllInterfacesAndSelf, BaseType }

        /// <summary>Set by the scene (the inspector's part).</summary>
        public Component[] Components { get; set; } = new Component[0];

        /// <summary>Empty binds without an id.</summary>
        public string Identifier { get; set; } = "";

        public BindTypes BindType { get; set; }

        internal void BindInto(DiContainer container)
        {
            object id = string.IsNullOrEmpty(Identifier) ? null : Identifier;
            foreach (Component component in Components)
            {
                var type = component.GetType();
                if (BindType == BindTypes.Self || BindType == BindTypes.AllInterfacesAndSelf) container.AddBinding(type, id, component);
                if (BindType == BindTypes.BaseType) container.AddBinding(type.BaseType, id, component);
                if (BindType == BindTypes.AllInterfaces || BindType == BindTypes.AllInterfacesAndSelf)
                {
                    foreach (var contract in type.GetInterfaces()) container.AddBinding(contract, id, component);
                }
            }
        }
    }
}
