// Stand-in for UnityEngine.ParticleSystemRenderer (Unity engine host): how a particle system's particles would be drawn; nothing is drawn.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
