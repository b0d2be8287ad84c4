// Stand-in for Yarn Spinner 1.x's YarnProgram asset (a compiled .yarn file with its string tables) and YarnTranslation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Yarn;

/// <summary>
/// A set of named nodes and the string tables of their lines. Not Yarn API: FromSource builds one from node
/// text (the game's own .yarn assets are not here).
/// </summary>
public class YarnProgram : ScriptableObject
{
    /// <summary>CSV with the columns id, text, file, node, lineNumber.</summary>
    public TextAsset baseLocalisationStringTable;

    /// <summary>Per language, a CSV with at least the columns id and text.</summary>
    public YarnTranslation[] localizations = new YarnTranslation[0];

    internal readonly List<Node> nodes = new List<Node>();

    static readonly Regex _set = new Regex(@"^set\s+(\$\w+)\s+to\s+(.+)$");
    static readonly Regex _option = new Regex(@"^\[\[(.+)\|\s*(\S+)\s*\]\]$");

    /// <summary>
    /// Not Yarn API. Builds a program named <paramref name="name"/> from nodes written as in a .yarn file:
    /// <code>
    /// title: Start
    /// ---
    /// Lumi: Hello.
    /// &lt;&lt;SomeCommand arg1 arg2&gt;&gt;
    /// &lt;&lt;set $seen to true&gt;&gt;
    /// ===
    /// </code>
    /// Header lines before "---" are "key: value" (only title is used). In the body each non-blank line is a line
    /// of dialogue, a &lt;&lt;command&gt;&gt;, or &lt;&lt;set $variable to value&gt;&gt; where value is a number, "string",
    /// true, false, null, $variable or Function(arguments), or an option [[text|Node]]: the node's options are offered
    /// when its end is reached, and the chosen one's node runs next. No other Yarn syntax. A line's (or option's) ID is
    /// "line:&lt;node&gt;-&lt;n&gt;", n counting the node's lines from 0; its text goes to the base string table.
    /// </summary>
    public static YarnProgram FromSource(string name, string source)
    {
        var program = CreateInstance<YarnProgram>();
        program.name = name;
        var table = new StringBuilder("id,text,file,node,lineNumber\n");

        string title = null;
        Node node = null;
        int lineCount = 0;
        string[] sourceLines = source.Replace("\r", "").Split('\n');
        for (int i = 0; i < sourceLines.Length; i++)
        {
            string text = sourceLines[i].Trim();
            if (node == null)
            {
                if (text == "---")
                {
                    if (title == null)
                    {
                        throw new FormatException($"{name}:{i + 1}: a node has no title");
                    }
                    node = new Node(title);
                    lineCount = 0;
                }
                else if (text.StartsWith("title:"))
                {
                    title = text.Substring("title:".Length).Trim();
                }
            }
            else if (text == "===")
            {
                program.nodes.Add(node);
                node = null;
                title = null;
            }
            else if (text.StartsWith("<<") && text.EndsWith(">>"))
            {
                string inside = text.Substring(2, text.Length - 4).Trim();
                Match set = _set.Match(inside);
                if (set.Success)
                {
                    node.statements.Add(new Node.Statement { kind = Node.Kind.Set, variable = set.Groups[1].Value, text = set.Groups[2].Value });
                }
                else if (inside.StartsWith("set "))
                {
                    throw new FormatException($"{name}:{i + 1}: expected <<set $variable to value>>");
                }
                else
                {
                    node.statements.Add(new Node.Statement { kind = Node.Kind.Command, text = inside });
                }
            }
            else if (text.Length > 0)
            {
                string id = $"line:{node.name}-{lineCount++}";
                Match option = _option.Match(text);
                if (option.Success)
                {
                    text = option.Groups[1].Value.Trim();
                    node.statements.Add(new Node.Statement { kind = Node.Kind.Option, text = id, variable = option.Groups[2].Value });
                }
                else
                {
                    node.statements.Add(new Node.Statement { kind = Node.Kind.Line, text = id });
                }
                table.Append(string.Join(",", new[] { id, text, name, node.name, (i + 1).ToString() }.Select(Csv.Quote))).Append('\n');
            }
        }
        if (node != null)
        {
            throw new FormatException($"{name}: node {node.name} has no closing ===");
        }

        program.baseLocalisationStringTable = new TextAsset(table.ToString()) { name = name };
        return program;
    }
}

[Serializable]
public class YarnTranslation
{
    public string languageName;
    public TextAsset text;
}
