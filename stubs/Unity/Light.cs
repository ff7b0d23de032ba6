// Stand-in for UnityEngine.Light (Unity engine host): a light's settings, kept with Unity's defaults; nothing is lit.
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }
}
