// Stand-in for Yarn Spinner 1.x's Yarn.Unity.YarnCommandAttribute: marks a component method as a script command.
using System;

namespace Yarn.Unity
{
    /// <summary>
    /// "&lt;&lt;name Object args...&gt;&gt;" calls the method on the components of the active GameObject named Object;
    /// the method takes no parameters or a string[] of the remaining arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class YarnCommandAttribute : Attribute
    {
        public string commandString { get; set; }

        public YarnCommandAttribute(string commandString) => this.commandString = commandString;
    }
}
