// Stand-in for Zenject's ZenjectException: thrown when a binding is missing or ambiguous.
using System;

namespace Zenject
{
    public class ZenjectException : Exception
    {
        public ZenjectException(string message) : base(message) { }
    }
}
