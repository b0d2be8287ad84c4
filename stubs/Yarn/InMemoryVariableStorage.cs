// Stand-in for Yarn Spinner 1.x's Yarn.Unity.InMemoryVariableStorage: script variables kept in a dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Yarn.Unity
{
    public class InMemoryVariableStorage : VariableStorageBehaviour, IEnumerable<KeyValuePair<string, Value>>
    {
        [Serializable]
        public class DefaultVariable
        {
            /// <summary>Without the leading $.</summary>
            public string name;
            public string value;
            public Value.Type type;
        }

        /// <summary>The variables that ResetToDefaults sets.</summary>
        public DefaultVariable[] defaultVariables = new DefaultVariable[0];

        readonly Dictionary<string, Value> _variables = new Dictionary<string, Value>();

        void Awake()
        {
            ResetToDefaults();
        }

        /// <summary>A variable never set reads as null.</summary>
        public override Value GetValue(string variableName) =>
            _variables.TryGetValue(variableName, out Value value) ? value : Value.NULL;

        public override void SetValue(string variableName, Value value) => _variables[variableName] = new Value(value);

        public override void Clear() => _variables.Clear();

        public override void ResetToDefaults()
        {
            Clear();
            foreach (DefaultVariable variable in defaultVariables)
            {
                object value;
                switch (variable.type)
                {
                    case Value.Type.Number: value = float.Parse(variable.value, CultureInfo.InvariantCulture); break;
                    case Value.Type.String: value = variable.value; break;
                    case Value.Type.Bool: value = bool.Parse(variable.value); break;
                    default: value = null; break;
                }
                SetValue("$" + variable.name, new Value(value));
            }
        }

        public IEnumerator<KeyValuePair<string, Value>> GetEnumerator() => _variables.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
