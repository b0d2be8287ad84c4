using System.Collections.Generic;
using Yarn;

public partial class SaveManager
{
    /// <summary>
    /// The inverse of LoadYarnVariablesIntoSave: copies every dialogue variable into the current
    /// save, by type, replacing what the save held. Variables that hold null are not kept. The
    /// variable storage has to be one that lists its variables, as InMemoryVariableStorage does.
    /// </summary>
    void SaveYarnVariablesFromCurrentSave()
    {
        var variables = (IEnumerable<KeyValuePair<string, Value>>)_dialogueRunner.variableStorage;

        currentGameSave.stringYarnVariables.Clear();
        currentGameSave.floatYarnVariables.Clear();
        currentGameSave.boolYarnVariables.Clear();
        foreach (var variable in variables)
        {
            switch (variable.Value.type)
            {
                case Value.Type.String:
                    currentGameSave.stringYarnVariables[variable.Key] = variable.Value.AsString;
                    break;
                case Value.Type.Number:
                    currentGameSave.floatYarnVariables[variable.Key] = variable.Value.AsNumber;
                    break;
                case Value.Type.Bool:
                    currentGameSave.boolYarnVariables[variable.Key] = variable.Value.AsBool;
                    break;
            }
        }
    }
}
