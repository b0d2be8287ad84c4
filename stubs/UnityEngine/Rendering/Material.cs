// Stand-in for UnityEngine.Material and Shader: shader properties kept by name; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>The project's shaders are not here: any name gives a shader of that name.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _floats = new Dictionary<string, float>(source._floats);
            _vectors = new Dictionary<string, Vector4>(source._vectors);
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Starts at 2000 whatever the shader, unlike Unity, where a material whose queue is not
        /// overridden reports its shader's queue.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>Kept, as Unity does, in the zw of the "_MainTex_ST" vector (xy is the scale).</summary>
        public Vector2 mainTextureOffset
        {
            get
            {
                Vector4 st = MainTextureST;
                return new Vector2(st.z, st.w);
            }
            set
            {
                Vector4 st = MainTextureST;
                SetVector("_MainTex_ST", new Vector4(st.x, st.y, value.x, value.y));
            }
        }

        Vector4 MainTextureST => _vectors.TryGetValue("_MainTex_ST", out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);

        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color value) ? value : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public Vector4 GetVector(string name) => _vectors.TryGetValue(name, out Vector4 value) ? value : Vector4.zero;
    }
}
