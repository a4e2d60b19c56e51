/*
 * Poses a skirt procedurally from leg and foot positions instead of simulating it. The constructor
 * locates a 10-row by 16-column grid of bones by name. It records rest offsets, and per column the
 * root (row 0), hinge (row 3) and end (row 9) positions. These are measured from Rest entry 14 and
 * used for rest angles. Evaluate tilts the skirt toward the average thigh direction and samples
 * legs and feet as spheres. It finds how far each column must open to clear them, spreads that
 * around the ring, and applies a drape term weighted by PoseDrapeKeys. It writes rotations for row
 * 0 and the hinge row only; the rest stay identity.
 */
using System;
using System.Numerics;

namespace WKPmxAvatar.RuntimePhysics
{
    public sealed class SkirtPose
    {
        private const int HingeRow = 3;
        private readonly float scale;
        /// <summary>
        /// Per-column values, one entry for each of the 16 columns.
        /// </summary>
        private readonly Vector3[] roots = new Vector3[16];
        private readonly Vector3[] directions = new Vector3[16];
        private readonly Vector3[] ends = new Vector3[16];
        private readonly Vector3[] hinges = new Vector3[16];
        private readonly float[] hingeBaseAngles = new float[16];
        private readonly float[] inward = new float[16];
        private readonly float[] baseAngles = new float[16];
        private readonly float[] raw = new float[16];
        /// <summary>
        /// 42 sample spheres: six leg and foot segments of seven samples each.
        /// </summary>
        private readonly Vector3[] spheres = new Vector3[42];
        private readonly float[] radii = new float[42];
        /// <summary>
        /// Indexed row*16+column.
        /// </summary>
        public readonly int[] Bones = new int[160];
        public readonly Vector3[] LocalPositions = new Vector3[160];
        public readonly Quaternion[] Rotations = new Quaternion[160];
        public readonly float[] Angles = new float[16];

        public SkirtPose(Profile p, float pmxScale)
        {
            scale = pmxScale;
            Vector3 rootCenter = SecondaryRig.Vec(p.Rest[14]);
            for (int r = 0; r < 10; r++)
            {
                for (int c = 0; c < 16; c++)
                {
                    int i = r * 16 + c;
                    // A missing name gives -1, and the Rest lookup below then throws.
                    int b = Array.IndexOf(p.Names, "スカート_" + r + "_" + c);
                    Bones[i] = b;
                    LocalPositions[i] = (SecondaryRig.Vec(p.Rest[b]) - SecondaryRig.Vec(p.Rest[p.Parents[b]])) * scale;
                    Rotations[i] = Quaternion.Identity;
                    if (r == 0)
                    {
                        roots[c] = (SecondaryRig.Vec(p.Rest[b]) - rootCenter) * scale;
                    }
                    if (r == 9)
                    {
                        ends[c] = (SecondaryRig.Vec(p.Rest[b]) - rootCenter) * scale;
                    }
                }
            }
            for (int c = 0; c < 16; c++)
            {
                Vector3 d = ends[c] - roots[c];
                // Horizontal direction of the column, and its rest angle from straight down. For
                // example, d=(1,−1,0) gives atan2(1,1)=45°.
                directions[c] = Vector3.Normalize(new Vector3(d.X, 0f, d.Z));
                baseAngles[c] = MathF.Atan2(new Vector2(d.X, d.Z).Length(), -d.Y);
                // Row 3 hinge; its base angle is signed within the column's vertical plane.
                hinges[c] = (SecondaryRig.Vec(p.Rest[Bones[48 + c]]) - rootCenter) * scale;
                Vector3 hd = ends[c] - hinges[c];
                hingeBaseAngles[c] = MathF.Atan2(Vector3.Dot(hd, directions[c]), -hd.Y);
            }
        }

