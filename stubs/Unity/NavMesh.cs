// Stand-in for UnityEngine.AI (Unity engine host): a navigation mesh that covers everywhere, so every
// point is on it and every path is the straight line between its ends.
namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        Vector3[] points = new Vector3[0];

        public Vector3[] corners
        {
            get => (Vector3[])points.Clone();
            internal set => points = value;
        }

        public NavMeshPathStatus status { get; internal set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete = 0
    }

    public class NavMeshAgent : Behaviour
    {
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isStopped { get; set; }
    }
}
