// Stand-in for UnityEngine.Transform (Unity engine host): position, rotation and scale relative to
// a parent, composed through the hierarchy (world = parent TRS * local TRS).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parentNode;

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// Read-only in this stub; Unity also lets parent be assigned, which acts as SetParent with
        /// worldPositionStays true.
        /// </summary>
        public Transform parent => parentNode;
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list, where Unity
        /// throws UnityException.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform ancestor)
        {
            for (var node = this; node is not null; node = node.parentNode)
                if (node == ancestor) return true;
            return false;
        }

        /// <summary>
        /// No check stops a parent that sits below this transform, so the hierarchy can become a
        /// loop, whereas Unity refuses such a parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            Link(parent);
            if (worldPositionStays)
            {
                SetPositionAndRotation(position, rotation);
                Vector3 parentScale = parent ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            gameObject.RefreshTree();
        }

        internal void Link(Transform parent)
        {
            parentNode?.children.Remove(this);
            parentNode = parent;
            parent?.children.Add(this);
        }

        public Vector3 position
        {
            get => parentNode ? parentNode.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentNode ? parentNode.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentNode ? parentNode.rotation * localRotation : localRotation;
            set => localRotation = parentNode ? Quaternion.Inverse(parentNode.rotation) * value : value;
        }

        // Like Unity's, exact only while no parent rotation skews a non-uniform scale.
        public Vector3 lossyScale => parentNode ? Vector3.Scale(parentNode.lossyScale, localScale) : localScale;

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public Vector3 TransformPoint(Vector3 position) => this.position + TransformVector(position);

        public Vector3 InverseTransformPoint(Vector3 position) => InverseTransformVector(position - this.position);

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, vector);
            return parentNode ? parentNode.TransformVector(local) : local;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * (parentNode ? parentNode.InverseTransformVector(vector) : vector);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation *= Quaternion.Euler(xAngle, yAngle, zAngle);

        // The Transform goes only with its GameObject.
        internal override void Release()
        {
            if (gameObject.tearingDown) base.Release();
        }
    }
}
