// Stand-in for UnityEngine.Animator (Unity engine host): no animation is played; it keeps its
// playback speed and the parameters set on it, by name or by hash.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, bool> parameters = new();

        public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

        public void SetBool(int id, bool value) => parameters[id] = value;

        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));

        public void ResetTrigger(int id) => parameters[id] = false;

        public static int StringToHash(string name) => name.Aggregate(17, (hash, c) => hash * 31 + c);
    }
}
