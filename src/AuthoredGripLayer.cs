/*
 * Drives the 15 finger joints of each hand toward authored grip poses chosen by item name, and
 * reports where the held item should sit. The constructor finds the wrist, elbow and joints by
 * bone name, scales each authored pose to this rig and checks its bind positions. Each Tick first
 * undoes what the previous tick wrote, then advances a per-hand state machine (Idle, Entering,
 * Holding, Releasing) and writes blended rotations, while a separate blend limits how far the
 * wrist bends from the forearm. ItemPose and AssemblyPose read the current request and wrist
 * transform, so they reflect the latest Tick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WKPmxAvatar
{
    public sealed class AuthoredGripLayer
    {
        /// <summary>
        /// phase and wristBlend advance by dt divided by these values, so at a dt of 0.04 an enter
        /// takes 4 ticks and a release 5 (0.18 / 0.04 = 4.5).
        /// </summary>
        public const float EnterSeconds = .16f, ExitSeconds = .18f;
        enum State { Idle, Entering, Holding, Releasing }
        sealed class Pose
        {
            public AcceptedGripDefinition definition; public AcceptedHandDefinition hand;
            public AuthoredAssemblyGrip assembly; public AuthoredAssemblyHand assemblyHand;
            /// <summary>
            /// target holds the authored joint rotations, and ratio is this rig's palm span divided
            /// by the authored one, applied to bind and item offsets.
            /// </summary>
            public Quaternion[] target; public float ratio;
        }
        sealed class Hand
        {
            public Transform wrist, elbow; public Vector3 restForward;
            /// <summary>
            /// Restore uses wristBefore and wristWritten to undo the wrist correction; wristBlend
            /// moves toward 1 while a pose is requested and toward 0 otherwise.
            /// </summary>
            public Quaternion wristBefore, wristWritten; public bool ownsWrist; public float wristBlend;
            /// <summary>
            /// before holds the rotations found just before a write, written the rotations last
            /// written or recorded, and from the rotations a transition starts from.
            /// </summary>
            public Transform[] joints; public Quaternion[] before, written, from;
            public Pose requested;
            public readonly Dictionary<string, Pose> poses = new Dictionary<string, Pose>(System.StringComparer.Ordinal);
            public State state = State.Idle; public float phase; public bool owns, hasWritten;
        }
        readonly Hand left, right;
        static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);
        static Quaternion Q(float[] a) => new Quaternion(a[0], a[1], a[2], a[3]).normalized;
        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        static void Values(float[] a, int n) { if (a == null || a.Length != n) throw new System.IO.InvalidDataException("Grip array size"); foreach (float v in a) if (!Finite(v)) throw new System.IO.InvalidDataException("Non-finite grip data"); }
        /// <summary>
        /// Parses the authored grips: at most 1,048,576 characters and 128 grips, unique item
        /// names, and one hand per side with 15 joints each.
        /// </summary>
        public static AcceptedGripDefinition[] Load(string json)
        {
            if (json == null || json.Length > 1048576) throw new System.IO.InvalidDataException("Grip size cap");
            var grips = Newtonsoft.Json.JsonConvert.DeserializeObject<AcceptedGripDefinition[]>(json);
            if (grips == null || grips.Length > 128) throw new System.IO.InvalidDataException("Grip count");
            var names = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var grip in grips)
            {
                if (grip == null || string.IsNullOrEmpty(grip.item) || !names.Add(grip.item) || grip.hands == null || grip.hands.Length != 2 ||
                    grip.hands[0] == null || grip.hands[1] == null || grip.hands[0].left == grip.hands[1].left) throw new System.IO.InvalidDataException("Grip shape");
                foreach (var hand in grip.hands)
                {
                    if (!Finite(hand.referencePalmSpan) || hand.referencePalmSpan <= 0f || hand.bones == null || hand.bones.Length != 15 ||
                        hand.rotations == null || hand.rotations.Length != 15 || hand.bindPositions == null || hand.bindPositions.Length != 15)
                        throw new System.IO.InvalidDataException("Grip hand");
                    // These rotations are not checked for unit length as assembly rotations are; Q
                    // normalizes them when poses are built.
                    for (int i = 0; i < 15; i++) { Values(hand.rotations[i], 4); Values(hand.bindPositions[i], 3); }
                    Values(hand.meshPosition, 3); Values(hand.meshRotation, 4); Values(hand.meshScale, 3);
                }
            }
            return grips;
        }
        public AuthoredGripLayer(Transform[] bones, AcceptedGripDefinition[] definitions) : this(bones, definitions, null) { }
        public AuthoredGripLayer(Transform[] bones, AcceptedGripDefinition[] definitions, AuthoredAssemblyGrip[] assemblies)
        {
            if (definitions == null) throw new System.IO.InvalidDataException("Legacy grip definitions missing");
            if (assemblies != null) foreach (var grip in assemblies) AuthoredAssemblyGrips.Validate(grip);
            if (bones == null || bones.Length != 498) throw new System.IO.InvalidDataException("Authored grips require matching Rossi rig");
            left = Build(true); right = Build(false);
            Transform Bone(string name)
            {
                var t = Array.Find(bones, x => x != null && x.name == name);
                return t ?? throw new System.IO.InvalidDataException("Grip joint missing");
            }
            Hand Build(bool isLeft)
            {
                var prefix = isLeft ? "左" : "右";
                var h = new Hand { wrist = Bone(prefix + "手首"), elbow = Bone(prefix + "ひじ"),
                    joints = new Transform[15], before = new Quaternion[15], written = new Quaternion[15], from = new Quaternion[15] };
                // restForward is the wrist-to-中指１ direction in wrist space, captured once; Tick
                // maps it back to world space to measure wrist bend.
                h.restForward = h.wrist.InverseTransformDirection(Bone(prefix + "中指１").position - h.wrist.position).normalized;
                bool first = true;
                void Add(string name, Pose p, float span, string[] names, float[][] bind, float[][] rotations)
                {
                    // For example, a measured span of 0.1 against an authored 0.08 gives a ratio
                    // of 1.25, so bind offsets are scaled by 1.25 and the match tolerance becomes
                    // 0.000625.
                    float ratio = h.wrist.InverseTransformPoint(Bone(prefix + "中指１").position).magnitude / span;
                    if (!Finite(ratio) || ratio < .25f || ratio > 4f) throw new System.IO.InvalidDataException("Authored rig scale");
                    p.ratio = ratio; p.target = new Quaternion[15];
                    for (int i = 0; i < 15; i++)
                    {
                        var joint = Bone(names[i]);
                        if (!joint.IsChildOf(h.wrist) || Vector3.Distance(joint.localPosition, V(bind[i]) * ratio) > .0005f * ratio) throw new System.IO.InvalidDataException("Authored bind mismatch");
                        // The first pose added for a hand fixes the joint order, and every later
                        // pose must name the same transforms in the same slots.
                        if (first) h.joints[i] = joint; else if (h.joints[i] != joint) throw new System.IO.InvalidDataException("Inconsistent authored joint order");
                        p.target[i] = Q(rotations[i]);
                    }
                    // Dictionary.Add throws on a repeated name, including an item present in both
                    // the legacy and the assembly lists.
                    h.poses.Add(name, p); first = false;
                }
                foreach (var grip in definitions)
                {
                    // Load and Validate guarantee one hand per side, so Find returns the single
                    // match.
                    var hand = Array.Find(grip.hands, x => x.left == isLeft);
                    Add(grip.item, new Pose { definition = grip, hand = hand }, hand.referencePalmSpan, hand.bones, hand.bindPositions, hand.rotations);
                }
                if (assemblies != null) foreach (var grip in assemblies)
                {
                    var hand = Array.Find(grip.hands, x => x.left == isLeft);
                    Add(grip.item, new Pose { assembly = grip, assemblyHand = hand }, hand.referencePalmSpan, hand.bones, hand.bindPositions, hand.rotations);
                }
                return h;
            }
        }
        /// <summary>
        /// Only the left dictionary is consulted; both hands are built from the same lists and hold
        /// the same names.
        /// </summary>
        public bool Matches(string name, bool active) => active && name != null && left.poses.ContainsKey(name);
        static void Restore(Hand h)
        {
            // A joint or wrist is reverted only while it still holds the rotation this layer
            // wrote, so a rotation set by other code since then stays in place.
            if (h.ownsWrist) { if (h.wrist != null && Mathf.Abs(Quaternion.Dot(h.wrist.localRotation, h.wristWritten)) > .999999f) h.wrist.localRotation = h.wristBefore; h.ownsWrist = false; }
            if (!h.owns) return;
            for (int i = 0; i < 15; i++) if (h.joints[i] != null && Mathf.Abs(Quaternion.Dot(h.joints[i].localRotation, h.written[i])) > .999999f) h.joints[i].localRotation = h.before[i];
            h.owns = false;
        }
        public void Restore() { Restore(left); Restore(right); }
        /// <summary>
        /// Restore runs before the fields are cleared; with hasWritten false, the next transition
        /// starts from the joints' live rotations.
        /// </summary>
        public void Reset() { Restore(); foreach (var h in new[] { left, right }) { h.state = State.Idle; h.phase = 0; h.wristBlend = 0; h.requested = null; h.hasWritten = false; } }

        public float Weight(bool isLeft)
        {
            var h = isLeft ? left : right;
            if (h.state == State.Holding) return 1f;
            // SmoothStep eases the ramp: phase 0.25 gives 0.15625 and phase 0.5 gives 0.5.
            if (h.state == State.Entering) return Mathf.SmoothStep(0f, 1f, h.phase);
            return h.state == State.Releasing ? 1f - Mathf.SmoothStep(0f, 1f, h.phase) : 0f;
        }
        public void Tick(float dt, string leftItem, string rightItem)
        {
            // A negative, non-finite or over-0.25 s step resets both hands to Idle instead of
            // blending.
            if (!Finite(dt) || dt < 0f || dt > .25f) { Reset(); return; }
            // A zero step skips Restore, so the previous tick's rotations stay on the joints.
            if (dt == 0f) return;
            Tick(left, dt, leftItem); Tick(right, dt, rightItem);
        }
        static void Tick(Hand h, float dt, string name)
        {
            // Undoing last tick's output first means before[] and the Idle snapshot capture the
            // underlying pose, not this layer's.
            Restore(h);
            Pose pose = null; if (name != null) h.poses.TryGetValue(name, out pose);
            if (!ReferenceEquals(pose, h.requested))
            {
                // On a request change the blend starts from what was last shown, so switching
                // mid-enter does not jump to the new pose.
                for (int i = 0; i < 15; i++) h.from[i] = h.hasWritten ? h.written[i] : h.joints[i].localRotation;
                h.requested = pose; h.phase = 0;
                h.state = pose == null ? State.Releasing : State.Entering;
            }
            h.wristBlend = Mathf.MoveTowards(h.wristBlend, pose == null ? 0 : 1, dt / (pose == null ? ExitSeconds : EnterSeconds));
            if (h.wristBlend > 0f)
            {
                var observed = (h.wrist.position - h.elbow.position).normalized;
                var rest = h.wrist.TransformDirection(h.restForward);
                // Suppose the forearm direction and the wrist's rest forward are 50 degrees apart:
                // target lies 20 degrees from the forearm toward rest, so the wrist turns 30
                // degrees back, and at wristBlend 0.5 the SmoothStep weight of 0.5 applies half of
                // that turn.
                if (observed.sqrMagnitude > .5f && Vector3.Angle(observed, rest) > 20f)
                {
                    var target = Vector3.RotateTowards(observed, rest, 20f * Mathf.Deg2Rad, 0f);
                    h.wristBefore = h.wrist.localRotation;
                    var world = Quaternion.FromToRotation(rest, target) * h.wrist.rotation;
                    h.wrist.rotation = Quaternion.Slerp(h.wrist.rotation, world, Mathf.SmoothStep(0f, 1f, h.wristBlend));
                    h.wristWritten = h.wrist.localRotation; h.ownsWrist = true;
                }
            }
            // While Idle the live rotations are recorded as written, so a later Entering starts
            // from them.
            if (h.state == State.Idle) { for (int i = 0; i < 15; i++) h.written[i] = h.joints[i].localRotation; h.hasWritten = true; return; }
            if (h.state == State.Entering) { h.phase = Mathf.Min(1f, h.phase + dt / EnterSeconds); if (h.phase >= 1) h.state = State.Holding; }
            else if (h.state == State.Releasing) { h.phase = Mathf.Min(1f, h.phase + dt / ExitSeconds); if (h.phase >= 1) { h.state = State.Idle; for (int i = 0; i < 15; i++) h.written[i] = h.joints[i].localRotation; h.hasWritten = true; return; } }
            float weight = Mathf.SmoothStep(0f, 1f, h.phase);
            for (int i = 0; i < 15; i++) { h.before[i] = h.joints[i].localRotation;
                // Holding writes the target directly; Entering blends from the start pose to the
                // target; Releasing blends from the start pose toward the rotations just read,
                // which it reaches at weight 1.
                h.joints[i].localRotation = h.state == State.Holding ? h.requested.target[i] : h.state == State.Entering ? Quaternion.Slerp(h.from[i], h.requested.target[i], weight) : Quaternion.Slerp(h.from[i], h.before[i], weight);
                h.written[i] = h.joints[i].localRotation; }
            h.owns = h.hasWritten = true;
        }

        public AcceptedItemPose? ItemPose(bool isLeft)
        {
            var h = isLeft ? left : right;
            // Legacy item poses exist only while entering or holding, so during a release this
            // returns null even though the finger weight is still falling.
            if (h.requested == null || h.requested.assembly != null || h.state == State.Idle || h.state == State.Releasing) return null;
            var p = h.requested; var hand = p.hand;
            return new AcceptedItemPose {
                Item = p.definition.item,
                Position = h.wrist.TransformPoint(V(hand.meshPosition) * p.ratio),
                Rotation = h.wrist.rotation * Q(hand.meshRotation),
                Scale = Vector3.Scale(h.wrist.lossyScale, V(hand.meshScale) * p.ratio),
                Weight = Weight(isLeft), Mesh = p.definition.mesh,
                Vertices = p.definition.meshVertices, Submeshes = p.definition.meshSubmeshes };
        }

        public AssemblyGripPose? AssemblyPose(bool isLeft)
        {
            var h = isLeft ? left : right;
            // Same rules as ItemPose, but only for assembly grips.
            if (h.requested?.assembly == null || h.state == State.Idle || h.state == State.Releasing) return null;
            var p = h.requested; var hand = p.assemblyHand;
            return new AssemblyGripPose {
                Item = p.assembly.item,
                Position = h.wrist.TransformPoint(V(hand.itemRootPosition) * p.ratio),
                Rotation = h.wrist.rotation * Q(hand.itemRootRotation),
                Scale = Vector3.Scale(h.wrist.lossyScale, V(hand.itemRootScale) * p.ratio),
                Weight = Weight(isLeft), Parts = p.assembly.parts };
        }
    }
}
