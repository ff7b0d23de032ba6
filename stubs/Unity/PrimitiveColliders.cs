// Stand-in for UnityEngine.BoxCollider, SphereCollider, CapsuleCollider and MeshCollider (Unity engine host): their shapes in world space.
using System;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new(1f, 1f, 1f);

        internal override bool TryShape(out Shape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3 size = this.size;
            shape = new Shape(t.TransformPoint(center),
                t.rotation * new Vector3(size.x * Math.Abs(scale.x) / 2f, 0f, 0f),
                t.rotation * new Vector3(0f, size.y * Math.Abs(scale.y) / 2f, 0f),
                t.rotation * new Vector3(0f, 0f, size.z * Math.Abs(scale.z) / 2f), 0f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool TryShape(out Shape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            float largest = Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            shape = new Shape(t.TransformPoint(center), Vector3.zero, Vector3.zero, Vector3.zero, radius * largest);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // The local axis of the capsule: 0 x, 1 y, 2 z.
        public int direction { get; set; } = 1;

        internal override bool TryShape(out Shape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            float sx = Math.Abs(scale.x), sy = Math.Abs(scale.y), sz = Math.Abs(scale.z);
            (float along, float across, Vector3 axis) = direction switch
            {
                0 => (sx, Math.Max(sy, sz), Vector3.right),
                2 => (sz, Math.Max(sx, sy), Vector3.forward),
                _ => (sy, Math.Max(sx, sz), Vector3.up),
            };
            float r = radius * across, half = Math.Max(0f, height * along / 2f - r);
            shape = new Shape(t.TransformPoint(center), t.rotation * axis * half, Vector3.zero, Vector3.zero, r);
            return true;
        }
    }

    // Holds no mesh here, so queries pass through it.
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }
}
