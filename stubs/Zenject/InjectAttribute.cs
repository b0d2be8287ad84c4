// Stand-in for Zenject's [Inject]: marks a field, property or method that a DiContainer fills; Id picks a binding made WithId, Optional allows none.
using System;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public class InjectAttribute : Attribute
    {
        public object Id { get; set; }
        public bool Optional { get; set; }
    }
}
