// Stand-in for UnityEngine.Physics (Unity engine host): ray, sphere and capsule queries against the
// live Box, Sphere and Capsule colliders, ignored pairs, and the ContactEvent a host may raise.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace UnityEngine
{
    public static class Physics
    {
        public delegate void ContactEventDelegate(PhysicsScene scene, NativeArray<ContactPairHeader>.ReadOnly headerArray);

        public static event ContactEventDelegate ContactEvent;

        // Host control: reports these touching collider pairs to ContactEvent, one header per pair of bodies.
        public static void RaiseContactEvent(params (Collider collider, Collider other)[] touching)
        {
            ContactPairHeader[] headers = touching
                .GroupBy(pair => (pair.collider.attachedRigidbody, pair.other.attachedRigidbody))
                .Select(group => new ContactPairHeader(group.Key.Item1, group.Key.Item2,
                    group.Select(pair => new ContactPair(pair.collider, pair.other)).ToArray()))
                .ToArray();
            // The scene passed is a default PhysicsScene here, where Unity passes the scene whose
            // simulation produced the contacts.
            ContactEvent?.Invoke(default, new NativeArray<ContactPairHeader>.ReadOnly(headers));
        }

        static readonly HashSet<(Collider, Collider)> ignored = new();
        static readonly int[] ignoredLayers = new int[32];

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) ignored.Add((collider1, collider2));
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            ignored.Contains((collider1, collider2)) || ignored.Contains((collider2, collider1));

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            if (ignore) (ignoredLayers[layer1], ignoredLayers[layer2]) = (ignoredLayers[layer1] | 1 << layer2, ignoredLayers[layer2] | 1 << layer1);
            else (ignoredLayers[layer1], ignoredLayers[layer2]) = (ignoredLayers[layer1] & ~(1 << layer2), ignoredLayers[layer2] & ~(1 << layer1));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (ignoredLayers[layer1] & 1 << layer2) != 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(Sweep(Point(origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(Point(origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) =>
            Sweep(Point(origin, radius), direction, maxDistance, layerMask, default, true).ToArray();

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(Sweep(Segment(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(Segment(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Overlap(Point(position, radius), layerMask, default);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(Segment(point0, point1, radius), layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        static Shape Point(Vector3 position, float radius) => new(position, Vector3.zero, Vector3.zero, Vector3.zero, radius);

        static Shape Segment(Vector3 point0, Vector3 point1, float radius) =>
            new((point0 + point1) / 2f, (point1 - point0) / 2f, Vector3.zero, Vector3.zero, radius);

        static int Fill<T>(T[] found, T[] results)
        {
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count == 0 ? default : hits.MinBy(hit => hit.distance);
            return hits.Count > 0;
        }

        static Collider[] Overlap(Shape shape, int layerMask, QueryTriggerInteraction triggers) =>
            Collider.Scene(layerMask, triggers != QueryTriggerInteraction.Ignore)
                .Where(found => Shape.Gap(shape, Vector3.zero, found.Item2, out _, out _) <= 0f)
                .Select(found => found.Item1).ToArray();

        // Every collider the shape meets moving along direction within maxDistance, except those
        // of the body given. Colliders it starts in are kept (at distance 0) only when initial is set.
        internal static List<RaycastHit> Sweep(Shape shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, bool initial, Rigidbody except = null)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach ((Collider collider, Shape other) in Collider.Scene(layerMask, triggers != QueryTriggerInteraction.Ignore))
            {
                if (except && collider.attachedRigidbody == except) continue;
                float distance = Shape.Cast(shape, direction, maxDistance, other);
                if (distance > 0f) hits.Add(RaycastHit.Between(collider, shape, direction, distance, other));
                else if (distance == 0f && initial) hits.Add(new RaycastHit(collider, 0f, Vector3.zero, -direction));
            }
            return hits;
        }
    }

    // Left at default (UseGlobal), queries hit triggers, as Unity's default setting does.
    public enum QueryTriggerInteraction
    {
        Ignore = 1,
        Collide = 2
    }
}
