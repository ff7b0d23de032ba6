// Stand-in for the Unity engine host (UnityEngine and its sub-namespaces): skeleton of the types this plug-in names, to be filled from its calls.

namespace UnityEngine
{
    public class AudioClip { }
    public class AudioSource { }
    public class Camera { }
    public class Light { }
    public class LineRenderer { }
    public class Material { }
    public class MaterialPropertyBlock { }
    public class Mesh { }
    public class MeshRenderer { }
    public class ParticleSystem { public struct Particle { } }
    public enum ParticleSystemRenderMode { }
    public class RenderTexture { }
    public class Renderer { }
    public class Shader { }
    public class Texture2D { }
}

namespace UnityEngine.Rendering
{
    public class CommandBuffer { }
}
