// Stand-in for Yarn Spinner 1.x's Yarn.Dialogue: runs a node's lines, commands and <<set>> statements in order, then offers its options.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Yarn.Unity;

namespace Yarn
{
    /// <summary>A node of a program: its statements in order.</summary>
    internal sealed class Node
    {
        internal enum Kind { Line, Command, Set, Option }

        internal struct Statement
        {
            internal Kind kind;
            // The line ID (of a line or an option), the command text, or the expression of a set.
            internal string text;
            // The variable a set writes, or the node an option leads to.
            internal string variable;
        }

        internal readonly string name;
        internal readonly List<Statement> statements = new List<Statement>();

        internal Node(string name) => this.name = name;
    }

    public class Dialogue
    {
        public enum HandlerExecutionType { StopExecution, ContinueExecution }

        // Each handler gets the continuation to call when it returns StopExecution.
        internal Func<Line, Action, HandlerExecutionType> lineHandler;
        internal Func<Command, Action, HandlerExecutionType> commandHandler;
        // Gets the node's name and the node an option chose next (null when none).
        internal Func<string, string, Action, HandlerExecutionType> nodeCompleteHandler;
        internal Action<OptionSet, Action<int>> optionsHandler;
        internal Action<string> nodeStartHandler;
        internal Action dialogueCompleteHandler;
        internal VariableStorageBehaviour variableStorage;

        internal readonly Dictionary<string, (int parameterCount, ReturningFunction function)> library =
            new Dictionary<string, (int, ReturningFunction)>();

        readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();

        Node _node;
        int _index;
        // The options met in the node so far (offered at its end), and the node the chosen one leads to.
        readonly List<(Line line, string destination)> _options = new List<(Line, string)>();
        string _next;
        bool _waiting;
        bool _running;
        // Raised on every wait, start and stop, so a continuation from an earlier wait does nothing.
        int _waitToken;

        internal Dialogue() { }

        /// <summary>The node that ran last; it stays after the dialogue stops or completes.</summary>
        internal string currentNode { get; private set; }

        internal bool IsActive => _node != null;

        internal void AddNodes(IEnumerable<Node> nodes)
        {
            foreach (Node node in nodes)
            {
                if (_nodes.ContainsKey(node.name))
                {
                    throw new InvalidOperationException($"A node named {node.name} is already loaded");
                }
                _nodes.Add(node.name, node);
            }
        }

        internal void UnloadAll() => _nodes.Clear();

        internal bool NodeExists(string nodeName) => _nodes.ContainsKey(nodeName);

        internal void Start(string nodeName)
        {
            _waiting = false;
            _waitToken++;
            Enter(nodeName);
            Run();
        }

        void Enter(string nodeName)
        {
            _node = _nodes[nodeName];
            _index = 0;
            _options.Clear();
            _next = null;
            currentNode = nodeName;
            nodeStartHandler?.Invoke(nodeName);
        }

        /// <summary>Ends a running dialogue where it is, without completing its node, and reports it complete.</summary>
        public void Stop()
        {
            if (_node == null)
            {
                return;
            }
            _node = null;
            _waiting = false;
            _waitToken++;
            dialogueCompleteHandler?.Invoke();
        }

        void Run()
        {
            // A continuation called from inside a handler lets the loop below carry on.
            if (_running)
            {
                return;
            }
            _running = true;
            try
            {
                while (_node != null && !_waiting)
                {
                    if (_index < _node.statements.Count)
                    {
                        Execute(_node.statements[_index++]);
                    }
                    else if (_index == _node.statements.Count && _options.Count > 0)
                    {
                        var offered = _options.ToArray();
                        _options.Clear();
                        var set = new OptionSet { Options = offered.Select(o => new OptionSet.Option { Line = o.line }).ToArray() };
                        Wait(done =>
                        {
                            optionsHandler(set, chosen =>
                            {
                                _next = offered[chosen].destination;
                                done();
                            });
                            return HandlerExecutionType.StopExecution;
                        });
                    }
                    else if (_index++ == _node.statements.Count)
                    {
                        string nodeName = _node.name;
                        Wait(done => nodeCompleteHandler(nodeName, _next, done));
                    }
                    else if (_next != null)
                    {
                        Enter(_next);
                    }
                    else
                    {
                        _node = null;
                        dialogueCompleteHandler?.Invoke();
                    }
                }
            }
            finally
            {
                _running = false;
            }
        }

        void Execute(Node.Statement statement)
        {
            switch (statement.kind)
            {
                case Node.Kind.Line:
                    Wait(done => lineHandler(new Line(statement.text), done));
                    break;
                case Node.Kind.Command:
                    Wait(done => commandHandler(new Command(statement.text), done));
                    break;
                case Node.Kind.Set:
                    variableStorage.SetValue(statement.variable, Evaluate(statement.text));
                    break;
                case Node.Kind.Option:
                    _options.Add((new Line(statement.text), statement.variable));
                    break;
            }
        }

        void Wait(Func<Action, HandlerExecutionType> handler)
        {
            int token = ++_waitToken;
            _waiting = true;
            if (handler(() => Resume(token)) == HandlerExecutionType.ContinueExecution && token == _waitToken)
            {
                _waiting = false;
            }
        }

        void Resume(int token)
        {
            if (token != _waitToken || !_waiting)
            {
                return;
            }
            _waiting = false;
            Run();
        }

        /// <summary>A number, "string", true, false, null, $variable, or Function(arguments) of those.</summary>
        Value Evaluate(string expression)
        {
            expression = expression.Trim();
            if (expression.StartsWith("$"))
            {
                return variableStorage.GetValue(expression);
            }
            if (expression.Length >= 2 && expression[0] == '"' && expression[expression.Length - 1] == '"')
            {
                return new Value(expression.Substring(1, expression.Length - 2));
            }
            switch (expression)
            {
                case "true": return new Value(true);
                case "false": return new Value(false);
                case "null": return Value.NULL;
            }
            if (float.TryParse(expression, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                return new Value(number);
            }
            int open = expression.IndexOf('(');
            if (open > 0 && expression.EndsWith(")"))
            {
                string name = expression.Substring(0, open).Trim();
                string inside = expression.Substring(open + 1, expression.Length - open - 2);
                Value[] arguments = inside.Trim().Length == 0
                    ? new Value[0]
                    : inside.Split(',').Select(Evaluate).ToArray();
                if (!library.TryGetValue(name, out var entry))
                {
                    throw new InvalidOperationException($"No function named {name} is registered");
                }
                if (entry.parameterCount >= 0 && entry.parameterCount != arguments.Length)
                {
                    throw new InvalidOperationException($"{name} takes {entry.parameterCount} arguments, not {arguments.Length}");
                }
                return new Value(entry.function(arguments));
            }
            throw new FormatException($"Not an expression: {expression}");
        }
    }
}
