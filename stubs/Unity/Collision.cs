// Stand-in for UnityEngine.Collision and UnityEngine.ContactPoint (Unity engine host): a contact between
// two colliders as a collision message reports it; the contact is found from their shapes.
namespace UnityEngine
{
    public class Collision
    {
        readonly ContactPoint[] contacts;

        // Host control: the collision that thisCollider's body is told of when it touches collider.
        public Collision(Collider thisCollider, Collider collider)
        {
            this.thisCollider = thisCollider;
            this.collider = collider;
            contacts = thisCollider.TryShape(out Shape own) && collider.TryShape(out Shape other)
                && Shape.Gap(own, Vector3.zero, other, out Vector3 from, out Vector3 to) <= 1e-3f
                ? new[] { new ContactPoint((from - to).sqrMagnitude > 1e-8f ? (from - to).normalized : other.Normal(to)) }
                : new ContactPoint[0];
        }

        public Collider thisCollider { get; }
        public Collider collider { get; }
        public Rigidbody thisRigidbody => thisCollider.attachedRigidbody;
        public Rigidbody rigidbody => collider.attachedRigidbody;
        public GameObject gameObject => rigidbody ? rigidbody.gameObject : collider.gameObject;
        public int contactCount => contacts.Length;

        public ContactPoint GetContact(int index) => contacts[index];
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 normal) => this.normal = normal;

        // Points from the other collider towards this one.
        public Vector3 normal { get; }
    }
}
