/*
 * Poses a humanoid skeleton after animation, using bones looked up by their PMX names: two-bone IK
 * pulls arms toward contact targets or a relaxed pose, legs spread for one-sided support, and
 * finger curls shape grips. Initialize must run first; it caches bones by name, records rest local
 * poses for the grant pass, and derives each hand's frame, palm normal and grip point in wrist
 * space. ApplyContacts moves hips and spine, solves arms and legs, reapplies inherited bone
 * motion, then limits wrists and curls fingers. The curl methods premultiply world rotations onto
 * the current pose, so repeated calls on an unreset pose compound.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
namespace WKPmxAvatar
{
    [DefaultExecutionOrder(10600)]
    public sealed class ContactSolver : MonoBehaviour
    {
        Transform[] bones;
        Hand left, right;
        Transform leftLeg, leftKnee, leftAnkle, rightLeg, rightKnee, rightAnkle, hips, spine;
        /// <summary>
        /// Local rotations and positions captured in Initialize, indexed like bones; the grant pass
        /// measures deltas from these.
        /// </summary>
        Quaternion[] rest;
        Vector3[] restP;
        /// <summary>
        /// Per-bone grant source index, flag bits (256 rotation, 512 position) and weight, parallel
        /// to bones.
        /// </summary>
        int[] grants, flags;
        float[] weights;
        /// <summary>
        /// Blends advanced by MoveTowards in ApplyContacts; supportLean ranges -1..1, the others
        /// 0..1.
        /// </summary>
        float contactBlend, supportLean, leftFreeBlend, rightFreeBlend;
        public Vector3 LeftPalm => left.Wrist.TransformPoint(left.Grip);
        public Vector3 RightPalm => right.Wrist.TransformPoint(right.Grip);
        /// <summary>
        /// curls[0..3] scale the joint maxima of the four fingers and curls[4] drives the thumb, so
        /// at least five entries are needed. A pinch aims the thumb base at the index tip, and any
        /// other shape aims it at the palm grip point.
        /// </summary>
        public void ApplyItemGrip(bool isLeft, ItemGripProfile profile)
        {
            if (profile == null) return;
            Hand h = isLeft ? left : right;
            Vector3 normal = h.Wrist.TransformDirection(h.Normal);
            Vector3 across = h.Wrist.TransformDirection(Vector3.Cross(h.Frame * Vector3.forward, h.Normal)).normalized;
            for (int f = 0; f < 4; f++)
            {
                for (int j = 0; j < 3; j++)
                {
                    float max = j == 0 ? 58f : j == 1 ? 76f : 45f;
                    h.Fingers[f][j].rotation = Quaternion.AngleAxis(max * profile.curls[f], across) * h.Fingers[f][j].rotation;
                }
            }
            Transform[] thumb = h.Fingers[4];
            Vector3 thumbAim = profile.shape == "pinch" ? Tip(h.Fingers[0]) : h.Wrist.TransformPoint(h.Grip);
            // Slerp from identity takes a fraction of the full swing; at curls[4] = 1 the base
            // turns 85% of the way toward the aim.
            thumb[0].rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(thumb[1].position - thumb[0].position, thumbAim - thumb[0].position), profile.curls[4] * 0.85f) * thumb[0].rotation;
            for (int j = 1; j < 3; j++)
            {
                Vector3 axis = Vector3.Cross(thumb[j].position - thumb[j - 1].position, normal).normalized;
                thumb[j].rotation = Quaternion.AngleAxis(32f * profile.curls[4], axis) * thumb[j].rotation;
            }
        }
        /// <summary>
        /// Extends past the last joint by 65% of the final segment to approximate the fingertip.
        /// </summary>
        static Vector3 Tip(Transform[] fingers) => fingers[2].position + (fingers[2].position - fingers[1].position) * .65f;
        /// <summary>
        /// A pinch uses the midpoint of the index and thumb tips; a null profile or another shape
        /// uses the palm grip point.
        /// </summary>
        public Vector3 ItemContact(bool isLeft, ItemGripProfile profile)
        {
            Hand h = isLeft ? left : right;
            if (profile?.shape == "pinch") return (Tip(h.Fingers[0]) + Tip(h.Fingers[4])) * .5f;
            return h.Wrist.TransformPoint(h.Grip);
        }
        public Quaternion ItemFrame(bool isLeft)
        {
            Hand h = isLeft ? left : right;
            return Quaternion.LookRotation(h.Wrist.TransformDirection(h.Normal), h.Wrist.TransformDirection(h.Frame * Vector3.forward));
        }
        public void ApplyGrip(int leftState, int rightState, bool leftHeld, bool rightHeld)
        {
            // States 2 and 3 or a held flag curl the hand to 0.85, but state 4 blocks the curl
            // even when held.
            if ((leftState == 2 || leftState == 3 || leftHeld) && leftState != 4) Curl(left, .85f);
            if ((rightState == 2 || rightState == 3 || rightHeld) && rightState != 4) Curl(right, .85f);
        }
        /// <summary>
        /// The arrays are stored as given, and all four must share one length. Throws
        /// InvalidOperationException naming the first required bone not found, and always leaves
        /// the component disabled.
        /// </summary>
        public void Initialize(Transform[] target, int[] sources, int[] grantFlags, float[] grantWeights)
        {
            bones = target; grants = sources; flags = grantFlags; weights = grantWeights;
            rest = new Quaternion[bones.Length]; restP = new Vector3[bones.Length];
            Dictionary<string, Transform> map = new Dictionary<string, Transform>();
            Transform find(string name) { if (!map.TryGetValue(name, out Transform t)) throw new InvalidOperationException("Interaction bone missing: " + name); return t; }
            Hand hand(bool isLeft)
            {
                string s = isLeft ? "左" : "右";
                Hand h = new Hand { Upper = find(s + "腕"), Lower = find(s + "ひじ"), Wrist = find(s + "手首"), Left = isLeft };
                h.Fingers = new[]
                {
                    new[]{find(s+"人指１"),find(s+"人指２"),find(s+"人指３")},
                    new[]{find(s+"中指１"),find(s+"中指２"),find(s+"中指３")},
                    new[]{find(s+"薬指１"),find(s+"薬指２"),find(s+"薬指３")},
                    new[]{find(s+"小指１"),find(s+"小指２"),find(s+"小指３")},
                    new[]{find(s+"親指０"),find(s+"親指１"),find(s+"親指２")}
                };
                // In wrist space, forward runs from the wrist to the middle finger base, and the
                // index-to-little direction, made perpendicular to it, is up.
                Vector3 along = h.Wrist.InverseTransformDirection(h.Fingers[1][0].position - h.Wrist.position).normalized;
                Vector3 across = h.Wrist.InverseTransformDirection(h.Fingers[3][0].position - h.Fingers[0][0].position).normalized;
                across = Vector3.ProjectOnPlane(across, along).normalized;
                h.Frame = Quaternion.LookRotation(along, across);
                // The cross product flips handedness between mirrored hands, hence the sign change
                // for the right hand.
                h.Normal = Vector3.Cross(along, across).normalized * (isLeft ? 1 : -1);
                Vector3 middle = h.Wrist.InverseTransformPoint(h.Fingers[1][0].position);
                // Grip lies 78% of the way to the middle finger base, offset along the normal by
                // 28% of that distance: a base 0.08 away gives 0.0624 forward plus 0.0224 along
                // the normal.
                h.Grip = middle * .78f + h.Normal * (middle.magnitude * .28f);
                h.Middle = middle; h.RestGrip = h.Grip; return h;
            }
            // The map is filled before hand() runs; a later bone with a duplicate name replaces an
            // earlier one.
            for (int i = 0; i < bones.Length; i++) { map[bones[i].name] = bones[i]; rest[i] = bones[i].localRotation; restP[i] = bones[i].localPosition; }
            left = hand(true); right = hand(false);
            hips = find("腰"); spine = find("上半身");
            leftLeg = find("左足"); leftKnee = find("左ひざ"); leftAnkle = find("左足首");
            rightLeg = find("右足"); rightKnee = find("右ひざ"); rightAnkle = find("右足首");
            enabled = false;
        }
        /// <summary>
        /// Uses the law of cosines to rotate a and b so c reaches target, bending toward pole while
        /// keeping c's world rotation. Near-zero segments or a target at a leave the pose
        /// unchanged.
        /// </summary>
        public static void Solve(Transform a, Transform b, Transform c, Vector3 target, Vector3 pole)
        {
            float l0 = Vector3.Distance(a.position, b.position), l1 = Vector3.Distance(b.position, c.position);
            Vector3 delta = target - a.position;
            if (l0 < 0.0001f || l1 < 0.0001f || delta.sqrMagnitude < 1e-8f) return;
            // Unreachable targets stop 0.001 short of full extension, and targets that are too
            // close stop just outside full fold.
            float d = Mathf.Clamp(delta.magnitude, Mathf.Abs(l0 - l1) + .001f, l0 + l1 - .001f);
            Vector3 dir = delta.normalized;
            Vector3 pl = Vector3.ProjectOnPlane(pole, dir).normalized;
            // If the pole is nearly parallel to the reach axis, world right and then world forward
            // serve as the bend direction.
            if (pl.sqrMagnitude < .01f) pl = Vector3.ProjectOnPlane(Vector3.right, dir).normalized;
            if (pl.sqrMagnitude < .01f) pl = Vector3.ProjectOnPlane(Vector3.forward, dir).normalized;
            // x is the distance along dir to the foot of b's perpendicular; with l0 = l1 = d = 1,
            // x = 0.5 and b sits 0.866 off the axis.
            float x = (l0 * l0 - l1 * l1 + d * d) / (2f * d);
            Vector3 elbow = a.position + dir * x + pl * Mathf.Sqrt(Mathf.Max(0f, l0 * l0 - x * x));
            // Rotating a and b would carry c along, so its world rotation is restored afterward.
            Quaternion cr = c.rotation;
            a.rotation = Quaternion.FromToRotation(b.position - a.position, elbow - a.position) * a.rotation;
            // Aims b at the clamped point a + dir·d, which is the target whenever it is reachable.
            b.rotation = Quaternion.FromToRotation(c.position - b.position, a.position + dir * d - b.position) * b.rotation;
            c.rotation = cr;
        }
        void Curl(Hand h, float amount)
        {
            Vector3 normal = h.Wrist.TransformDirection(h.Normal);
            Vector3 across = h.Wrist.TransformDirection(Vector3.Cross(h.Frame * Vector3.forward, h.Normal)).normalized;
            for (int f = 0; f < 4; f++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Transform b = h.Fingers[f][j];
                    // Finger joint maxima of 58°, 76° and 45°; at 0.85 the bends are about 49°,
                    // 65° and 38°.
                    float max = j == 0 ? 58f : j == 1 ? 76f : 45f;
                    float angle = max * amount;
                    b.rotation = Quaternion.AngleAxis(angle, across) * b.rotation;
                }
            }
            Transform[] thumb = h.Fingers[4];
            Vector3 thumbTarget = h.Wrist.TransformPoint(h.Grip) - thumb[0].position;
            // The thumb base turns toward the grip point by 72% of amount, and the two outer
            // joints bend 32° times amount.
            thumb[0].rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(thumb[1].position - thumb[0].position, thumbTarget), amount * .72f) * thumb[0].rotation;
            for (int j = 1; j < 3; j++)
            {
                Vector3 axis = Vector3.Cross(thumb[j].position - thumb[j - 1].position, normal).normalized;
                thumb[j].rotation = Quaternion.AngleAxis(32f * amount, axis) * thumb[j].rotation;
            }
        }
        /// <summary>
        /// Frame maps wrist-local finger axes, so its inverse yields a wrist rotation whose fingers
        /// point along forward and whose across axis lies along across.
        /// </summary>
        Quaternion WristRotation(Hand h, Vector3 forward, Vector3 across) => Quaternion.LookRotation(forward, across) * Quaternion.Inverse(h.Frame);
        /// <summary>
        /// Applies the smallest correction that keeps the finger direction within 55° of the
        /// forearm direction.
        /// </summary>
        Quaternion LimitWrist(Hand h, Quaternion desired)
        {
            Vector3 dir = (h.Wrist.position - h.Lower.position).normalized;
            Vector3 fi = desired * (h.Frame * Vector3.forward);
            Vector3 limited = Vector3.RotateTowards(dir, fi, 55f * Mathf.Deg2Rad, 0f);
            return Quaternion.FromToRotation(fi, limited) * desired;
        }
        void Arm(Hand h, Vector3 contact, Quaternion wrist, Vector3 forward, Vector3 side)
        {
            // Four passes are needed because the wrist limit depends on the forearm, which each
            // solve moves. The pole points back and outward toward the hand's own side.
            for (int i = 0; i < 4; i++)
            {
                // The wrist position that puts the grip point on contact under this wrist rotation
                // (the rotation only, without scale).
                Vector3 elbowTarget = contact - wrist * h.Grip;
                Solve(h.Upper, h.Lower, h.Wrist, elbowTarget, -forward + side * (h.Left ? -.55f : .55f));
                wrist = LimitWrist(h, wrist);
                h.Wrist.rotation = wrist;
            }
        }
        /// <summary>
        /// Visits bones in index order: a flagged bone copies its source's rotation change from
        /// rest, scaled by weight through unclamped slerp, and its position change scaled linearly.
        /// Sources out of range are skipped, and a source later in the array is read before it is
        /// updated.
        /// </summary>
        void ApplyGrants()
        {
            if (grants == null) return;
            for (int i = 0; i < bones.Length; i++)
            {
                int s = grants[i]; if (s < 0 || s >= bones.Length) continue;
                if ((flags[i] & 256) != 0) bones[i].localRotation = rest[i] * Quaternion.SlerpUnclamped(Quaternion.identity, Quaternion.Inverse(rest[s]) * bones[s].localRotation, weights[i]);
                if ((flags[i] & 512) != 0) bones[i].localPosition = restP[i] + (bones[s].localPosition - restP[s]) * weights[i];
            }
        }
        public void RefreshGrants() => ApplyGrants();
        public void ApplyContacts(float dt, Transform leftTarget, Transform rightTarget, bool leftActive, bool rightActive, float risingSpeed, Vector3 forward)
        {
            bool any = leftActive || rightActive;
            // Blends ramp at 7 per second (6 for supportLean), so a contact fades fully in or out
            // in about 0.14 s; negative dt counts as zero.
            contactBlend = Mathf.MoveTowards(contactBlend, any ? 1f : 0f, Mathf.Max(0f, dt) * 7f);
            // -1 when only the left contact is active, +1 when only the right is, and 0 otherwise.
            supportLean = Mathf.MoveTowards(supportLean, leftActive == rightActive ? 0f : leftActive ? -1f : 1f, Mathf.Max(0f, dt) * 6f);
            leftFreeBlend = Mathf.MoveTowards(leftFreeBlend, any && !leftActive ? 1f : 0f, Mathf.Max(0f, dt) * 7f);
            rightFreeBlend = Mathf.MoveTowards(rightFreeBlend, any && !rightActive ? 1f : 0f, Mathf.Max(0f, dt) * 7f);
            // Without contacts nothing is posed; the blends still move toward zero.
            if (!any) return;
            // The horizontal right of forward: +Z gives +X.
            Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
            void freeHand(Hand h, float weight)
            {
                if (weight <= 0f) return;
                // The relaxed point lies below, ahead of and outside the shoulder; weight blends
                // toward it from the current grip position.
                Vector3 rest = h.Upper.position - Vector3.up * .16f + forward * .2f + side * (h.Left ? -.23f : .23f);
                Quaternion restWrist = WristRotation(h, (forward + Vector3.up * .3f).normalized, side * (h.Left ? -1f : 1f));
                Vector3 freeContact = Vector3.Lerp(h.Wrist.TransformPoint(h.Grip), rest, weight);
                Quaternion freeWrist = Quaternion.Slerp(h.Wrist.rotation, restWrist, weight);
                Arm(h, freeContact, freeWrist, forward, side);
            }
            // risingSpeed 1 lifts the hips 0.045 (capped at 0.09, never lowered) and pitches the
            // spine 5° within -3°..10°.
            hips.position += Vector3.up * Mathf.Clamp(risingSpeed * .045f, 0f, .09f) * contactBlend;
            spine.rotation = Quaternion.AngleAxis(Mathf.Clamp(risingSpeed * 5f, -3f, 10f) * contactBlend, side) * spine.rotation;
            // One-sided support shifts the hips 0.055 toward the supporting side, rolls the spine
            // 9° and twists it 16°.
            hips.position += side * (supportLean * .055f);
            spine.rotation = Quaternion.AngleAxis(-supportLean * 9f, forward) * Quaternion.AngleAxis(supportLean * 16f, Vector3.up) * spine.rotation;
            freeHand(left, leftFreeBlend); freeHand(right, rightFreeBlend);
            Quaternion lr, rr;
            if (leftActive && leftTarget != null)
            {
                // Fingers point upward with the across axis mirrored between hands; the grip point
                // and wrist both blend from the current pose by contactBlend.
                Quaternion lwr = WristRotation(left, Vector3.up, -side);
                Arm(left, Vector3.Lerp(left.Wrist.TransformPoint(left.Grip), leftTarget.position, contactBlend), Quaternion.Slerp(left.Wrist.rotation, lwr, contactBlend), forward, side);
            }
            if (rightActive && rightTarget != null)
            {
                Quaternion rwr = WristRotation(right, Vector3.up, side);
                Arm(right, Vector3.Lerp(right.Wrist.TransformPoint(right.Grip), rightTarget.position, contactBlend), Quaternion.Slerp(right.Wrist.rotation, rwr, contactBlend), forward, side);
            }
            if (Mathf.Abs(supportLean) > .01f)
            {
                float step = Mathf.Abs(supportLean); bool pullLeft = supportLean < 0;
                // The supporting side's foot goes 0.76 down and 0.1 forward from its hip bone, the
                // other foot 0.53 down and 0.25 forward, each lerped from the current ankle by the
                // lean strength.
                Vector3 lp = leftLeg.position - Vector3.up * (pullLeft ? .76f : .53f) + forward * (pullLeft ? .1f : .25f) - side * .08f;
                Vector3 rp = rightLeg.position - Vector3.up * (pullLeft ? .53f : .76f) + forward * (pullLeft ? .25f : .1f) + side * .08f;
                Solve(leftLeg, leftKnee, leftAnkle, Vector3.Lerp(leftAnkle.position, lp, step), forward);
                Solve(rightLeg, rightKnee, rightAnkle, Vector3.Lerp(rightAnkle.position, rp, step), forward);
            }
            // Saved before the grant pass and restored after, so inherited rotations do not
            // override the IK wrists.
            lr = left.Wrist.rotation; rr = right.Wrist.rotation;
            ApplyGrants();
            // Contact hands curl up to 0.55 and free hands up to 0.12, after each wrist is limited
            // again against its possibly moved forearm.
            if (leftActive) { left.Wrist.rotation = LimitWrist(left, lr); Curl(left, .55f * contactBlend); }
            if (rightActive) { right.Wrist.rotation = LimitWrist(right, rr); Curl(right, .55f * contactBlend); }
            if (!leftActive) { left.Wrist.rotation = LimitWrist(left, lr); Curl(left, .12f * leftFreeBlend); }
            if (!rightActive) { right.Wrist.rotation = LimitWrist(right, rr); Curl(right, .12f * rightFreeBlend); }
        }
        /// <summary>
        /// Fingers lists index, middle, ring, little and then thumb, three joints each; the vectors
        /// are in wrist-local space.
        /// </summary>
        sealed class Hand { public Transform Upper, Lower, Wrist; public Transform[][] Fingers; public Quaternion Frame; public Vector3 Grip, RestGrip, Middle, Normal; public bool Left; }
    }
}
