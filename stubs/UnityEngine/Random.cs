// Stand-in for UnityEngine.Random: a seedable generator, so runs repeat exactly.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random _generator = new System.Random(0);

        public static void InitState(int seed) => _generator = new System.Random(seed);

        /// <summary>A float in [min, max] (both ends included, as Unity's float overload).</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)_generator.NextDouble() * (maxInclusive - minInclusive);

        /// <summary>An int in [min, max); returns min when max is not above it.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? _generator.Next(minInclusive, maxExclusive) : minInclusive;

        public static float value => (float)_generator.NextDouble();

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }
}
