// Stand-in for UnityEngine.Color (Unity engine host): an RGBA colour with float components in 0..1.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);
        public static Color yellow => new(1f, 0.92156863f, 0.015686275f, 1f);

        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float max = Math.Max(rgbColor.r, Math.Max(rgbColor.g, rgbColor.b));
            float min = Math.Min(rgbColor.r, Math.Min(rgbColor.g, rgbColor.b));
            float delta = max - min;
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
            {
                H = 0f;
                return;
            }
            float sector = max == rgbColor.r ? (rgbColor.g - rgbColor.b) / delta
                : max == rgbColor.g ? 2f + (rgbColor.b - rgbColor.r) / delta
                : 4f + (rgbColor.r - rgbColor.g) / delta;
            H = Mathf.Repeat(sector / 6f, 1f);
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = Mathf.Repeat(H, 1f) * 6f;
            int sector = (int)Math.Floor(h) % 6;
            float f = h - (float)Math.Floor(h);
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: return new(V, t, p);
                case 1: return new(q, V, p);
                case 2: return new(p, V, t);
                case 3: return new(p, q, V);
                case 4: return new(t, p, V);
                default: return new(V, p, q);
            }
        }

        public static Color operator +(Color a, Color b) => new(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator *(Color a, float d) => new(a.r * d, a.g * d, a.b * d, a.a * d);
        public static Color operator /(Color a, float d) => new(a.r / d, a.g / d, a.b / d, a.a / d);
    }
}
