// Stand-in for UnityEngine.Object (Unity engine host): base of every engine object, with its
// registry of live objects, Destroy/Instantiate/Find, and the "destroyed equals null" comparisons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly HashSet<Object> Live = new();
        static int lastId;

        int id;
        string objectName = "";
        internal bool destroyed;

        public Object() => Register();

        void Register()
        {
            id = ++lastId;
            destroyed = false;
            Live.Add(this);
        }

        public string name
        {
            get => this is Component c ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c) c.gameObject.name = value;
                else objectName = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public EntityId GetEntityId() => new(id);

        // Destroy waits for the end of the frame inside a frame (as Unity does) and acts at once
        // outside one; a delay counts in scaled game time.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!obj) return;
            if (t > 0f) EngineLoop.DestroyAt(obj, Time.timeAsDouble + t);
            else if (EngineLoop.InFrame) EngineLoop.DestroyAt(obj, double.NegativeInfinity);
            else obj.Release();
        }

        // Marks this object destroyed; GameObject and Component extend it with their teardown.
        internal virtual void Release()
        {
            Live.Remove(this);
            destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.objectName = objectName + "(Clone)";
            foreach (var field in InstanceFields(GetType()))
                field.SetValue(copy, CopyValue(field.GetValue(this), null));
            return copy;
        }

        // The fields a type declares below the engine's own base classes.
        internal static IEnumerable<FieldInfo> InstanceFields(Type type)
        {
            for (; type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }

        // Arrays and collections are copied so that a clone does not share its data; references
        // into a cloned hierarchy are pointed at the matching clone.
        internal static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map != null && map.TryGetValue(o, out var mapped)) return mapped;
            if (value is Array array) return array.Clone();
            if (value != null && value.GetType().Namespace == "System.Collections.Generic" && value is System.Collections.ICollection)
                return Activator.CreateInstance(value.GetType(), value);
            return value;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        public override int GetHashCode() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    // Identifies a live object; equal for the same object.
    public readonly struct EntityId
    {
        readonly int id;

        internal EntityId(int id) => this.id = id;
    }

    public enum FindObjectsSortMode
    {
        None
    }

    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }
}
