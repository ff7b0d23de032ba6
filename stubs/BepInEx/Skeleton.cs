// Stand-in for the BepInEx loader (plug-in host): skeleton of the types this plug-in names.

namespace BepInEx
{
    public class BaseUnityPlugin { }
    public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } }
    public class BepInProcess : System.Attribute { public BepInProcess(string processName) { } }
}

namespace BepInEx.Bootstrap
{
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> { }
}

namespace BepInEx.Logging
{
    public class Logger { }
}
