// Stand-in for the Unity engine host (UnityEngine and its sub-namespaces): skeleton of the types this plug-in names, to be filled from its calls.

namespace UnityEngine
{
    public class BoxCollider { }
    public class Collider { }
    public class Collision { }
    public enum CollisionDetectionMode { }
    public enum QueryTriggerInteraction { }
    public class Rigidbody { }
    public enum RigidbodyConstraints { }
    public enum RigidbodyInterpolation { }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent { }
    public class NavMeshPath { }
}
