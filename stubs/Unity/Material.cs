// Stand-in for UnityEngine.Material and MaterialPropertyBlock (Unity engine host): a shader with named property values (by property id), render queue and pass count; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            queue = source.queue;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }

        // -1 (the default) means the shader's own queue.
        public int renderQueue
        {
            get => queue < 0 ? shader.renderQueue : queue;
            set => queue = value;
        }

        public Color color
        {
            get => GetColor(Shader.PropertyToID("_Color"));
            set => SetColor(Shader.PropertyToID("_Color"), value);
        }

        public Texture mainTexture
        {
            get => values.TryGetValue(Shader.PropertyToID("_MainTex"), out object texture) ? (Texture)texture : null;
            set => values[Shader.PropertyToID("_MainTex")] = value;
        }

        public bool HasProperty(int nameID) => shader.properties.Contains(nameID) || values.ContainsKey(nameID);

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        // A declared colour that was never set reads as the shaders' default white.
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object value) ? (Color)value
            : shader.properties.Contains(nameID) ? Color.white : default;

        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public float GetFloat(int nameID) => values.TryGetValue(nameID, out object value) ? (float)value : 0f;

        // Every stand-in shader has a single pass.
        public bool SetPass(int pass) => pass == 0;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => values[nameID] = value;
    }
}
