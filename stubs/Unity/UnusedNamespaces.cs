// Stand-in for Unity namespaces that the plug-in imports with `using` but takes no type from. A
// namespace exists in a compiled assembly only through a type, so each holds one empty marker.
namespace TMPro
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Audio
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.Serialization
{
    internal static class NamespaceMarker { }
}
