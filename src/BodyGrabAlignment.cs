/*
 * Fits the player's large trigger capsules to the avatar's body and can undo it. The constructor
 * looks up six named bones and records the original shape of each qualifying capsule. Apply(true)
 * reshapes those capsules from the current bone positions, and Apply(false) or Dispose writes the
 * recorded values back. If any of the six bones is missing, nothing is recorded and every later
 * call does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WKPmxAvatar {
    /// <summary>Reversible grab collider alignment.</summary>
    public sealed class BodyGrabAlignment : IDisposable {
        sealed class Saved { public CapsuleCollider Collider; public Vector3 Center; public float Height, Radius; public int Direction; }
        readonly List<Saved> saved;
        readonly Transform head, leftFoot, rightFoot, leftArm, rightArm, hips;

        public int Count { get { return saved.Count; } }

        public BodyGrabAlignment(Transform root, Transform[] bones) {
            saved = new List<Saved>(); Transform Find(string name) { return Array.Find(bones, b => b.name == name); }
            head = Find("頭"); leftFoot = Find("左足首"); rightFoot = Find("右足首"); leftArm = Find("左腕"); rightArm = Find("右腕"); hips = Find("腰");
            if (head == null || leftFoot == null || rightFoot == null || leftArm == null || rightArm == null || hips == null) return;
            foreach (var collider in root.GetComponentsInChildren<CapsuleCollider>(true)) {
                // Only triggers qualify, and a capsule with a RemoteHand or AvatarMotion component
                // on itself or an ancestor is skipped, matched by type name.
                if (!collider.isTrigger) continue;
                bool ours = false;
                foreach (var c in collider.GetComponentsInParent<Component>(true)) {
                    if (c == null) continue; string type = c.GetType().Name;
                    if (type == "RemoteHand" || type == "AvatarMotion") { ours = true; break; }
                }
                if (ours) continue;
                var scale = collider.transform.lossyScale; int axis = collider.direction;
                // Capsules shorter than 0.6 world units along their axis are ignored; e.g. height
                // 1 with scale 0.5 gives 0.5 and is skipped.
                if (collider.height * Mathf.Abs(scale[axis]) < .6f) continue;
                saved.Add(new Saved { Collider = collider, Center = collider.center, Height = collider.height, Radius = collider.radius, Direction = collider.direction });
            }
        }

        public void Apply(bool enabled) {
            if (!enabled) { Restore(); return; }
            foreach (var item in saved) {
                var collider = item.Collider; if (collider == null) continue;
                // The capsule axis becomes whichever local axis points most nearly along world up.
                var frame = collider.transform; var localUp = frame.InverseTransformDirection(Vector3.up); int axis = 0;
                if (Mathf.Abs(localUp.y) > Mathf.Abs(localUp.x)) axis = 1; if (Mathf.Abs(localUp.z) > Mathf.Abs(localUp[axis])) axis = 2;
                // Length runs from head to hips to the midpoint of the feet. Radius is 0.55 of the
                // arm-to-arm span, clamped to 7–16% of that length. For example, length 1.6 and
                // span 0.4 give 0.22, which lies within 0.112..0.256.
                var feet = (leftFoot.position + rightFoot.position) * .5f; float length = Vector3.Distance(head.position, hips.position) + Vector3.Distance(hips.position, feet);
                float radius = Mathf.Clamp(Vector3.Distance(leftArm.position, rightArm.position) * .55f, length * .07f, length * .16f);
                // The capsule extends 7.5% of the length above the head and 2.5% below the feet.
                var top = frame.InverseTransformPoint(head.position + Vector3.up * (length * .075f));
                var bottom = frame.InverseTransformPoint(feet - Vector3.up * (length * .025f));
                var center = frame.InverseTransformPoint(hips.position); center[axis] = (top[axis] + bottom[axis]) * .5f;
                // Unity scales a capsule radius by the largest scale across its axis, so the
                // radius is divided by that value; a near-zero scale leaves the capsule untouched.
                var scale = frame.lossyScale; float cross = 0; for (int axis2 = 0; axis2 < 3; axis2++) if (axis2 != axis) cross = Mathf.Max(cross, Mathf.Abs(scale[axis2]));
                if (cross < .0001f) continue;
                collider.direction = axis; collider.center = center; collider.radius = radius / cross;
                // The height never drops below the diameter.
                collider.height = Mathf.Max(Mathf.Abs(top[axis] - bottom[axis]), 2 * collider.radius);
            }
        }

        /// <summary>
        /// Capsules destroyed since construction are skipped; saved stays filled, so Apply(true)
        /// can reshape them again later.
        /// </summary>
        void Restore() { foreach (var item in saved) if (item.Collider != null) { item.Collider.center = item.Center; item.Collider.height = item.Height; item.Collider.radius = item.Radius; item.Collider.direction = item.Direction; } }
        public void Dispose() { Restore(); }
    }
}
