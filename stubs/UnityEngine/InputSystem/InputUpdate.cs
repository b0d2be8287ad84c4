// Part of the Input System stand-in: input changes that the host or a test queues are applied at the start of the next frame, as Unity's input update does.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    internal static class InputUpdate
    {
        static readonly List<Action> _pending = new List<Action>();

        /// <summary>Raised after the frame's queued changes are applied (rebinding operations listen to device presses).</summary>
        internal static event Action<InputControl> controlPressed;

        static InputUpdate()
        {
            EngineHost.beforeUpdate += Apply;
            EngineHost.onReset += () =>
            {
                _pending.Clear();
                controlPressed = null;
            };
        }

        internal static void Enqueue(Action change) => _pending.Add(change);

        internal static void RaisePressed(InputControl control) => controlPressed?.Invoke(control);

        static void Apply()
        {
            var batch = _pending.ToArray();
            _pending.Clear();
            foreach (Action change in batch) change();
        }
    }
}
