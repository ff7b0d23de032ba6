// Stand-in for the Unity engine host (UnityEngine and its sub-namespaces): skeleton of the types this plug-in names, to be filled from its calls.

namespace UnityEngine
{
    public class AnimationCurve { }
    public struct Bounds { }
    public struct Color { }
    public struct Color32 { }
    public class Gradient { }
    public struct GradientAlphaKey { }
    public struct GradientColorKey { }
    public struct LayerMask { }
    public struct Quaternion { }
    public class Random { }
    public struct RaycastHit { }
    public struct Vector3 { }
}
