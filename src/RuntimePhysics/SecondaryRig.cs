/*
 * Runs fixed-step secondary motion for chains of bones on top of an animated skeleton, using
 * System.Numerics math rather than Unity types. The constructor builds the parent and child
 * topology from Profile.Parents. It also creates one BoneChain solver per chain definition, with
 * lengths and speeds converted from PMX units by pmxToWorld. Each Tick either reseeds every solver
 * or advances in substeps of BoneChain.FixedDelta. A reset happens on the first call, on a long
 * frame, or after a large jump or turn. Each substep interpolates the animated pose between the
 * previous and current inputs, then resolves world transforms. It solves skirt chains first and
 * couples them through SkirtSurface, then solves the other chains. Finally it rotates the owned
 * bones to follow the solved points. The result is left in Delta as local corrective rotations,
 * and the inputs are kept as the prior pose for the next Tick.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using WKPmxAvatar.SecondaryMotion;

namespace WKPmxAvatar.RuntimePhysics
{
    public sealed class SecondaryRig
    {
        /// <summary>
        /// Caps substeps per Tick; time beyond this many steps stays in the accumulator and carries
        /// into the next Tick.
        /// </summary>
        public const int MaxSteps = 6;
        public const int SurfacePasses = 12;
        /// <summary>
        /// A Tick with dt above this (plus a small tolerance) reseeds the solvers instead of
        /// stepping them.
        /// </summary>
        public const float MaximumFrameDelta = 1f / 15f;
        private readonly Profile profile;
        private readonly Chain[] chains;
        /// <summary>
        /// Child bone indices per bone; roots holds bones whose parent index is negative.
        /// </summary>
        private readonly int[][] children;
        private readonly int[] roots;
        /// <summary>
        /// Prior arrays hold the previous Tick's inputs, working arrays hold the interpolated local
        /// pose that Fit then overwrites, and world arrays hold the resolved transforms.
        /// </summary>
        private readonly Vector3[] priorP;
        private readonly Vector3[] workingP;
        private readonly Vector3[] worldP;
        private readonly Quaternion[] priorQ;
        /// <summary>
        /// Interpolated animation-only local rotations, kept apart from workingQ so Delta measures
        /// only what the solver added.
        /// </summary>
        private readonly Quaternion[] animationQ;
        private readonly Quaternion[] workingQ;
        private readonly Quaternion[] worldQ;
        /// <summary>
        /// These alias each skirt Chain's own solver, Target and Shapes arrays, so SkirtSurface
        /// sees exactly what Targets wrote.
        /// </summary>
        private readonly BoneChain[] skirtSolvers;
        private readonly Vector3[][] skirtTargets;
        private readonly Capsule[][] skirtShapes;
        private readonly float unitScale;
        private Vector3 priorOrigin;
        private Quaternion priorFrame;
        private float accumulator;
        private bool ready;
        public int StepsLastFrame { get; private set; }
        public int ResetCount { get; private set; }
        public int[] Owned { get; }
        /// <summary>
        /// Per-bone local correction; every bone starts at identity and only owned bones are ever
        /// changed.
        /// </summary>
        public Quaternion[] Delta { get; }
        /// <summary>
        /// Owned bones, collider bones and all their ancestors, sorted ascending.
        /// </summary>
        public int[] Required { get; }
        /// <summary>
        /// Only ever raised with Math.Max across steps; no shown code lowers it.
        /// </summary>
        public float MaximumLengthError { get; private set; }
        /// <summary>
        /// Scratch for one chain's pre-fit world rotations, indexed by bone position in the chain.
        /// </summary>
        private readonly Quaternion[] fitRotations = new Quaternion[64];

        public SecondaryRig(Profile definition, float pmxToWorld)
        {
            profile = definition;
            if (!float.IsFinite(pmxToWorld) || pmxToWorld <= 0f)
            {
                throw new ArgumentException("Invalid model scale");
            }
            unitScale = pmxToWorld;
            int n = profile.Names.Length;
            priorP = new Vector3[n]; workingP = new Vector3[n]; worldP = new Vector3[n];
            priorQ = new Quaternion[n]; animationQ = new Quaternion[n]; workingQ = new Quaternion[n]; worldQ = new Quaternion[n];
            Delta = new Quaternion[n];
            var rootList = new List<int>(); var childrenList = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                childrenList[i] = new List<int>();
            }
            // All child lists exist before this loop, so a parent may have a higher index than its
            // child.
            for (int i = 0; i < n; i++)
            {
                int p = profile.Parents[i];
                if (p < 0)
                {
                    rootList.Add(i);
                }
                else
                {
                    childrenList[p].Add(i);
                }
                Delta[i] = Quaternion.Identity;
            }
            roots = rootList.ToArray();
            children = new int[n][];
            for (int i = 0; i < n; i++)
            { children[i] = childrenList[i].ToArray(); }
            chains = new Chain[profile.Chains.Length];
            var owned = new List<int>(); var seen = new HashSet<int>();
            var skirts = new List<Chain>();
            for (int ci = 0; ci < chains.Length; ci++)
            {
                ChainDefinition d = profile.Chains[ci];
                // One solver point per bone plus one tip point past the last bone.
                int pc = d.Bones.Length + 1;
                // Distances, radii, gravity and speeds are scaled to world units; damping,
                // inertia, restoring and attenuation are not. Degrees become radians, and Damping
                // is cloned so the solver does not share the definition's array.
                ChainSettings cs = new ChainSettings
                {
                    Damping = (float[])d.Damping.Clone(), Radii = new float[pc],
                    Gravity = Vec(d.Gravity) * unitScale, WorldInertia = d.WorldInertia,
                    Restoring = d.Restoring, MaxDisplacement = d.MaxDisplacement * unitScale,
                    VelocityAttenuation = d.VelocityAttenuation, ParticleSpeedLimit = d.ParticleSpeedLimit * unitScale,
                    MovementSpeedLimit = d.MovementSpeedLimit * unitScale, MaxAngleRadians = d.AngleDegrees * MathF.PI / 180f
                };
                for (int i = 0; i < pc; i++)
                {
                    cs.Radii[i] = d.Radii[i] * unitScale;
                }
                foreach (int bone in d.Bones)
                {
                    // A bone may belong to only one chain; a second claim throws.
                    if (!seen.Add(bone))
                    {
                        throw new ArgumentException("Duplicate bone owner");
                    }
                    owned.Add(bone);
                }
                var ch = new Chain { Definition = d, Solver = new BoneChain(pc, cs), Target = new Vector3[pc], Shapes = new Capsule[d.Colliders.Length] };
                chains[ci] = ch;
                if (d.Skirt)
                {
                    skirts.Add(ch);
                }
            }
            Owned = owned.ToArray();
            // Add climbs to the root from each bone, so Required also covers every ancestor whose
            // transform feeds the owned or collider bones.
            var needed = new HashSet<int>();
            foreach (int bone in Owned)
            {
                Add(bone, needed);
            }
            foreach (ChainDefinition d in profile.Chains)
            {
                foreach (int colliderIndex in d.Colliders)
                {
                    Add(profile.Colliders[colliderIndex].Bone, needed);
                }
            }
            Required = new int[needed.Count];
            needed.CopyTo(Required);
            Array.Sort(Required);
            skirtSolvers = new BoneChain[skirts.Count];
            skirtTargets = new Vector3[skirts.Count][];
            skirtShapes = new Capsule[skirts.Count][];
            for (int i = 0; i < skirts.Count; i++)
            {
                skirtSolvers[i] = skirts[i].Solver;
                skirtTargets[i] = skirts[i].Target;
                skirtShapes[i] = skirts[i].Shapes;
            }
        }

        public static Vector3 Vec(float[] v) => new Vector3(v[0], v[1], v[2]);
        private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
        /// <summary>
        /// Also requires squared length between 0.5 and 1.5, rejecting zero or badly unnormalized
        /// rotations.
        /// </summary>
        private static bool Finite(Quaternion q) => float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z) && float.IsFinite(q.W) && q.LengthSquared() > 0.5f && q.LengthSquared() < 1.5f;
        /// <summary>
        /// Clears the ready flag, so the next Tick with positive dt does a full reset.
        /// </summary>
        public void Invalidate()
        {
            ready = false; accumulator = 0f;
            foreach (int bone in Owned)
            {
                Delta[bone] = Quaternion.Identity;
            }
        }

        /// <summary>
        /// Composes depth-first: world position is the parent position plus the local offset
        /// rotated by the parent rotation. Recursion depth equals hierarchy depth.
        /// </summary>
        private void Resolve(int bone, Vector3 parentP, Quaternion parentQ)
        {
            worldP[bone] = parentP + Vector3.Transform(workingP[bone], parentQ);
            worldQ[bone] = Quaternion.Normalize(parentQ * workingQ[bone]);
            foreach (int c in children[bone])
            {
                Resolve(c, worldP[bone], worldQ[bone]);
            }
        }

        private void ResolveChildren(int bone)
        {
            foreach (int c in children[bone])
            {
                Resolve(c, worldP[bone], worldQ[bone]);
            }
        }

        /// <summary>
        /// Only the rotation changes; worldP[bone] keeps its value. The local rotation is
        /// back-computed against the parent's world rotation, or against frame for a root.
        /// Descendants are then re-resolved, so later bones in a chain move with it.
        /// </summary>
        private void SetWorld(int bone, Quaternion rotation, Quaternion frame)
        {
            int p = profile.Parents[bone];
            worldQ[bone] = rotation;
            workingQ[bone] = Quaternion.Normalize(Quaternion.Inverse(p < 0 ? frame : worldQ[p]) * rotation);
            ResolveChildren(bone);
        }

        /// <summary>
        /// Shortest-arc rotation from a to b. Normalizing (a×b, 1+dot) yields the half-angle
        /// quaternion. For example, a=X and b=Y give (0,0,1,1), normalized to 90° about Z.
        /// </summary>
        private static Quaternion FromTo(Vector3 a, Vector3 b)
        {
            if (a.LengthSquared() < 1e-12f || b.LengthSquared() < 1e-12f)
            { return Quaternion.Identity; }
            a = Vector3.Normalize(a);
            b = Vector3.Normalize(b);
            float dot = Math.Clamp(Vector3.Dot(a, b), -1f, 1f);
            if (dot > 0.999999f)
            {
                return Quaternion.Identity;
            }
            // Opposite vectors have no unique axis, so any axis perpendicular to a is used; the Y
            // fallback covers a lying along X.
            if (dot < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(a, Vector3.UnitX);
                if (axis.LengthSquared() < 1e-8f)
                {
                    axis = Vector3.Cross(a, Vector3.UnitY);
                }
                return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.PI);
            }
            return Quaternion.Normalize(new Quaternion(Vector3.Cross(a, b), 1 + dot));
        }

        /// <summary>
        /// Fills Target with the animated world positions of the chain's bones. The extra tip point
        /// is Tip offset in the last bone's frame. Collider capsules are rebuilt from their bones'
        /// current world transforms; this must run before Step or Reset.
        /// </summary>
        private void Targets(Chain c)
        {
            int[] b = c.Definition.Bones;
            for (int i = 0; i < b.Length; i++)
            {
                c.Target[i] = worldP[b[i]];
            }
            c.Target[b.Length] = worldP[b[b.Length - 1]] + Vector3.Transform(Vec(c.Definition.Tip) * unitScale, worldQ[b[b.Length - 1]]);
            for (int i = 0; i < c.Shapes.Length; i++)
            {
                ColliderDefinition d = profile.Colliders[c.Definition.Colliders[i]];
                Quaternion q = worldQ[d.Bone]; Vector3 p = worldP[d.Bone];
                c.Shapes[i] = new Capsule(
                    p + Vector3.Transform(Vec(d.A) * unitScale, q),
                    p + Vector3.Transform(Vec(d.B) * unitScale, q),
                    d.RA * unitScale, d.RB * unitScale, d.MinimumPoint);
            }
        }

        /// <summary>
        /// For each bone, rotates its cached pre-fit rotation by the turn from the animated segment
        /// direction to the solved one. CacheRotations must run first, because SetWorld re-resolves
        /// descendants and the live worldQ would already include earlier bones' turns.
        /// </summary>
        private void Fit(Chain c, Quaternion frame)
        {
            for (int i = 0; i < c.Definition.Bones.Length; i++)
            {
                int bone = c.Definition.Bones[i];
                Quaternion old = fitRotations[i];
                Quaternion delta = FromTo(c.Target[i + 1] - c.Target[i], c.Solver.Point(i + 1) - c.Solver.Point(i));
                SetWorld(bone, Quaternion.Normalize(delta * old), frame);
            }
        }

        private void CacheRotations(Chain c)
        { for (int i = 0; i < c.Definition.Bones.Length; i++)
            {
                fitRotations[i] = worldQ[c.Definition.Bones[i]];
            }
        }

        /// <summary>
        /// Skirt chains are stepped first so SkirtSurface can couple them before any fitting. On
        /// reset the solvers are only reseeded; no Fit is done and no length error is recorded.
        /// </summary>
        private void Solve(Quaternion frame, bool reset)
        {
            foreach (Chain c in chains)
            {
                if (c.Definition.Skirt)
                { Targets(c); if (reset)
                    {
                        c.Solver.Reset(c.Target);
                    }
                    else
                    {
                        c.Solver.Step(c.Target, c.Shapes);
                    }
                }
            }
            // Surface coupling needs at least three skirt chains and runs SurfacePasses passes.
            if (!reset && skirtSolvers.Length >= 3)
            {
                SkirtSurface.Solve(skirtSolvers, skirtTargets, skirtShapes, SurfacePasses);
            }
            foreach (Chain c in chains)
            { if (!c.Definition.Skirt)
                { Targets(c); if (reset)
                    {
                        c.Solver.Reset(c.Target);
                    }
                    else
                    {
                        c.Solver.Step(c.Target, c.Shapes);
                    }
                }
                // Every chain, skirt or not, is fitted here after all solving is done, then
                // FinishStep is called.
                if (!reset)
                { CacheRotations(c); Fit(c, frame); c.Solver.FinishStep(); MaximumLengthError = Math.Max(MaximumLengthError, c.Solver.MaximumLengthError()); } }
        }

        private void CopyPrevious(Vector3[] p, Quaternion[] q, Vector3 origin, Quaternion frame)
        {
            Array.Copy(p, priorP, p.Length);
            Array.Copy(q, priorQ, q.Length);
            priorOrigin = origin;
            priorFrame = frame;
        }

        /// <summary>
        /// Positions are lerped and rotations slerped between prior and current input by amount,
        /// and positions are multiplied by worldScale. animationQ and workingQ start equal, then
        /// the roots are resolved from the given origin and frame.
        /// </summary>
        private void Prepare(Vector3[] p, Quaternion[] q, float amount, Vector3 origin, Quaternion frame, float worldScale)
        {
            for (int i = 0; i < p.Length; i++)
            {
                workingP[i] = Vector3.Lerp(priorP[i], p[i], amount) * worldScale;
                animationQ[i] = workingQ[i] = Quaternion.Normalize(Quaternion.Slerp(priorQ[i], q[i], amount));
            }
            foreach (int r in roots)
            {
                Resolve(r, origin, frame);
            }
        }

        public void Tick(float dt, Vector3[] localP, Quaternion[] localQ, Vector3 origin, Quaternion frame, float worldScale, bool reset = false)
        {
            StepsLastFrame = 0;
            // Input arrays must match the profile's bone count on every call.
            if (localP.Length != priorP.Length || localQ.Length != priorQ.Length)
            { throw new ArgumentException("Rig size changed"); }
            if (!float.IsFinite(dt) || !Finite(origin) || !Finite(frame) || !float.IsFinite(worldScale) || worldScale <= 0f)
            {
                throw new ArgumentException("Invalid frame input");
            }
            for (int i = 0; i < localP.Length; i++)
            { if (!Finite(localP[i]) || !Finite(localQ[i])) { throw new ArgumentException("Invalid animated pose"); } }
            // A zero or negative dt only invalidates; nothing is solved and Delta returns to
            // identity.
            if (dt <= 0f)
            {
                Invalidate(); return;
            }
            // Quaternion dot is cos(θ/2), so |dot| below 0.7071 means the frame turned more than
            // 90° since the last Tick. Moving the origin more than 2 units also forces a reset.
            reset |= !ready || dt > MaximumFrameDelta + 1e-6f || Vector3.Distance(origin, priorOrigin) > 2f || MathF.Abs(Quaternion.Dot(priorFrame, frame)) < 0.7071067f;
            if (reset)
            {
                // Prior is set to the current input first, so Prepare at amount 1 uses the current
                // pose.
                CopyPrevious(localP, localQ, origin, frame);
                Prepare(localP, localQ, 1f, origin, frame, worldScale);
                Solve(frame, true);
                foreach (int bone in Owned)
                {
                    Delta[bone] = Quaternion.Identity;
                }
                ready = true; accumulator = 0f; ResetCount++;
                return;
            }
            const float step = BoneChain.FixedDelta;
            float previousAccumulator = accumulator;
            accumulator += dt;
            // The 1e-7 stops rounding from dropping a step when the accumulator is an exact
            // multiple. For example, 2.5 steps' worth gives count 2, with 0.5 step carried over.
            int count = Math.Min(MaxSteps, (int)MathF.Floor((accumulator + 1e-7f) / step));
            for (int i = 0; i < count; i++)
            {
                // Fraction of this frame's dt at which substep i ends. With step s,
                // previousAccumulator 0.3s and dt 1.7s, the amounts are (s−0.3s)/1.7s≈0.41 and
                // then 1.0.
                float amount = Math.Clamp(((i + 1) * step - previousAccumulator) / dt, 0f, 1f);
                Quaternion frameStep = Quaternion.Normalize(Quaternion.Slerp(priorFrame, frame, amount));
                Prepare(localP, localQ, amount, Vector3.Lerp(priorOrigin, origin, amount), frameStep, worldScale);
                Solve(frameStep, false);
                foreach (int bone in Owned)
                {
                    // Rotation that, applied after the animated local rotation, gives the solved
                    // one; only the last substep's value survives.
                    Delta[bone] = Quaternion.Normalize(Quaternion.Inverse(animationQ[bone]) * workingQ[bone]);
                }
            }
            // Clamped at zero.
            accumulator = Math.Max(0f, accumulator - count * step);
            StepsLastFrame = count;
            CopyPrevious(localP, localQ, origin, frame);
        }

        /// <summary>
        /// Stops at the first bone already present, since its ancestors were added with it.
        /// </summary>
        private void Add(int b, HashSet<int> needed)
        {
            while (b >= 0 && needed.Add(b))
            { b = profile.Parents[b]; }
        }

        /// <summary>
        /// Target has Bones.Length+1 entries and Shapes one capsule per collider index.
        /// </summary>
        private sealed class Chain
        {
            internal ChainDefinition Definition;
            internal BoneChain Solver;
            internal Vector3[] Target;
            internal Capsule[] Shapes;
        }
    }
}
