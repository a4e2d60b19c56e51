/*
 * Turns the chest bone about the pelvis up axis, and the head about the chest up axis, toward a
 * world yaw, then records the resulting twists. Reference axes captured at construction make each
 * bone frame match the model frame with its yaw removed, so twists are measured from that pose.
 * Apply reads the pose already on the bones and keeps smoothed chest and head yaw between calls.
 * Reset makes the next Apply reseed them from the current pose.
 */
using System;
using UnityEngine;

namespace WKPmxAvatar
{
    /// <summary>Turns chest and head toward the look direction and measures the resulting twist.</summary>
    public sealed class NaturalLookPose
    {
        public const float MaxSpineYaw = 40f;
        public const float MaxNeckYaw = 45f;
        private readonly Transform pelvis;
        private readonly Transform chest;
        private readonly Transform head;
        private readonly Quaternion pelvisAxis;
        private readonly Quaternion chestAxis;
        private readonly Quaternion headAxis;
        private bool initialized;
        private float chestYaw;
        private float headYaw;

        public float SpineTwist { get; private set; }
        public float NeckTwist { get; private set; }

        public NaturalLookPose(Transform model, Transform[] bones, float modelYaw)
        {
            pelvis = Array.Find(bones, b => b.name == "腰");
            chest = Array.Find(bones, b => b.name == "上半身");
            head = Array.Find(bones, b => b.name == "頭");
            if (pelvis == null || chest == null || head == null) throw new InvalidOperationException("Look chain missing");
            // Model rotation with its yaw offset removed; each axis maps the bone's current world
            // rotation onto it, so bone.rotation * axis equals this frame in the construction
            // pose.
            Quaternion mecanimFrame = model.rotation * Quaternion.Euler(0f, -modelYaw, 0f);
            pelvisAxis = Quaternion.Inverse(pelvis.rotation) * mecanimFrame;
            chestAxis = Quaternion.Inverse(chest.rotation) * mecanimFrame;
            headAxis = Quaternion.Inverse(head.rotation) * mecanimFrame;
        }

        /// <summary>
        /// Twist about local Y from a swing-twist split, 2·atan2(y, w), wrapped to -180..180; when
        /// y and w are both near zero the twist is undefined and 0 is returned.
        /// </summary>
        private static float Twist(Quaternion q)
        {
            if (q.y * q.y + q.w * q.w <= 1e-8f) return 0f;
            return Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(q.y, q.w) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Yaw of a world direction in a frame's horizontal plane; a direction nearly along the
        /// frame's up axis returns the fallback.
        /// </summary>
        private static float LookInFrame(Quaternion frame, Vector3 look, float fallback)
        {
            Vector3 local = Quaternion.Inverse(frame) * look;
            return local.x * local.x + local.z * local.z > 1e-5f ? Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg : fallback;
        }

        public void Reset() { initialized = false; }

        public void Apply(float look, float speed, float dt, float tracking = 1f)
        {
            // A zero or negative step leaves the bones and the measurements untouched.
            if (dt <= 0f) return;
            Quaternion pelvisFrame = pelvis.rotation * pelvisAxis;
            Quaternion chestFrame = chest.rotation * chestAxis;
            Quaternion headFrame = head.rotation * headAxis;
            float chestCurrent = Twist(Quaternion.Inverse(pelvisFrame) * chestFrame);
            float headCurrent = Twist(Quaternion.Inverse(chestFrame) * headFrame);
            // The first call after construction or Reset starts the smoothed yaw at the animated
            // pose, so tracking eases in without a jump.
            if (!initialized)
            {
                chestYaw = Mathf.Clamp(chestCurrent, -MaxSpineYaw, MaxSpineYaw);
                headYaw = Mathf.Clamp(headCurrent, -MaxNeckYaw, MaxNeckYaw);
                initialized = true;
            }
            Vector3 dir = Quaternion.Euler(0f, look, 0f) * Vector3.forward;
            // Fades tracking out as the pelvis tilts: full while its up axis is within about 41
            // degrees of vertical, none beyond about 84 degrees.
            float upright = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.1f, .75f, Vector3.Dot(pelvisFrame * Vector3.up, Vector3.up)));
            float engage = Mathf.Clamp01(tracking) * upright;
            float chestRelative = LookInFrame(pelvisFrame, dir, chestCurrent);
            // While moving, the chest takes half the look yaw; while standing, only the part
            // beyond a 24-degree dead zone, so looking 30 degrees aside gives 6 standing and 15
            // moving.
            float chestTarget = speed > .2f ? chestRelative * .5f : chestRelative - Mathf.Clamp(chestRelative, -24f, 24f);
            float blendedChest = Mathf.Lerp(Mathf.Clamp(chestCurrent, -MaxSpineYaw, MaxSpineYaw),
                Mathf.Clamp(chestTarget, -MaxSpineYaw, MaxSpineYaw), engage);
            // Chest yaw turns at most 160 degrees per second and stays within ±40.
            chestYaw = Mathf.Clamp(Mathf.MoveTowardsAngle(chestYaw, blendedChest, 160f * dt), -MaxSpineYaw, MaxSpineYaw);
            // Rotates in world space about the pelvis up axis by the gap between the animated and
            // the desired twist.
            chest.rotation = Quaternion.AngleAxis(Mathf.DeltaAngle(chestCurrent, chestYaw), pelvisFrame * Vector3.up) * chest.rotation;

            // The frames are rebuilt because the chest rotation can change the head's world
            // rotation.
            chestFrame = chest.rotation * chestAxis;
            headFrame = head.rotation * headAxis;
            headCurrent = Twist(Quaternion.Inverse(chestFrame) * headFrame);
            // The neck aims at the full look yaw relative to the chest and turns faster, at 220
            // degrees per second.
            float neckTarget = Mathf.Lerp(Mathf.Clamp(headCurrent, -MaxNeckYaw, MaxNeckYaw),
                Mathf.Clamp(LookInFrame(chestFrame, dir, headCurrent), -MaxNeckYaw, MaxNeckYaw), engage);
            headYaw = Mathf.Clamp(Mathf.MoveTowardsAngle(headYaw, neckTarget, 220f * dt), -MaxNeckYaw, MaxNeckYaw);
            head.rotation = Quaternion.AngleAxis(Mathf.DeltaAngle(headCurrent, headYaw), chestFrame * Vector3.up) * head.rotation;
            Measure();
        }

        /// <summary>Measures the current spine and neck twist.</summary>
        public void Measure()
        {
            Quaternion pelvisFrame = pelvis.rotation * pelvisAxis;
            Quaternion chestFrame = chest.rotation * chestAxis;
            Quaternion headFrame = head.rotation * headAxis;
            SpineTwist = Twist(Quaternion.Inverse(pelvisFrame) * chestFrame);
            NeckTwist = Twist(Quaternion.Inverse(chestFrame) * headFrame);
        }
    }
}
