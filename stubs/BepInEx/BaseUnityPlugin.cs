// Stand-in for BepInEx.BaseUnityPlugin (BepInEx loader host): a MonoBehaviour that builds its
// config file, log source and chainloader entry from its own [BepInPlugin] attribute.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo(this);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
