// Stand-in for UnityEngine.Rigidbody and its enums, and UnityEngine.Joint (Unity engine host): a body
// that holds its motion state (no simulation step moves it) and sweeps its colliders through the scene.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        // The volume-weighted centre of the body's solid colliders, or its position without any.
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero;
                float volume = 0f;
                foreach (Collider collider in Colliders())
                {
                    Bounds bounds = collider.bounds;
                    float v = bounds.size.x * bounds.size.y * bounds.size.z;
                    sum += bounds.center * v;
                    volume += v;
                }
                return volume > 0f ? sum / volume : position;
            }
        }

        // With no simulation step to carry it there, the body moves at once.
        public void MovePosition(Vector3 position) => this.position = position;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) linearVelocity += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!isKinematic) angularVelocity += torque;
        }

        // Every other collider the body's colliders would meet moving along direction, nearest hit per collider.
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            var nearest = new Dictionary<Collider, RaycastHit>();
            foreach (Collider own in Colliders())
            {
                own.TryShape(out Shape shape);
                foreach (RaycastHit hit in Physics.Sweep(shape, direction, maxDistance, ~0, queryTriggerInteraction, false, this))
                    if (!nearest.TryGetValue(hit.collider, out RaycastHit known) || hit.distance < known.distance) nearest[hit.collider] = hit;
            }
            return nearest.Values.ToArray();
        }

        IEnumerable<Collider> Colliders() => GetComponentsInChildren<Collider>().Where(c =>
            c.enabled && !c.isTrigger && c.attachedRigidbody == this && c.TryShape(out _));
    }

    // VelocityChange, the mode used, adds to the velocity at once, whatever the mass.
    public enum ForceMode
    {
        VelocityChange = 2
    }

    public enum RigidbodyConstraints
    {
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation
    {
        None = 0
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        ContinuousDynamic = 2
    }

    public class Joint : Component
    {
    }
}
