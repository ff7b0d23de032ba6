// Stand-in for UnityEngine.Component and UnityEngine.Behaviour (Unity engine host): a part attached
// to a GameObject, with the component look-ups forwarded to it; a Behaviour can be enabled/disabled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void Release()
        {
            gameObject?.components.Remove(this);
            base.Release();
        }

        // Instantiating a component copies its whole GameObject, as Unity does.
        internal override Object Clone()
        {
            var map = new Dictionary<Object, Object>();
            gameObject.CloneTree(map);
            return map[this];
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                (this as MonoBehaviour)?.Refresh();
            }
        }

        public bool isActiveAndEnabled => enabledFlag && gameObject.activeInHierarchy;
    }
}
