// Stand-in for UnityEngine.LineRenderer (Unity engine host): the line's points, width and colour settings; nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        // Growing keeps the existing points and adds zero points at the end.
        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, value);
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();

        // The colours at the two ends of colorGradient; setting one leaves a two-key gradient.
        public Color startColor
        {
            get => colorGradient.Evaluate(0f);
            set => colorGradient = Ends(value, endColor);
        }

        public Color endColor
        {
            get => colorGradient.Evaluate(1f);
            set => colorGradient = Ends(startColor, value);
        }

        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        private static Gradient Ends(Color start, Color end)
        {
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            return gradient;
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;

        // Sets as many points as both the array and positionCount hold.
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
    }
}
