using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WKPmxAvatar
{
    [DefaultExecutionOrder(10000)]
    public sealed class AvatarMotion : MonoBehaviour
    {
        public Transform[] Bones;
        public int[] GrantSources, GrantFlags;
        public float[] GrantWeights;
        RuntimeSecondaryMotion secondary;
        AuthoredGripLayer acceptedGrip; Transform player;
        Transform leftHand, rightHand;
        Renderer[] originals;
        bool[] originalForceOff;
        Quaternion[] restRot; Vector3[] restPos;
        Limb leftLeg, rightLeg, leftArm, rightArm;
        Vector3 lastPosition, velocity;
        float phase, blend; bool ready;
        Transform spine, head;
        Component leftHandComponent, rightHandComponent;
        float bodyYaw, landing, airTime;
        bool wasGrounded;
        int leftState, rightState;
        RemoteNativeMotion native;
        MotionPlayer nativePlayer;
        bool usingNative;
        ContactSolver contactPose;
        ObservedCrouchPose crouchPose;
        bool? observedCrouch;
        float observedUntil = float.PositiveInfinity;
        BodyGrabAlignment bodyGrab;
        NaturalLookPose lookPose;
        readonly Dictionary<string, Transform> lookup = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
        readonly RaycastHit[] hits = new RaycastHit[32];
        bool reset = true;
        VisualHeldItem leftItem = new VisualHeldItem();
        VisualHeldItem rightItem = new VisualHeldItem();
        internal Transform GazeHead => head;
        internal Transform GazeOwner => player;
        /// <summary>Unbaked body-local body/neck eye twist; applied only in gameplay.</summary>
        public float SpineYawTwist => lookPose?.SpineTwist ?? 0f;
        public float NeckYawTwist => lookPose?.NeckTwist ?? 0f;
        public float CrouchWeight => crouchPose?.Weight ?? 0f;
        public void ReadCrouch(bool crouched) => observedCrouch = crouched;
        public void ReadCrouch(bool crouched, float until) { observedCrouch = crouched; observedUntil = until; }
        public void ClearCrouch() => observedCrouch = null;
        public string NativeStatus => native?.Status ?? "Procedural remote motion";
        public bool NativeReady => native != null;
        public float NativePoseSpeed => native?.PoseSpeed ?? 0f;
        public float NativeObservedSpeed => native?.ObservedSpeed ?? 0f;

        internal void EnableNativeMotion(string folder, float modelHeight)
        {
            try
            {
                contactPose = gameObject.AddComponent<ContactSolver>();
                contactPose.Initialize(Bones, GrantSources, GrantFlags, GrantWeights);
                try
                {
                    using var stream = typeof(AuthoredGripLayer).Assembly.GetManifestResourceStream("WKPmxAvatar.AuthoredGrips.json")
                        ?? throw new System.IO.InvalidDataException("Accepted grip resource missing");
                    using var reader = new System.IO.StreamReader(stream);
                    var definitions = AuthoredGripLayer.Load(reader.ReadToEnd());
                    AuthoredAssemblyGrip[] assemblies = null;
                    try
                    {
                        using var assemblyStream = typeof(AuthoredGripLayer).Assembly.GetManifestResourceStream("WKPmxAvatar.AuthoredAssemblyGrips.json")
                            ?? throw new System.IO.InvalidDataException("Assembly grip resource missing");
                        using var assemblyReader = new System.IO.StreamReader(assemblyStream);
                        assemblies = AuthoredAssemblyGrips.Load(assemblyReader.ReadToEnd());
                    }
                    catch (Exception ex)
                    {
                        Plugin.Instance.Warn("Assembly grips unavailable; retaining existing authored grips: " + ex.Message);
                    }
                    try { acceptedGrip = new AuthoredGripLayer(Bones, definitions, assemblies); }
                    catch (Exception ex) when (assemblies != null && assemblies.Length > 0)
                    {
                        Plugin.Instance.Warn("Assembly bind mismatch; retaining existing authored grips: " + ex.Message);
                        acceptedGrip = new AuthoredGripLayer(Bones, definitions);
                    }
                }
                catch (Exception ex)
                {
                    acceptedGrip = null;
                    Plugin.Instance.Warn("Accepted disk grip unavailable; retaining generic grip: " + ex.Message);
                }
                nativePlayer = gameObject.AddComponent<MotionPlayer>();
                nativePlayer.BaseFeetOffset = Plugin.Instance.GroundOffset.Value;
                native = new RemoteNativeMotion(nativePlayer, Bones, folder, modelHeight);
            }
            catch (Exception ex)
            {
                native = null;
                if (contactPose != null) { Destroy(contactPose); contactPose = null; }
                if (nativePlayer != null) { nativePlayer.Stop(); Destroy(nativePlayer); }
                Plugin.Instance.Warn("Native remote unavailable; using procedural animation: " + ex.Message);
            }
        }
        public Transform RightWrist => rightArm?.End;
        public Vector3 RightGripPosition => rightArm == null ? transform.position : rightArm.End.position;
        public string CurrentState { get; private set; } = "Idle";

        public void ReadNetworkPose(object data)
        {
            if (data == null) return;
            var type = data.GetType();
            var left = type.GetField("LeftHand")?.GetValue(data);
            var right = type.GetField("RightHand")?.GetValue(data);
            if (left != null) leftState = Convert.ToInt32(left.GetType().GetField("interactState").GetValue(left));
            if (right != null) rightState = Convert.ToInt32(right.GetType().GetField("interactState").GetValue(right));
            if (type.GetField("IsTeleport")?.GetValue(data) is bool teleport && teleport) reset = true;
        }

        Transform Find(params string[] names)
        {
            foreach (var name in names)
                if (lookup.TryGetValue(name, out var bone)) return bone;
            return null;
        }

        Limb Chain(Transform a, Transform b, Transform c)
        {
            if (a == null || b == null || c == null || !b.IsChildOf(a) || !c.IsChildOf(b)) return null;
            if (Vector3.Distance(a.position, b.position) < 0.001f || Vector3.Distance(b.position, c.position) < 0.001f) return null;
            return new Limb(a, b, c, transform);
        }

        internal void Initialize(Transform root, Renderer[] old)
        {
            player = root;
            originals = old;
            originalForceOff = new bool[old.Length];
            for (int i = 0; i < old.Length; i++) originalForceOff[i] = old[i].forceRenderingOff;
            restRot = new Quaternion[Bones.Length];
            restPos = new Vector3[Bones.Length];
            for (int i = 0; i < Bones.Length; i++)
            {
                lookup[Bones[i].name] = Bones[i];
                restRot[i] = Bones[i].localRotation;
                restPos[i] = Bones[i].localPosition;
            }
            leftLeg = Chain(Find("左足", "左足D", "Left leg", "leg_L"), Find("左ひざ", "左ひざD", "Left knee", "knee_L"), Find("左足首", "左足首D", "Left ankle", "ankle_L"));
            rightLeg = Chain(Find("右足", "右足D", "Right leg", "leg_R"), Find("右ひざ", "右ひざD", "Right knee", "knee_R"), Find("右足首", "右足首D", "Right ankle", "ankle_R"));
            leftArm = Chain(Find("左腕", "Left arm", "arm_L"), Find("左ひじ", "Left elbow", "elbow_L"), Find("左手首", "Left wrist", "wrist_L"));
            rightArm = Chain(Find("右腕", "Right arm", "arm_R"), Find("右ひじ", "Right elbow", "elbow_R"), Find("右手首", "Right wrist", "wrist_R"));
            spine = Find("上半身", "Upper body", "spine");
            head = Find("頭", "Head", "head");
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component.GetType().Name != "RemoteHand") continue;
                var typeField = component.GetType().GetField("handType");
                if (typeField == null) continue;
                if (Convert.ToByte(typeField.GetValue(component)) == 0) { leftHand = component.transform; leftHandComponent = component; }
                else { rightHand = component.transform; rightHandComponent = component; }
            }
            if (leftLeg == null || rightLeg == null) throw new InvalidOperationException("Required MMD leg bones not found; keeping original avatar. Check bone names.");
            if (leftArm == null || rightArm == null) Plugin.Instance.Warn("Arm bones missing: arm IK disabled for this model.");
            crouchPose = new ObservedCrouchPose(Bones, Plugin.Instance.ModelHeight);
            lookPose = new NaturalLookPose(transform, Bones, Plugin.Instance.Yaw.Value); bodyGrab = new BodyGrabAlignment(root, Bones); secondary = RuntimeSecondaryMotion.TryCreate(transform, Bones, Plugin.Instance.Warn);
            ready = true;
        }

        void OnEnable() { reset = true; restored = false; secondary?.RequestReset(); }
        void OnDisable() { secondary?.RequestReset(); Restore(); }
        void OnDestroy() => Restore();
        const bool IsPreview =
