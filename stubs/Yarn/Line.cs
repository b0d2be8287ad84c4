// Stand-in for Yarn Spinner 1.x's Yarn.Line, Yarn.Command and Yarn.OptionSet: what the dialogue hands to the UI.
namespace Yarn
{
    /// <summary>A line of dialogue; its text is looked up by ID in the string table.</summary>
    public struct Line
    {
        public string ID;

        internal Line(string id) => ID = id;
    }

    /// <summary>A command: the text between "&lt;&lt;" and "&gt;&gt;".</summary>
    public struct Command
    {
        public string Text;

        internal Command(string text) => Text = text;
    }

    public struct OptionSet
    {
        public Option[] Options;

        public struct Option
        {
            public Line Line;
        }
    }
}
