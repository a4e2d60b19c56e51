/*
 * Poses a rig's bones each frame from motion clips, advancing a cycle counter by distance
 * travelled divided by stride so leg motion follows actual displacement. The constructor
 * calibrates the walk, run and sprint clips by measuring how fast a grounded foot moves. Sample
 * then blends those three profiles by speed, eases toward an idle frame near standstill and pins
 * grounded feet with ContactSolver. After EnableDirections, SampleDirectional uses RunWeight and
 * Cycles from the latest Sample call and blends two neighbouring direction clips into the lower
 * body of the current pose. Save and Restore share one buffer, so each blend step overwrites the
 * previous snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WKPmxAvatar;

/// <summary>One directly sampled walk cycle per locomotion state, blended by speed.</summary>
public sealed class DistanceLocomotion
{
    private readonly Transform model;
    private readonly Transform[] bones;
    private readonly Transform[] feet, knees, legs;
    private readonly Transform pelvis, upperBody;
    private readonly Vector3[] bufferP, leanP;
    private readonly Quaternion[] bufferQ, leanQ;
    private readonly Profile walk, run, sprint;
    private readonly MotionClip idle;
    private readonly float scale;
    private Profile[] directions;
    private float directionCycles, directionWeight;
    private float directionAngle;
    private float runningTurn;
    public float BodyLookOffset = 0f;
    public float RunningTurn => runningTurn;
    private readonly bool[] planted = new bool[2];
    private readonly Vector3[] anchors = new Vector3[2];
    private readonly Vector3[] previousFeet = new Vector3[2];
    private bool haveFeet;
    public float DirectionWeight => directionWeight;
    public float DirectionCycles => directionCycles;
    public float DirectionStride { get; private set; }
    public float DirectionStretch { get; private set; }
    public float Cycles { get; private set; }
    public float Travel { get; private set; }
    public float RunWeight { get; private set; }
    public float WalkStride => walk.Stride;
    public float RunStride => run.Stride;
    public float CurrentStride { get; private set; }
    public float WalkReferenceSpeed => walk.Speed;
    public float RunReferenceSpeed => run.Speed;
    public float SprintWeight { get; private set; }
    public float LastCycleAdvance { get; private set; }
    public float MaxPlantCorrection { get; private set; }
    public string Status => "Distance gait: run " + RunWeight.ToString("P0") + ", sprint " + SprintWeight.ToString("P0");

    private sealed class Profile
    {
        public MotionClip Clip, Left, Right;
        public float Stride, Speed, Offset, Floor;
    }

    public DistanceLocomotion(Transform target, Transform[] rig, string folder, float height)
    {
        // Every distance threshold below is multiplied by scale; for example a height of 4.2 gives
        // scale 2, so the grounded-foot band in Calibrate becomes 0.16.
        model = target; bones = rig; scale = height / 2.1f;
        bufferP = new Vector3[rig.Length]; bufferQ = new Quaternion[rig.Length];
        leanP = new Vector3[rig.Length]; leanQ = new Quaternion[rig.Length];
        feet = new[] { B("左足首"), B("右足首") }; knees = new[] { B("左ひざ"), B("右ひざ") }; legs = new[] { B("左足"), B("右足") };
        // Calibrate samples clips onto the live bones, so the pose is saved here and put back by
        // Restore on the next line.
        pelvis = B("腰"); upperBody = B("上半身"); Save();
        walk = Calibrate(C(10)); run = Calibrate(C(19)); sprint = Calibrate(C(28)); idle = C(7);
        Restore();
        // Turn variants are not calibrated; SampleProfile plays them at the base profile's phase.
        walk.Left = C(17); walk.Right = C(18); run.Left = C(26); run.Right = C(27); sprint.Left = C(35); sprint.Right = C(36);

        // A missing bone throws, so construction fails rather than leaving a null limb.
        Transform B(string n) => Array.Find(bones, b => b.name == n) ?? throw new InvalidOperationException("Gait bone missing: " + n);
        MotionClip C(int id) => MotionClip.Load(Path.Combine(folder, "clip-" + id + "-pmx.wkpmotion"), rig);
    }
    private void Save() { for (int i = 0; i < bones.Length; i++) { bufferP[i] = bones[i].localPosition; bufferQ[i] = bones[i].localRotation; } }
    private void Restore() { for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = bufferP[i]; bones[i].localRotation = bufferQ[i]; } }
    /// <summary>
    /// Estimates a clip's ground speed from the motion of grounded feet, measured against the
    /// travel direction (model +Z by default), and returns stride, speed, phase offset and floor
    /// height.
    /// </summary>
    private Profile Calibrate(MotionClip clip, Vector3? travelDirection = null)
    {
        int frames = clip.Frames;
        Vector3[,] states = new Vector3[2, frames];
        float[] floors = { float.MaxValue, float.MaxValue };
        Vector3 forward = -(travelDirection ?? Vector3.back);
        float lowest = float.MaxValue; int start = 0;
        for (int f = 0; f < frames; f++)
        {
            // Each frame is posed at normalized time f/(frames-1), so the first and last frames
            // hit 0 and 1.
            clip.Sample(bones, (float)f / (frames - 1), scale);
            for (int i = 0; i < 2; i++) { states[i, f] = model.InverseTransformPoint(feet[i].position); floors[i] = Mathf.Min(floors[i], states[i, f].y); }
            float progress = Vector3.Dot(states[0, f], forward);
            // The frame where the left foot lies lowest along the measured axis becomes the phase
            // Offset, so cycle 0 starts there.
            if (progress < lowest) { lowest = progress; start = f; }
        }
        var samples = new List<float>();
        for (int i = 0; i < 2; i++) for (int f = 1; f < frames; f++)
        {
            // Per-frame displacement times clip.Rate gives units per second.
            float step = Vector3.Dot(states[i, f] - states[i, f - 1], forward) * clip.Rate;
            // With scale 1, a sample counts only if it exceeds 0.1 units/s and the foot is within
            // 0.08 of that foot's lowest height.
            if (step > .1f * scale && states[i, f].y < floors[i] + .08f * scale) samples.Add(step);
        }
        if (samples.Count < 8) throw new InvalidOperationException("Insufficient planted-foot samples for gait calibration");
        // The median resists outliers; with 9 samples it is the one at index 4.
        samples.Sort(); float speed = samples[samples.Count / 2];
        if (speed < .3f * scale || speed > 12f * scale) throw new InvalidOperationException("Invalid calibrated gait speed");
        // Stride is the distance covered per cycle; a speed of 1.5 with a duration of 1.2 gives
        // 1.8.
        return new Profile { Clip = clip, Stride = speed * clip.Duration, Speed = speed, Offset = (float)start / (frames - 1), Floor = Mathf.Min(floors[0], floors[1]) };
    }
    public void Reset() { Cycles = Travel = directionCycles = directionWeight = directionAngle = runningTurn = 0; ResetPlants(); }
    /// <summary>
    /// Clearing haveFeet makes the next Sample only record foot positions before any contact can
    /// begin.
    /// </summary>
    public void ResetPlants() { planted[0] = planted[1] = false; haveFeet = false; }
    public void EnableDirections(string folder)
    {
        Save();
        int[] ids = { 117, 118, 121, 115 };
        // Each id is paired with the travel vector at the same index; the array index times 90° is
        // the sector angle SampleDirectional uses.
        Vector3[] travel = { Vector3.back, new Vector3(-1, 0, -1).normalized, Vector3.forward, new Vector3(1, 0, -1).normalized };
        directions = new Profile[4];
        for (int index = 0; index < 4; index++) directions[index] = Calibrate(MotionClip.Load(Path.Combine(folder, "clip-" + ids[index] + "-pmx.wkpmotion"), bones), travel[index]);
        Restore();
    }
    /// <summary>Samples the calibrated walk directions. Angle is body movement in model space; distance is actual displacement.</summary>
    public void SampleDirectional(float distance, float angle, float dt, float presentationSpeed = -1f)
    {
        if (directions == null) return;
        // Running fades out as |angle| goes from 95° to 120°; at 107.5° the smoothstep gives 0.5,
        // so run is half of RunWeight.
        float run = RunWeight * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(95f, 120f, Mathf.Abs(angle))));
        // The diagonal blend rises from 15° to 65° and is suppressed by running.
        float diagonal = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(15f, 65f, Mathf.Abs(angle))) * (1f - run);
        // At 8 per second, a full switch of the blend takes 0.125 s.
        directionWeight = Mathf.MoveTowards(directionWeight, diagonal, dt * 8f);
        // While the blend is off, the phase and angle track the main gait, so blending starts in
        // step with it.
        if (directionWeight <= 0f) { directionCycles = Cycles; directionAngle = angle; TurnRunningLegs(angle, run, dt); return; }
        directionAngle = Mathf.MoveTowardsAngle(directionAngle, angle, 360f * dt);
        // Example: an angle of -45° gives Repeat(-0.5, 4) = 3.5, so back = 3, right = 0 and weight
        // = 0.5.
        float sector = Mathf.Repeat(directionAngle / 90f, 4f);
        int back = Mathf.FloorToInt(sector), right = (back + 1) % 4;
        float weight = sector - back;
        float stride = Mathf.Lerp(directions[back].Stride, directions[right].Stride, weight);
        // A negative presentationSpeed means the speed is derived from distance/dt, with dt
        // floored to avoid dividing by zero.
        float speed = presentationSpeed >= 0f ? presentationSpeed : distance / Mathf.Max(.0001f, dt);
        // Example: stride 1 and speed 1.32 give 1.32/1.1 = 1.2, which is within the 1–1.3 clamp.
        DirectionStretch = Mathf.Clamp(speed / (stride * 1.1f), 1f, 1.3f);
        DirectionStride = stride * DirectionStretch;
        // Save keeps the pose from Sample as the base; the lean arrays then hold the first clip's
        // pose.
        directionCycles += Mathf.Max(0, distance) / DirectionStride; Save();
        directions[back].Clip.Sample(bones, Mathf.Repeat(directionCycles + directions[back].Offset, 1f), scale);
        for (int i = 0; i < bones.Length; i++) { leanP[i] = bones[i].localPosition; leanQ[i] = bones[i].localRotation; }
        directions[right].Clip.Sample(bones, Mathf.Repeat(directionCycles + directions[right].Offset, 1f), scale);
        for (int i = 0; i < bones.Length; i++)
        {
            string name = bones[i].name;
            // Only these bones take the direction blend; every other bone is reset to the saved
            // pose.
            bool lower = name == "腰" || name == "左足" || name == "右足" || name == "左ひざ" || name == "右ひざ" || name == "左足首" || name == "右足首" || name == "左つま先" || name == "右つま先";
            // Local-space blending of the lower body between the two nearest direction clips.
            bones[i].localPosition = lower ? Vector3.Lerp(bufferP[i], Vector3.Lerp(leanP[i], bones[i].localPosition, weight), directionWeight) : bufferP[i];
            bones[i].localRotation = lower ? Quaternion.Slerp(bufferQ[i], Quaternion.Slerp(leanQ[i], bones[i].localRotation, weight), directionWeight) : bufferQ[i];
        }
        // The feet are stretched along the movement direction relative to the pelvis.
        Vector3 worldMove = model.TransformDirection(new(-Mathf.Sin(directionAngle * Mathf.Deg2Rad), 0, -Mathf.Cos(directionAngle * Mathf.Deg2Rad)));
        Transform modelPelvis = Array.Find(bones, b => b.name == "腰");
        // Each foot is pushed along the move direction by its offset from the pelvis times
        // (stretch-1) and the blend weight, capped at 0.09×scale, then the leg is solved to reach
        // it.
        for (int i = 0; i < 2; i++) { Vector3 displacement = feet[i].position - modelPelvis.position; Vector3 stretch = worldMove * (Vector3.Dot(displacement, worldMove) * (DirectionStretch - 1f) * directionWeight); stretch = Vector3.ClampMagnitude(stretch, .09f * scale); ContactSolver.Solve(legs[i], knees[i], feet[i], feet[i].position + stretch, model.parent?.forward ?? -model.forward); }
        TurnRunningLegs(angle, run, dt);
    }
    private void TurnRunningLegs(float angle, float weight, float dt)
    {
        // 走り・ダッシュ中だけ腰を滑らかに追従させる。歩行中（停止/旋回）の腰回転とは分離する。
        float target = (Mathf.Clamp(angle, -80f, 80f) + BodyLookOffset) * weight;
        runningTurn = Mathf.MoveTowardsAngle(runningTurn, target, 180f * dt);
        if (Mathf.Abs(runningTurn) < .001f) return;
        Quaternion upperBefore = upperBody.rotation;
        // The pelvis turns about world up and the upper body's world rotation is put back, so only
        // the hips and legs visibly turn.
        pelvis.rotation = Quaternion.AngleAxis(runningTurn, Vector3.up) * pelvis.rotation;
        upperBody.rotation = upperBefore;
    }
    /// <summary>
    /// Plays a profile at Cycles plus its Offset and blends toward the Left clip (negative turn) or
    /// the Right clip at the same phase, by |turn| clamped to 1.
    /// </summary>
    private void SampleProfile(Profile profile, float turn)
    {
        float phase = Mathf.Repeat(Cycles + profile.Offset, 1f);
        profile.Clip.Sample(bones, phase, scale);
        float weight = Mathf.Clamp01(Mathf.Abs(turn));
        if (weight < .001f) return;
        for (int i = 0; i < bones.Length; i++) { leanP[i] = bones[i].localPosition; leanQ[i] = bones[i].localRotation; }
        (turn < 0 ? profile.Left : profile.Right).Sample(bones, phase, scale);
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i].localPosition = Vector3.Lerp(leanP[i], bones[i].localPosition, weight);
            bones[i].localRotation = Quaternion.Slerp(leanQ[i], bones[i].localRotation, weight);
        }
    }
    public void Sample(float distance, float speed, bool plantFeet, float turn = 0)
    {
        // Example: with walk speed 1.4 and run speed 3.5, run weight ramps from 1.47 to 3.15;
        // sprint weight ramps the same way above run.
        RunWeight = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(walk.Speed * 1.05f, run.Speed * .9f, speed));
        SprintWeight = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(run.Speed * 1.05f, sprint.Speed * .95f, speed));
        CurrentStride = Mathf.Lerp(Mathf.Lerp(walk.Stride, run.Stride, RunWeight), sprint.Stride, SprintWeight);
        // Negative distance is ignored; 0.9 units over a stride of 1.8 adds half a cycle.
        LastCycleAdvance = Mathf.Max(0, distance) / CurrentStride; Cycles += LastCycleAdvance; Travel += Mathf.Max(0, distance);
        // Save overwrites the buffer at each stage, so the blend chains walk into run, then that
        // result into sprint.
        SampleProfile(walk, turn); Save(); SampleProfile(run, turn);
        for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = Vector3.Lerp(bufferP[i], bones[i].localPosition, RunWeight); bones[i].localRotation = Quaternion.Slerp(bufferQ[i], bones[i].localRotation, RunWeight); }
        if (SprintWeight > 0) { Save(); SampleProfile(sprint, turn); for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = Vector3.Lerp(bufferP[i], bones[i].localPosition, SprintWeight); bones[i].localRotation = Quaternion.Slerp(bufferQ[i], bones[i].localRotation, SprintWeight); } }
        // This is 0 at rest and 1 once speed exceeds 0.4×scale; below 1, idle frame 0 is blended
        // in with weight 1 - stopped.
        float stopped = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.03f, .4f * scale, speed));
        if (stopped < 1)
        {
            Save(); idle.Sample(bones, 0, scale);
            for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, bufferP[i], stopped); bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, bufferQ[i], stopped); }
        }
        // Contact height is the speed-blended floor plus 0.065×scale.
        float floor = Mathf.Lerp(Mathf.Lerp(walk.Floor, run.Floor, RunWeight), sprint.Floor, SprintWeight) + .065f * scale;
        for (int i = 0; i < 2; i++)
        {
            Vector3 state = model.InverseTransformPoint(feet[i].position);
            // Contact needs planting enabled, full motion, data from the previous frame, a foot
            // below the floor height, and no backward slide in z beyond 0.002×scale.
            bool contact = plantFeet && stopped > .99f && haveFeet && state.y < floor && state.z >= previousFeet[i].z - .002f * scale;
            if (!contact) { planted[i] = false; previousFeet[i] = state; continue; }
            // The first contact frame fixes the foot's world position as the anchor.
            if (!planted[i]) { anchors[i] = feet[i].position; planted[i] = true; }
            Vector3 correction = anchors[i] - feet[i].position; correction.y = 0;
            // A horizontal correction over 0.12×scale releases the plant rather than stretching
            // the leg.
            if (correction.magnitude > .12f * scale) { planted[i] = false; previousFeet[i] = state; continue; }
            // This is a running maximum that Reset does not clear.
            MaxPlantCorrection = Mathf.Max(MaxPlantCorrection, correction.magnitude);
            ContactSolver.Solve(legs[i], knees[i], feet[i], feet[i].position + correction, model.parent?.forward ?? -model.forward);
            previousFeet[i] = state;
        }
        // A frame without planting leaves haveFeet false, so the next frame records foot positions
        // only.
        haveFeet = plantFeet;
    }
}
