// Stand-in for UnityEngine.Event and EventType (Unity engine host, IMGUI): the event of the current
// OnGUI pass, with the mouse position in the current GUI space (from Mouse.current, y down).
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Event
    {
        internal Event(EventType type) => this.type = type;

        public static Event current { get; internal set; }

        public EventType type { get; }

        public Vector2 mousePosition => GUI.ToLocal(new Vector2(Mouse.current.position.x, Screen.height - Mouse.current.position.y));
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        Repaint = 7
    }
}
