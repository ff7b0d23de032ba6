// Stand-in for BepInEx.Paths (BepInEx loader host): the BepInEx folder, which the host may point
// elsewhere (e.g. a temp folder) before creating a plug-in; config files live in its "config".
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
