/*
 * Blends a crouch over the animated pose: the hips drop and shift back, the spine tilts, and each
 * leg is solved toward the ankle position saved before the hips moved. UniformCompensation
 * separately gives per-axis factors that even out a parent's nonuniform scale.
 */
using System;
using UnityEngine;

namespace WKPmxAvatar
{
    /// <summary>Lowers the hips and leans the spine into a crouch while keeping the feet planted.</summary>
    public sealed class ObservedCrouchPose
    {
        private readonly Transform hips, spine;
        private readonly Transform[] legs, knees, feet;
        private readonly float scale;
        private float weight;

        public float Weight { get { return weight; } }
        public ObservedCrouchPose(Transform[] bones, float height)
        {
            Transform Find(string n) => Array.Find(bones, b => b.name == n) ?? throw new InvalidOperationException("Crouch bone missing: " + n);
            hips = Find("腰"); spine = Find("上半身"); legs = new[] { Find("左足"), Find("右足") };
            knees = new[] { Find("左ひざ"), Find("右ひざ") }; feet = new[] { Find("左足首"), Find("右足首") };
            // Height over 2.1 scales the hip offset.
            scale = height / 2.1f;
        }

        public void Apply(bool crouched, float dt, Vector3 forward, float size = 1f)
        {
            // Weight moves at 12 per second, reaching a full crouch in about 0.083 s; at zero
            // nothing is changed.
            weight = Mathf.MoveTowards(weight, crouched ? 1f : 0f, Mathf.Max(0f, dt) * 12f);
            if (weight <= 0f) return;
            // Foot positions and rotations are saved before the hips move so the legs can be
            // solved back to them.
            Vector3 left = feet[0].position, right = feet[1].position;
            Quaternion leftRotation = feet[0].rotation, rightRotation = feet[1].rotation;
            float scaledHeight = scale * Mathf.Max(.05f, size);
            // At full weight and scaled height 1, the hips drop 0.43 and move 0.10 against
            // forward; forward's length scales the offset, so a unit vector is expected.
            hips.position += (-Vector3.up * .43f - forward * .10f) * scaledHeight * weight;
            // Tilts 17 degrees about up × forward, the horizontal axis to the right of forward.
            spine.rotation = Quaternion.AngleAxis(17f * weight, Vector3.Cross(Vector3.up, forward)) * spine.rotation;
            ContactSolver.Solve(legs[0], knees[0], feet[0], left, forward);
            ContactSolver.Solve(legs[1], knees[1], feet[1], right, forward);
            // Restores the saved world foot rotations after the leg solve.
            feet[0].rotation = leftRotation;
            feet[1].rotation = rightRotation;
        }

        /// <summary>Cancels nonuniform parent scale for a direct local offset.</summary>
        public static Vector3 UniformCompensation(Vector3 parentScale)
        {
            // The target is the geometric mean of the horizontal scales; the factors make
            // parentScale times the result that size on every axis, so (4, 2, 1) gives (0.5, 1,
            // 2). Each axis is floored at 0.001 to avoid dividing by zero.
            float target = Mathf.Sqrt(Mathf.Abs(parentScale.x * parentScale.z));
            return new Vector3(target / Mathf.Max(.001f, Mathf.Abs(parentScale.x)),
                target / Mathf.Max(.001f, Mathf.Abs(parentScale.y)),
                target / Mathf.Max(.001f, Mathf.Abs(parentScale.z)));
        }
    }
}
