// Stand-in for BepInEx.BepInPlugin and BepInEx.BepInProcess (BepInEx loader host): the plug-in's
// identity and the game process it is meant for.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string processName) { }
    }
}
