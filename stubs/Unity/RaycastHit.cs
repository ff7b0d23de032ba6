// Stand-in for UnityEngine.RaycastHit (Unity engine host): what a query found, where and how far.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, float distance, Vector3 point, Vector3 normal)
        {
            this.collider = collider;
            this.distance = distance;
            this.point = point;
            this.normal = normal;
        }

        // The hit of a moving shape that touches other after travelling distance along direction.
        internal static RaycastHit Between(Collider collider, Shape moving, Vector3 direction, float distance, Shape other)
        {
            Shape.Gap(moving, direction * distance, other, out Vector3 from, out Vector3 to);
            Vector3 normal = (from - to).sqrMagnitude > 1e-8f ? (from - to).normalized : other.Normal(to);
            return new RaycastHit(collider, distance, to + normal * other.r, normal);
        }

        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
    }
}
