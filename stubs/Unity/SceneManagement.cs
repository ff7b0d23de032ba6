// Stand-in for UnityEngine.SceneManagement (Unity engine host): one active scene identified by its
// handle; EngineLoop.Reset and LoadScene start a new one. The code reads the handle as an int and
// also compares it through (SceneHandle) casts, so SceneHandle converts both ways.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle) => this.handle = handle;

        public int handle { get; }
    }

    public readonly struct SceneHandle
    {
        readonly int value;

        SceneHandle(int value) => this.value = value;

        public static explicit operator SceneHandle(int value) => new(value);
        public static implicit operator int(SceneHandle handle) => handle.value;
    }

    public static class SceneManager
    {
        static int activeHandle = 1;

        public static Scene GetActiveScene() => new(activeHandle);

        internal static void NewScene() => activeHandle++;
    }
}