#if PREVIEW
            true;
#else
            false;
#endif
        bool restored;
        internal void Restore()
        {
            acceptedGrip?.Reset();
            if (restored || originals == null || originalForceOff == null) return;
            for (int i = 0; i < originals.Length; i++)
                if (originals[i] != null) originals[i].forceRenderingOff = originalForceOff[i];
            leftItem?.Dispose(); rightItem?.Dispose(); bodyGrab?.Dispose();
            restored = true;
        }

        void LateUpdate()
        {
            if (!ready || player == null || Plugin.Instance == null) return;
            try { Animate(Time.deltaTime); }
            catch (Exception ex) { Plugin.Instance.Warn("Animation disabled, original model restored: " + ex.Message); Restore(); gameObject.SetActive(false); }
        }

        void Animate(float dt)
        {
            var p = Plugin.Instance;
            if (dt <= 0f)
            {
                secondary?.RequestReset();
                return;
            }
            // Gameplay starts remote-body LateUpdate after the avatar sample. Remove
            // last frame's accepted hand delta before its sampler reads these hands.
            acceptedGrip?.Restore();
            var displacement = player.position - lastPosition;
            bool jump = reset || displacement.sqrMagnitude > 9f || dt > 0.25f;
            if (jump)
            {
                velocity = Vector3.zero;
                phase = 0f;
                blend = 0f;
                leftLeg.Stance = rightLeg.Stance = false;
                reset = false;
                bodyYaw = player.eulerAngles.y;
                landing = 0f;
                airTime = 0f;
                lookPose?.Reset();
                secondary?.RequestReset();
                acceptedGrip?.Reset();
            }
            else velocity = Vector3.Lerp(velocity, displacement / dt, 1f - Mathf.Exp(-12f * dt));
            lastPosition = player.position;
            Vector3 scale = player.lossyScale;
            float horizontalScale = Mathf.Sqrt(Mathf.Abs(scale.x * scale.z));
            transform.localScale = ObservedCrouchPose.UniformCompensation(scale);
            transform.position = player.position + Vector3.up * (p.GroundOffset.Value * horizontalScale);
            Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
            float speed = horizontal.magnitude;
            float cameraYaw = player.eulerAngles.y;
            float velocityYaw = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;
            float desiredBodyYaw = MotionMath.BodyHeading(bodyYaw, cameraYaw, velocityYaw, speed, p.BodyTurnThreshold.Value);
            // Repeated samples at one remote timestamp are not a stationary
            // turn. Preserve the body's locomotion decision until a genuine
            // new movement sample arrives.
            if (native != null)
                desiredBodyYaw = native.BackDodgeWeight > 0f ? cameraYaw
                    : MotionMath.BodyHeading(bodyYaw, cameraYaw, velocityYaw, 0f,
                        speed > 0.2f ? Mathf.Min(20f, p.BodyTurnThreshold.Value) : p.BodyTurnThreshold.Value);
            bodyYaw = Mathf.MoveTowardsAngle(bodyYaw, desiredBodyYaw, (speed > 0.2f ? 220f : 150f) * dt);
            transform.rotation = Quaternion.Euler(0f, bodyYaw + p.Yaw.Value, 0f);
            // Do not accumulate into the Unity bone pose. A procedural solve may
            // rewrite one link with zero delta; preserving the previous solved
            // link would compound every frame and detach the hand mesh.
            for (int i = 0; i < Bones.Length; i++) { Bones[i].localRotation = restRot[i]; Bones[i].localPosition = restPos[i]; }
            if (jump) { leftLeg.SwingStart = transform.TransformPoint(leftLeg.RestFoot); rightLeg.SwingStart = transform.TransformPoint(rightLeg.RestFoot); }
            bool grounded = Ground(transform.position, 0.14f, out _);
            bool ladder = leftState == 4 || rightState == 4;
            // An observed value past its expiry falls back to the scale inference, as if cleared.
            bool crouching = (Time.unscaledTime < observedUntil ? observedCrouch : null) ?? Mathf.Abs(scale.y) < horizontalScale * 0.8f;
            if (ladder) grounded = false;
            if (!grounded) airTime += dt;
            if (grounded && !wasGrounded && airTime > 0.08f && !jump) landing = Mathf.Clamp01(0.4f + Mathf.Abs(velocity.y) * 0.12f);
            if (grounded) airTime = 0f;
            wasGrounded = grounded;
            landing = Mathf.MoveTowards(landing, 0f, dt * 3f);
            CurrentState = ladder ? "Climbing" : !grounded ? (velocity.y > 0.3f ? "Jump / rising" : "Falling") : landing > 0.05f ? "Landing" : speed > 3f ? "Running" : speed > 0.15f ? "Walking" : "Idle";
            float targetBlend = grounded && speed > 0.12f ? Mathf.Clamp01(speed / 1.2f) : 0f;
            blend = Mathf.MoveTowards(blend, targetBlend, dt * 6f);
            phase = (phase + Mathf.Min(speed, 8f) / p.Stride.Value * dt) % 1f;
            float bob = grounded ? -landing * 0.16f - Mathf.Abs(Mathf.Sin(phase * Mathf.PI * 2f)) * blend * 0.025f : 0f;
            transform.position += Vector3.up * bob;
            Step(leftLeg, phase, grounded, ladder);
            Step(rightLeg, (phase + 0.5f) % 1f, grounded, ladder);
            usingNative = false;
            if (native != null)
            {
                try
                {
                    nativePlayer.BaseFeetOffset = p.GroundOffset.Value;
                    var worldVelocity = jump ? Vector3.zero : displacement / dt;
                    var heading = Quaternion.Euler(0f, cameraYaw, 0f) * Vector3.forward;
                    float turn = speed > 0.15f ? Vector3.SignedAngle(heading, Vector3.ProjectOnPlane(velocity, Vector3.up), Vector3.up) : 0f;
                    float playerRootFeet = p.GroundOffset.Value * horizontalScale / Mathf.Max(0.001f, Mathf.Abs(scale.y));
                    nativePlayer.BaseFeetOffset = playerRootFeet;
                    native.UseBackwardDodge = p.BackwardDodge.Value && !crouching;
                    native.BackwardDodgeSpeed = p.BackwardDodgeSpeed.Value;
                    native.BodyLookOffset = Mathf.DeltaAngle(bodyYaw, cameraYaw);
                    usingNative = native.Sample(dt, jump ? Vector3.zero : displacement, worldVelocity.y, grounded, ladder, jump,
                        heading, Mathf.Clamp(turn / 180f, -1f, 1f), speed);
                    if (usingNative) CurrentState = native.Status;
                }
                catch (Exception ex) { native = null; nativePlayer.Stop(); Plugin.Instance.Warn("Native remote failed; continuing procedural motion: " + ex.Message); }
            }
            crouchPose?.Apply(crouching && !ladder, dt, Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward, horizontalScale);
            if (crouchPose != null && crouchPose.Weight > 0.01f) CurrentState = "Crouching / " + CurrentState;
            if ((native?.BackDodgeWeight ?? 0f) > 0f) lookPose?.Reset(); else lookPose?.Apply(cameraYaw, speed, dt, 1f);
            Arm(leftArm, leftHand, leftHandComponent, leftState, -1f, grounded, ladder, speed);
            Arm(rightArm, rightHand, rightHandComponent, rightState, 1f, grounded, ladder, speed);
            ApplyGrants(usingNative);
            if (contactPose != null)
            {
                contactPose.ApplyContacts(dt, leftHand, rightHand, leftState == 4, rightState == 4, velocity.y,
                    Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward);
            }
            if (contactPose != null)
            {
                var leftProfile = leftItem.Profile(leftHandComponent);
                var rightProfile = rightItem.Profile(rightHandComponent);
                bool leftActive = leftItem.ItemActive(leftHandComponent);
                bool rightActive = rightItem.ItemActive(rightHandComponent);
                string leftItemName = leftProfile?.item ?? leftItem.ActiveItemName(leftHandComponent);
                string rightItemName = rightProfile?.item ?? rightItem.ActiveItemName(rightHandComponent);
                bool acceptedLeft = acceptedGrip?.Matches(leftItemName, leftActive) ?? false;
                bool acceptedRight = acceptedGrip?.Matches(rightItemName, rightActive) ?? false;
                contactPose.ApplyGrip(leftState, rightState,
                    leftActive && leftProfile == null && !acceptedLeft,
                    rightActive && rightProfile == null && !acceptedRight);
                if (leftActive && !acceptedLeft) contactPose.ApplyItemGrip(true, leftProfile);
                if (rightActive && !acceptedRight) contactPose.ApplyItemGrip(false, rightProfile);
                native?.Capture(); acceptedGrip?.Tick(dt, acceptedLeft ? leftItemName : null,
                    acceptedRight ? rightItemName : null);
                leftItem.Sync(leftHandComponent, leftHand, contactPose.ItemContact(true, leftProfile), contactPose.ItemFrame(true),
                    acceptedLeft ? acceptedGrip?.ItemPose(true) : null, acceptedLeft ? acceptedGrip?.AssemblyPose(true) : null);
                rightItem.Sync(rightHandComponent, rightHand, contactPose.ItemContact(false, rightProfile), contactPose.ItemFrame(false),
                    acceptedRight ? acceptedGrip?.ItemPose(false) : null, acceptedRight ? acceptedGrip?.AssemblyPose(false) : null);
            }
            else native?.Capture();
            lookPose?.Measure(); bodyGrab?.Apply(p.AlignBodyGrab.Value); secondary?.Tick(dt, p.SecondaryMotionEnabled.Value, p.SkirtClearanceEnabled.Value);
            foreach (var original in originals)
                if (original != null) original.forceRenderingOff = true;
        }

        void ApplyGrants(bool clearBaked = false)
        {
            if (GrantSources == null) return;
            for (int i = 0; i < Bones.Length; i++)
            {
                int s = GrantSources[i];
                if (s < 0 || s >= Bones.Length) continue;
                if (clearBaked)
                {
                    if ((GrantFlags[i] & 256) != 0) Bones[i].localRotation = restRot[i];
                    if ((GrantFlags[i] & 512) != 0) Bones[i].localPosition = restPos[i];
                }
                float weight = GrantWeights[i];
                if ((GrantFlags[i] & 256) != 0)
                {
                    var delta = Quaternion.Inverse(restRot[s]) * Bones[s].localRotation;
                    Bones[i].localRotation = Bones[i].localRotation * Quaternion.SlerpUnclamped(Quaternion.identity, delta, weight);
                }
                if ((GrantFlags[i] & 512) != 0) Bones[i].localPosition = Bones[i].localPosition + (Bones[s].localPosition - restPos[s]) * weight;
            }
        }

        bool Ground(Vector3 point, float depth, out Vector3 result)
        {
            int count = Physics.RaycastNonAlloc(point + Vector3.up * 0.35f, Vector3.down, hits, depth + 0.35f, Plugin.Instance.GroundMask.Value, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; result = point;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (hit.collider == null || hit.transform.IsChildOf(player) || hit.normal.y < 0.4f) continue;
                bool character = false;
                foreach (var c in hit.collider.GetComponentsInParent<Component>())
                    if (c != null && (c.GetType().Name == "RemotePlayer" || c.GetType().Name == "RemoteHand")) { character = true; break; }
                if (character || hit.distance >= best) continue;
                best = hit.distance;
                result = hit.point;
            }
            return best != float.MaxValue;
        }

        void Step(Limb leg, float cycle, bool grounded, bool hanging)
        {
            Vector3 rest = transform.TransformPoint(leg.RestFoot);
            float soleDepth = Mathf.Max(0.03f, leg.RestFoot.y * Mathf.Abs(transform.lossyScale.y));
            Vector3 probe = rest - Vector3.up * soleDepth;
            Vector3 target = rest;
            if (!grounded)
            {
                leg.Stance = false;
                target += Vector3.up * (hanging ? 0.28f : 0.12f) - player.forward * 0.12f;
            }
            else if (blend < 0.05f)
            {
                leg.Stance = false;
                if (Ground(probe, 0.5f, out var floor)) target = floor + Vector3.up * soleDepth;
            }
            else
            {
                var horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
                Vector3 travel = horizontal.sqrMagnitude > 0.01f ? horizontal.normalized : player.forward;
                float advance = Mathf.Min(Plugin.Instance.Stride.Value * 0.25f, 0.4f) * blend;
                bool stance = cycle < 0.5f;
                if (stance)
                {
                    if (!leg.Stance || Vector3.Distance(leg.Planted, rest) > 1.2f)
                    {
                        leg.Planted = rest + travel * advance;
                        if (Ground(leg.Planted - Vector3.up * soleDepth, 0.6f, out var floor)) leg.Planted = floor + Vector3.up * soleDepth;
                    }
                    target = leg.Planted;
                    leg.SwingStart = target;
                }
                else
                {
                    if (leg.Stance) leg.SwingStart = leg.Planted;
                    float x = (cycle - 0.5f) * 2f;
                    Vector3 finish = rest + travel * advance;
                    if (Ground(finish - Vector3.up * soleDepth, 0.6f, out var floor)) finish = floor + Vector3.up * soleDepth;
                    Vector3 lerp = Vector3.Lerp(leg.SwingStart, finish, x * x * (3f - 2f * x));
                    target = lerp + Vector3.up * (Mathf.Sin(x * Mathf.PI) * Plugin.Instance.Lift.Value * blend);
                }
                leg.Stance = stance;
            }
            Vector3 heading = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
            if (hanging)
            {
                target += heading * 0.18f;
                int count = Physics.RaycastNonAlloc(rest + Vector3.up * 0.2f, heading, hits, 0.85f, Plugin.Instance.GroundMask.Value, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                for (int j = 0; j < count; j++)
                {
                    var hit = hits[j];
                    if (hit.collider == null || hit.transform.IsChildOf(player) || Mathf.Abs(hit.normal.y) > 0.65f || hit.distance >= best) continue;
                    best = hit.distance; target = hit.point + hit.normal * 0.06f;
                }
            }
            Solve(leg, target, heading);
        }

        void Arm(Limb arm, Transform target, Component hand, int interaction, float side, bool grounded, bool hanging, float speed)
        {
            if (arm == null) return;
            Vector3 forward = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.forward;
            Vector3 lateral = Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.right;
            bool active = false;
            if (hand != null && hand.GetType().GetField("_item", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(hand) is GameObject item) active = item != null && item.activeInHierarchy;
            if (usingNative && interaction == 0 && !active) return;
            // Vanilla already replays hold poses. Add another authored grip and
            // the ordered hand children move twice.
            Vector3 goal;
            if (target != null && (interaction != 0 || active)) goal = target.position;
            else if (hanging) goal = arm.Upper.position - Vector3.up * 0.16f + forward * 0.20f + lateral * side * 0.22f;
            else
            {
                float swing = Mathf.Sin(phase * Mathf.PI * 2f + (side < 0f ? Mathf.PI : 0f));
                float runAmount = Mathf.Clamp01((speed - 1.6f) / 2.8f);
                float reach = 0.10f + runAmount * 0.10f + swing * blend * (0.16f + runAmount * 0.08f);
                goal = arm.Upper.position - Vector3.up * (0.57f - runAmount * 0.16f - landing * 0.06f) + forward * reach + lateral * side * 0.08f;
                if (!grounded) goal += forward * 0.14f + Vector3.up * 0.13f;
            }
            Solve(arm, goal, -forward + lateral * side * 0.5f);
        }

        static void Solve(Limb limb, Vector3 target, Vector3 pole)
        {
            var a = limb.Upper; var b = limb.Lower; var c = limb.End;
            float len1 = Vector3.Distance(a.position, b.position), len2 = Vector3.Distance(b.position, c.position);
            Vector3 toTarget = target - a.position;
            float dist = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(len1 - len2) + 0.001f, len1 + len2 - 0.001f);
            if (toTarget.sqrMagnitude < 1e-6f || len1 < 0.001f || len2 < 0.001f) return;
            var dir = toTarget.normalized;
            var avoid = Vector3.ProjectOnPlane(pole, dir).normalized;
            if (avoid.sqrMagnitude < 0.01f) avoid = Vector3.ProjectOnPlane(Vector3.right, dir).normalized;
            float dx = (len1 * len1 - len2 * len2 + dist * dist) / (2f * dist);
            float dy = Mathf.Sqrt(Mathf.Max(0f, len1 * len1 - dx * dx));
            var elbow = a.position + dir * dx + avoid * dy;
            var endRotation = c.rotation;
            a.rotation = Quaternion.FromToRotation(b.position - a.position, elbow - a.position) * a.rotation;
            var midpoint = a.position + dir * dist;
            b.rotation = Quaternion.FromToRotation(c.position - b.position, midpoint - b.position) * b.rotation;
            c.rotation = endRotation;
        }

        private sealed class Limb
        {
            internal Transform Upper, Lower, End;
            internal Vector3 RestFoot;
            internal Vector3 Planted, SwingStart;
            internal bool Stance;
            internal Limb(Transform a, Transform b, Transform c, Transform root) { Upper = a; Lower = b; End = c; RestFoot = root.InverseTransformPoint(c.position); }
        }
    }
}
