// Stand-in for members that the game's runtime has and net48 lacks: the .NET Standard 2.1 surface
// of Unity's Mono (MathF, float.IsFinite, Math.Clamp, Dictionary.Remove with out) and the HarmonyX
// member that BepInEx ships (Harmony.UnpatchSelf). Each forwards to the real computation.
using System.Collections.Generic;

namespace System
{
    public static class MathF
    {
        public const float PI = (float)Math.PI;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Acos(float v) => (float)Math.Acos(v);
        public static float Asin(float v) => (float)Math.Asin(v);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float Pow(float v, float p) => (float)Math.Pow(v, p);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Floor(float v) => (float)Math.Floor(v);
        public static float Round(float v) => (float)Math.Round(v);
        public static float Sign(float v) => Math.Sign(v);
    }

    public static class NetStandardMembers
    {
        extension(float)
        {
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }
        extension(Math)
        {
            public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
            public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        }
        public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey key, out TValue value) =>
            d.TryGetValue(key, out value) && d.Remove(key);
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
