// Stand-in for the Input System's InputActionRebindingExtensions: binding overrides, display strings, interactive
// rebinding (completed by the next device button pressed through the device stand-in), and the overrides as JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) => action.SetOverride(bindingIndex, path);

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.SetOverride(bindingIndex, null);

        /// <summary>Every binding's display string, joined by " | ".</summary>
        public static string GetBindingDisplayString(this InputAction action)
        {
            var shown = new List<string>();
            for (int i = 0; i < action.bindings.Count; i++)
            {
                if (action.bindings[i].isPartOfComposite) continue;
                shown.Add(action.GetBindingDisplayString(i));
            }
            return string.Join(" | ", shown.Where(s => s.Length > 0));
        }

        /// <summary>The control a binding points at, by its short name ("Space", "LMB"); a composite shows its parts joined by "/".</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            InputBinding binding = action.bindings[bindingIndex];
            if (!binding.isComposite) return DisplayPath(binding.effectivePath);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < action.bindings.Count && action.bindings[i].isPartOfComposite; i++)
            {
                parts.Add(DisplayPath(action.bindings[i].effectivePath));
            }
            return string.Join("/", parts);
        }

        static string DisplayPath(string path) => InputControlPath.TryParse(path, out _, out string control) ? ControlNames.Short(control) : "";

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, Math.Max(0, bindingIndex));

        /// <summary>The overridden bindings of every map: {"bindings":[{"action":"Map/Action","id":...,"path":...}]}.</summary>
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var list = new OverrideList();
            foreach (InputActionMap map in asset.actionMaps)
            {
                foreach (InputAction action in map.actions)
                {
                    foreach (InputBinding binding in action.bindings)
                    {
                        if (string.IsNullOrEmpty(binding.overridePath)) continue;
                        list.bindings.Add(new Override { action = map.name + "/" + action.name, id = binding.id, path = binding.overridePath });
                    }
                }
            }
            return JsonSerializer.Serialize(list, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        /// <summary>Puts saved overrides back on the bindings with the same ids (first clearing every override, unless told not to).</summary>
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            OverrideList list = JsonSerializer.Deserialize<OverrideList>(json) ?? new OverrideList();
            foreach (InputActionMap map in asset.actionMaps)
            {
                foreach (InputAction action in map.actions)
                {
                    for (int i = 0; i < action.bindings.Count; i++)
                    {
                        Override saved = list.bindings.FirstOrDefault(o => o.id == action.bindings[i].id);
                        if (saved != null) action.SetOverride(i, saved.path);
                        else if (removeExisting) action.SetOverride(i, null);
                    }
                }
            }
        }

        sealed class OverrideList
        {
            public List<Override> bindings { get; set; } = new List<Override>();
        }

        sealed class Override
        {
            public string action { get; set; }
            public string id { get; set; }
            public string path { get; set; }
            public string interactions { get; set; } = "";
            public string processors { get; set; } = "";
        }

        /// <summary>Waits, once started, for a device button to be pressed; that button becomes the binding's override.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            readonly int _bindingIndex;
            readonly List<string> _excluded = new List<string>();
            string _cancelPath;
            Action<RebindingOperation> _onComplete;
            Action<RebindingOperation> _onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                _bindingIndex = bindingIndex;
            }

            bool _started;
            bool _completed;
            bool _canceled;

            public InputAction action { get; }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                _cancelPath = binding;
                return this;
            }

            public RebindingOperation WithControlsExcluding(string path)
            {
                _excluded.Add(path);
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                _onComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                _onCancel = callback;
                return this;
            }

            /// <summary>
            /// The Input System throws here if the action is enabled. This stub starts listening
            /// regardless.
            /// </summary>
            public RebindingOperation Start()
            {
                if (_started) return this;
                _started = true;
                InputUpdate.controlPressed += OnControlPressed;
                return this;
            }

            public void Cancel()
            {
                if (!_started || _completed || _canceled) return;
                Stop();
                _canceled = true;
                _onCancel?.Invoke(this);
            }

            public void Dispose() => Stop();

            void Stop()
            {
                InputUpdate.controlPressed -= OnControlPressed;
            }

            void OnControlPressed(InputControl control)
            {
                if (_cancelPath != null && InputControlPath.Matches(_cancelPath, control))
                {
                    Cancel();
                    return;
                }
                if (_excluded.Any(path => InputControlPath.Matches(path, control))) return;
                Stop();
                action.ApplyBindingOverride(_bindingIndex, "<" + control.device.name + ">/" + control.name);
                _completed = true;
                _onComplete?.Invoke(this);
            }
        }
    }
}
