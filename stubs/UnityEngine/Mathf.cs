// Stand-in for Unity's Mathf (not Unity): plain float maths the client calls.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Ceil(float v) => (float)Math.Ceiling(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static float Floor(float v) => (float)Math.Floor(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Tan(float v) => (float)Math.Tan(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Pow(float v, float p) => (float)Math.Pow(v, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        /// <summary>
        /// An empty array throws here; Unity's returns 0.
        /// </summary>
        public static float Min(params float[] values) { float m = values[0]; foreach (float v in values) m = Min(m, v); return m; }
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0, length);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3 - 2 * t); return from + (to - from) * t; }

        /// <summary>Smooth value noise on a unit lattice, in 0..1; deterministic for the same inputs.</summary>
        public static float PerlinNoise(float x, float y)
        {
            // The gradients come from this stub's own hash, so values differ from Unity's
            // PerlinNoise for the same inputs, and the result is clamped to 0..1.
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0, u = fx * fx * (3 - 2 * fx), v = fy * fy * (3 - 2 * fy);
            float Gradient(int gx, int gy, float dx, float dy)
            {
                uint h = (uint)(gx * 374761393 + gy * 668265263); h = (h ^ (h >> 13)) * 1274126177; h ^= h >> 16;
                float angle = (h & 1023) / 1024f * 2 * PI;
                return Cos(angle) * dx + Sin(angle) * dy;
            }
            float a = Gradient(x0, y0, fx, fy), b = Gradient(x0 + 1, y0, fx - 1, fy), c = Gradient(x0, y0 + 1, fx, fy - 1), d = Gradient(x0 + 1, y0 + 1, fx - 1, fy - 1);
            return Clamp01(LerpUnclamped(LerpUnclamped(a, b, u), LerpUnclamped(c, d, u), v) * .7071f + .5f);
        }
    }
}
