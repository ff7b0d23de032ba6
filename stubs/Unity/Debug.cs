// Stand-in for UnityEngine.Debug (Unity engine host): the code only names the type (through a
// `using Debug = UnityEngine.Debug;` alias) and calls none of its members.
namespace UnityEngine
{
    public static class Debug
    {
    }
}
