/*
 * Plays cached motion clips on a fixed bone array and raises the model so its feet stay at a
 * recorded ground height. Initialize must run before SampleExternal. Initialize loads clip 7,
 * samples its first frame to measure the feet height, restores the original pose and enables the
 * component. SampleExternal poses the bones from a cached clip and sets the lift, and Stop
 * disables the component and drops the lift. Clips stay cached per index for the component's life.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WKPmxAvatar
{
    [DefaultExecutionOrder(10500)]
    public sealed class MotionPlayer : MonoBehaviour
    {
        Transform[] bones;
        float heightScale, groundFootY;
        Transform leftFoot, rightFoot;
        readonly Dictionary<int, MotionClip> cache = new Dictionary<int, MotionClip>();
        public float BaseFeetOffset;
        public float VisualLift { get; private set; }

        /// <summary>
        /// Loads a clip file once per index, so later calls with another folder or bone array
        /// return the cached clip; a failed load propagates and nothing is cached.
        /// </summary>
        public float PreloadExternal(string folder, int index, Transform[] target)
        {
            MotionClip clip;
            if (!cache.TryGetValue(index, out clip))
            {
                string path = Path.Combine(folder, "clip-" + index + "-pmx.wkpmotion");
                clip = MotionClip.Load(path, target);
                cache.Add(index, clip);
            }
            return clip.Duration;
        }

        public void Initialize(string folder, Transform[] target, float height)
        {
            PreloadExternal(folder, 7, target);
            bones = target;
            // heightScale is height divided by 2.1; for example, height 4.2 gives 2.0. It is
            // passed to every Sample call and bounds the lift.
            heightScale = height / 2.1f;
            var positions = new Vector3[target.Length];
            var rotations = new Quaternion[target.Length];
            for (int i = 0; i < target.Length; i++)
            {
                positions[i] = target[i].localPosition;
                rotations[i] = target[i].localRotation;
            }
            leftFoot = Array.Find(bones, b => b.name == "左足首");
            rightFoot = Array.Find(bones, b => b.name == "右足首");
            // Record the feet height at the clip's first frame, then restore
            // the bind pose.
            cache[7].Sample(bones, 0.0f, heightScale);
            groundFootY = FeetY();
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = positions[i];
                bones[i].localRotation = rotations[i];
            }
            VisualLift = 0.0f;
            transform.localPosition = Vector3.up * BaseFeetOffset;
            enabled = true;
        }
        /// <summary>
        /// Lowest of the two foot bones in this transform's local space, or 0 when either bone
        /// wasn't found by name.
        /// </summary>
        float FeetY()
        {
            if (leftFoot == null || rightFoot == null)
            {
                return 0.0f;
            }
            return Mathf.Min(
                transform.InverseTransformPoint(leftFoot.position).y,
                transform.InverseTransformPoint(rightFoot.position).y);
        }

        public void SampleExternal(int index, float normalized, bool onGround)
        {
            MotionClip clip;
            if (bones == null || !cache.TryGetValue(index, out clip))
            {
                throw new InvalidOperationException("External motion not loaded");
            }
            clip.Sample(bones, normalized, heightScale);
            // The lift is how far the feet sank below the recorded ground height, clamped to 0
            // through 0.4×heightScale. For example, ground 0.1, feet at −0.05 and heightScale 1
            // give 0.15; off the ground the lift is 0.
            VisualLift = onGround
                ? Mathf.Clamp(groundFootY - FeetY(), 0.0f, 0.4f * heightScale)
                : 0.0f;
            transform.localPosition = Vector3.up * (BaseFeetOffset + VisualLift);
        }
        public void Stop()
        {
            enabled = false;
            VisualLift = 0.0f;
            transform.localPosition = Vector3.up * BaseFeetOffset;
        }
    }
}
