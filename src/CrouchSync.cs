/*
 * Shares the local player's crouch flag through a string dictionary built for network sends, and
 * applies received flags to remote avatars. Configure supplies the reflected members first. The
 * other entry points take Harmony patch parameters around a send routine, a timer check,
 * dictionary building, dictionary receipt and local death. During a send, CrouchSendState lets the
 * timer check report true once when the crouch value differs from the last one written for the
 * same sender and player. Received values are held per container in a weak table and expire after
 * 25 seconds of unscaled time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using UnityEngine;

namespace WKPmxAvatar {
    internal static class CrouchSync {
        const string Key = "wkpmx.crouched";
        /// <summary>
        /// Seconds a received value stays valid; after that, ApplyToRig clears the rig's crouch.
        /// </summary>
        const float Lifetime = 25f;
        static FieldInfo player, timer;
        static MethodInfo isCrouching, isDead;
        static PropertyInfo root;
        static readonly CrouchSendState Sends = new CrouchSendState();
        /// <summary>
        /// Keys are held weakly, so entries go away with their containers even without Forget.
        /// </summary>
        static ConditionalWeakTable<object, PeerCrouch> peers = new ConditionalWeakTable<object, PeerCrouch>();
        /// <summary>
        /// Limits Warn to one message until Configure runs again.
        /// </summary>
        static bool warned;

        sealed class PeerCrouch { internal bool Crouched; internal float Until; }

        internal static void Configure(FieldInfo local, MethodInfo crouch, MethodInfo dead, FieldInfo lowRate, PropertyInfo remoteRoot) {
            player = local; isCrouching = crouch; isDead = dead; timer = lowRate; root = remoteRoot; warned = false;
        }

        static bool Sample(out object actor, out bool crouched) {
            actor = player == null ? null : player.GetValue(null);
            crouched = false;
            // The second check catches destroyed Unity objects, which compare equal to null.
            if (actor == null || actor is UnityEngine.Object unityActor && unityActor == null)
                return false;
            // A missing or non-bool dead result yields no sample, the same as a dead player.
            if (!(isDead?.Invoke(actor, null) is bool dead) || dead)
                return false;
            object value = isCrouching?.Invoke(actor, null);
            if (!(value is bool writtenValue)) return false;
            crouched = writtenValue;
            return true;
        }

        internal static void BeforeSend(object __instance, out bool __state) {
            __state = false;
            try {
                // With no valid sample, tracked state is dropped unless a send is in progress, so
                // the next value is treated as new.
                if (!Sample(out object actor, out bool crouched)) { Sends.Invalidate(); return; }
                // __state records whether this call opened the send, so EndSend closes only a send
                // that BeforeSend opened.
                __state = Sends.Begin(__instance, actor, crouched, timer.GetValue(__instance));
            } catch (Exception exception) { Warn(exception); }
        }

        /// <summary>
        /// Returning __exception passes any exception from the wrapped method through unchanged.
        /// </summary>
        internal static Exception EndSend(Exception __exception, bool __state) {
            if (__state) Sends.End();
            return __exception;
        }

        internal static void AfterTimer(object __instance, ref bool __result) {
            // Forces the timer result to true at most once per send, and only for the timer object
            // recorded at Begin.
            if (Sends.ConsumePromotion(__instance)) __result = true;
        }

        internal static void AfterLocalDeath(object __instance) {
            try {
                // Reacts only when the instance is the configured local player and the dead check
                // returns true.
                if (!ReferenceEquals(__instance, player?.GetValue(null)) || !(isDead?.Invoke(__instance, null) is bool dead) || !dead)
                    return;
                Sends.Invalidate();
            } catch (Exception exception) { Warn(exception); }
        }

        internal static void AfterBuild(object __instance, Dictionary<string, string> __result) {
            try {
                if (__result == null || !Sample(out object actor, out bool crouched)) return;
                // Written records the value so later sends carrying the same value do not promote
                // the timer.
                __result[Key] = crouched ? "1" : "0";
                Sends.Written(__instance, actor, crouched);
            } catch (Exception exception) { Warn(exception); }
        }

        internal static void AfterReceive(object __instance, Dictionary<string, string> __0) {
            try {
                // Values other than exactly "0" or "1", and containers the plugin reports as
                // retired, are ignored.
                if (__0 == null || !__0.TryGetValue(Key, out string value) || value != "0" && value != "1" ||
                    Plugin.Instance?.IsRetiredContainer(__instance) == true) return;
                var entry = peers.GetValue(__instance, _ => new PeerCrouch());
                entry.Crouched = value == "1";
                // Each receipt pushes the expiry to 25 seconds from now.
                entry.Until = Time.unscaledTime + Lifetime;
                var body = root?.GetValue(__instance) as GameObject;
                if (body != null) ApplyToRig(__instance, body.GetComponentInChildren<AvatarMotion>(true));
            } catch (Exception exception) { Warn(exception); }
        }

        internal static void ApplyToRig(object container, AvatarMotion rig) {
            if (rig == null) return;
            // A missing or expired entry clears the rig instead of leaving a stale crouch.
            if (peers.TryGetValue(container, out PeerCrouch entry) && Time.unscaledTime < entry.Until)
                rig.ReadCrouch(entry.Crouched, entry.Until);
            else rig.ClearCrouch();
        }

        internal static void Forget(object container) { peers.Remove(container); }
        /// <summary>
        /// The table is replaced as a whole instead of being cleared entry by entry.
        /// </summary>
        internal static void ResetSession() { peers = new ConditionalWeakTable<object, PeerCrouch>(); Sends.Reset(); }

        static void Warn(Exception e) {
            if (warned) return; warned = true;
            Plugin.Instance?.Warn("Crouch sync unavailable: " + e.GetBaseException().GetType().Name);
        }
    }

    /// <summary>
    /// Tracks one send at a time on one thread; Begin returns false while a send is already active.
    /// </summary>
    internal sealed class CrouchSendState {
        object sender, player, promotionTimer;
        bool? written;
        bool active;
        int sendThread;

        internal bool Begin(object currentSender, object currentPlayer, bool crouched, object timer) {
            if (active) return false;
            // A new sender or player forgets the last written value, so their first send always
            // promotes.
            if (sender != currentSender || player != currentPlayer) {
                sender = currentSender;
                player = currentPlayer;
                written = null;
            }
            active = true;
            sendThread = Environment.CurrentManagedThreadId;
            // E.g. written true and crouched true store null, so there is no promotion; written
            // false or null with crouched true store the timer.
            promotionTimer = written == crouched ? null : timer;
            return true;
        }

        internal bool ConsumePromotion(object timer) {
            // Calls from another thread or for a different timer object never consume the
            // promotion.
            if (timer == null || sendThread != Environment.CurrentManagedThreadId || timer != promotionTimer)
                return false;
            promotionTimer = null;
            return true;
        }

        internal void Written(object currentSender, object currentPlayer, bool crouched) {
            // A value written for a sender or player other than the current pair is ignored.
            if (sender == currentSender && player == currentPlayer) written = crouched;
        }
        internal void End() { promotionTimer = null; active = false; sendThread = 0; }
        /// <summary>
        /// Does nothing during a send, so that send's bookkeeping is not wiped.
        /// </summary>
        internal void Invalidate() { if (!active) Reset(); }
        internal void Reset() { End(); sender = player = null; written = null; }
    }
}
