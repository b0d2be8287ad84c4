// Stand-in for Yarn Spinner 1.x's Yarn.Dialogue: runs a node's lines, commands and <<set>> statements in order.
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
        internal enum Kind { Line, Command, Set }

        internal struct Statement
        {
            internal Kind kind;
            // The line ID, the command text, or the expression of a set.
            internal string text;
            // The variable a set writes.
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
        internal Func<string, Action, HandlerExecutionType> nodeCompleteHandler;
        internal Action<string> nodeStartHandler;
        internal Action dialogueCompleteHandler;
        internal VariableStorageBehaviour variableStorage;

        internal readonly Dictionary<string, (int parameterCount, ReturningFunction function)> library =
            new Dictionary<string, (int, ReturningFunction)>();

        readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();

        Node _node;
        int _index;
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
            _node = _nodes[nodeName];
            _index = 0;
            _waiting = false;
            _waitToken++;
            currentNode = nodeName;
            nodeStartHandler?.Invoke(nodeName);
            Run();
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
                    else if (_index++ == _node.statements.Count)
                    {
                        string nodeName = _node.name;
                        Wait(done => nodeCompleteHandler(nodeName, done));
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
