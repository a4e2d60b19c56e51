/*
 * Checks for a loaded multiplayer plugin and verifies the types and members it expects in that
 * plugin, in its shared assembly and in the game assembly. It then patches those targets with
 * Harmony in named groups. Install logs what it finds and hands the assemblies to InstallTargets,
 * which resolves each target by exact signature. A group installs only if all its targets exist,
 * and several later groups are attempted only when earlier groups succeeded. Each installed
 * Harmony instance is kept so Remove can undo them together. A separate cache loads string-keyed
 * resources through a factory, holds them weakly and keeps the key count bounded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace WKPmxAvatar
{
    // Hooks only run when the known MP plugin and its expected type contract exist.
    internal sealed class MultiplayerHooks
    {
        const string Dependency = "daldavia.MultiPlayerMod";
        /// <summary>
        /// Expected SHA-256 digests of the main and shared assembly files, as uppercase hex without
        /// separators; IsReviewedPair compares against them.
        /// </summary>
        const string MainHash = "C7196B6408E36CA5DD6E1A6D25DCB1B52E4C7C1B74077620FBD3C2D812A3F006";
        const string SharedHash = "EF700D59D64036E1EACE76DEAE0898470EE97252D958B994A61DCD6A3D4953DE";
        static readonly Type DictionaryType = typeof(Dictionary<string, string>);
        /// <summary>
        /// DeclaredOnly limits lookups to members declared on the type itself, so inherited members
        /// with the same name and signature don't count.
        /// </summary>
        const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
        const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Patch callbacks must be static; both public and non-public ones are found.
        /// </summary>
        const BindingFlags Callbacks = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly string guid;
        readonly Action<string> log;
        /// <summary>
        /// Holds only Harmony instances whose whole group patched; Remove unpatches and clears
        /// them.
        /// </summary>
        readonly List<Harmony> installed = new List<Harmony>();

        internal MultiplayerHooks(string guid, Action<string> log) { this.guid = guid; this.log = log; }

        /// <summary>
        /// Returns the single non-generic method with exactly this name, return type and ordered
        /// parameter types. It returns null when the type is null, when nothing matches, or when
        /// two or more match; Take(2) stops as soon as two matches are seen. With no parameter
        /// types given, only parameterless methods match.
        /// </summary>
        internal static MethodInfo Find(Type type, string name, Type returns, BindingFlags flags, params Type[] parameters)
        {
            var found = type == null ? null : type.GetMethods(flags).Where(method =>
                method.Name == name && !method.IsGenericMethod && method.ReturnType == returns &&
                method.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters)).Take(2).ToArray();
            return found != null && found.Length == 1 ? found[0] : null;
        }

        static HarmonyMethod Callback(Type type, string method)
        {
            return new HarmonyMethod(type.GetMethod(method, Callbacks));
        }

        internal void Install(AvatarSelectionSync selection)
        {
            PluginInfo info;
            // A missing GUID and an entry without a live instance both stop here, before selection
            // is configured or anything is patched.
            if (!Chainloader.PluginInfos.TryGetValue(Dependency, out info) || info.Instance == null)
            {
                log("WKPMX compatibility: multiplayer GUID has no loaded plugin instance.");
                return;
            }
            var multiplayerAssembly = info.Instance.GetType().Assembly;
            Assembly shared = null;
            // The shared assembly is located through the main assembly's reference list;
            // SingleOrDefault throws if that name is listed more than once.
            var sharedName = multiplayerAssembly.GetReferencedAssemblies().SingleOrDefault(name => name.Name == "WKMultiPlayerMod.Shared");
            if (sharedName != null)
            {
                // A load failure is logged and leaves shared null, so the groups that need its
                // types log as unavailable.
                try { shared = Assembly.Load(sharedName); }
                catch (Exception error) { log("WKPMX compatibility: Shared unavailable (" + error.GetType().Name + ")."); }
            }
            log("WKPMX compatibility: MP " + info.Metadata.Version + "; main " + multiplayerAssembly.GetName().Version + " (" +
                Path.GetFileName(multiplayerAssembly.Location) + "); Shared " + (shared == null ? "unavailable" : shared.GetName().Version + " (" +
                Path.GetFileName(shared.Location) + ", " + (InSameDirectory(multiplayerAssembly, shared) ? "from MP directory" : "outside MP directory") + ")") + ".");
            InstallTargets(multiplayerAssembly, shared, typeof(Plugin), selection,
                info.Metadata.Version == new Version(1, 8, 7, 2) && IsReviewedPair(multiplayerAssembly, shared));
        }

        // Resolve by type identity, not a version number. Missing targets leave
        // the corresponding MP behavior untouched in that client.
        internal void InstallTargets(Assembly main, Assembly shared, Type plugin,
            AvatarSelectionSync selection, bool reviewedPair)
        {
            // The game assembly is found by name among loaded assemblies; if it is absent,
            // game-side types resolve to null and their groups log as unavailable.
            var game = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
            var ui = main.GetType("WKMPMod.UI.UI_Manager");
            var container = main.GetType("WKMPMod.RemotePlayers.RPContainer");
            var local = main.GetType("WKMPMod.Components.LocalPlayer");
            var manager = main.GetType("WKMPMod.RemotePlayers.RPManager");
            var core = main.GetType("WKMPMod.Core.MPCore");
            var transport = main.GetType("WKMPMod.NetWork.MPSteamworks");
            var playerDataType = shared?.GetType("WKMPMod.Data.PlayerData");
            var tickTimerType = shared?.GetType("WKMPMod.Util.TickTimer");
            // Every lookup uses ?., so a missing type or member yields null instead of throwing.
            var screen = ui?.GetField("_mpScreen", PrivateInstance);
            var remoteObject = container?.GetProperty("PlayerObject", PublicInstance);
            var remoteId = container?.GetProperty("PlayerId", PublicInstance);
            // The remote object and id count only when both are properties with public getters of
            // exactly GameObject and ulong; otherwise selection gets no id and the remote
            // initialize hook is skipped.
            bool stableObject =
                remoteObject?.PropertyType == typeof(GameObject) &&
                remoteObject.GetMethod?.IsPublic == true &&
                remoteId?.PropertyType == typeof(ulong) && remoteId.GetMethod?.IsPublic == true;
            bool safeScreen = screen?.FieldType == typeof(GameObject);
            // Selection is configured before any patch is tried, with null in place of each member
            // that failed its check.
            selection.Configure(ui, safeScreen ? screen : null, transport, stableObject ? remoteId : null);
            var screenCreation = safeScreen ? Find(ui, "CreateLobbyScreen", typeof(void), PublicInstance) : null;
            // A null target makes Group log the fallback text and return false without patching.
            Group("lobby", "periodic menu recovery", (screenCreation, null, Callback(typeof(AvatarSelectionSync), "AfterLobbyScreen"), null));

            var remoteInitialize = stableObject ? Find(container, "Initialize", typeof(bool), PublicInstance, typeof(GameObject), typeof(Transform)) : null;
            // The pose, member-identity and crouch-receive hooks are attempted only when this
            // group succeeds.
            bool remoteModelReady = Group("remote-model", "upstream model",
                (remoteInitialize, null, Callback(plugin, "AfterInitialize"), null));
            // PlayerData is matched as a by-ref parameter type, so this needs the shared type to
            // have loaded.
            var handleData = remoteModelReady && playerDataType != null
                ? Find(container, "HandlePlayerData", typeof(void), PublicInstance, playerDataType.MakeByRefType()) : null;
            Group("remote-pose", "native/procedural pose", (handleData, null, Callback(plugin, "AfterPose"), null));
            var handType = game?.GetType("ENT_Player+Hand");
            // Both hand hooks form one group, so if either method is missing neither is patched;
            // the second hook is a prefix rather than a postfix.
            Group("hand-sprites", "native sprites",
                (Find(handType, "GetPoseSprite", typeof(Sprite), PublicInstance, typeof(string)), null, Callback(plugin, "AfterHandPose"), null),
                (Find(handType, "SetInteractionSprite", typeof(void), PublicInstance, typeof(Sprite), typeof(Sprite)), Callback(plugin, "BeforeHandCursor"), null, null));

            var reset = Find(core, "ResetStateVariables", typeof(void), PublicInstance);
            var remove = Find(manager, "PlayerRemove", typeof(void), PublicInstance, typeof(ulong));
            // This succeeds only if both the reset and removal hooks patch; its result gates the
            // crouch receive hook.
            bool lifecycle = Group("lifecycle", "polled session cleanup",
                (reset, null, Callback(typeof(AvatarSelectionSync), "AfterResetSession"), null),
                (remove, null, Callback(typeof(AvatarSelectionSync), "AfterPlayerRemove"), null));
            bool memberPatch = remoteModelReady && selection.HasMemberChannel;
            var memberData = memberPatch ? Find(container, "ApplyMemberData", typeof(bool), PublicInstance, DictionaryType) : null;
            Group("member-identity", "periodic Steam member reads",
                (memberData, null, Callback(typeof(AvatarSelectionSync), "AfterMemberData"), null));
            var entity = game?.GetType("ENT_Player");
            // playerObject is looked up as a static field of either visibility, and the crouch
            // check accepts it only if its type is exactly the player entity type.
            var playerObject = entity?.GetField("playerObject", BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            var native = Find(entity, "IsCrouching", typeof(bool), PublicInstance);
            var dead = Find(game?.GetType("GameEntity"), "IsDead", typeof(bool), PublicInstance);
            var updateTimer = local?.GetField("_minUpdateFrequencyTimer", PrivateInstance);
            bool crouch = playerObject?.FieldType == entity && native != null && dead != null;
            // CrouchSync is configured with the raw lookup results whether or not the crouch check
            // passed.
            CrouchSync.Configure(playerObject, native, dead, updateTimer, remoteObject);
            // The send side needs the crouch members and the receive side needs the remote-model
            // and lifecycle hooks; the group needs both.
            var build = crouch ? Find(local, "BuildExtraPlayerData", DictionaryType, PublicInstance) : null;
            var receive = remoteModelReady && lifecycle
                ? Find(container, "HandleExtraPlayerData", typeof(void), PublicInstance, DictionaryType) : null;
            bool remoteSnapshots = Group("crouch-snapshots", "remote scale inference",
                (build, null, Callback(typeof(CrouchSync), "AfterBuild"), null),
                (receive, null, Callback(typeof(CrouchSync), "AfterReceive"), null));
            // Edge patches require the digest-matched pair, an installed snapshot group, and a
            // local timer field whose type is the shared timer type.
            bool patchEdges = reviewedPair && remoteSnapshots && tickTimerType != null && updateTimer?.FieldType == tickTimerType;
            var damageInfo = game?.GetType("Damageable+DamageInfo");
            var send = patchEdges ? Find(local, "TrySendLocalPlayerData", typeof(void), PrivateInstance) : null;
            var tick = patchEdges ? Find(tickTimerType, "TryTick", typeof(bool), PublicInstance) : null;
            var kill = patchEdges && damageInfo != null ? Find(entity, "Kill", typeof(void), PublicInstance, typeof(string), damageInfo) : null;
            // Send gets a prefix plus a Harmony finalizer in the fourth slot, so EndSend runs
            // after the original even if it throws.
            Group("crouch-edges", "natural complete packets",
                (send, Callback(typeof(CrouchSync), "BeforeSend"), null, Callback(typeof(CrouchSync), "EndSend")),
                (tick, null, Callback(typeof(CrouchSync), "AfterTimer"), null),
                (kill, null, Callback(typeof(CrouchSync), "AfterLocalDeath"), null));
        }

        /// <summary>
        /// Patches a set of targets as one unit. Any null target aborts before a Harmony instance
        /// is created. A failure partway unpatches everything this instance already applied, so a
        /// group is either fully installed or absent. The Harmony id is the plugin GUID plus "."
        /// plus the group name.
        /// </summary>
        bool Group(string name, string fallback, params (MethodInfo, HarmonyMethod, HarmonyMethod, HarmonyMethod)[] patches)
        {
            if (patches.Any(p => p.Item1 == null)) { log("WKPMX " + name + ": unavailable target; " + fallback + "."); return false; }
            var patch = new Harmony(guid + "." + name);
            try
            {
                foreach (var p in patches) patch.Patch(p.Item1, p.Item2, p.Item3, null, p.Item4);
                installed.Add(patch);
                log("WKPMX " + name + ": installed " +
                    string.Join(", ", patches.Select(p => p.Item1.DeclaringType.Name + "." + p.Item1.Name)) + ".");
                return true;
            }
            catch (Exception error)
            {
                patch.UnpatchSelf();
                log("WKPMX " + name + ": " + error.GetType().Name + "; " + fallback + ".");
                return false;
            }
        }

        static bool InSameDirectory(Assembly main, Assembly shared)
        {
            // Directory names are compared ordinally and case-insensitively.
            return string.Equals(Path.GetDirectoryName(main.Location), Path.GetDirectoryName(shared.Location), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when both files sit in one directory and both digests match. Read and
        /// permission errors yield false instead of aborting Install.
        /// </summary>
        static bool IsReviewedPair(Assembly main, Assembly shared)
        {
            if (shared == null || !InSameDirectory(main, shared)) return false;
            try
            {
                // One hasher serves both files; && skips hashing the shared file when the main
                // digest already differs. BitConverter output is dash-separated hex, so the dashes
                // are stripped before comparing.
                using (var sha256 = SHA256.Create())
                using (var mainStream = File.OpenRead(main.Location))
                using (var sharedStream = File.OpenRead(shared.Location))
                    return BitConverter.ToString(sha256.ComputeHash(mainStream)).Replace("-", "") == MainHash &&
                        BitConverter.ToString(sha256.ComputeHash(sharedStream)).Replace("-", "") == SharedHash;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Undoes every group this instance installed; groups that failed were never added.
        /// </summary>
        internal void Remove()
        {
            foreach (var item in installed) item.UnpatchSelf();
            installed.Clear();
        }
    }

    /// <summary>
    /// Maps case-insensitive keys to weakly held values, so cached objects can still be garbage
    /// collected; keys are only added below capacity, so the count never exceeds it.
    /// </summary>
    internal sealed class BoundedWeakCache<T> where T : class
    {
        readonly int capacity;

        public int Hits { get; private set; }

        public int Loads { get; private set; }

        public int Keys
        {
            get { return this.entries.Count; }
        }

        readonly Dictionary<string, WeakReference<T>> entries =
            new Dictionary<string, WeakReference<T>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scratch list reused for purging, because removing from the dictionary while enumerating
        /// it would throw.
        /// </summary>
        readonly List<string> dead = new List<string>();

        public BoundedWeakCache(int capacity)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }

            this.capacity = capacity;
        }

        /// <summary>
        /// Returns a live cached value and counts a hit, or else calls the factory; a key whose
        /// target was collected is reloaded and overwritten. Example with capacity 2 holding two
        /// live keys: a third key is loaded and returned but not stored. If one existing target had
        /// been collected, that entry is purged and the new key takes its place.
        /// </summary>
        public T Get(string key, Func<T> factory)
        {
            if (key == null || factory == null)
            {
                throw new ArgumentNullException();
            }

            WeakReference<T> value;
            T target;
            if (this.entries.TryGetValue(key, out value) &&
                value.TryGetTarget(out target))
            {
                this.Hits++;
                return target;
            }

            T loaded = factory();
            // A null result throws before Loads is counted or anything is stored.
            if (loaded == null)
            {
                throw new InvalidOperationException("Resource factory returned null");
            }

            // At capacity, collected entries are purged; a new key is only
            // stored if room was freed, an existing key is overwritten.
            this.Loads++;
            // Purging runs only when the cache is full, so collected entries below capacity stay
            // until then or until their key is requested again.
            if (this.entries.Count >= this.capacity)
            {
                this.dead.Clear();
                foreach (var item in this.entries)
                {
                    T remaining;
                    if (!item.Value.TryGetTarget(out remaining))
                    {
                        this.dead.Add(item.Key);
                    }
                }
                foreach (string item in this.dead)
                {
                    this.entries.Remove(item);
                }
                this.dead.Clear();
            }

            if (this.entries.Count < this.capacity || this.entries.ContainsKey(key))
            {
                this.entries[key] = new WeakReference<T>(loaded);
            }

            return loaded;
        }
    }
}
