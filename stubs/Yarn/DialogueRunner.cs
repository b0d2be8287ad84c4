// Stand-in for Yarn Spinner 1.x's Yarn.Unity.DialogueRunner: loads programs, runs nodes through the dialogue UI, dispatches commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace Yarn.Unity
{
    public class DialogueRunner : MonoBehaviour, ILineLocalisationProvider
    {
        public delegate void CommandHandler(string[] parameters);

        /// <summary>The dialogue waits until the handler calls onComplete.</summary>
        public delegate void BlockingCommandHandler(string[] parameters, Action onComplete);

        public VariableStorageBehaviour variableStorage;
        public DialogueUIBehaviour dialogueUI;

        public UnityEvent<string> onNodeStart = new UnityEvent<string>();
        public UnityEvent<string> onNodeComplete = new UnityEvent<string>();
        public UnityEvent onDialogueComplete = new UnityEvent();

        readonly Dialogue _dialogue = new Dialogue();
        readonly Dictionary<string, CommandHandler> _commandHandlers = new Dictionary<string, CommandHandler>();
        readonly Dictionary<string, BlockingCommandHandler> _blockingCommandHandlers = new Dictionary<string, BlockingCommandHandler>();
        // Line ID to text, from the loaded programs' string tables in the current language.
        readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        string _language;

        public DialogueRunner()
        {
            _dialogue.lineHandler = (line, onComplete) => dialogueUI.RunLine(line, this, onComplete);
            _dialogue.commandHandler = HandleCommand;
            _dialogue.nodeStartHandler = nodeName => onNodeStart.Invoke(nodeName);
            _dialogue.optionsHandler = (options, onSelected) => dialogueUI.RunOptions(options, this, onSelected);
            _dialogue.nodeCompleteHandler = (nodeName, nextNode, onComplete) =>
            {
                onNodeComplete.Invoke(nodeName);
                return dialogueUI.NodeComplete(nextNode, onComplete);
            };
            _dialogue.dialogueCompleteHandler = () =>
            {
                IsDialogueRunning = false;
                dialogueUI.DialogueComplete();
                onDialogueComplete.Invoke();
            };
        }

        public Dialogue Dialogue => _dialogue;

        public bool IsDialogueRunning { get; private set; }

        /// <summary>The node that ran last, also after the dialogue ends; null before any has run.</summary>
        public string CurrentNodeName => _dialogue.currentNode;

        public void Add(YarnProgram program)
        {
            _dialogue.AddNodes(program.nodes);
            LoadStrings(program);
        }

        /// <summary>Unloads every program and its strings.</summary>
        public void Clear()
        {
            _dialogue.UnloadAll();
            _strings.Clear();
        }

        /// <summary>The language whose string tables UpdateStringTableForProgram and Add read from now on.</summary>
        public void ChangeLanguage(string languageCode) => _language = languageCode;

        /// <summary>Reads the program's strings again, from its table for the current language if it has one.</summary>
        public void UpdateStringTableForProgram(YarnProgram program) => LoadStrings(program);

        /// <summary>
        /// Starts the node. Started while a dialogue runs (the game's commands start the next talk from inside one), it
        /// takes the dialogue over: the running node stops where it is, its pending continuations lapse, and the
        /// dialogue goes on from the new node.
        /// </summary>
        public void StartDialogue(string startNode)
        {
            if (!_dialogue.NodeExists(startNode))
            {
                Debug.LogError($"No node named {startNode} has been loaded");
                return;
            }
            if (!IsDialogueRunning)
            {
                IsDialogueRunning = true;
                _dialogue.variableStorage = variableStorage;
                dialogueUI.DialogueStarted();
            }
            _dialogue.Start(startNode);
        }

        /// <summary>Ends the running dialogue, which reports itself complete.</summary>
        public void Stop() => _dialogue.Stop();

        public void AddCommandHandler(string commandName, CommandHandler handler)
        {
            if (CanAddCommand(commandName))
            {
                _commandHandlers.Add(commandName, handler);
            }
        }

        public void AddCommandHandler(string commandName, BlockingCommandHandler handler)
        {
            if (CanAddCommand(commandName))
            {
                _blockingCommandHandlers.Add(commandName, handler);
            }
        }

        public void RemoveCommandHandler(string commandName)
        {
            _commandHandlers.Remove(commandName);
            _blockingCommandHandlers.Remove(commandName);
        }

        /// <summary>A function that &lt;&lt;set&gt;&gt; can call; parameterCount -1 takes any number of arguments.</summary>
        public void AddFunction(string name, int parameterCount, ReturningFunction implementation) =>
            _dialogue.library[name] = (parameterCount, implementation);

        public void RemoveFunction(string name) => _dialogue.library.Remove(name);

        public string GetLocalisedTextForLine(Line line) => _strings.TryGetValue(line.ID, out string text) ? text : null;

        bool CanAddCommand(string commandName)
        {
            if (_commandHandlers.ContainsKey(commandName) || _blockingCommandHandlers.ContainsKey(commandName))
            {
                Debug.LogError($"Cannot add a command handler for {commandName}: one already exists");
                return false;
            }
            return true;
        }

        /// <summary>A registered handler first, then [YarnCommand] methods on the object the first argument names, then the UI.</summary>
        Dialogue.HandlerExecutionType HandleCommand(Command command, Action onComplete)
        {
            string[] words = command.Text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string name = words.Length > 0 ? words[0] : "";
            string[] parameters = words.Skip(1).ToArray();

            if (_commandHandlers.TryGetValue(name, out CommandHandler handler))
            {
                handler(parameters);
                return Dialogue.HandlerExecutionType.ContinueExecution;
            }
            if (_blockingCommandHandlers.TryGetValue(name, out BlockingCommandHandler blockingHandler))
            {
                blockingHandler(parameters, onComplete);
                return Dialogue.HandlerExecutionType.StopExecution;
            }
            if (parameters.Length > 0 && DispatchToGameObject(name, parameters[0], parameters.Skip(1).ToArray()))
            {
                return Dialogue.HandlerExecutionType.ContinueExecution;
            }
            return dialogueUI.RunCommand(command, onComplete);
        }

        bool DispatchToGameObject(string commandName, string objectName, string[] parameters)
        {
            GameObject target = GameObject.Find(objectName);
            if (target == null)
            {
                return false;
            }
            bool found = false;
            foreach (MonoBehaviour component in target.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!method.GetCustomAttributes<YarnCommandAttribute>(true).Any(a => a.commandString == commandName))
                    {
                        continue;
                    }
                    found = true;
                    method.Invoke(component, method.GetParameters().Length == 0 ? null : new object[] { parameters });
                }
            }
            return found;
        }

        void LoadStrings(YarnProgram program)
        {
            TextAsset table = program.localizations.FirstOrDefault(t => t.languageName == _language)?.text;
            if (table == null || string.IsNullOrEmpty(table.text))
            {
                table = program.baseLocalisationStringTable;
            }
            if (table == null)
            {
                return;
            }
            List<string[]> records = Csv.Read(table.text);
            if (records.Count == 0)
            {
                return;
            }
            int idColumn = Array.IndexOf(records[0], "id");
            int textColumn = Array.IndexOf(records[0], "text");
            foreach (string[] record in records.Skip(1))
            {
                _strings[record[idColumn]] = record[textColumn];
            }
        }
    }
}
