// Stand-in for UnityEngine.GUI, GUIUtility, GUIContent and GUISkin (Unity engine host, IMGUI):
// nothing is drawn; each draw call of a Repaint pass is recorded in GUI.Drawn as (kind, screen
// rect, text) for the host to read. Rects go through groups, scroll views and GUI.matrix, and
// Event.mousePosition comes back the inverse way.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public readonly record struct DrawCall(string Kind, Rect Rect, string Text);

        public static readonly List<DrawCall> Drawn = new();

        static readonly Stack<Vector2> groups = new();
        static Vector2 offset;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        // Each OnGUI call starts from the default state, as in Unity.
        internal static void BeginCall()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            depth = 0;
            groups.Clear();
            offset = Vector2.zero;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content.text);

        // A click is a mouse release over the button.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, content.text);
            return Event.current.type == EventType.MouseUp && position.Contains(Event.current.mousePosition);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true) =>
            Record("DrawTexture", position, image ? image.name : "");

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) =>
            DrawTexture(position, image, scaleMode, alphaBlend);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) =>
            Record("DrawTexture", position, image ? image.name : "");

        public static void BeginGroup(Rect position)
        {
            groups.Push(offset);
            offset += position.position;
        }

        public static void EndGroup() => offset = groups.Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            groups.Push(offset);
            offset += position.position - scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView() => offset = groups.Pop();

        static void Record(string kind, Rect position, string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            Vector2 a = ToScreen(new Vector2(position.xMin, position.yMin)), b = ToScreen(new Vector2(position.xMax, position.yMin));
            Vector2 c = ToScreen(new Vector2(position.xMin, position.yMax)), d = ToScreen(new Vector2(position.xMax, position.yMax));
            float x = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), y = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y));
            float right = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), bottom = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            Drawn.Add(new DrawCall(kind, new Rect(x, y, right - x, bottom - y), text));
        }

        // GUI.matrix works in the plane: its x/y rows with the translation column.
        static Vector2 ToScreen(Vector2 point)
        {
            point += offset;
            var m = matrix;
            return new Vector2(m.m00 * point.x + m.m01 * point.y + m.m03, m.m10 * point.x + m.m11 * point.y + m.m13);
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            var m = matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10, x = screen.x - m.m03, y = screen.y - m.m13;
            return new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det) - offset;
        }

        internal static Vector2 Unclip(Vector2 point) => point + offset;
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) => AroundPivot(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one);

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) => AroundPivot(pivotPoint, Quaternion.identity, new Vector3(scale.x, scale.y, 1f));

        // The pivot is taken in screen space (only the group offset is added), and the turn or
        // scale is applied on top of the current matrix.
        static void AroundPivot(Vector2 pivotPoint, Quaternion rotation, Vector3 scale)
        {
            Vector3 pivot = GUI.Unclip(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(pivot, rotation, scale) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new("");

        public GUIContent(string text) => this.text = text;

        public string text { get; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { padding = new RectOffset(2, 2, 1, 2) };
    }
}
