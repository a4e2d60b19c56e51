/*
 * Picks clip ids for jump takeoff, fall and landing from a speed tier and a side. It also layers
 * an alternating pair of backward dodge clips over the bones, and plays ground start, stop,
 * slowdown and turn transitions from preloaded external clips. Both blenders save the bones' local
 * pose, let a clip write over it, then lerp from the saved pose by a weight, so they layer onto
 * whatever pose the bones hold when called. NativeGroundTransition does nothing until Begin picks
 * clips, and ends itself through Reset. NativeLobbyStyle copies lobby UI styling onto new
 * controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WKPmxAvatar
{
    public static class NativeAirSelection
    {
        /// <summary>
        /// Every id that Takeoff, Fall and Landing can return appears in this list of 24.
        /// </summary>
        public static readonly int[] Required = { 162, 163, 164, 165, 168, 169, 167, 171, 178, 179, 180, 181, 182, 183, 184, 185, 187, 188, 189, 190, 191, 192, 193, 194 };

        /// <summary>
        /// Maps a speed to tier 0 to 3 with bounds relative to the references. For example,
        /// walkReference 2 and no run reference gives tier 0 below 0.15, 1 below 2.2, 2 below 4.6
        /// and 3 above that, while runReference 5 moves the last bound to 5.25. Non-finite input,
        /// or a walk reference at or below zero, throws.
        /// </summary>
        public static int SpeedTier(float speed, float walkReference, float runReference = 0f)
        {
            if (!float.IsFinite(speed) || !float.IsFinite(walkReference) || walkReference <= 0f) throw new ArgumentOutOfRangeException();
            if (speed < 0.15f) return 0;
            if (speed < walkReference * 1.10f) return 1;
            // A positive run reference replaces the 2.3 times walk bound.
            if (speed < (runReference > 0f ? runReference * 1.05f : walkReference * 2.30f)) return 2;
            return 3;
        }

        /// <summary>
        /// Tier 3 and tier 0 each have their own pair; tiers 1, 2 and any other value share the
        /// last pair.
        /// </summary>
        public static int Takeoff(int tier, bool left) => tier == 3 ? left ? 171 : 167 : tier == 0 ? left ? 168 : 164 : left ? 169 : 165;
        public static int Fall(bool left) { return left ? 163 : 162; }
        public static int Landing(int tier, bool left, bool heavy)
        {
            // Tiers 2, 1 and 0 are matched explicitly, and tier 3 or any other value falls through
            // to the final pair; heavy picks the first id of each pair, non-heavy the second.
            if (left) return tier == 2 ? heavy ? 188 : 187 : tier == 1 ? heavy ? 192 : 191 : tier == 0 ? heavy ? 194 : 193 : heavy ? 190 : 189;
            return tier == 2 ? heavy ? 179 : 178 : tier == 1 ? heavy ? 184 : 183 : tier == 0 ? heavy ? 185 : 182 : heavy ? 181 : 180;
        }
    }

    /// <summary>
    /// Layers a backward dodge over the current pose while the absolute angle exceeds 135 degrees
    /// and speed is high enough. It alternates two clips on each cycle of travelled distance and
    /// fades in and out by a weight.
    /// </summary>
    public sealed class NativeBackDodge
    {
        private readonly MotionClip left;
        private readonly MotionClip right;
        private readonly Transform[] bones;
        private readonly Vector3[] positions;
        private readonly Quaternion[] rotations;
        /// <summary>
        /// Height over 2.1; it scales the speed threshold, the cycle length and clip sampling.
        /// </summary>
        private readonly float scale;
        private float weight;
        /// <summary>
        /// Accumulated cycles: the whole part picks the clip and the fraction is the position
        /// inside it.
        /// </summary>
        private float cycles;
        private bool selected;

        public float Weight { get { return weight; } }
        public float Cycles { get { return cycles; } }
        public float MinimumSpeed = 4f;

        /// <summary>
        /// Loads the left and right clips from fixed file names in the folder against the given
        /// bones; the bone array also sizes the pose buffers.
        /// </summary>
        public NativeBackDodge(string folder, Transform[] bones, float height)
        {
            this.bones = bones;
            scale = height / 2.1f;
            left = MotionClip.Load(Path.Combine(folder, "clip-72-pmx.wkpmotion"), bones);
            right = MotionClip.Load(Path.Combine(folder, "clip-73-pmx.wkpmotion"), bones);
            positions = new Vector3[bones.Length];
            rotations = new Quaternion[bones.Length];
        }

        public void Reset() { weight = cycles = 0f; selected = false; }

        public void Sample(float distance, float angle, float speed, float dt, bool allowed)
        {
            // A non-finite MinimumSpeed falls back to 4, and any other value is clamped to 2..12.
            float threshold = float.IsFinite(MinimumSpeed) ? Mathf.Clamp(MinimumSpeed, 2f, 12f) : 4f;
            // Hysteresis: once selected, speed only has to stay above 85% of the scaled threshold,
            // so with threshold 4 and scale 1 the dodge starts above 4 and drops out at or below
            // 3.4.
            selected = allowed && Mathf.Abs(angle) > 135f && speed > threshold * (selected ? .85f : 1f) * scale;
            float target = selected ? 1f : 0f;
            // Fades in at 8 per second (full after 0.125 s) and out twice as fast.
            weight = Mathf.MoveTowards(weight, target, dt * (selected ? 8f : 16f));
            // Once fully faded, the cycle count restarts so the next dodge begins at the start of
            // the left clip; the bones are not touched.
            if (weight <= 0f) { cycles = 0f; return; }
            // Cycles advance only while selected, one per 2.7 scaled units of distance, so during
            // a fade-out the clip holds its last sampled frame.
            if (selected) cycles += Mathf.Max(0f, distance) / (2.7f * scale);
            float local = Mathf.Repeat(cycles, 1f);
            // Saves the incoming pose because sampling the clip overwrites the bones.
            for (int i = 0; i < bones.Length; i++)
            {
                positions[i] = bones[i].localPosition;
                rotations[i] = bones[i].localRotation;
            }
            // Only the first 68% of each clip is played per cycle.
            float trim = local * .68f;
            // Even whole cycles play the left clip, odd ones the right.
            bool leftClip = (Mathf.FloorToInt(cycles) & 1) == 0;
            (leftClip ? left : right).Sample(bones, trim, scale);
            // Rises over the first 10% of a cycle and falls over the last 15%, so the switch
            // between clips happens at zero mix; at local 0.05 the window is 0.5.
            float bodyWindow = Mathf.SmoothStep(0f, 1f, local / .1f) * Mathf.SmoothStep(0f, 1f, (1f - local) / .15f);
            float mix = weight * bodyWindow;
            // Blends from the saved pose toward whatever pose the clip left on the bones.
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = Vector3.Lerp(positions[i], bones[i].localPosition, mix);
                bones[i].localRotation = Quaternion.Slerp(rotations[i], bones[i].localRotation, mix);
            }
        }
    }

    /// <summary>
    /// Plays one external transition clip, or a blend of two, over the ground loop for a start,
    /// stop, slowdown or turn, and tracks its own phase from 0 to 1.
    /// </summary>
    public sealed class NativeGroundTransition
    {
        /// <summary>
        /// Clip ids preloaded at construction; every id Begin can choose is listed here, and
        /// DurationOf throws for any other id because durations holds only these keys.
        /// </summary>
        public static readonly int[] Required = { 40, 41, 44, 45, 49, 50, 53, 54, 57, 58, 63, 64, 82, 83, 86, 87, 88, 89, 90, 91, 92, 93, 141, 142, 146, 147 };
        private readonly MotionPlayer motion;
        private readonly Transform[] bones;
        private readonly Vector3[] baseP, firstP;
        private readonly Quaternion[] baseQ, firstQ;
        private readonly Dictionary<int, float> durations = new Dictionary<int, float>();
        private float phase;
        private float mix;
        /// <summary>
        /// a and b are the two clips blended by mix; they are equal when no angle blend applies.
        /// </summary>
        private int a;
        private int b;
        /// <summary>
        /// Nominal speed floored at 0.1, used to scale Start playback.
        /// </summary>
        private float referenceSpeed;
        /// <summary>
        /// Remaining time for a Stop; when positive it sets the playback rate in place of the clip
        /// duration.
        /// </summary>
        private float timeBudget;
        public float Phase { get { return phase; } }
        public GroundTransitionKind Kind { get; private set; }
        public int ClipA { get { return a; } }
        public int ClipB { get { return b; } }
        public float AngleBlend { get { return mix; } }
        public float DurationOf(int clip) { return durations[clip]; }
        public string Status { get { return Kind == GroundTransitionKind.None ? "Ground loop" : Kind + " (original " + a + (a == b ? "" : " / " + b) + ")"; } }

        public NativeGroundTransition(MotionPlayer player, Transform[] rig, string folder)
        {
            motion = player;
            bones = rig;
            baseP = new Vector3[rig.Length]; firstP = new Vector3[rig.Length]; baseQ = new Quaternion[rig.Length]; firstQ = new Quaternion[rig.Length];
            // Each preload returns the clip duration, which is cached for advancing the phase.
            foreach (int clip in Required) durations[clip] = motion.PreloadExternal(folder, clip, rig);
        }

        public void Reset() { Kind = GroundTransitionKind.None; phase = 0f; }
        /// <summary>
        /// Chooses clips for the kind and restarts the phase; a kind other than Start, Stop,
        /// Slowdown or Turn resets to None.
        /// </summary>
        public void Begin(GroundTransitionKind kind, int tier, float angle, bool left, float nominalSpeed, float remainingTime = 0f)
        {
            Kind = kind; phase = 0f; mix = 0f; referenceSpeed = Mathf.Max(.1f, nominalSpeed); timeBudget = Mathf.Max(0f, remainingTime);
            if (kind == GroundTransitionKind.Start && tier <= 1)
            {
                // A positive angle, a negative one, or an angle near zero (decided by left) picks
                // one of two triples, where c[0] serves 0 degrees, c[1] 90 and c[2] 180 or more.
                int[] c = angle > .01f ? new[] { 54, 63, 64 } : angle < -.01f ? new[] { 41, 50, 49 } : left ? new[] { 54, 63, 64 } : new[] { 41, 50, 49 };
                // p = |angle|/90, clamped to 0..2, places the angle between neighbouring entries:
                // 45 degrees gives a=c[0], b=c[1], mix 0.5; 135 gives c[1], c[2], mix 0.5; 180 or
                // more gives c[1], c[2], mix 1. The Min keeps i+1 inside the triple.
                float p = Mathf.Clamp(Mathf.Abs(angle) / 90f, 0f, 2f); int i = Mathf.Min(1, Mathf.FloorToInt(p)); a = c[i]; b = c[i + 1]; mix = p - i;
            }
            else if (kind == GroundTransitionKind.Start) a = b = tier == 3 ? left ? 57 : 44 : Mathf.Abs(angle) > 100f ? left ? 58 : 45 : left ? 53 : 40;
            else if (kind == GroundTransitionKind.Stop) a = b = tier == 3 ? left ? 87 : 86 : tier == 2 ? left ? 89 : 88 : left ? 91 : 90;
            else if (kind == GroundTransitionKind.Slowdown) a = b = left ? 83 : 82;
            else if (kind == GroundTransitionKind.Turn) a = b = angle < 0 ? Mathf.Abs(angle) > 135 ? 146 : 147 : Mathf.Abs(angle) > 135 ? 142 : 141;
            else Reset();
        }

        /// <summary>
        /// Advances the phase and layers the chosen clip over the current bone pose and the motion
        /// root's local position; returns true only when it changed them this frame.
        /// </summary>
        public bool Apply(float dt, float speed)
        {
            if (Kind == GroundTransitionKind.None) return false;
            // The duration follows the same angle mix as the pose.
            float duration = Mathf.Lerp(durations[a], durations[b], mix);
            // A Start plays faster or slower with actual speed relative to nominal, but never
            // below 0.35 times.
            float scale = Kind == GroundTransitionKind.Start ? Mathf.Max(.35f, speed / referenceSpeed) : 1f;
            bool velocityGated = Kind == GroundTransitionKind.Stop && timeBudget > 0f;
            // A budgeted Stop reaches phase 1 exactly when the remaining time runs out; a 0.5 s
            // budget ends after 0.5 s whatever the clip length.
            phase += Mathf.Max(0f, dt) * (velocityGated ? 1f / timeBudget : scale / duration);
            if (phase >= 1f)
            {
                // Unbudgeted transitions end at phase 1. A budgeted Stop holds at 1 and stays
                // active until Reset or Begin, but its weight there is zero, so Apply returns
                // false.
                if (!velocityGated) { Reset(); return false; }
                phase = 1f;
            }
            // A Start is at full strength at first and fades out between phase 0.25 and 0.65;
            // other kinds ramp in over the first 15% and out over the last 25%.
            float weight = Kind == GroundTransitionKind.Start
                ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.25f, .65f, phase))
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase / .15f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.75f, 1f, phase)));
            // Skips sampling when the layer would be invisible, leaving the bones as they were.
            if (weight < .001f) return false;
            // The root offset is captured so the clip's root motion can be blended back like the
            // bones.
            Vector3 motionOffset = motion.transform.localPosition;
            for (int i = 0; i < bones.Length; i++) { baseP[i] = bones[i].localPosition; baseQ[i] = bones[i].localRotation; }
            motion.SampleExternal(a, phase, true);
            // Samples b on top of a's result only when there is something to mix in.
            if (a != b && mix > 0f)
            {
                // Keeps a's pose and root offset before b overwrites them.
                for (int i = 0; i < bones.Length; i++) { firstP[i] = bones[i].localPosition; firstQ[i] = bones[i].localRotation; }
                Vector3 firstOffset = motion.transform.localPosition;
                motion.SampleExternal(b, phase, true);
                for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = Vector3.Lerp(firstP[i], bones[i].localPosition, mix); bones[i].localRotation = Quaternion.Slerp(firstQ[i], bones[i].localRotation, mix); }
                motion.transform.localPosition = Vector3.Lerp(firstOffset, motion.transform.localPosition, mix);
            }
            // Final layer: from the incoming pose toward the sampled or mixed pose by weight.
            for (int i = 0; i < bones.Length; i++) { bones[i].localPosition = Vector3.Lerp(baseP[i], bones[i].localPosition, weight); bones[i].localRotation = Quaternion.Slerp(baseQ[i], bones[i].localRotation, weight); }
            motion.transform.localPosition = Vector3.Lerp(motionOffset, motion.transform.localPosition, weight);
            return true;
        }
    }

    /// <summary>
    /// Captures the font, panel background, button look and selection graphic from an existing
    /// lobby screen hierarchy and applies them to new controls, with grey fallbacks for anything
    /// not found.
    /// </summary>
    internal sealed class NativeLobbyStyle
    {
        internal TMP_FontAsset Font;
        private Image background, button, selection;
        private Selectable sourceButton;

        internal NativeLobbyStyle(GameObject screen)
        {
            // First non-null font among all text components, inactive ones included.
            Font = screen.GetComponentsInChildren<TMP_Text>(true).Select(t => t.font).FirstOrDefault(f => f != null);
            Transform pane = screen.transform.Find("Lobby Pane");
            // Prefers the lobby mode button and falls back to the template button; both lookups
            // need the pane.
            Transform source = (pane != null ? pane.Find("Tabs/Tab Buttons/ModeButton_Lobby") : null) ?? (pane != null ? pane.Find("Tabs/Tab Buttons/ModeButton_Template") : null);
            sourceButton = source?.GetComponent<Selectable>();
            button = sourceButton?.targetGraphic as Image;
            // Without an Image target graphic, takes the first visible child image with a sprite
            // whose name lacks "Highlight" (case-sensitive).
            if (button == null && source != null) button = source.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.sprite != null && i.color.a > .1f && !i.name.Contains("Highlight"));
            // Searches under the pane, or under the whole screen when the pane is missing.
            Image[] graphics = (pane ?? screen.transform).GetComponentsInChildren<Image>(true);
            // An image on the pane itself wins; otherwise the visible image with the largest area
            // that is named Background or Panel, ignoring case.
            background = graphics.FirstOrDefault(i => i.transform == pane && i.sprite != null)
                ?? graphics.Where(i => i.sprite != null && i.color.a > .1f && (string.Equals(i.name, "Background", StringComparison.OrdinalIgnoreCase) || string.Equals(i.name, "Panel", StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(i => Mathf.Abs(i.rectTransform.rect.width * i.rectTransform.rect.height)).FirstOrDefault();
            // First sprite image under the source button whose name contains Select, Highlight or
            // Outline in any case.
            selection = source != null ? source.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.sprite != null && (i.name.IndexOf("Select", StringComparison.OrdinalIgnoreCase) >= 0 || i.name.IndexOf("Highlight", StringComparison.OrdinalIgnoreCase) >= 0 || i.name.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) >= 0)) : null;
        }

        internal string Description { get { return "Lobby avatar UI: font=" + (Font != null ? Font.name : "default") + "; background=" + (background != null ? background.name : "neutral fallback") + "; button=" + (button != null ? button.name : "neutral fallback") + "; selection=" + (selection != null ? selection.name : "outline fallback"); } }

        private static void Copy(Image source, Image target)
        {
            // Filled images are drawn as Simple, and preserveAspect is turned off so the sprite
            // fills the target rect.
            target.sprite = source.sprite; target.material = source.material; target.type = source.type == Image.Type.Filled ? Image.Type.Simple : source.type;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier; target.color = source.color; target.preserveAspect = false;
        }

        internal void Surface(Image target)
        {
            if (background != null) Copy(background, target); else target.color = new Color(.12f, .12f, .12f, .97f);
        }

        internal void Button(Button target)
        {
            // The target graphic must be an Image; the cast throws otherwise.
            Image image = (Image)target.targetGraphic;
            if (button != null) Copy(button, image); else image.color = new Color(.22f, .22f, .22f, .97f);
            // Copies the source button's color transitions as well.
            if (sourceButton != null) target.colors = sourceButton.colors;
        }

        /// <summary>
        /// Does nothing for inactive buttons; each active call adds another frame or Outline, so a
        /// button should be marked once.
        /// </summary>
        internal void Mark(Button target, bool active)
        {
            if (!active) return;
            if (selection != null)
            {
                // The frame takes the button's layer and stretches over its whole rect.
                GameObject frame = new GameObject("NativeSelectionFrame", typeof(RectTransform), typeof(Image)) { layer = target.gameObject.layer };
                frame.transform.SetParent(target.transform, false);
                RectTransform rect = frame.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
                // raycastTarget is off so the frame never takes clicks meant for the button.
                Image image = frame.GetComponent<Image>(); Copy(selection, image); image.raycastTarget = false;
                // As first sibling it draws beneath the button's other children.
                frame.transform.SetAsFirstSibling();
            }
            else { Outline outline = target.gameObject.AddComponent<Outline>(); outline.effectColor = new Color(.85f, .85f, .85f, .9f); outline.effectDistance = new Vector2(1f, -1f); }
        }
    }
}
