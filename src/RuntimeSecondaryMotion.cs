/*
 * Layers solver-driven secondary motion and skirt clearance over an animated avatar hierarchy.
 * TryCreate checks the bones against an embedded JSON profile and returns null on any mismatch. It
 * checks names, parents, and rest offsets scaled by one measured bone distance. Each Tick
 * optionally poses the skirt from leg positions, then runs the solver on the animated local poses
 * and applies its rotation deltas to the owned bones. A failure disables that feature for the
 * instance and restores the animated rotations.
 */
using System;
using System.IO;
using System.Numerics;
using Newtonsoft.Json;
using UnityEngine;
using Vector3 = System.Numerics.Vector3;
using RP = WKPmxAvatar.RuntimePhysics;

namespace WKPmxAvatar
{
    /// <summary>
    /// Secondary motion driven from the current-frame Animator bone hierarchy,
    /// with skirt clearance against the legs. The solver runs at most once per
    /// frame and resets after skipped frames.
    /// </summary>
    internal sealed class RuntimeSecondaryMotion
    {
        /// <summary>
        /// Loaded on first use and shared by every instance.
        /// </summary>
        private static RP.Profile shared;
        private readonly Transform root;
        private readonly Transform[] bones;
        private readonly Vector3[] positions;
        private readonly System.Numerics.Quaternion[] rotations;
        private readonly UnityEngine.Quaternion[] saved;
        private readonly Action<string> warn;
        /// <summary>
        /// Ratio of the avatar's root-space distance between bones 18 and 14 to the same distance
        /// in the profile rest pose.
        /// </summary>
        private readonly float pmxScale;
        private RP.SecondaryRig solver;
        private readonly RP.SkirtPose skirt;
        private readonly int[] legs;
        /// <summary>
        /// Root lossy scale the current solver was built for.
        /// </summary>
        private float worldScale;
        private bool failed, clearanceFailed, reset = true;
        private int lastFrame = -1;

        /// <summary>
        /// These convert between Unity and System.Numerics types component by component.
        /// </summary>
        private static Vector3 Vec(UnityEngine.Vector3 v) { return new Vector3(v.x, v.y, v.z); }
        private static System.Numerics.Quaternion Quat(UnityEngine.Quaternion q) { return new System.Numerics.Quaternion(q.x, q.y, q.z, q.w); }
        private static UnityEngine.Quaternion Unity(System.Numerics.Quaternion q) { return new UnityEngine.Quaternion(q.X, q.Y, q.Z, q.W); }
        private static RP.Profile Load()
        {
            if (shared != null) return shared;
            // A missing resource throws InvalidDataException; deserialisation errors also
            // propagate to TryCreate's catch.
            using (Stream s = typeof(RuntimeSecondaryMotion).Assembly.GetManifestResourceStream("WKPmxAvatar.PhysicsProfile.json"))
            using (StreamReader r = new StreamReader(s ?? throw new InvalidDataException("Missing physics profile")))
                return shared = JsonConvert.DeserializeObject<RP.Profile>(r.ReadToEnd());
        }

