// Stand-in for UnityEngine.Resources (Unity engine host): there is no asset bundle, so a resource
// path names a live object: Load finds the object of that type whose name is the path (the host
// lays such stand-ins), FindObjectsOfTypeAll lists every live object of a type, inactive ones too.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Object.Live.OfType<T>().FirstOrDefault(obj => obj.name == path);

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
