// Stand-in for UnityEngine.Collider (Unity engine host): the base of the physics shapes, and the
// world-space geometry the queries of Physics test against.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds => TryShape(out Shape s) ? new Bounds(s.c, 2f * s.Half()) : new Bounds(transform.position, Vector3.zero);

        // The point of the collider nearest to position, or position itself when it lies inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!TryShape(out Shape s)) return position;
            Vector3 core = s.Core(position), away = position - core;
            return away.magnitude <= s.r ? position : core + away.normalized * s.r;
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!TryShape(out Shape s)) return false;
            Vector3 direction = ray.direction.normalized;
            Shape point = new(ray.origin, Vector3.zero, Vector3.zero, Vector3.zero, 0f);
            float t = Shape.Cast(point, direction, maxDistance, s);
            if (t <= 0f) return false;
            hitInfo = RaycastHit.Between(this, point, direction, t, s);
            return true;
        }

        // The world-space solid of this collider; false for shapes the queries don't know.
        internal virtual bool TryShape(out Shape shape)
        {
            shape = null;
            return false;
        }

        // The live colliders that queries with this layer mask and trigger choice see.
        internal static List<(Collider, Shape)> Scene(int layerMask, bool triggers)
        {
            var found = new List<(Collider, Shape)>();
            foreach (Collider c in Live.OfType<Collider>())
                if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & 1 << c.gameObject.layer) != 0
                    && (triggers || !c.isTrigger) && c.TryShape(out Shape s))
                    found.Add((c, s));
            return found;
        }
    }

    // A box with centre c and orthogonal half axes (zero ones dropped) rounded by r: a sphere is a
    // point rounded by its radius, a capsule a segment, a box has r = 0. Distances along a segment
    // are found by golden-section search, since the distance to a convex solid is convex along a line.
    internal sealed class Shape
    {
        internal readonly Vector3 c;
        internal readonly Vector3[] axes;
        internal readonly float r;
        (Vector3, Vector3)[] edges;

        // Gaps below this count as touching.
        const float Touch = 1e-5f;

        internal Shape(Vector3 c, Vector3 x, Vector3 y, Vector3 z, float r)
        {
            this.c = c;
            this.r = r;
            axes = Array.FindAll(new[] { x, y, z }, a => a.sqrMagnitude > 0f);
        }

        // Half size of the world-aligned box around the shape.
        internal Vector3 Half()
        {
            Vector3 half = new(r, r, r);
            foreach (Vector3 a in axes) half += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
            return half;
        }

        // Closest point of the unrounded core.
        internal Vector3 Core(Vector3 p)
        {
            Vector3 result = c;
            foreach (Vector3 a in axes) result += a * Math.Clamp(Vector3.Dot(p - c, a) / a.sqrMagnitude, -1f, 1f);
            return result;
        }

        // Outward normal of the core at a point on its surface: that of the face it is nearest to.
        internal Vector3 Normal(Vector3 p)
        {
            Vector3 best = Vector3.up;
            float most = float.NegativeInfinity;
            foreach (Vector3 a in axes)
            {
                float along = Vector3.Dot(p - c, a) / a.magnitude, over = Math.Abs(along) - a.magnitude;
                if (over > most) (most, best) = (over, a.normalized * (along < 0f ? -1f : 1f));
            }
            return best;
        }

        // The core's edges: 12 for a box, 4 for a rectangle, the segment itself, or a point.
        (Vector3, Vector3)[] Edges()
        {
            if (edges != null) return edges;
            var found = new List<(Vector3, Vector3)>();
            if (axes.Length == 0) found.Add((c, c));
            for (int i = 0; i < axes.Length; i++)
                for (int signs = 0; signs < 1 << axes.Length - 1; signs++)
                {
                    Vector3 side = c;
                    for (int j = 0, bit = 0; j < axes.Length; j++)
                        if (j != i) side += (signs >> bit++ & 1) == 0 ? axes[j] : -axes[j];
                    found.Add((side - axes[i], side + axes[i]));
                }
            return edges = found.ToArray();
        }

        // Where in lo..hi the convex f is least, by golden-section search.
        static float Least(Func<float, float> f, float lo, float hi)
        {
            const float G = 0.618034f;
            float m1 = hi - G * (hi - lo), m2 = lo + G * (hi - lo), f1 = f(m1), f2 = f(m2);
            for (int i = 0; i < 30; i++)
                if (f1 <= f2) (hi, m2, f2, m1, f1) = (m2, m1, f1, m2 - G * (m2 - lo), f(m2 - G * (m2 - lo)));
                else (lo, m1, f1, m2, f2) = (m1, m2, f2, m1 + G * (hi - m1), f(m1 + G * (hi - m1)));
            return (lo + hi) / 2f;
        }

        // The point of a segment (moved by shift) nearest to the core of o (moved by oShift), if
        // nearer than best.
        static void Nearest((Vector3 from, Vector3 to) segment, Vector3 shift, Shape o, Vector3 oShift, ref float best, ref Vector3 onSegment, ref Vector3 onShape)
        {
            Vector3 from = segment.from + shift - oShift, along = segment.to - segment.from;
            float t = along.sqrMagnitude > 0f ? Least(t => (from + along * t - o.Core(from + along * t)).magnitude, 0f, 1f) : 0f;
            Vector3 p = from + along * t, q = o.Core(p);
            float d = (p - q).magnitude;
            if (d < best) (best, onSegment, onShape) = (d, p + oShift, q + oShift);
        }

        // Gap between the surfaces of a (moved by shift) and b, negative when they overlap, with
        // the nearest core points pa of the moved a and pb of b. Of two boxes, a closest pair
        // always has a point on an edge of one of them.
        internal static float Gap(Shape a, Vector3 shift, Shape b, out Vector3 pa, out Vector3 pb)
        {
            float best = float.PositiveInfinity;
            pa = pb = default;
            int rankA = a.axes.Length, rankB = b.axes.Length;
            if (rankA <= 1 || rankB > 1) foreach (var edge in a.Edges()) Nearest(edge, shift, b, Vector3.zero, ref best, ref pa, ref pb);
            if (rankA > 1) foreach (var edge in b.Edges()) Nearest(edge, Vector3.zero, a, shift, ref best, ref pb, ref pa);
            return best - a.r - b.r;
        }

        // How far a travels along the unit direction before it touches b: -1 when not within max,
        // 0 when it touches b from the start. Steps of the gap (which the travel cannot close any
        // faster) reach a head-on contact; a slow, grazing approach is settled by the least gap
        // ahead and a bisection before it.
        internal static float Cast(Shape a, Vector3 direction, float max, Shape b)
        {
            float Ahead(float t) => Gap(a, direction * t, b, out _, out _);
            // Past this point, or outside the box swept by the two, nothing can touch.
            Vector3 reach = a.Half() + b.Half();
            max = Math.Min(max, Vector3.Dot(b.c - a.c, direction) + reach.magnitude);
            Vector3 from = b.c - a.c, to = from - direction * Math.Max(max, 0f);
            if (Math.Min(from.x, to.x) > reach.x || Math.Max(from.x, to.x) < -reach.x || Math.Min(from.y, to.y) > reach.y
                || Math.Max(from.y, to.y) < -reach.y || Math.Min(from.z, to.z) > reach.z || Math.Max(from.z, to.z) < -reach.z) return -1f;
            float t = 0f;
            for (int i = 0; i < 16; i++)
            {
                if (t > max) return -1f;
                float gap = Ahead(t);
                if (gap < Touch) return t;
                t += gap;
            }
            if (t > max) return -1f;
            float lo = t, hi = Least(Ahead, t, max);
            if (Ahead(hi) >= Touch) return -1f;
            for (int i = 0; i < 30; i++)
            {
                float mid = (lo + hi) / 2f;
                if (Ahead(mid) < Touch) hi = mid; else lo = mid;
            }
            return hi;
        }
    }
}
