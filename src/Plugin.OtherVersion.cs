/*
 * Replaces the visuals of remote multiplayer players with locally installed PMX avatar models, as
 * a BepInEx plugin that hooks the multiplayer mod's remote-player container through Harmony and
 * reflection. Awake binds the configuration, scans the model catalog, adds the first-person skin
 * and selection-sync components, then patches container initialization plus optional pose, lobby
 * selection, crouch and hand-sprite hooks; each optional group fails on its own with a warning,
 * while a failure in the core group unpatches everything. Each successful container initialization
 * flows into Attach, which resolves a model for that player, loads or reuses the cached asset and
 * instantiates it under the player root. Selection and model changes go through one coroutine that
 * tears down and re-attaches every rig, using the shared containers, instances, peerModels, assets
 * and failed collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WKPmxAvatar {
    /// <summary>
    /// The dependency attribute makes BepInEx load the multiplayer mod first, so its assembly is
    /// already in the AppDomain when Awake searches for it by name.
    /// </summary>
    [BepInPlugin(Guid, "联机扩展-洛茜模组", "1.0.0")]
    [BepInDependency("shenxl.MultiPlayerMod")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only the patches this plugin
        /// applied.
        /// </summary>
        const string Guid = "local.whiteknuckle.pmxavatar";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static Harmony callbacks reach the plugin
        /// only through this field and return early while it is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Keyed by the full normalized path from GetAsset, case-insensitively; each model file is
        /// loaded at most once per session.
        /// </summary>
        readonly Dictionary<string, AvatarAsset> assets = new Dictionary<string, AvatarAsset>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths whose load threw; GetAsset returns null for them without retrying until RetryLoads
        /// clears the set.
        /// </summary>
        readonly HashSet<string> failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rigs currently attached to remote players; destroyed entries compare equal to null under
        /// Unity's rules and are pruned in Attach.
        /// </summary>
        readonly List<AvatarMotion> instances = new List<AvatarMotion>();
        /// <summary>
        /// Maps each remote container seen by Attach to its player root; entries whose root was
        /// destroyed are dropped during RefreshPlayers.
        /// </summary>
        readonly Dictionary<object, GameObject> containers = new Dictionary<object, GameObject>();
        internal ModelCatalog Models { get; private set; } = new ModelCatalog();
        internal string PersonalModelId { get { return personalModel?.Value; } }
        /// <summary>
        /// True only when the personal id is installed in the catalog and its profile supports the
        /// Rossi-specific options.
        /// </summary>
        internal bool RossiSelected { get { return Models.Find(PersonalModelId) != null && ModelProfiles.SupportsRossiOptions(PersonalModelId); } }
        internal object[] RemoteContainers {
            // The null test uses Unity's overloaded comparison, so containers whose player object
            // was destroyed are excluded.
            get { return containers.Where(p => p.Value != null).Select(p => p.Key).ToArray(); }
        }
        internal string MotionFolder { get { return Path.Combine(baseFolder, "Motions"); } }
        internal ConfigEntry<float> Stride, Lift, GroundOffset, Yaw, ambientFloor, minimumVisibility, exposure,
            CharacterBrightness, BodyTurnThreshold, BackwardDodgeSpeed,
            FirstPersonScale, FirstPersonBrightness;
        internal float ModelHeight { get { return height.Value; } }
        /// <summary>
        /// Counts active rigs, split by whether native clips loaded or procedural fallback is in
        /// use.
        /// </summary>
        internal string RemoteMotionStatus { get {
            return "Remote originals: " + instances.Count(r => r != null && r.NativeReady && r.gameObject.activeInHierarchy)
                + " active; fallback: " + instances.Count(r => r != null && !r.NativeReady && r.gameObject.activeInHierarchy);
        } }
        internal ConfigEntry<int> GroundMask;
        internal ConfigEntry<bool> UnlitTextures, EndfieldEnabled, SceneLighting, FirstPersonHands, PawPrompts, NativeRemoteMotion, BackwardDodge, AlignBodyGrab;
        ConfigEntry<bool> featureEnabled;
        ConfigEntry<string> model, overrides, personalModel;
        ConfigEntry<float> height;
        Harmony harmony;
        string baseFolder;
        internal EndfieldResources RenderingResources;
        /// <summary>
        /// Holds codes already logged; Warn and Error write each code at most once per session.
        /// </summary>
        readonly HashSet<string> diagnosticCodes = new HashSet<string>();
        bool skinHookWarned;
        AvatarSelectionSync selectionSync;
        bool selectionWarned;
        /// <summary>
        /// Avatar id each remote container announced over the network; missing means the peer sent
        /// no selection.
        /// </summary>
        readonly Dictionary<object, string> peerModels = new Dictionary<object, string>();
        /// <summary>
        /// refreshing marks a running RefreshPlayers coroutine; refreshRequested asks it to run
        /// another pass.
        /// </summary>
        bool refreshing, refreshRequested;
        internal ConfigEntry<bool> SecondaryMotionEnabled, SkirtClearanceEnabled;
        /// <summary>
        /// Incremented only after a successful attach and used only in the log line.
        /// </summary>
        int sessionAvatar;

        void Awake() {
// These two entries are bound before Instance is set, so they are ready before anything reads
// them.
SkirtClearanceEnabled = Config.Bind("Physics", "SkirtClearanceEnabled", true, "Fixed-length pose-driven skirt animation with local leg and boot clearance.");
SecondaryMotionEnabled = Config.Bind("Physics", "SecondaryMotionEnabled", true, "Enable cosmetic hair, ear, cloak and tail motion. Skirt clearance is controlled separately.");
// baseFolder must be set before any Path.Combine below; it is the folder holding the plugin
// assembly.
Instance = this; baseFolder = Path.GetDirectoryName(Info.Location);
            featureEnabled = Config.Bind("General", "Enabled", true, "Replace remote player visuals. Restart after changes.");
            AlignBodyGrab = Config.Bind("Interaction", "AlignBodyGrab", true, "Fit remote body grab triggers to visible bones; blocking collisions and network movement unchanged. Disable to restore original trigger shape.");
            // The description states that the exit threshold is 85% of this value and scales with
            // model height; the value itself is limited to 2 to 12.
            BackwardDodgeSpeed = Config.Bind("Animation", "BackwardDodgeMinimumSpeed", 4.0f, new ConfigDescription("Backward dodge entry speed for a 2.1-unit avatar. Below this use ordinary backward gait. Exit at 85% of this speed; scales with model height.", new AcceptableValueRange<float>(2f, 12f)));
            model = Config.Bind("Model", "PmxPath", "Models/avatar.pmx", "PMX file, absolute or relative to this plugin folder.");
            overrides = Config.Bind("Model", "PlayerOverrides", "", "Optional SteamID=relative/path.pmx;SteamID=path.pmx. Local viewer mapping only.");
            // The catalog is scanned before PersonalAvatarId is bound, so the default identity can
            // be taken from whatever PmxPath currently points to.
            Models.Scan(Path.Combine(baseFolder, "Models"), AbsoluteModel(model.Value));
            // Falls back to the "original" id when PmxPath is not a catalogued model.
            string recordedModel = Models.ForPath(AbsoluteModel(model.Value))?.Id ?? "original";
            personalModel = Config.Bind("Model", "PersonalAvatarId", recordedModel, "Your chosen lobby avatar identity. Only installed local models are loaded; no remote paths or downloads.");
            // A stored id that fails ValidId is overwritten with the recorded default rather than
            // used.
            if (!ModelCatalog.ValidId(personalModel.Value)) personalModel.Value = recordedModel;
            height = Config.Bind("Model", "Height", 2.1f, new ConfigDescription("Model height in game units, including accessories.", new AcceptableValueRange<float>(0.5f, 4f)));
            GroundOffset = Config.Bind("Model", "FeetOffset", -1.125f, "Feet relative to RemotePlayer root; adjust if floating/sinking.");
            Yaw = Config.Bind("Model", "Yaw", 180f, "Model yaw relative to player. MMD normally faces -Z.");
            Stride = Config.Bind("Animation", "Stride", 1.35f, new ConfigDescription("Distance per full walk cycle.", new AcceptableValueRange<float>(0.3f, 4f)));
            Lift = Config.Bind("Animation", "FootLift", 0.16f, new ConfigDescription("Swing foot lift.", new AcceptableValueRange<float>(0f, 0.5f)));
            // unchecked((int)0xffffffff) is -1, which sets every bit, so by default foot placement
            // hits all physics layers.
            GroundMask = Config.Bind("Animation", "GroundLayerMask", unchecked((int)0xffffffff), "Physics layer bitmask used for foot placement.");
            UnlitTextures = Config.Bind("Rendering", "UnlitTextures", true, "Display base textures without scene lighting; useful with White Knuckle's custom lighting.");
            EndfieldEnabled = Config.Bind("EndfieldExperimental", "Enabled", true, "Rossi r7 materials; requires locally supplied rendering assets. Base textures are the safe fallback.");
            SceneLighting = Config.Bind("EndfieldExperimental", "SceneLighting", true, "Use scene lights, directional ambient, and reflection probes for experimental materials.");
            ambientFloor = Config.Bind("EndfieldExperimental", "AmbientFloor", 0.12f, new ConfigDescription("Minimum scene ambient irradiance before material shading.", new AcceptableValueRange<float>(0f, 1f)));
            minimumVisibility = Config.Bind("EndfieldExperimental", "MinimumVisibility", 0.28f, new ConfigDescription("Cool global character visibility floor in scene-lighting mode, independent of exposure. Zero disables this fill.", new AcceptableValueRange<float>(0f, 1f)));
            exposure = Config.Bind("EndfieldExperimental", "Exposure", 1f, new ConfigDescription("Experimental lighting multiplier.", new AcceptableValueRange<float>(0.1f, 4f)));
            CharacterBrightness = Config.Bind("EndfieldExperimental", "Brightness", 0.8f, new ConfigDescription("Overall experimental avatar brightness; preserves original source textures.", new AcceptableValueRange<float>(0.4f, 1.2f)));
// Every appearance setting pushes its value into the static AppearanceOptions as soon as it
// changes.
CharacterBrightness.SettingChanged += (_, __) => SyncAppearance();
            ItemGripProfiles.Load(Path.Combine(baseFolder, "item-grips.json"), Warn);
            RenderingResources = new EndfieldResources(Path.Combine(baseFolder, "Rendering"));
            EndfieldEnabled.SettingChanged += (_, __) => SyncAppearance();
            SceneLighting.SettingChanged += (_, __) => SyncAppearance();
            ambientFloor.SettingChanged += (_, __) => SyncAppearance();
            minimumVisibility.SettingChanged += (_, __) => SyncAppearance();
            exposure.SettingChanged += (_, __) => SyncAppearance();
            // One explicit sync seeds AppearanceOptions, because SettingChanged fires only on
            // later changes.
            SyncAppearance();
            BodyTurnThreshold = Config.Bind("Animation", "BodyTurnThreshold", 50.0f, new ConfigDescription("Standing look yaw before the feet/body follow.", new AcceptableValueRange<float>(15f, 90f)));
            NativeRemoteMotion = Config.Bind("Animation", "NativeRemoteMotion", true, "Use Rossi native clips for remote locomotion and air states. Falls back to procedural motion for incompatible rigs; restart after changing.");
            BackwardDodge = Config.Bind("Animation", "BackwardDodge", true, "Use recovered Rossi backward dodge poses for grounded back travel; visual only and interruptible.");
            // Bound only so the legacy key stays in the config file; its value is ignored.
            Config.Bind("FirstPerson", "HandsEnabled", false, "Legacy hand preference retained; WIP hands use Avatar.Rossi.HandsEnabled.");
            var pawConfig = Config.Bind("FirstPerson", "PawPrompts", false, "Legacy preference; migrated to Avatar.Rossi.PawPrompts.");
            FirstPersonHands = HandAppearanceOptions.Bind(Config);
            // The legacy PawPrompts value is only the default here, so it is copied into the new
            // section just when the new key does not exist yet.
            PawPrompts = Config.Bind("Avatar.Rossi", "PawPrompts", pawConfig.Value, "Rossi-specific paw interaction cursor. Active only while Rossi is selected.");
            FirstPersonScale = Config.Bind("FirstPerson", "HandScale", 0.85f, new ConfigDescription("Hand sprite size relative to the original pose.", new AcceptableValueRange<float>(0.55f, 1.15f)));
            FirstPersonBrightness = Config.Bind("FirstPerson", "Brightness", 0.7f, new ConfigDescription("Multiply only custom hand art; retains game status tint and alpha.", new AcceptableValueRange<float>(0.35f, 1f)));
            // The callbacks are evaluated on each use, so changes to the personal model or hand
            // settings apply without rewiring the component.
            var hands = gameObject.AddComponent<FirstPersonSkin>(); hands.Folder = Path.Combine(baseFolder, "Hands"); hands.HandsEnabled = () => Models.Find(PersonalModelId) != null && ModelProfiles.Enabled(PersonalModelId, FirstPersonHands.Value); hands.PawEnabled = () => Models.Find(PersonalModelId) != null && ModelProfiles.Enabled(PersonalModelId, PawPrompts.Value); hands.HandScale = () => FirstPersonScale.Value; hands.HandBrightness = () => FirstPersonBrightness.Value; hands.Warn = Warn;
            selectionSync = gameObject.AddComponent<AvatarSelectionSync>(); selectionSync.Owner = this;
            try {
                // The multiplayer mod is found by assembly name, and two namespace spellings of
                // the container type are tried.
                var multiplayer = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "WKMultiPlayerMod");
                var container = multiplayer?.GetType("WKMPMod.RemotePlayers.RPContainer") ?? multiplayer?.GetType("WKMPMod.RemotePlayer.RPContainer");
                var init = container?.GetMethod("Initialize", new[] { typeof(GameObject), typeof(Transform) });
                // AfterInitialize reads __result as a bool, so any other signature or return type
                // aborts the whole addon.
                if (init == null || init.ReturnType != typeof(bool)) throw new MissingMethodException("Unsupported RPContainer.Initialize ABI");
                // Harmony is created only after the core check passes; if anything before this
                // throws, harmony stays null and the outer catch has nothing to unpatch.
                harmony = new Harmony(Guid);
                // Lobby selection sync is optional; a failure here warns once through
                // SelectionWarning and leaves the core hooks in place.
                try {
                    var lobby = multiplayer.GetType("WKMPMod.UI.UI_Manager")?.GetMethod("CreateLobbyScreen", Type.EmptyTypes);
                    var localPlayer = multiplayer.GetType("WKMPMod.Components.LocalPlayer") ?? multiplayer.GetType("WKMPMod.Component.LocalPlayer");
																				// PlayerDataDic builds the outgoing dictionary and
																				// HandlePlayerDictData receives a peer's dictionary;
																				// the selection postfixes attach to both ends.
																				var dictionary = localPlayer?.GetMethod("PlayerDataDic", Type.EmptyTypes); var receive = container.GetMethod("HandlePlayerDictData", new[] { typeof(Dictionary<string, string>) });
																				if (lobby == null || dictionary == null || receive == null) throw new MissingMethodException("Lobby selection ABI unavailable");
																				harmony.Patch(lobby, postfix: new HarmonyMethod(typeof(AvatarSelectionSync).GetMethod("AfterLobbyScreen"))); harmony.Patch(dictionary, postfix: new HarmonyMethod(typeof(AvatarSelectionSync).GetMethod("AfterDictionary"))); harmony.Patch(receive, postfix: new HarmonyMethod(typeof(AvatarSelectionSync).GetMethod("AfterReceive")));
                } catch (Exception ex) { SelectionWarning(ex.Message); }
                // The core hook: each successful container initialization leads to Attach.
                harmony.Patch(init, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("AfterInitialize", BindingFlags.NonPublic | BindingFlags.Static)));
                // The pose hook is chosen by name and a single parameter; if none matches it is
                // skipped without a warning.
                var pose = container.GetMethods().FirstOrDefault(m => m.Name == "HandlePlayerData" && m.GetParameters().Length == 1);
                if (pose != null) harmony.Patch(pose, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("AfterPose", BindingFlags.NonPublic | BindingFlags.Static)));
                // Crouch sync hooks send, build, receive and the tick timer; all four must resolve
                // or none are patched.
                try {
                    var local = multiplayer.GetType("WKMPMod.Components.LocalPlayer") ?? multiplayer.GetType("WKMPMod.Component.LocalPlayer");
                    // TickTimer is looked up in the multiplayer assembly first, then in every
                    // loaded assembly.
                    var timer = multiplayer.GetType("WKMPMod.Util.TickTimer") ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("WKMPMod.Util.TickTimer")).FirstOrDefault(t => t != null);
                																var send = local?.GetMethod("TrySendLocalPlayerData", BindingFlags.Instance | BindingFlags.NonPublic); var build = local?.GetMethod("PlayerDataDic"); var receive = container.GetMethod("HandlePlayerDictData"); var tryTick = timer?.GetMethod("TryTick");
																				if (send == null || build == null || receive == null || tryTick == null) throw new MissingMethodException("Crouch dictionary ABI unavailable");
																				harmony.Patch(send, prefix: new HarmonyMethod(typeof(CrouchSync).GetMethod("BeforeSend"))); harmony.Patch(build, postfix: new HarmonyMethod(typeof(CrouchSync).GetMethod("AfterDictionary"))); harmony.Patch(receive, postfix: new HarmonyMethod(typeof(CrouchSync).GetMethod("AfterReceive"))); harmony.Patch(tryTick, postfix: new HarmonyMethod(typeof(CrouchSync).GetMethod("AfterTimer")));
                } catch (Exception ex) { Warn("Prompt crouch sync unavailable: " + ex.Message); }
                try {
                    // The hand hooks target the game's own assembly; "ENT_Player+Hand" is
                    // reflection syntax for a nested type.
                    var handType = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp")?.GetType("ENT_Player+Hand");
                    var poseSprite = handType?.GetMethod("GetPoseSprite", new[] { typeof(string) });
                    var cursorSprite = handType?.GetMethod("SetInteractionSprite", new[] { typeof(Sprite), typeof(Sprite) });
                    // The pose postfix assigns a Sprite to __result, so the return type is checked
                    // before patching.
                    if (poseSprite == null || cursorSprite == null || poseSprite.ReturnType != typeof(Sprite)) throw new MissingMethodException("Hand sprite ABI unavailable");
                    harmony.Patch(poseSprite, postfix: new HarmonyMethod(typeof(Plugin).GetMethod("AfterHandPose", BindingFlags.NonPublic | BindingFlags.Static)));
                    harmony.Patch(cursorSprite, prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BeforeHandCursor", BindingFlags.NonPublic | BindingFlags.Static)));
                } catch (Exception ex) { Warn("Optional first person hooks unavailable: " + ex.Message); }
                // Reached only after the core patch succeeded; earlier optional failures have
                // already been logged.
                Logger.LogInfo("Ready for " + multiplayer.GetName().Version + ". Personal avatar selection uses installed model identities.");
            } catch (Exception ex) { Error("R001", "Avatar addon disabled: multiplayer interface is unsupported.", ex); harmony?.UnpatchSelf(); }
        }

        /// <summary>
        /// Harmony supplies the container as __instance and the original arguments as __args; the
        /// first argument goes to the rig under the player object, inactive children included.
        /// </summary>
        static void AfterPose(object __instance, object[] __args) {
            if (Instance == null || __args == null || __args.Length == 0) return;
            try {
                var raw = __instance.GetType().GetProperty("PlayerObject")?.GetValue(__instance) as GameObject;
                var rig = raw != null ? raw.GetComponentInChildren<AvatarMotion>(true) : null;
                // Players without an attached rig, such as those keeping original visuals, are
                // ignored.
                if (rig == null) return; rig.ReadNetworkPose(__args[0]);
            } catch (Exception ex) { Instance.Warn("Optional pose state unavailable: " + ex.Message); }
        }

        /// <summary>
        /// __0 is the requested pose name; the game's sprite is replaced only while a first-person
        /// skin component exists.
        /// </summary>
        static void AfterHandPose(object __instance, string __0, ref Sprite __result) {
            try { if (FirstPersonSkin.Current != null) __result = FirstPersonSkin.Current.ReplacePose(__instance, __0, __result); }
            catch (Exception ex) { Instance?.SkinWarning(ex); }
        }
        /// <summary>
        /// As a prefix with a ref argument, the swapped sprite is what the original
        /// SetInteractionSprite receives.
        /// </summary>
        static void BeforeHandCursor(object __instance, ref Sprite __0) {
            try { if (FirstPersonSkin.Current != null) __0 = FirstPersonSkin.Current.ReplaceCursor(__instance, __0); }
            catch (Exception ex) { Instance?.SkinWarning(ex); }
        }

        /// <summary>
        /// Hand hooks run often, so only the first failure is logged.
        /// </summary>
        void SkinWarning(Exception e) {
            if (!skinHookWarned) { skinHookWarned = true; Warn("Optional first person replacement skipped: " + e.Message); }
        }

        /// <summary>
        /// Skips containers whose Initialize returned false or when the feature is off; any
        /// exception is contained so the multiplayer mod's own initialization still completes.
        /// </summary>
        static void AfterInitialize(object __instance, bool __result) {
            if (!__result || Instance == null || !Instance.featureEnabled.Value) return;
            try { Instance.Attach(__instance); }
            catch (Exception ex) { Instance.Error("R002", "Avatar attachment failed; original visuals retained.", ex); }
        }

        /// <summary>
        /// The container is recorded before the early exits, so a later refresh can attach once a
        /// peer selection arrives or a model becomes loadable.
        /// </summary>
        void Attach(object container) {
            var type = container.GetType();
            var root = (GameObject)type.GetProperty("PlayerObject").GetValue(container);
            if (root == null) return;
            containers[container] = root;
            var id = Convert.ToUInt64(type.GetProperty("PlayerId").GetValue(container));
            // Avoids a second rig if Initialize runs again for a player that already has one.
            if (root.GetComponentInChildren<AvatarMotion>(true) != null) return;
            instances.RemoveAll(rig => rig == null);
            string selected = model.Value, playerOverride = null;
            // Overrides parse as "id=path" pairs split on ';'; with "123=a.pmx;456=Models/b.pmx"
            // and id 456 the override is "Models/b.pmx". Entries with no '=' or a leading '=' are
            // skipped, and a later match replaces an earlier one.
            foreach (var mapping in overrides.Value.Split(';')) {
                int split = mapping.IndexOf('=');
                if (split > 0 && ulong.TryParse(mapping.Substring(0, split).Trim(), out var steam) && steam == id)
                    playerOverride = mapping.Substring(split + 1).Trim();
            }
            string selectedModel;
            peerModels.TryGetValue(container, out selectedModel);
            // Combines the peer's announced id, the default PmxPath and any local override; null
            // means this player keeps the original visuals.
            selected = Models.Resolve(selectedModel, selected, playerOverride);
            if (selected == null) return;
            var asset = GetAsset(selected);
            if (asset == null) return;
            // Items held through RemoteHand components are collected so their renderers are left
            // out of the originals passed to the rig.
            var held = new List<Transform>();
            foreach (var component in root.GetComponentsInChildren<Component>(true)) {
                if (component == null || component.GetType().Name != "RemoteHand") continue;
                var item = component.GetType().GetField("_item", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(component) as GameObject;
                if (item != null) held.Add(item.transform);
            }
            // Originals are mesh and skinned renderers that are not inside a held item and have no
            // RemoteTag or TMPro component among their parents, so name tags and text are
            // excluded.
            var originals = root.GetComponentsInChildren<Renderer>(true)
                .Where(r => !held.Any(item => r.transform.IsChildOf(item)) && (r is MeshRenderer || r is SkinnedMeshRenderer)
                    && !r.GetComponentsInParent<Component>(true).Any(c => c != null && (c.GetType().Name == "RemoteTag" || c.GetType().Namespace == "TMPro")))
                .ToArray();
            // Parented without keeping world position, so the template's local transform is
            // applied relative to the player root.
            var go = UnityEngine.Object.Instantiate(asset.Template, root.transform, false);
            // If any setup step throws, the clone is destroyed and the exception rethrown for the
            // caller to report.
            try {
                var rig = go.GetComponent<AvatarMotion>();
                rig.Initialize(root.transform, originals);
                // Native clips are enabled only when configured; MotionFolder and the configured
                // height are passed in.
                if (NativeRemoteMotion.Value) rig.EnableNativeMotion(MotionFolder, ModelHeight);
                // Every child takes the player root's layer, so layer-based cameras and culling
                // treat the avatar like the player it decorates.
                foreach (var child in go.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = root.layer;
                // Activated only after initialization and the layer copy.
                go.SetActive(true);
                instances.Add(rig);
                Logger.LogInfo("PMX attached (session avatar " + (++sessionAvatar) + ").");
            } catch { UnityEngine.Object.Destroy(go); throw; }
        }

        /// <summary>
        /// Relative paths resolve against the plugin folder, e.g. "Models/a.pmx" becomes the full
        /// path under baseFolder/Models, which is the cache key.
        /// </summary>
        AvatarAsset GetAsset(string selected) {
            string path = Path.GetFullPath(Path.IsPathRooted(selected) ? selected : Path.Combine(baseFolder, selected));
            if (failed.Contains(path)) return null;
            if (!assets.TryGetValue(path, out var asset)) {
                // The height at first load is baked in; later height changes do not affect an
                // asset already cached.
                try { asset = AvatarAsset.Load(path, height.Value); assets.Add(path, asset); foreach (var warning in asset.Warnings) Warn(warning); }
                catch (Exception ex) { failed.Add(path); Error("R003", "PMX load failed; check the selected local model and textures.", ex); return null; }
            }
            return asset;
        }

        internal string ModelFolder { get { return Path.Combine(baseFolder, "Models"); } }
        /// <summary>
        /// The "original" id returns a sentinel; otherwise the catalog path is used, falling back
        /// to PmxPath when the id is not installed.
        /// </summary>
        internal string SelectedModel {
            get {
if (PersonalModelId == "original") return "original";
var selected = Models.Find(PersonalModelId)?.Path; return selected ?? model.Value;
            }
        }

        /// <summary>
        /// Only failures are forgotten; successfully loaded assets stay cached.
        /// </summary>
        internal void RetryLoads() { failed.Clear();
RenderingResources?.Retry();
}
        /// <summary>
        /// Copies the config values into the static AppearanceOptions that rendering code reads.
        /// </summary>
        void SyncAppearance() {
            AppearanceOptions.Enabled = EndfieldEnabled.Value; AppearanceOptions.SceneLighting = SceneLighting.Value; AppearanceOptions.AmbientFloor = ambientFloor.Value; AppearanceOptions.MinimumVisibility = minimumVisibility.Value; AppearanceOptions.Exposure = exposure.Value; AppearanceOptions.Brightness = CharacterBrightness.Value;
        }
        internal string AppearanceStatus { get { return RenderingResources?.Status ?? "Base textures"; } }
        internal void SetEndfield(bool enabled) { EndfieldEnabled.Value = enabled; Config.Save(); }
        internal void SetSceneLighting(bool enabled) { SceneLighting.Value = enabled; Config.Save(); }
        /// <summary>
        /// Applied at once to every cached asset, not only to rigs created later.
        /// </summary>
        internal void SetUnlit(bool value) { UnlitTextures.Value = value; Config.Save(); foreach (var asset in assets.Values) asset.ApplyRendering(value); }
        /// <summary>
        /// Calls run only in builds that define WKPMX_DEV; elsewhere the call, including evaluation
        /// of its argument, is omitted.
        /// </summary>
        [System.Diagnostics.Conditional("WKPMX_DEV")] internal void InfoLog(string message) { Logger.LogInfo(message); }
        internal void SetFirstPersonHands(bool value) { FirstPersonHands.Value = value; Config.Save(); FirstPersonSkin.Current?.Sync(); }
        internal void SetPawPrompts(bool value) { PawPrompts.Value = value; Config.Save(); FirstPersonSkin.Current?.Sync(); }

        /// <summary>
        /// The load is validated before PmxPath changes, so a model that fails to load leaves the
        /// configuration untouched.
        /// </summary>
        internal void SelectModel(string path) {
            if (GetAsset(path) == null) throw new InvalidOperationException("Cannot load model. See BepInEx/LogOutput.log.");
            model.Value = path; Config.Save(); RescanModels();
            // If the new path is a catalogued model, it also becomes the personal lobby avatar.
            var selected = Models.ForPath(AbsoluteModel(path)); if (selected != null) ChoosePersonalModel(selected.Id);
            RequestRefreshPlayers();
        }
        string AbsoluteModel(string path) { return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseFolder, path)); }
        /// <summary>
        /// Rescans, clears load failures, marks the outgoing selection stale, then rebuilds every
        /// remote avatar.
        /// </summary>
        internal void RescanModels() { Models.Scan(ModelFolder, AbsoluteModel(model.Value)); RetryLoads(); selectionSync?.Invalidate(); RequestRefreshPlayers(); }
        internal void ChoosePersonalModel(string id) {
            var selected = Models.Find(id); if (selected == null) throw new InvalidOperationException("Rescan and choose an installed model first.");
            // "original" needs no asset, so it skips the load check.
            if (id != "original" && GetAsset(selected.Path) == null) throw new InvalidOperationException("Model loading failed. Check the model files and textures.");
            personalModel.Value = id; Config.Save(); selectionSync?.Invalidate(); FirstPersonSkin.Current?.Sync();
        }
        /// <summary>
        /// Logs only the first selection problem.
        /// </summary>
        internal void SelectionWarning(string message) { if (!selectionWarned) { selectionWarned = true; Warn("Avatar selection: " + message); } }

        /// <summary>
        /// Ignores containers Attach never saw and ids that fail ValidId; an empty id clears the
        /// peer's selection.
        /// </summary>
        internal void ReceiveSelection(object container, string id) {
            if (container == null || !containers.ContainsKey(container)) return;
            if (!string.IsNullOrEmpty(id) && !ModelCatalog.ValidId(id)) return;
            string previous; peerModels.TryGetValue(container, out previous);
            // An unchanged selection returns early so repeated network updates do not trigger a
            // rebuild.
            string next = string.IsNullOrEmpty(id) ? null : id; if (previous == next) return;
            if (next == null) peerModels.Remove(container); else peerModels[container] = next;
            RequestRefreshPlayers();
        }

        /// <summary>
        /// Returns early when nothing is stored, avoiding a needless rebuild.
        /// </summary>
        internal void ClearSelections() { if (peerModels.Count == 0) return; peerModels.Clear(); RequestRefreshPlayers(); }

        /// <summary>
        /// Requests coalesce: while the coroutine runs, further calls only set the flag and the
        /// loop performs another pass.
        /// </summary>
        void RequestRefreshPlayers() {
            refreshRequested = true;
            if (!refreshing) { refreshing = true; StartCoroutine(RefreshPlayers()); }
        }

        /// <summary>
        /// Each pass restores and destroys every rig, waits one frame, then re-attaches every live
        /// container.
        /// </summary>
        IEnumerator RefreshPlayers() {
            while (refreshRequested) {
                refreshRequested = false;
                foreach (var rig in instances.ToArray()) if (rig != null) { rig.Restore(); Destroy(rig.gameObject); }
                instances.Clear();
                // Destroy takes effect at the end of the frame; without this wait Attach would
                // still find the old AvatarMotion and skip the player.
                yield return null;
                foreach (var pair in containers.ToArray()) {
                    // Containers whose root was destroyed are forgotten along with their peer
                    // selection.
                    if (pair.Value == null) { containers.Remove(pair.Key); peerModels.Remove(pair.Key); continue; }
                    try { if (featureEnabled.Value) Attach(pair.Key); } catch (Exception ex) { Error("R004", "Model switch failed; rescan local models and retry.", ex); }
                }
            }
            refreshing = false;
        }

        /// <summary>
        /// Messages are classified into a diagnostic code and each code is logged at most once.
        /// </summary>
        internal void Warn(string message) { var diagnostic = RuntimeDiagnostics.Classify(message); if (diagnosticCodes.Add(diagnostic.Code)) Logger.LogWarning(diagnostic.Message + " [" + diagnostic.Code + "]"); }
        /// <summary>
        /// Only the fixed message and code are logged, once per code.
        /// </summary>
        void Error(string code, string safeMessage, Exception exception) { if (diagnosticCodes.Add(code)) Logger.LogError(safeMessage + " [" + code + "]"); }
        /// <summary>
        /// Patches are removed first so no hooks fire during teardown; rigs are then restored and
        /// destroyed, and assets and rendering resources disposed.
        /// </summary>
        void OnDestroy() {
            harmony?.UnpatchSelf();
            foreach (var rig in instances) if (rig != null) { rig.Restore(); Destroy(rig.gameObject); }
            foreach (var asset in assets.Values) asset.Dispose();
RenderingResources?.Dispose();
AppearanceOptions.Enabled = false;
            // Cleared only when it still points to this instance.
            if (Instance == this) Instance = null;
        }
    }
}
