// Stand-in for Unity.Collections.NativeArray<T> (Unity engine host): only its read-only view, over a managed array.
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        public readonly struct ReadOnly
        {
            readonly T[] items;

            internal ReadOnly(T[] items) => this.items = items;

            public int Length => items.Length;
            public T this[int index] => items[index];
        }
    }
}
