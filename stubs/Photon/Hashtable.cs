// Stand-in for ExitGames.Client.Photon.Hashtable (Photon network host): a dictionary whose
// indexer gives null for a missing key.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}

// Named by a using in the plug-in; none of its extension methods is called. A namespace exists in a
// compiled assembly only through a type, so it holds one empty marker.
namespace ExitGames.Client.Photon.StructWrapping
{
    internal static class NamespaceMarker { }
}
