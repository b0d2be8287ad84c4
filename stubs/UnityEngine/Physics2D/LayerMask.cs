// Stand-in for UnityEngine.LayerMask: a bit mask of layers, and the layer names (built-in ones, then project layers as first asked for).

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] _builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        static readonly string[] _names = new string[32];
        const int FirstUserLayer = 8;

        static LayerMask()
        {
            ResetNames();
            EngineHost.onReset += ResetNames;
        }

        static void ResetNames()
        {
            for (int i = 0; i < _names.Length; i++) _names[i] = i < _builtIn.Length ? _builtIn[i] : null;
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        /// <summary>
        /// The project's layer list is not here: a name that is not built in takes the next free user layer (8 to 31)
        /// the first time it is asked for, and keeps it for the run; -1 once all are taken.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            int free = -1;
            for (int i = 0; i < _names.Length; i++)
            {
                if (_names[i] == layerName) return i;
                if (free < 0 && i >= FirstUserLayer && _names[i] == null) free = i;
            }
            if (free >= 0) _names[free] = layerName;
            return free;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < _names.Length ? _names[layer] ?? "" : "";
    }
}
