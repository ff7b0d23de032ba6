// Stand-in for UnityEngine.Random (Unity engine host): the engine's shared random source.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random source = new();

        public static float value => (float)source.NextDouble();

        // Both ends inclusive for floats, as in Unity.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * (float)(source.Next(0x1000001) / (double)0x1000000);

        // max is exclusive for ints; an empty range gives min.
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? source.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector3 onUnitSphere
        {
            get
            {
                // Uniform on the sphere: uniform height and uniform longitude.
                float z = Range(-1f, 1f);
                float angle = (float)(source.NextDouble() * 2.0 * Math.PI);
                float r = (float)Math.Sqrt(1f - z * z);
                return new(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), z);
            }
        }

        // Uniform over all orientations (Shoemake's subgroup method).
        public static Quaternion rotation
        {
            get
            {
                double u = source.NextDouble(), a = source.NextDouble() * 2.0 * Math.PI, b = source.NextDouble() * 2.0 * Math.PI;
                double p = Math.Sqrt(1.0 - u), q = Math.Sqrt(u);
                return new((float)(p * Math.Sin(a)), (float)(p * Math.Cos(a)), (float)(q * Math.Sin(b)), (float)(q * Math.Cos(b)));
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(source.NextDouble());
    }
}
