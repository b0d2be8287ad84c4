// Stand-in for Yarn Spinner 1.x's Yarn.Unity.DialogueUIBehaviour (the base of a dialogue UI) and ILineLocalisationProvider.
using System;
using UnityEngine;

namespace Yarn.Unity
{
    /// <summary>Gives the text of a line in the current language.</summary>
    public interface ILineLocalisationProvider
    {
        /// <summary>Null when the string table has no text for the line.</summary>
        string GetLocalisedTextForLine(Line line);
    }

    public abstract class DialogueUIBehaviour : MonoBehaviour
    {
        /// <summary>Called before the first node starts.</summary>
        public virtual void DialogueStarted() { }

        /// <summary>Returning StopExecution holds the dialogue until onLineComplete is called.</summary>
        public abstract Dialogue.HandlerExecutionType RunLine(Line line, ILineLocalisationProvider localisationProvider, Action onLineComplete);

        public abstract void RunOptions(OptionSet optionSet, ILineLocalisationProvider localisationProvider, Action<int> onOptionSelected);

        /// <summary>Gets the commands that no handler or [YarnCommand] method takes. StopExecution holds the dialogue until onCommandComplete.</summary>
        public abstract Dialogue.HandlerExecutionType RunCommand(Command command, Action onCommandComplete);

        /// <summary>Called when a node's end is reached; nextNode is the node the chosen option leads to, or null.</summary>
        public virtual Dialogue.HandlerExecutionType NodeComplete(string nextNode, Action onComplete) => Dialogue.HandlerExecutionType.ContinueExecution;

        /// <summary>Called when the dialogue completes or is stopped.</summary>
        public virtual void DialogueComplete() { }
    }
}
