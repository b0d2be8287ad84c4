/*
 * Writes a value of string, float or bool type into the injected Yarn variable storage under the
 * inspector-set variableName, so Unity events can update one dialogue variable.
 */
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class SetYarnVariable : MonoBehaviour
{
    [Inject] VariableStorageBehaviour _variableStorage;
    public string variableName;
    public void SetYarnStringVariable(string value)
    {
        _variableStorage.SetValue(variableName, value);
    }
    public void SetYarnFloatVariable(float value)
    {
        _variableStorage.SetValue(variableName, value);
    }
    public void SetYarnBoolVariable(bool value)
    {
        _variableStorage.SetValue(variableName, value);
    }
}
