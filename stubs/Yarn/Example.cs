// Stand-in for Yarn Spinner 1.x's sample namespace Yarn.Unity.Example, which the game's scripts only import.
namespace Yarn.Unity.Example
{
    // A namespace reaches the game assembly only through a type in it.
    internal static class NamespaceMarker { }
}
