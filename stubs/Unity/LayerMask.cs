// Stand-in for UnityEngine.LayerMask (Unity engine host): a bit mask of layers, with the project's fixed layer names.
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        int mask;

        // Unity's built-in layers, then the game's own from 8 on.
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "RoomVolume", "StaticGrabObject", "Enemy",
        };

        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new() { mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            foreach (string name in layerNames)
                if (NameToLayer(name) is int layer and >= 0) result |= 1 << layer;
            return result;
        }
    }
}