        public void Evaluate(Vector3 lh, Vector3 lk, Vector3 la, Vector3 rh,
            Vector3 rk, Vector3 ra, Vector3 lHeel, Vector3 lToe,
            Vector3 rHeel, Vector3 rToe)
        {
            // Coordinates must be finite, and both thighs must have nonzero length.
            if (!Finite(lh) || !Finite(lk) || !Finite(la) || !Finite(rh) || !Finite(rk) || !Finite(ra) || !Finite(lHeel) || !Finite(lToe) || !Finite(rHeel) || !Finite(rToe) ||
                (lk - lh).LengthSquared() < 1e-10f || (rk - rh).LengthSquared() < 1e-10f)
            {
                throw new ArgumentException("Invalid leg pose");
            }
            Vector3 normal = Vector3.Normalize(lk - lh) + Vector3.Normalize(rk - rh);
            // Thighs pointing in opposite directions sum to nearly zero, which falls back to
            // straight down.
            Vector3 target = normal.LengthSquared() < 1e-8f ? -Vector3.UnitY : Vector3.Normalize(normal);
            Vector3 axis = Vector3.Cross(-Vector3.UnitY, target);
            // The skirt tilts 45% of the thighs' deviation from down, capped at 0.70 rad. Thighs
            // 90° forward give 1.571×0.45≈0.707, so 0.70 is used.
            float angle = MathF.Acos(Math.Clamp(Vector3.Dot(-Vector3.UnitY, target), -1f, 1f)) * 0.45f;
            Quaternion root = axis.LengthSquared() < 1e-8f
                ? Quaternion.Identity
                : Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), Math.Min(angle, 0.70f));
            // Spheres are moved into the tilted skirt's frame so contact is measured against the
            // tilted columns.
            Quaternion inverse = Quaternion.Inverse(root);
            int n = 0;
            // Radii in PMX units: thighs 0.9, shins 0.75 and feet 1.03. Six calls fill all 42
            // spheres.
            Add(lh, lk, 0.9f * scale, ref n); Add(lk, la, 0.75f * scale, ref n);
            Add(rh, rk, 0.9f * scale, ref n); Add(rk, ra, 0.75f * scale, ref n);
            Add(lHeel, lToe, 1.03f * scale, ref n); Add(rHeel, rToe, 1.03f * scale, ref n);
            for (int i = 0; i < n; i++)
            {
                spheres[i] = Vector3.Transform(spheres[i], inverse);
            }
            for (int c = 0; c < 16; c++)
            {
                // The opening needed to clear the legs, clamped to 0–1.10 rad.
                raw[c] = Math.Clamp(ContactAngle(c, Vector3.Transform(roots[c], inverse), Vector3.Distance(ends[c], roots[c]), baseAngles[c], 0f), 0f, 1.10f);
            }
            Vector3 leftDown = Vector3.Normalize(lk - lh), rightDown = Vector3.Normalize(rk - rh);
            // 0 while the higher ankle is at or above −4.3 PMX units, rising smoothly to 1 at
            // −5.3.
            float boardBottom = Smooth((-4.3f * scale - Math.Max(la.Y, ra.Y)) / scale);
            float poseDrape = PoseDrapeKeys.Weight(lk - lh, la - lh, rk - rh, ra - rh, scale) * boardBottom;
            for (int c = 0; c < 16; c++)
            {
                // Drape grows as either thigh points along this column. A dot product of 0.10
                // gives 0 and 0.75 gives full drape.
                float drape = Smooth((Math.Max(Vector3.Dot(leftDown, directions[c]), Vector3.Dot(rightDown, directions[c])) - 0.10f) / 0.65f) * poseDrape;
                float value = RingMaximum(raw, c, 0.12f) - 0.07f * drape;
                Angles[c] = value;
                // Rotating about (−Y)×direction swings a positive angle from straight down toward
                // the column's outward direction.
                Quaternion local = Quaternion.CreateFromAxisAngle(Vector3.Cross(-Vector3.UnitY, directions[c]), value);
                Rotations[c] = Quaternion.Normalize(root * local);
                // The hinge may fold back by up to 0.4 rad times the drape.
                float hingeAngle = 0.4f * drape;
                Vector3 rotatedTube = Vector3.Transform(roots[c], inverse)
                    + Vector3.Transform(hinges[c] - roots[c], local);
                float hingeContact = ContactAngle(c, rotatedTube,
                    Vector3.Distance(ends[c], hinges[c]), hingeBaseAngles[c], value - hingeAngle);
                // Inward fold is limited to between −hingeAngle and 0.
                inward[c] = Math.Clamp(hingeContact - value, -hingeAngle, 0f);
            }
            for (int c = 0; c < 16; c++)
            {
                // Hinge-row rotations (row 3 = index 48+c), spread around the ring like the root
                // angles.
                Rotations[48 + c] = Quaternion.CreateFromAxisAngle(
                    Vector3.Cross(-Vector3.UnitY, directions[c]), RingMaximum(inward, c, 0.12f));
            }
        }

        /// <summary>
        /// For each sphere near the column's vertical plane, finds the angle beyond restAngle a
        /// tube of radius 0.4 must open to pass it. The result fades out smoothly over margin, both
        /// sideways and past the column's reach. Returns at least minimum.
        /// </summary>
        private float ContactAngle(int c, Vector3 origin, float length, float restAngle, float minimum)
        {
            float answer = minimum;
            Vector3 dir = directions[c], across = Vector3.Cross(-Vector3.UnitY, dir);
            for (int i = 0; i < spheres.Length; i++)
            {
                Vector3 q = spheres[i] - origin;
                // Distance of the sphere centre from the column's plane.
                float side = Math.Abs(Vector3.Dot(q, across));
                float capsuleRadius = radii[i] + 0.08f * scale;
                float tubeRadius = 0.4f * scale, margin = 0.6f * scale;
                if (side > capsuleRadius + tubeRadius + margin)
                {
                    continue;
                }
                // Effective sphere radius at that offset; full capsuleRadius while side is within
                // tubeRadius.
                float reach = MathF.Sqrt(Math.Max(0f, capsuleRadius * capsuleRadius - MathF.Pow(Math.Max(0f, side - tubeRadius), 2f)));
                float along = Vector3.Dot(q, dir), down = -q.Y, radial = MathF.Sqrt(along * along + down * down);
                // Skips spheres at or above the origin, out of reach, or at the origin itself.
                if (down <= 0.0f || radial > length + reach + margin || radial < 0.000001f)
                {
                    continue;
                }
                // Angle of the sphere centre from vertical plus the tangent angle. For example, a
                // sphere straight below at radial 2 with reach 1 gives 0+30°, minus restAngle.
                float value = MathF.Atan2(along, down) + MathF.Asin(Math.Clamp(reach / radial, 0f, 1f)) - restAngle;
                float horizontal = Smooth((capsuleRadius + tubeRadius + margin - side) / margin);
                float vertical = Smooth((length + reach + margin - radial) / margin);
                value = minimum + (value - minimum) * horizontal * vertical;
                answer = Math.Max(answer, value);
            }
            return answer;
        }

        /// <summary>
        /// Each column takes the largest neighbour value minus slope per step of ring distance,
        /// wrapping at 16. With values[0]=1 and slope 0.12, column 2 gets at least 0.76 and column
        /// 15 at least 0.88.
        /// </summary>
        private static float RingMaximum(float[] values, int c, float slope)
        {
            float maximum = values[c];
            for (int s = 0; s < 16; s++)
            {
                int distance = Math.Min(Math.Abs(s - c), 16 - Math.Abs(s - c));
                maximum = Math.Max(maximum, values[s] - distance * slope);
            }
            return maximum;
        }

        /// <summary>
        /// Seven evenly spaced samples, endpoints included; n advances by 7.
        /// </summary>
        private void Add(Vector3 a, Vector3 b, float radius, ref int n)
        { for (int j = 0; j < 7; j++)
            { spheres[n] = Vector3.Lerp(a, b, j / 6f); radii[n++] = radius; } }
        /// <summary>
        /// Smoothstep on the clamped input: 0 and 1 stay fixed, and 0.5 maps to 0.5.
        /// </summary>
        private static float Smooth(float value)
        {
            float x = Math.Clamp(value, 0f, 1f);
            return x * x * (3 - 2 * x);
        }
        private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }

    internal static class PoseDrapeKeys
    {
        private struct Key
        {
            public Vector3 LeftKnee;
            public Vector3 LeftFoot;
            public Vector3 RightKnee;
            public Vector3 RightFoot;
            public float Radius;
            public Key(Vector3 lk, Vector3 lf, Vector3 rk, Vector3 rf, float radius)
            {
                LeftKnee = lk;
                LeftFoot = lf;
                RightKnee = rk;
                RightFoot = rf;
                Radius = radius;
            }
        }

        private static readonly Key[] Keys =
        {
            new Key(new Vector3(0.4579671f,-3.5081234f,-2.73964f),new Vector3(0.59528f,-7.3819656f,-0.5744711f),new Vector3(-0.0025369f,-3.61006f,-2.6438158f),new Vector3(-0.2948091f,-7.4223676f,-0.3867472f),2.0f),
            new Key(new Vector3(0.0025369f,-3.61006f,-2.6438158f),new Vector3(0.2948091f,-7.4223676f,-0.3867472f),new Vector3(-0.4579671f,-3.5081234f,-2.73964f),new Vector3(-0.59528f,-7.3819656f,-0.5744711f),2.0f),
            new Key(new Vector3(0.2390194f,-4.4607024f,0.2593954f),new Vector3(0.4047299f,-7.9118066f,3.0479212f),new Vector3(0.5588123f,-2.585497f,-3.6090496f),new Vector3(0.9587534f,-7.0062957f,-3.7093563f),2.0f),
            new Key(new Vector3(0.1861370f,-4.4589124f,0.3251826f),new Vector3(0.4368890f,-7.8382690f,3.1940744f),new Vector3(0.1980288f,-0.0430340f,-4.4700375f),new Vector3(0.6854685f,-4.2729090f,-5.7286215f),1.2872511f),
            new Key(new Vector3(-0.1980288f,-0.0430340f,-4.4700375f),new Vector3(-0.6854685f,-4.2729090f,-5.7286215f),new Vector3(-0.1861370f,-4.4589124f,0.3251826f),new Vector3(-0.4368890f,-7.8382690f,3.1940744f),1.287264f)
        };

        /// <summary>
        /// Inputs are divided by scale to return to PMX units. Each key's error is the worst
        /// squared knee or foot distance over both legs. That error is turned into 1−error/radius²
        /// and smoothstepped, and the best key wins. A worst distance of 1 with radius 2 gives
        /// 0.75, then 0.84375.
        /// </summary>
        internal static float Weight(Vector3 leftKnee, Vector3 leftFoot, Vector3 rightKnee, Vector3 rightFoot, float scale)
        {
            leftKnee /= scale;leftFoot /= scale;rightKnee /= scale;rightFoot /= scale;float result = 0f;
            foreach (Key key in Keys)
            {
                float leftError = Math.Max(Vector3.DistanceSquared(leftKnee, key.LeftKnee), Vector3.DistanceSquared(leftFoot, key.LeftFoot));
                float rightError = Math.Max(Vector3.DistanceSquared(rightKnee, key.RightKnee), Vector3.DistanceSquared(rightFoot, key.RightFoot));
                float pose = Math.Max(0f, 1f - Math.Max(leftError, rightError) / (key.Radius * key.Radius));
                result = Math.Max(result, pose * pose * (3f - 2f * pose));
            }
            return result;
        }
    }
}
