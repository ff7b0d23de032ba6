// Stand-in for UnityEngine.Shader (Unity engine host): shaders found by name, with the properties and render queue of Unity's built-in ones, and stable property ids.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // Ids of the properties the shader declares, and the queue its materials start in.
        internal readonly HashSet<int> properties = new HashSet<int>();
        internal int renderQueue = 2000;

        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out Shader shader) && shader) return shader;
            shader = new Shader { name = name };
            if (name == "Sprites/Default" || name == "Legacy Shaders/Diffuse") shader.Declare("_MainTex", "_Color");
            else if (name.StartsWith("Legacy Shaders/Particles/")) shader.Declare("_MainTex", "_TintColor");
            else if (name == "Unlit/Texture") shader.Declare("_MainTex");
            if (name == "Sprites/Default" || name.StartsWith("Legacy Shaders/Particles/")) shader.renderQueue = 3000;
            found[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        private void Declare(params string[] names)
        {
            foreach (string property in names) properties.Add(PropertyToID(property));
        }
    }
}
