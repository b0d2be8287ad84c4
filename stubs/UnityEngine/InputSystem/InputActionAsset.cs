// Stand-in for the Input System's InputActionMap, InputActionAsset and InputActionReference, and the setup calls that build them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public sealed class InputActionMap
    {
        [SerializeField] string m_Name = "";
        [SerializeField] List<InputAction> m_Actions = new List<InputAction>();

        [NonSerialized] internal InputActionAsset owner;

        public InputActionMap() { }

        public InputActionMap(string name) => m_Name = name ?? "";

        public string name => m_Name;
        public InputActionAsset asset => owner;
        public IReadOnlyList<InputAction> actions => m_Actions;

        /// <summary>Enabled when any of its actions is.</summary>
        public bool enabled => m_Actions.Any(a => a.enabled);

        public void Enable()
        {
            foreach (InputAction action in m_Actions) action.Enable();
        }

        public void Disable()
        {
            foreach (InputAction action in m_Actions) action.Disable();
        }

        /// <summary>
        /// This matches action names only, ignoring case. Unlike Unity, which also accepts an
        /// action's id, an id string finds nothing here.
        /// </summary>
        public InputAction FindAction(string actionNameOrId) =>
            m_Actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));

        internal void Add(InputAction action)
        {
            action.map = this;
            m_Actions.Add(action);
            action.RefreshIds();
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        [SerializeField] List<InputActionMap> m_ActionMaps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_ActionMaps;

        public bool enabled => m_ActionMaps.Any(m => m.enabled);

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // This matches map names only. Unlike Unity, which also accepts a map's id, an id
            // string finds nothing here.
            InputActionMap map = m_ActionMaps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            return map;
        }

        /// <summary>"Map/Action", or an action's name searched in every map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            InputAction action = slash >= 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : m_ActionMaps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            return action;
        }

        public void Enable()
        {
            foreach (InputActionMap map in m_ActionMaps) map.Enable();
        }

        public void Disable()
        {
            foreach (InputActionMap map in m_ActionMaps) map.Disable();
        }

        internal void Add(InputActionMap map)
        {
            map.owner = this;
            m_ActionMaps.Add(map);
        }
    }

    public class InputActionReference : ScriptableObject
    {
        [SerializeField] InputAction m_Action;

        public InputAction action => m_Action;

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.m_Action = action;
            reference.name = action?.name ?? "";
            return reference;
        }
    }

    /// <summary>The calls that build actions, maps and assets in code.</summary>
    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// No name check is made: unlike Unity, which throws for an empty name or a name an
        /// existing map already has, this stub adds the map anyway.
        /// </summary>
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name);
            asset.Add(map);
            return map;
        }

        /// <summary>
        /// This stub accepts an empty or duplicate action name, which Unity rejects with an
        /// exception.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            map.Add(action);
            return action;
        }

        public static void AddBinding(this InputAction action, string path) => action.AddBinding(new InputBinding { path = path });

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.AddBinding(new InputBinding { path = composite, name = composite, isComposite = true });
            return new CompositeSyntax(action);
        }

        public struct CompositeSyntax
        {
            readonly InputAction _action;

            internal CompositeSyntax(InputAction action) => _action = action;

            public CompositeSyntax With(string name, string binding)
            {
                _action.AddBinding(new InputBinding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }
    }
}
