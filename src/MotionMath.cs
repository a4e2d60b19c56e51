/*
 * Angle helpers in degrees: Delta gives the signed shortest turn between two headings, and
 * BodyHeading uses it to steer a body toward its travel direction while moving, or to let it trail
 * the look direction past a dead zone while standing.
 */
using System;

namespace WKPmxAvatar
{
    public static class MotionMath
    {
        public static float Delta(float from, float to)
        {
            // C# % keeps the sign of the dividend, so d lies in (-360, 360) before wrapping; from
            // 170 to -170 gives -340, then 20.
            float d = (to - from) % 360f;
            if (d > 180) d -= 360;
            if (d < -180) d += 360;
            return d;
        }
        public static float BodyHeading(float current, float look, float travel, float speed, float threshold)
        {
            if (speed > .2f)
            {
                float error = Delta(look, travel);
                // More than 110 degrees off means moving backwards, so the body follows the
                // reversed travel direction instead.
                if (Math.Abs(error) > 110f) error = Delta(look, travel + 180f);
                return look + Math.Max(-65f, Math.Min(65f, error));
            }
            float d = Delta(current, look);
            return current + Math.Sign(d) * Math.Max(0, Math.Abs(d) - threshold);
        }
    }
}
