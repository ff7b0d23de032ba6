// Stand-in for UnityEngine.PhysicsScene, ContactPairHeader and ContactPair (Unity engine host): what
// Physics.ContactEvent reports, the pairs of touching colliders grouped by the pair of bodies they belong to.
namespace UnityEngine
{
    public struct PhysicsScene
    {
    }

    public struct ContactPairHeader
    {
        readonly ContactPair[] pairs;

        internal ContactPairHeader(Component body, Component otherBody, ContactPair[] pairs)
        {
            Body = body;
            OtherBody = otherBody;
            this.pairs = pairs;
        }

        public Component Body { get; }
        public Component OtherBody { get; }
        public int PairCount => pairs.Length;

        public ref readonly ContactPair GetContactPair(int index) => ref pairs[index];
    }

    public struct ContactPair
    {
        internal ContactPair(Collider collider, Collider otherCollider)
        {
            Collider = collider;
            OtherCollider = otherCollider;
        }

        public Collider Collider { get; }
        public Collider OtherCollider { get; }
    }
}
