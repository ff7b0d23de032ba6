// Stand-in for BepInEx.PluginInfo and BepInEx.Bootstrap.Chainloader (BepInEx loader host): every
// created plug-in registers itself under its GUID.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BaseUnityPlugin instance) { Instance = instance; }

        public BaseUnityPlugin Instance { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}
