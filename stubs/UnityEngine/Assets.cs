// Stand-in for UnityEngine.ScriptableObject and TextAsset: assets are plain objects outside every scene.
using System;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Serializer.CreateInstance(type);
            EngineHost.CallAssetMessage(instance, "Awake");
            EngineHost.CallAssetMessage(instance, "OnEnable");
            return instance;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) => _bytes = Encoding.UTF8.GetBytes(text ?? "");

        /// <summary>Not Unity API: a binary asset for the host or a test (Unity builds these from .bytes files).</summary>
        public static TextAsset FromBytes(string name, byte[] bytes) => new TextAsset(bytes) { name = name };

        TextAsset(byte[] bytes) => _bytes = bytes;

        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
        public long dataSize => _bytes.Length;
        public override string ToString() => text;
    }
}
