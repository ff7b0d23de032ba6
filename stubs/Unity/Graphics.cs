// Stand-in for UnityEngine.Graphics, GL, RenderSettings and UnityEngine.Rendering.CommandBuffer (Unity engine host): calls are recorded and their state changes kept (active render target, GL matrix stack, fog and ambient settings); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Graphics
    {
        // Applies each recorded command's effect in order.
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer)
        {
            foreach (var command in buffer.commands) command.Effect?.Invoke();
        }
    }

    public static class GL
    {
        public const int TRIANGLES = 4;

        private static readonly Stack<bool> matrices = new Stack<bool>();
        private static bool ortho;
        private static UnityEngine.Color color = UnityEngine.Color.white;
        private static Vector2 uv;

        // The vertices given since the last Begin, with the colour and texture coordinate current for each.
        internal static readonly List<(Vector3 Position, UnityEngine.Color Color, Vector2 Uv)> vertices = new List<(Vector3, UnityEngine.Color, Vector2)>();

        public static void PushMatrix() => matrices.Push(ortho);

        public static void PopMatrix() => ortho = matrices.Pop();

        public static void LoadOrtho() => ortho = true;

        public static void Begin(int mode) => vertices.Clear();

        public static void End()
        {
        }

        public static void Color(UnityEngine.Color c) => color = c;

        public static void TexCoord2(float x, float y) => uv = new Vector2(x, y);

        public static void Vertex3(float x, float y, float z) => vertices.Add((new Vector3(x, y, z), color, uv));
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float fogDensity { get; set; } = 0.01f;
    }
}

namespace UnityEngine.Rendering
{
    public class CommandBuffer
    {
        // Each command by name, with what executing it changes (null for drawing, which changes nothing here).
        internal readonly List<(string Name, Action Effect)> commands = new List<(string, Action)>();

        public string name { get; set; }

        public void Clear() => commands.Clear();

        public void SetRenderTarget(RenderTexture rt) => commands.Add(("SetRenderTarget", () => RenderTexture.active = rt));

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => commands.Add(("ClearRenderTarget", null));

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => commands.Add(("SetViewProjectionMatrices", null));

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => commands.Add(("DrawMesh", null));

        public void Release() => commands.Clear();
    }
}