        /// <summary>
        /// Returns null without warning on a structural mismatch and warns only when an exception
        /// occurs.
        /// </summary>
        internal static RuntimeSecondaryMotion TryCreate(
            Transform root, Transform[] bones, Action<string> warn)
        {
            try
            {
                RP.Profile profile = Load();
                if (bones.Length != profile.Names.Length) return null;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] == null || bones[i].name != profile.Names[i] ||
                        bones[i].parent != (profile.Parents[i] < 0 ? root : bones[profile.Parents[i]])) return null;
                // Example: a rest distance of 0.5 and a measured 1.0 give localScale 2.
                float sourceAvatarScale = Vector3.Distance(RP.SecondaryRig.Vec(profile.Rest[18]), RP.SecondaryRig.Vec(profile.Rest[14]));
                float localScale = UnityEngine.Vector3.Distance(root.InverseTransformPoint(bones[18].position), root.InverseTransformPoint(bones[14].position)) / sourceAvatarScale;
                if (!float.IsFinite(localScale) || localScale <= 0f) return null;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (profile.Parents[i] < 0) continue;
                    Vector3 expected = (RP.SecondaryRig.Vec(profile.Rest[i]) - RP.SecondaryRig.Vec(profile.Rest[profile.Parents[i]])) * localScale;
                    // Tolerance grows with scale, about 0.0189 at localScale 1.
                    if (Vector3.Distance(Vec(bones[i].localPosition), expected) > .002f * localScale / .10575f) return null;
                }
                return new RuntimeSecondaryMotion(root, bones, localScale, warn);
            }
            catch (Exception e)
            {
                warn("Secondary motion unavailable; animation retained: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Rotations start at identity. A bone name missing from the profile yields index -1, which
        /// makes ApplyClearance throw and so disables clearance.
        /// </summary>
        private RuntimeSecondaryMotion(Transform root, Transform[] bones, float scale, Action<string> warn)
        {
            this.root = root; this.bones = bones; pmxScale = scale;
            this.warn = warn;
            positions = new Vector3[bones.Length];
            rotations = new System.Numerics.Quaternion[bones.Length];
            saved = new UnityEngine.Quaternion[bones.Length];
            for (int i = 0; i < rotations.Length; i++) rotations[i] = System.Numerics.Quaternion.Identity;
            skirt = new RP.SkirtPose(Load(), scale);
            legs = new[] {Array.IndexOf(Load().Names, "左足"), Array.IndexOf(Load().Names, "左ひざ"), Array.IndexOf(Load().Names, "左足首"),
                Array.IndexOf(Load().Names, "右足"), Array.IndexOf(Load().Names, "右ひざ"), Array.IndexOf(Load().Names, "右足首"), Array.IndexOf(Load().Names, "左つま先"), Array.IndexOf(Load().Names, "右つま先")};
        }

        private void ApplyClearance()
        {
            Transform anchor = bones[14];
            // Leg positions are expressed in bone 14's frame. Boot points are offsets in the two
            // ankle-indexed bones' frames, scaled by pmxScale, with x mirrored between sides.
            Vector3 Leg(int i) { return Vec(anchor.InverseTransformPoint(bones[legs[i]].position)); }
            Vector3 Boot(int leg, float x, float z) { return Vec(anchor.InverseTransformPoint(bones[legs[leg]].TransformPoint(new UnityEngine.Vector3(x * pmxScale, -.55f * pmxScale, z * pmxScale)))); }
            skirt.Evaluate(Leg(0), Leg(1), Leg(2), Leg(3), Leg(4), Leg(5), Boot(2, .1f, .25f), Boot(2, .1f, -.95f), Boot(5, -.1f, .25f), Boot(5, -.1f, -.95f));
            // Overwrites both local position and rotation of each skirt bone with the evaluated
            // pose.
            for (int i = 0; i < skirt.Bones.Length; i++)
            {
                var p = skirt.LocalPositions[i];
                bones[skirt.Bones[i]].localPosition = new UnityEngine.Vector3(p.X, p.Y, p.Z);
                bones[skirt.Bones[i]].localRotation = Unity(skirt.Rotations[i]);
            }
        }

        internal void RequestReset() { reset = true; }
        /// <summary>
        /// Runs in order: non-positive dt, clearance, failure and enabled checks, frame-gap
        /// detection, scale validation, capture, solve, write-back. Clearance runs even after the
        /// solver has failed or while it is disabled.
        /// </summary>
        internal void Tick(float dt, bool enabled, bool clearance = true)
        {
            if (dt <= 0f) { reset = true; solver?.Invalidate(); return; }
            if (clearance && !clearanceFailed)
                try { ApplyClearance(); }
                catch (Exception e) { clearanceFailed = true; warn("Skirt clearance disabled for this avatar; animation retained: " + e.Message); }
            if (failed) return;
            if (!enabled) { reset = true; solver?.Invalidate(); return; }
            int frame = Time.frameCount;
            // Skipping one or more frames forces a solver reset.
            if (lastFrame >= 0 && frame - lastFrame > 1) reset = true;
            lastFrame = frame;
            bool mutated = false;
            try
            {
                var scale = root.lossyScale;
                if (scale.x <= 0 || Mathf.Abs(scale.x - scale.y) > .001f || Mathf.Abs(scale.x - scale.z) > .001f)
                    throw new InvalidOperationException("Secondary motion requires a uniform positive avatar scale");
                // Rebuilding the solver after a scale change also forces a reset.
                if (solver == null || Mathf.Abs(scale.x - worldScale) > .0001f)
                {
                    worldScale = scale.x;
                    solver = new RP.SecondaryRig(Load(), pmxScale * worldScale);
                    reset = true;
                }
                foreach (int i in solver.Required)
                {
                    positions[i] = Vec(bones[i].localPosition);
                    saved[i] = bones[i].localRotation;
                    rotations[i] = Quat(saved[i]);
                }
                // Capture the exact final-frame LocalRotation for every
                // potential child before the first multiplication, so parent
                // frames are never recomposed through an evolving hierarchy.
                mutated = true;
                solver.Tick(dt, positions, rotations, Vec(root.position), Quat(root.rotation), worldScale, reset);
                reset = false;
                // The delta is multiplied on the right, so it acts in the bone's local frame after
                // the animated rotation.
                foreach (int i in solver.Owned) bones[i].localRotation = saved[i] * Unity(solver.Delta[i]);
            }
            catch (Exception e)
            {
                // Restores only after capture, because saved then holds this frame's animated
                // rotations.
                if (mutated)
                    foreach (int i in solver.Owned) if (bones[i] != null) bones[i].localRotation = saved[i];
                failed = true;
                warn("Secondary motion disabled for this avatar; animation retained: " + e.Message);
            }
        }
    }
}
