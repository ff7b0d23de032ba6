// Stand-in for UnityEngine.GameObject (Unity engine host): a named, layered, tagged node holding a
// Transform and components; activation runs the MonoBehaviour messages of the objects below it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool activeFlag = true;
        internal bool tearingDown;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept, where Unity rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, where Unity throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Compares the strings without checking that the tag is defined, a check Unity makes.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            RefreshTree();
        }

        // Runs Awake/OnEnable/OnDisable for the behaviours below this object after a change of
        // activation or parent.
        internal void RefreshTree()
        {
            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour) behaviour.Refresh();
        }

        public T AddComponent<T>() where T : Component
        {
            // Only the particle renderer is added along with a component; Unity also adds whatever
            // a RequireComponent attribute names.
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            // As in Unity, a particle system comes with its renderer.
            if (component is ParticleSystem && !GetComponent<ParticleSystemRenderer>()) AddComponent<ParticleSystemRenderer>();
            (component as MonoBehaviour)?.Refresh();
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Behaviours.Add(behaviour);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children)
                if (includeInactive || child.gameObject.activeFlag) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node; node = node.parent)
                if (node.gameObject.activeInHierarchy && node.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        internal override void Release()
        {
            if (tearingDown) return;
            tearingDown = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.Release();
            for (int i = components.Count - 1; i >= 0; i--) if (i < components.Count) components[i].Release();
            transform.Link(null);
            base.Release();
        }

        internal override Object Clone() => CloneTree(new Dictionary<Object, Object>());

        // Copies this object and its children with their components; references between them
        // point at the copies. The copies wake once the whole tree exists.
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = Copy(map);
            copy.name = name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component source && source is not Transform)
                {
                    foreach (var field in InstanceFields(source.GetType()))
                        field.SetValue(pair.Value, CopyValue(field.GetValue(source), map));
                    if (source is Behaviour behaviour) ((Behaviour)pair.Value).enabledFlag = behaviour.enabledFlag;
                }
            copy.RefreshTree();
            return copy;
        }

        GameObject Copy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, activeFlag = activeFlag, hideFlags = hideFlags };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetLocalPositionAndRotation(transform.localPosition, transform.localRotation);
            copy.transform.localScale = transform.localScale;
            foreach (var component in components)
            {
                if (component is Transform) continue;
                var added = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(added);
                map[component] = added;
            }
            foreach (var child in transform.children) child.gameObject.Copy(map).transform.Link(copy.transform);
            return copy;
        }
    }
}
