// Stand-in for Yarn Spinner 1.x's Yarn.Unity.VariableStorageBehaviour: the base of a component that keeps script variables.
using UnityEngine;

namespace Yarn.Unity
{
    public abstract class VariableStorageBehaviour : MonoBehaviour
    {
        public abstract Value GetValue(string variableName);

        public abstract void SetValue(string variableName, Value value);

        public virtual void SetValue(string variableName, string stringValue) => SetValue(variableName, new Value(stringValue));

        public virtual void SetValue(string variableName, float floatValue) => SetValue(variableName, new Value(floatValue));

        public virtual void SetValue(string variableName, bool boolValue) => SetValue(variableName, new Value(boolValue));

        public abstract void Clear();

        public abstract void ResetToDefaults();
    }
}
