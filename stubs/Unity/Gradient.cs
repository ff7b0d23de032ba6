// Stand-in for UnityEngine.Gradient and its key types (Unity engine host): colour and alpha keys blended over 0..1.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        // A new gradient is opaque white, as in Unity.
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new(1f, 0f), new(1f, 1f) };

        /// <summary>
        /// Both arrays are stored as given, and the properties hand back those same arrays, so
        /// editing one later changes the gradient; Unity copies keys both ways.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Blend mode: keys are taken in time order, held before the first and after the last.
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = colorKeys.Length;
            if (n > 0)
            {
                GradientColorKey[] keys = (GradientColorKey[])colorKeys.Clone();
                System.Array.Sort(keys, (p, q) => p.time.CompareTo(q.time));
                c = keys[0].color;
                for (int i = 1; i < n && time > keys[i - 1].time; i++)
                    c = Color.Lerp(keys[i - 1].color, keys[i].color, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            }
            float a = 1f;
            n = alphaKeys.Length;
            if (n > 0)
            {
                GradientAlphaKey[] keys = (GradientAlphaKey[])alphaKeys.Clone();
                System.Array.Sort(keys, (p, q) => p.time.CompareTo(q.time));
                a = keys[0].alpha;
                for (int i = 1; i < n && time > keys[i - 1].time; i++)
                    a = Mathf.Lerp(keys[i - 1].alpha, keys[i].alpha, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            }
            return new(c.r, c.g, c.b, a);
        }
    }
}
