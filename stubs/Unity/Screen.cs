// Stand-in for UnityEngine.Screen, Cursor and CursorLockMode (Unity engine host): a 1920x1080
// display, and the cursor lock state the game sets.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }
}
