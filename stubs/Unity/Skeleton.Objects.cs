// Stand-in for the Unity engine host (UnityEngine and its sub-namespaces): skeleton of the types this plug-in names, to be filled from its calls.

namespace TMPro
{
}

namespace Unity.Collections
{
}

namespace UnityEngine
{
    public class Animator { }
    public class Component { }
    public class Debug { }
    public class Font { }
    public class GUIStyle { }
    public class GameObject { }
    public class MonoBehaviour { }
    public class Object { }
    public enum TextAnchor { MiddleLeft }
    public class Transform { }
}

namespace UnityEngine.AI
{
}

namespace UnityEngine.Audio
{
}

namespace UnityEngine.Events
{
    public class UnityEvent { }
}

namespace UnityEngine.InputSystem
{
    public enum Key { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl { }
}

namespace UnityEngine.InputSystem.LowLevel
{
}

namespace UnityEngine.Rendering
{
}

namespace UnityEngine.SceneManagement
{
}

namespace UnityEngine.Serialization
{
}
