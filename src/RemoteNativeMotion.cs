/*
 * Drives a remote player's avatar bones from per-frame movement samples. Each Sample call
 * classifies the frame as hanging, grounded or airborne, advances a phase machine, and poses the
 * bones either with the distance-driven gait or with preloaded takeoff, fall and landing clips.
 * Every phase change restarts a 0.10 s cross-fade from the pose saved by the last Capture. Air and
 * landing clips are chosen by speed tier and by which foot is ahead, and an optional back-dodge
 * layer runs only in the Ground phase.
 */
using System;
using System.IO;
using UnityEngine;

namespace WKPmxAvatar
{
    public sealed class RemoteNativeMotion
    {
        /// <summary>
        /// Without the back-dodge clips the weight reads 0, the speed reads 4, and setting the
        /// speed does nothing.
        /// </summary>
        public float BackDodgeWeight => backDodge?.Weight ?? 0;
        public float BackwardDodgeSpeed { get => backDodge?.MinimumSpeed ?? 4f; set { if (backDodge != null) backDodge.MinimumSpeed = value; } }
        public float BodyLookOffset { get => gait.BodyLookOffset; set => gait.BodyLookOffset = value; }
        private readonly MotionPlayer motion;
        private readonly DistanceLocomotion gait;
        private readonly Transform[] bones;
        private readonly NativeBackDodge backDodge;
        /// <summary>
        /// Clip lengths indexed by clip number, used to turn phaseTime into a normalized clip
        /// position; clip numbers must be under 200.
        /// </summary>
        private readonly float[] durations = new float[200];
        private readonly Transform leftFoot, rightFoot;
        private readonly float height;
        private readonly Vector3[] previousP, fromP, workP;
        private readonly Quaternion[] previousQ, fromQ, workQ;
        private bool initialized, havePrevious, left;
        private float phaseTime, blendTime, offContact, airTime, lastDownSpeed;
        /// <summary>
        /// Starting clip numbers, replaced by ChooseAir and by the landing choice before they are
        /// played.
        /// </summary>
        private int takeoff = 164, fall = 162, land = 182;

        public RemoteMotionPhase Phase { get; private set; }
        public float Cycles => gait.Cycles;
        public float Travel => gait.Travel;
        public float Stride => gait.CurrentStride;
        public int LandingClip => land;
        public int TakeoffClip => takeoff;
        public float PoseSpeed { get; private set; }
        public float ObservedSpeed { get; private set; }
        public string Status => "Remote original: " + Phase + "; " + gait.Status;

        public void Suspend()
        {
            // Clearing initialized makes the next Sample take the hard-reset path.
            initialized = false;
            gait.ResetPlants();
        }
        public bool UseBackwardDodge = true;

        public RemoteNativeMotion(MotionPlayer player, Transform[] target, string folder, float modelHeight)
        {
            motion = player; bones = target; height = modelHeight;
            previousP = new Vector3[bones.Length]; fromP = new Vector3[bones.Length]; workP = new Vector3[bones.Length];
            previousQ = new Quaternion[bones.Length]; fromQ = new Quaternion[bones.Length]; workQ = new Quaternion[bones.Length];
            // The feet are found by bone name, and construction throws if either is missing, since
            // ChooseAir needs both.
            leftFoot = Array.Find(bones, b => b.name == "左足首");
            rightFoot = Array.Find(bones, b => b.name == "右足首");
            if (leftFoot == null || rightFoot == null) throw new InvalidOperationException("Native remote foot bones missing");
            motion.Initialize(folder, bones, height);
            // Durations are stored only for clips preloaded here, so every clip that gets played
            // must appear in this list.
            durations[7] = motion.PreloadExternal(folder, 7, bones);
            foreach (int clip in NativeAirSelection.Required) durations[clip] = motion.PreloadExternal(folder, clip, bones);
            gait = new DistanceLocomotion(motion.transform, bones, folder, height);
            // Takes an initial snapshot so the first phase change has a pose to fade from.
            Capture();
            gait.EnableDirections(folder);
            // Back dodge is enabled only when both of its clip files exist.
            if (File.Exists(Path.Combine(folder, "clip-72-pmx.wkpmotion")) && File.Exists(Path.Combine(folder, "clip-73-pmx.wkpmotion"))) backDodge = new NativeBackDodge(folder, bones, height);
        }

