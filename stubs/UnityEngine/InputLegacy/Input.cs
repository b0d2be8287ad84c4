// Stand-in for UnityEngine.Input (the older input manager): it reads the same mouse and keyboard state as the Input System stand-in.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        public static Vector3 mousePosition => Mouse.current.position.ReadValue();

        /// <summary>A letter key's keyboard control (KeyCode.Z is the "z" key) was pressed this frame.</summary>
        public static bool GetKeyDown(KeyCode key) =>
            key != KeyCode.None && ((InputSystem.Controls.ButtonControl)Keyboard.current.TryGetChildControl(key.ToString().ToLowerInvariant())).wasPressedThisFrame;
    }
}
