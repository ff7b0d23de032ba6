// Stand-in for UnityEngine.SystemInfo (Unity engine host): the stand-in has no graphics device, as
// a Unity player run with -nographics reports.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}