        public void Capture()
        {
            // Change copies this snapshot into the fade source, so callers refresh it to set where
            // the next transition starts.
            for (int i = 0; i < bones.Length; i++) { previousP[i] = bones[i].localPosition; previousQ[i] = bones[i].localRotation; }
            havePrevious = true;
        }

        private void Change(RemoteMotionPhase next)
        {
            // Zeroing blendTime restarts the fade; if nothing was captured, the old fade source is
            // kept.
            Phase = next; phaseTime = blendTime = 0; gait.ResetPlants();
            if (havePrevious) for (int i = 0; i < bones.Length; i++) { fromP[i] = previousP[i]; fromQ[i] = previousQ[i]; }
        }

        public bool Sample(float dt, Vector3 displacement, float verticalSpeed, bool contact, bool hanging, bool reset, Vector3 forward, float turn, float presentationSpeed = -1f)
        {
            // A bad or over-long frame clears initialized and returns false without posing, so the
            // next valid frame hard-resets.
            if (dt <= 0 || dt > .25f || !float.IsFinite(dt) || !float.IsFinite(displacement.sqrMagnitude) || !float.IsFinite(verticalSpeed)) { initialized = false; return false; }
            Vector3 flat = Vector3.ProjectOnPlane(displacement, Vector3.up);
            // ObservedSpeed is horizontal distance per second; a finite, non-negative
            // presentationSpeed replaces it for pose choice.
            float rawSpeed = flat.magnitude; ObservedSpeed = rawSpeed / dt;
            float speed = presentationSpeed >= 0f && float.IsFinite(presentationSpeed) ? presentationSpeed : ObservedSpeed;
            // A jump of more than 3 units in one frame is treated like a teleport.
            bool hardReset = reset || !initialized || displacement.sqrMagnitude > 3f * 3f;
            if (hardReset)
            {
                initialized = true; gait.Reset(); backDodge?.Reset();
                offContact = airTime = lastDownSpeed = 0;
                // Picks a starting phase from the current state: contact with vertical speed 0.2
                // gives Ground, and no contact with 1.0 gives Rising.
                Change(hanging ? RemoteMotionPhase.Suspended : (contact && verticalSpeed < .5f ? RemoteMotionPhase.Ground : (verticalSpeed > .3f ? RemoteMotionPhase.Rising : RemoteMotionPhase.Falling)));
                // The fade counts as done, so later frames do not blend back toward the snapshot
                // taken before the reset.
                blendTime = .10f;
                // Speed is zeroed, so air clips are chosen as if standing still.
                rawSpeed = 0; speed = 0; ChooseAir(speed, forward);
            }
            PoseSpeed = speed;
            offContact = contact ? 0 : offContact + dt;
            // Keep ordinary mixed move+jump transitions in the air unless contact is clear.
            bool grounded = !hanging && contact && verticalSpeed < .5f;
            // Briefly losing contact (under 0.06 s, with little vertical speed) keeps the Ground
            // phase, so small bumps do not flicker into the air.
            if (!grounded && !hanging && Phase == RemoteMotionPhase.Ground && offContact < .06f && Mathf.Abs(verticalSpeed) < .5f) grounded = true;

            if (hanging)
            {
                backDodge?.Reset();
                if (Phase != RemoteMotionPhase.Suspended) Change(RemoteMotionPhase.Suspended);
                airTime = 0;
                return false;
            }
            else if (grounded)
            {
                bool wasAir = Phase == RemoteMotionPhase.Rising || Phase == RemoteMotionPhase.Falling;
                // Only flights longer than 0.08 s play a landing; the heavy-landing test scales
                // with height, e.g. height 2.1 needs a downward speed over 6.2, and height 1.05
                // needs over 3.1.
                if (wasAir && airTime > .08f && !hardReset)
                {
                    land = NativeAirSelection.Landing(NativeAirSelection.SpeedTier(speed, gait.WalkReferenceSpeed, gait.RunReferenceSpeed), left, lastDownSpeed > 6.2f * height / 2.1f);
                    Change(RemoteMotionPhase.Landing);
                }
                else if (Phase == RemoteMotionPhase.Suspended || wasAir) Change(RemoteMotionPhase.Ground);
                airTime = 0;
            }
            else
            {
                // Once Falling, the frame cannot return to Rising within the same airborne spell.
                RemoteMotionPhase wanted = verticalSpeed > .3f && Phase != RemoteMotionPhase.Falling ? RemoteMotionPhase.Rising : RemoteMotionPhase.Falling;
                // Entering the air from a non-air phase picks fresh clips and clears the flight
                // statistics.
                if (Phase != RemoteMotionPhase.Rising && Phase != RemoteMotionPhase.Falling) { ChooseAir(speed, forward); airTime = 0; lastDownSpeed = 0; }
                if (Phase != wanted) Change(wanted);
                airTime += dt; lastDownSpeed = Mathf.Max(lastDownSpeed, -verticalSpeed);
            }
            phaseTime += dt; blendTime += dt;
            // Landing lasts 0.20 s before handing back to Ground.
            if (Phase == RemoteMotionPhase.Landing && phaseTime >= .20f) Change(RemoteMotionPhase.Ground);

            if (Phase == RemoteMotionPhase.Ground || Phase == RemoteMotionPhase.Landing)
            {
                // The gait still runs during Landing, so the landing clip has a live pose to blend
                // back into.
                gait.Sample(rawSpeed, speed, false, Mathf.Sin(turn * Mathf.PI) * .5f);
                motion.transform.localPosition = Vector3.up * motion.BaseFeetOffset;
                if (speed > .05f) gait.SampleDirectional(rawSpeed, turn * 180f, dt, speed);
                if (Phase == RemoteMotionPhase.Landing)
                {
                    // Saves the gait pose, overwrites the bones with the landing clip, then lerps
                    // back toward the gait pose: strength stays 0 until 0.025 s and reaches 1 at
                    // 0.18 s, while VisualLift fades out over the same span.
                    for (int i = 0; i < bones.Length; i++) { workP[i] = bones[i].localPosition; workQ[i] = bones[i].localRotation; }
                    motion.SampleExternal(land, Mathf.Clamp01(phaseTime / durations[land]), true);
                    float strength = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.025f, .18f, phaseTime));
                    for (int i = 0; i < bones.Length; i++)
                    {
                        bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, workP[i], strength);
                        bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, workQ[i], strength);
                    }
                    motion.transform.localPosition = Vector3.up * (motion.BaseFeetOffset + motion.VisualLift * (1f - strength));
                }
            }
            else if (Phase == RemoteMotionPhase.Rising) motion.SampleExternal(takeoff, Mathf.Clamp01(phaseTime / durations[takeoff]), false);
            else motion.SampleExternal(fall, Mathf.Repeat(phaseTime / durations[fall], 1f), false);

            // The dodge layer runs only on the ground; any other phase resets it.
            if (Phase == RemoteMotionPhase.Ground) backDodge?.Sample(rawSpeed, turn * 180f, speed, dt, UseBackwardDodge);
            else backDodge?.Reset();

            // The fade is forced to 1 after a hard reset; otherwise it eases over 0.10 s, e.g.
            // blendTime 0.05 gives 0.5.
            float fade = hardReset ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blendTime / .10f));
            if (fade < 1f && havePrevious)
                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i].localPosition = Vector3.Lerp(fromP[i], bones[i].localPosition, fade);
                    bones[i].localRotation = Quaternion.Slerp(fromQ[i], bones[i].localRotation, fade);
                }
            return true;
        }

        private void ChooseAir(float speed, Vector3 forward)
        {
            // The left foot counts as leading when it is ahead of, or level with, the right foot
            // along forward.
            left = Vector3.Dot(leftFoot.position - rightFoot.position, forward) >= 0;
            takeoff = NativeAirSelection.Takeoff(
                NativeAirSelection.SpeedTier(speed, gait.WalkReferenceSpeed, gait.RunReferenceSpeed),
                left);
            fall = NativeAirSelection.Fall(left);
        }
    }
}
