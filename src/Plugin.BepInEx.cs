/*
 * Replaces the visuals of remote players in a multiplayer session with locally installed avatar
 * models, and holds the settings, model catalog and loaded assets behind that. When a remote
 * player container finishes initializing, a static hook calls Attach, which resolves a model for
 * that peer, loads it once through the asset cache and puts an animated copy under the player
 * object. Containers are mapped to their player objects and ids so visuals can be replaced,
 * refreshed in batches by a coroutine, or retired when peers leave. Other static hooks forward
 * network poses and first-person hand and cursor sprites to the single Instance. Warnings and
 * errors are deduplicated by diagnostic code.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WKPmxAvatar
{
    [BepInPlugin(Guid, "联机扩展-洛茜模组", "1.0.0")]
    [BepInDependency("daldavia.MultiPlayerMod")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this plugin; every
        /// static hook checks it before use.
        /// </summary>
        internal static Plugin Instance;
        internal ConfigEntry<float> Stride, Lift, GroundOffset, Yaw;
        internal ConfigEntry<int> GroundMask;
        internal ConfigEntry<bool> UnlitTextures;
        internal ConfigEntry<bool> EndfieldEnabled;
        internal ConfigEntry<bool> SceneLighting;
        internal EndfieldResources RenderingResources;
        ConfigEntry<float> ambientFloor, minimumVisibility, exposure;
        internal ConfigEntry<float> CharacterBrightness;
        internal ConfigEntry<float> BodyTurnThreshold;
        internal ConfigEntry<bool> NativeRemoteMotion, BackwardDodge;
        internal ConfigEntry<float> BackwardDodgeSpeed;
        internal ConfigEntry<bool> AlignBodyGrab, FirstPersonHands, PawPrompts;
        internal ConfigEntry<float> FirstPersonScale, FirstPersonBrightness;
        /// <summary>
        /// Ensures that only the first failure from either first-person sprite hook is reported.
        /// </summary>
        bool skinHookWarned;
        internal ConfigEntry<bool> SecondaryMotionEnabled, SkirtClearanceEnabled;

        ConfigEntry<bool> featureEnabled;
        ConfigEntry<string> model, overrides;
        ConfigEntry<float> height;

        const string Guid = "local.whiteknuckle.pmxavatar";
        MultiplayerHooks multiplayer;
        /// <summary>
        /// Loaded assets keyed by full path, ignoring case; each path is loaded once and then
        /// reused until OnDestroy disposes it.
        /// </summary>
        readonly Dictionary<string, AvatarAsset> assets = new Dictionary<string, AvatarAsset>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths whose load threw; GetAsset returns null for them without retrying until
        /// RetryLoads clears the set.
        /// </summary>
        readonly HashSet<string> failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rigs created by Attach; entries can become destroyed Unity objects and are pruned at the
        /// next Attach. Used for status counts and teardown.
        /// </summary>
        readonly List<AvatarMotion> instances = new List<AvatarMotion>();
        /// <summary>
        /// Multiplayer container mapped to the player object it had at its last Attach; a different
        /// object on a later Attach means the old visual must go.
        /// </summary>
        readonly Dictionary<object, GameObject> containers = new Dictionary<object, GameObject>();
        internal ModelCatalog Models { get; private set; } = new ModelCatalog();
        /// <summary>
        /// Containers queued by RefreshSelection for reattachment; drained by RefreshPlayers.
        /// </summary>
        readonly HashSet<object> pendingPeers = new HashSet<object>();
        readonly Dictionary<object, ulong> containerIds = new Dictionary<object, ulong>();
        /// <summary>
        /// Marks retired containers without keeping them alive; an entry disappears once its
        /// container is collected.
        /// </summary>
        readonly ConditionalWeakTable<object, object> retiredContainers = new ConditionalWeakTable<object, object>();
        /// <summary>
        /// Diagnostic codes already logged; Warn and Error print each code at most once per
        /// session.
        /// </summary>
        readonly HashSet<string> diagnosticCodes = new HashSet<string>();
        string baseFolder;
        ConfigEntry<string> personalModel;
        AvatarSelectionSync selectionSync;
        bool selectionWarned;
        /// <summary>
        /// refreshing keeps a single RefreshPlayers coroutine running; refreshRequested asks that
        /// coroutine for a pass over every tracked container.
        /// </summary>
        bool refreshing, refreshRequested;
        int sessionAvatar;
        internal AvatarSelectionSync SelectionSync => selectionSync;
        internal string PersonalModelId => personalModel?.Value;
        /// <summary>
        /// True only when the personal id is found in the catalog and its profile supports the
        /// extra options.
        /// </summary>
        internal bool RossiSelected =>
            Models.Find(PersonalModelId) != null && ModelProfiles.SupportsRossiOptions(PersonalModelId);
        /// <summary>
        /// The Unity null check treats destroyed player objects as null, so containers whose player
        /// was destroyed are left out of this snapshot.
        /// </summary>
        internal object[] RemoteContainers =>
            containers.Where(p => p.Value != null).Select(p => p.Key).ToArray();
        internal string MotionFolder => Path.Combine(baseFolder, "Motions");
        internal float ModelHeight => height.Value;
        /// <summary>
        /// Counts active rigs, split by whether native motion is ready. For example, two native
        /// rigs and one procedural rig give "Remote originals: 2 active; fallback: 1".
        /// </summary>
        internal string RemoteMotionStatus => "Remote originals: " +
            instances.Count(r => r != null && r.NativeReady && r.gameObject.activeInHierarchy) +
            " active; fallback: " + instances.Count(r => r != null && !r.NativeReady && r.gameObject.activeInHierarchy);

        /// <summary>
        /// The order of binds matters. The model path must be bound before the catalog scan, and
        /// the scan before PersonalAvatarId so that its default can come from the catalog. The
        /// appearance handlers are wired before the first SyncAppearance. Multiplayer hooks are
        /// installed last, after the components they call into exist.
        /// </summary>
        void Awake()
        {
            SecondaryMotionEnabled = Config.Bind("Physics", "SecondaryMotionEnabled", true,
                "Enable cosmetic hair, ear, cloak and tail motion. Skirt clearance is controlled separately.");
            SkirtClearanceEnabled = Config.Bind("Physics", "SkirtClearanceEnabled", true,
                "Fixed-length pose-driven skirt animation with local leg and boot clearance.");
            Instance = this;
            baseFolder = Path.GetDirectoryName(Info.Location);
            featureEnabled = Config.Bind("General", "Enabled", true,
                "Replace remote player visuals. Restart after changes.");
            AlignBodyGrab = Config.Bind("Interaction", "AlignBodyGrab", true,
                "Fit remote body grab triggers to visible bones; blocking collisions and network movement unchanged. Disable to restore original trigger shape.");
            BackwardDodgeSpeed = Config.Bind("Animation", "BackwardDodgeMinimumSpeed", 4.0f,
                new ConfigDescription("Backward dodge entry speed for a 2.1-unit avatar. Below this use ordinary backward gait. Exit at 85% of this speed; scales with model height.", new AcceptableValueRange<float>(2.0f, 12.0f)));
            model = Config.Bind("Model", "PmxPath", "Models/avatar.pmx",
                "PMX file, absolute or relative to this plugin folder.");
            overrides = Config.Bind("Model", "PlayerOverrides", "",
                "Optional SteamID=relative/path.pmx;SteamID=path.pmx. Local viewer mapping only.");
            // Scans the Models folder and passes the configured model's absolute path. If that
            // path is not in the catalog, the personal default falls back to "original".
            Models.Scan(Path.Combine(baseFolder, "Models"), AbsoluteModel(model.Value));
            string defaultModel = Models.ForPath(AbsoluteModel(model.Value))?.Id ?? ModelCatalog.Original;
            personalModel = Config.Bind("Model", "PersonalAvatarId", defaultModel,
                "Your chosen lobby avatar identity. Only installed local models are loaded; no remote paths or downloads.");
            // A stored id that fails validation is replaced with the default and written back to
            // the config.
            if (!ModelCatalog.ValidId(personalModel.Value)) personalModel.Value = defaultModel;
            height = Config.Bind("Model", "Height", 2.1f,
                new ConfigDescription("Model height in game units, including accessories.", new AcceptableValueRange<float>(0.5f, 4.0f)));
            GroundOffset = Config.Bind("Model", "FeetOffset", -1.125f,
                "Feet relative to RemotePlayer root; adjust if floating/sinking.");
            Yaw = Config.Bind("Model", "Yaw", 180f, "Model yaw relative to player. MMD normally faces -Z.");
            Stride = Config.Bind("Animation", "Stride", 1.35f,
                new ConfigDescription("Distance per full walk cycle.", new AcceptableValueRange<float>(0.3f, 4f)));
            Lift = Config.Bind("Animation", "FootLift", 0.16f,
                new ConfigDescription("Swing foot lift.", new AcceptableValueRange<float>(0f, 0.5f)));
            GroundMask = Config.Bind("Animation", "GroundLayerMask", Physics.DefaultRaycastLayers,
                "Physics layer bitmask used for foot placement.");
            UnlitTextures = Config.Bind("Rendering", "UnlitTextures", true,
                "Display base textures without scene lighting; useful with White Knuckle's custom lighting.");
            EndfieldEnabled = Config.Bind("EndfieldExperimental", "Enabled", true,
                "Rossi r7 materials; requires locally supplied rendering assets. Base textures are the safe fallback.");
            SceneLighting = Config.Bind("EndfieldExperimental", "SceneLighting", true,
                "Use scene lights, directional ambient, and reflection probes for experimental materials.");
            ambientFloor = Config.Bind("EndfieldExperimental", "AmbientFloor", 0.12f,
                new ConfigDescription("Minimum scene ambient irradiance before material shading.", new AcceptableValueRange<float>(0f, 1f)));
            minimumVisibility = Config.Bind("EndfieldExperimental", "MinimumVisibility", 0.28f,
                new ConfigDescription("Cool global character visibility floor in scene-lighting mode, independent of exposure. Zero disables this fill.", new AcceptableValueRange<float>(0f, 1f)));
            exposure = Config.Bind("EndfieldExperimental", "Exposure", 1f,
                new ConfigDescription("Experimental lighting multiplier.", new AcceptableValueRange<float>(0.1f, 4f)));
            CharacterBrightness = Config.Bind("EndfieldExperimental", "Brightness", 0.8f,
                new ConfigDescription("Overall experimental avatar brightness; preserves original source textures.", new AcceptableValueRange<float>(0.4f, 1.2f)));
            // Each change to an appearance setting pushes all of them into the static
            // AppearanceOptions again.
            CharacterBrightness.SettingChanged += (_, __) => SyncAppearance();
            ItemGripProfiles.Load(Path.Combine(baseFolder, "item-grips.json"), Warn);
            RenderingResources = new EndfieldResources(Path.Combine(baseFolder, "Rendering"));
            EndfieldEnabled.SettingChanged += (_, __) => SyncAppearance();
            UnlitTextures.SettingChanged += (_, __) => SetUnlit(UnlitTextures.Value);
            SceneLighting.SettingChanged += (_, __) => SyncAppearance();
            ambientFloor.SettingChanged += (_, __) => SyncAppearance();
            minimumVisibility.SettingChanged += (_, __) => SyncAppearance();
            exposure.SettingChanged += (_, __) => SyncAppearance();
            // Initial push, so that AppearanceOptions matches the config before any avatar is
            // created.
            SyncAppearance();
            BodyTurnThreshold = Config.Bind("Animation", "BodyTurnThreshold", 50f,
                new ConfigDescription("Standing look yaw before the feet/body follow.", new AcceptableValueRange<float>(15f, 90f)));
            NativeRemoteMotion = Config.Bind("Animation", "NativeRemoteMotion", true,
                "Use Rossi native clips for remote locomotion and air states. Falls back to procedural motion for incompatible rigs; restart after changing.");
            BackwardDodge = Config.Bind("Animation", "BackwardDodge", true,
                "Use recovered Rossi backward dodge poses for grounded back travel; visual only and interruptible.");
            Config.Bind("FirstPerson", "HandsEnabled", false, "Legacy hand preference retained; WIP hands use Avatar.Rossi.HandsEnabled.");
            // The legacy value only seeds the default for the new key. BepInEx uses a Bind default
            // only when the key is not yet in the file, so an existing Avatar.Rossi.PawPrompts
            // setting wins.
            var legacyPaw = Config.Bind("FirstPerson", "PawPrompts", false, "Legacy preference; migrated to Avatar.Rossi.PawPrompts.");
            FirstPersonHands = HandAppearanceOptions.Bind(Config);
            PawPrompts = Config.Bind("Avatar.Rossi", "PawPrompts", legacyPaw.Value,
                "Rossi-specific paw interaction cursor. Active only while Rossi is selected.");
            FirstPersonScale = Config.Bind("FirstPerson", "HandScale", 0.85f,
                new ConfigDescription("Hand sprite size relative to the original pose.",
                    new AcceptableValueRange<float>(0.55f, 1.15f)));
            FirstPersonBrightness = Config.Bind("FirstPerson", "Brightness", 0.7f,
                new ConfigDescription("Multiply only custom hand art; retains game status tint and alpha.",
                    new AcceptableValueRange<float>(0.35f, 1f)));
            // The skin receives delegates rather than values. They are evaluated on each call, so
            // later changes to settings or the personal model take effect without rewiring. Hands
            // and paw prompts also require the personal model to be in the catalog.
            var skin = gameObject.AddComponent<FirstPersonSkin>();
            skin.Folder = Path.Combine(baseFolder, "Hands");
            skin.HandsEnabled = () => Models.Find(PersonalModelId) != null && ModelProfiles.Enabled(PersonalModelId, FirstPersonHands.Value);
            skin.PawEnabled = () => Models.Find(PersonalModelId) != null && ModelProfiles.Enabled(PersonalModelId, PawPrompts.Value);
            skin.HandScale = () => FirstPersonScale.Value;
            skin.HandBrightness = () => FirstPersonBrightness.Value;
            skin.Warn = Warn;
            selectionSync = gameObject.AddComponent<AvatarSelectionSync>();
            selectionSync.Owner = this;
            // If hook installation throws, R001 is logged and the plugin keeps running without
            // multiplayer integration.
            multiplayer = new MultiplayerHooks(Guid, message => Logger.LogInfo(message));
            try { multiplayer.Install(selectionSync); }
            catch (Exception e) { Error("R001", "Multiplayer capability discovery failed.", e); }
        }

        /// <summary>
        /// Harmony injection parameters: __instance is the patched object and __args its arguments.
        /// Finds the rig under the container's PlayerObject by reflection and passes the first
        /// argument on as the network pose. A missing property or rig does nothing, and exceptions
        /// become a deduplicated warning.
        /// </summary>
        static void AfterPose(object __instance, object[] __args)
        {
            if (Instance == null || __args == null || __args.Length == 0) return;
            try {
                var property = __instance.GetType().GetProperty("PlayerObject");
                var player = property?.GetValue(__instance) as GameObject;
                var rig = player != null ? player.GetComponentInChildren<AvatarMotion>(true) : null;
                if (rig != null) rig.ReadNetworkPose(__args[0]);
            } catch (Exception e) { Instance.Warn("Optional pose state unavailable: " + e.Message); }
        }

        /// <summary>
        /// __0 is the first argument of the patched method. Assigning the ref __result swaps the
        /// returned sprite for the skin's replacement, but only while a FirstPersonSkin is current.
        /// </summary>
        static void AfterHandPose(object __instance, string __0, ref Sprite __result)
        {
            try { if (FirstPersonSkin.Current != null) __result = FirstPersonSkin.Current.ReplacePose(__instance, __0, __result); }
            catch (Exception e) { Instance?.SkinWarning(e); }
        }

        /// <summary>
        /// Assigning the ref __0 replaces the cursor sprite argument before the patched method uses
        /// it.
        /// </summary>
        static void BeforeHandCursor(object __instance, ref Sprite __0)
        {
            try { if (FirstPersonSkin.Current != null) __0 = FirstPersonSkin.Current.ReplaceCursor(__instance, __0); }
            catch (Exception e) { Instance?.SkinWarning(e); }
        }

        void SkinWarning(Exception e)
        {
            if (!skinHookWarned) { skinHookWarned = true; Warn("Optional first person replacement skipped: " + e.Message); }
        }

        /// <summary>
        /// Does nothing unless the patched initialization returned true and the feature is enabled.
        /// On failure Attach has already destroyed any half-built visual, so the original renderers
        /// stay in place and only R002 is logged.
        /// </summary>
        static void AfterInitialize(object __instance, bool __result)
        {
            if (!__result || Instance == null || !Instance.featureEnabled.Value) return;
            try { Instance.Attach(__instance); }
            catch (Exception e) { Instance.Error("R002", "Avatar attachment failed; original visuals retained.", e); }
        }

        /// <summary>
        /// Reads PlayerObject and PlayerId by reflection and asks selectionSync for the peer's
        /// published choice. The mapping is recorded before any early return, so later refreshes
        /// can still find the container. An existing rig under the player makes the call return
        /// without change, so repeated calls for one player add nothing.
        /// </summary>
        void Attach(object container)
        {
            var type = container.GetType();
            var player = (GameObject)type.GetProperty("PlayerObject").GetValue(container);
            if (player == null) return;
            ulong id = Convert.ToUInt64(type.GetProperty("PlayerId").GetValue(container));
            string selectedPersonal = selectionSync?.ForAttach(container, id);
            // The container now points at a new player object, so the rig under the old one is
            // restored and removed.
            if (containers.TryGetValue(container, out var tracked) && tracked != null && tracked != player)
                RemoveVisual(tracked.GetComponentInChildren<AvatarMotion>(true));
            containers[container] = player;
            containerIds[container] = id;
            if (player.GetComponentInChildren<AvatarMotion>(true) != null) return;
            instances.RemoveAll(rig => rig == null);

            string selected = model.Value;
            string modelOverride = null;
            // Parses "id=path" pairs separated by semicolons, and the last matching pair wins.
            // With "12=a.pmx;34 = b/c.pmx" and id 34, the override is "b/c.pmx". Parts with no
            // '=', a leading '=' or a non-numeric id are skipped, and an empty setting yields one
            // empty part that matches nothing.
            foreach (var part in overrides.Value.Split(';'))
            {
                int split = part.IndexOf('=');
                if (split > 0 && ulong.TryParse(part.Substring(0, split).Trim(), out var steam) && steam == id)
                    modelOverride = part.Substring(split + 1).Trim();
            }
            // Resolve weighs the peer's choice, the configured path and the local override; null
            // leaves the original visuals untouched.
            selected = Models.Resolve(selectedPersonal, selected, modelOverride);
            if (selected == null) return;

            var asset = GetAsset(selected);
            if (asset == null) return;

            // Held items are found through each RemoteHand's private _item field, so their
            // renderers can be excluded below.
            var itemRoots = new List<Transform>();
            var components = player.GetComponentsInChildren<Component>(true);
            for (var n = 0; n < components.Length; n++)
            {
                var hand = components[n];
                if (hand == null || hand.GetType().Name != "RemoteHand") continue;
                var item = hand.GetType().GetField("_item", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(hand) as GameObject;
                if (item != null) itemRoots.Add(item.transform);
            }
            // Only mesh and skinned-mesh renderers of the player body go to the rig. Anything
            // under a held item, a RemoteTag or a TextMeshPro component is excluded.
            var renderers = player.GetComponentsInChildren<Renderer>(true)
                .Where(r => !itemRoots.Any(item => r.transform.IsChildOf(item)) &&
                            (r is MeshRenderer || r is SkinnedMeshRenderer) &&
                            !r.GetComponentsInParent<Component>(true).Any(
                                c => c != null && (c.GetType().Name == "RemoteTag" || c.GetType().Namespace == "TMPro")))
                .ToArray();
            // Instantiated as a child without keeping its world position, so the template's local
            // offset applies relative to the player.
            var visual = UnityEngine.Object.Instantiate(asset.Template, player.transform, false);
            // The rig is added to instances only after every setup step succeeds. Any exception
            // destroys the partial visual and is rethrown for the caller to log.
            try
            {
                var rig = visual.GetComponent<AvatarMotion>();
                rig.Initialize(player.transform, renderers);
                CrouchSync.ApplyToRig(container, rig);
                if (NativeRemoteMotion.Value) rig.EnableNativeMotion(MotionFolder, ModelHeight);
                // Copying the player's layer makes cameras and layer-based queries treat the
                // avatar like the player it replaces.
                foreach (var child in visual.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = player.layer;
                visual.SetActive(true);
                instances.Add(rig);
                Logger.LogInfo($"PMX attached (session avatar {++sessionAvatar}).");
            }
            catch
            {
                UnityEngine.Object.Destroy(visual);
                throw;
            }
        }

        /// <summary>
        /// Relative paths are resolved against the plugin folder and normalized to a full path,
        /// which is the cache key. Load uses the Height in effect at first load, and the cached
        /// asset is reused afterwards.
        /// </summary>
        AvatarAsset GetAsset(string selected)
        {
            string path = Path.GetFullPath(Path.IsPathRooted(selected) ? selected : Path.Combine(baseFolder, selected));
            if (failed.Contains(path)) return null;
            if (!assets.TryGetValue(path, out var asset))
            {
                try
                {
                    asset = AvatarAsset.Load(path, height.Value);
                    assets.Add(path, asset);
                    // Load warnings go through Warn, so repeats of one diagnostic code are printed
                    // only once.
                    foreach (var warning in asset.Warnings) Warn(warning);
                }
                catch (Exception e)
                {
                    failed.Add(path);
                    Error("R003", "PMX load failed; check the selected local model and textures.", e);
                    return null;
                }
            }
            return asset;
        }

        internal string ModelFolder => Path.Combine(baseFolder, "Models");
        /// <summary>
        /// "original" passes straight through. Otherwise the catalog path is returned, or the
        /// configured PmxPath when the id is no longer in the catalog.
        /// </summary>
        internal string SelectedModel
        {
            get
            {
                var entry = PersonalModelId == ModelCatalog.Original ? null : Models.Find(PersonalModelId);
                return PersonalModelId == ModelCatalog.Original ? ModelCatalog.Original : entry?.Path ?? model.Value;
            }
        }
        /// <summary>
        /// Only failed paths are forgotten; successfully loaded assets stay cached.
        /// </summary>
        internal void RetryLoads() { failed.Clear(); RenderingResources?.Retry(); }

        void SyncAppearance()
        {
            AppearanceOptions.Enabled = EndfieldEnabled.Value;
            AppearanceOptions.SceneLighting = SceneLighting.Value;
            AppearanceOptions.AmbientFloor = ambientFloor.Value;
            AppearanceOptions.MinimumVisibility = minimumVisibility.Value;
            AppearanceOptions.Exposure = exposure.Value;
            AppearanceOptions.Brightness = CharacterBrightness.Value;
        }

        internal string AppearanceStatus => RenderingResources?.Status ?? "Base textures";

        /// <summary>
        /// Saving immediately also raises SettingChanged, which pushes the new value through
        /// SyncAppearance.
        /// </summary>
        internal void SetEndfield(bool enabled) { EndfieldEnabled.Value = enabled; Config.Save(); }

        internal void SetSceneLighting(bool enabled) { SceneLighting.Value = enabled; Config.Save(); }

        /// <summary>
        /// The new mode is applied to every cached asset as well as saved.
        /// </summary>
        internal void SetUnlit(bool value)
        {
            UnlitTextures.Value = value;
            Config.Save();
            foreach (var asset in assets.Values) asset.ApplyRendering(value);
        }

        /// <summary>
        /// Calls to this method are dropped at compile time unless WKPMX_DEV is defined where they
        /// are compiled.
        /// </summary>
        [Conditional("WKPMX_DEV")]
        internal void InfoLog(string message) => Logger.LogInfo(message);

        /// <summary>
        /// Sync lets the current skin re-evaluate its enable delegates at once.
        /// </summary>
        internal void SetFirstPersonHands(bool value)
        {
            FirstPersonHands.Value = value;
            Config.Save();
            FirstPersonSkin.Current?.Sync();
        }

        internal void SetPawPrompts(bool value)
        {
            PawPrompts.Value = value;
            Config.Save();
            FirstPersonSkin.Current?.Sync();
        }

        /// <summary>
        /// Loads first, so a bad path throws before the config changes. The rescan also retries
        /// failed loads and requests a refresh. If the new path has a catalog entry, it becomes the
        /// personal avatar and is published.
        /// </summary>
        internal void SelectModel(string path)
        {
            if (GetAsset(path) == null) throw new InvalidOperationException("Cannot load model. See BepInEx/LogOutput.log.");
            model.Value = path;
            Config.Save();
            RescanModels();
            var entry = Models.ForPath(AbsoluteModel(path));
            if (entry != null) ChoosePersonalModel(entry.Id);
            RequestRefreshPlayers();
        }

        string AbsoluteModel(string path) => Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseFolder, path));

        /// <summary>
        /// Rebuilds the catalog, clears load failures, invalidates selection state, and then
        /// reattaches every tracked player.
        /// </summary>
        internal void RescanModels()
        {
            Models.Scan(ModelFolder, AbsoluteModel(model.Value));
            RetryLoads();
            selectionSync?.Invalidate();
            RequestRefreshPlayers();
        }

        /// <summary>
        /// "original" skips the load check. Any other id must load before it is saved. The choice
        /// is then published to peers and the local first-person skin is updated.
        /// </summary>
        internal void ChoosePersonalModel(string id)
        {
            var entry = Models.Find(id);
            if (entry == null) throw new InvalidOperationException("Rescan and choose an installed model first.");
            if (id != ModelCatalog.Original && GetAsset(entry.Path) == null) throw new InvalidOperationException("Model loading failed. Check the model files and textures.");
            personalModel.Value = id;
            Config.Save();
            selectionSync?.PublishSelection();
            FirstPersonSkin.Current?.Sync();
        }

        /// <summary>
        /// Only the first selection problem of the session is logged.
        /// </summary>
        internal void SelectionWarning(string message)
        {
            if (selectionWarned) return;
            selectionWarned = true;
            Warn("Avatar selection: " + message);
        }

        internal bool IsRetiredContainer(object container) => retiredContainers.TryGetValue(container, out _);

        /// <summary>
        /// The container is marked retired first, then its crouch state, queued refresh, visual and
        /// both mappings are dropped. For an untracked container the call only marks it retired and
        /// clears any crouch state.
        /// </summary>
        internal void RetireContainer(object container)
        {
            // Only presence is checked, so storing the key as its own value is enough.
            retiredContainers.GetValue(container, value => value);
            CrouchSync.Forget(container);
            pendingPeers.Remove(container);
            if (containers.TryGetValue(container, out var tracked) && tracked != null)
                RemoveVisual(tracked.GetComponentInChildren<AvatarMotion>(true));
            containers.Remove(container);
            containerIds.Remove(container);
        }

        /// <summary>
        /// The ToArray snapshot is needed because RetireContainer removes entries from containerIds
        /// during the loop.
        /// </summary>
        internal void RemoveRemoteMember(ulong id)
        {
            foreach (var pair in containerIds.Where(pair => pair.Value == id).ToArray())
                RetireContainer(pair.Key);
        }

        /// <summary>
        /// With the request flag cleared and all containers retired, a running RefreshPlayers loop
        /// finds no work and ends.
        /// </summary>
        internal void ClearRemoteSession()
        {
            refreshRequested = false;
            foreach (var container in containers.Keys.ToArray()) RetireContainer(container);
            pendingPeers.Clear();
        }

        /// <summary>
        /// Restore runs while the rig still exists. Destroy completes only at the end of the frame,
        /// so the object is deactivated at once and dropped from instances. Until then
        /// GetComponentInChildren(true) still finds it.
        /// </summary>
        void RemoveVisual(AvatarMotion rig)
        {
            if (rig == null) return;
            rig.Restore();
            rig.gameObject.SetActive(false);
            instances.Remove(rig);
            UnityEngine.Object.Destroy(rig.gameObject);
        }

        /// <summary>
        /// Untracked containers are ignored, so selection updates for unknown peers queue nothing.
        /// </summary>
        internal void RefreshSelection(object container)
        {
            if (!containers.ContainsKey(container)) return;
            pendingPeers.Add(container);
            StartRefresh();
        }

        void RequestRefreshPlayers()
        {
            refreshRequested = true;
            StartRefresh();
        }

        /// <summary>
        /// Requests made while the coroutine runs are picked up by its loop rather than by starting
        /// a second one.
        /// </summary>
        void StartRefresh()
        {
            if (refreshing) return;
            refreshing = true;
            StartCoroutine(RefreshPlayers());
        }

        /// <summary>
        /// The first yield merges requests made in the same frame into one pass. Each pass removes
        /// visuals, and retires containers whose player was destroyed. It then waits one frame so
        /// those destroys finish, since otherwise Attach would find the old rig and return early.
        /// After that it reattaches, and requests that arrive during the waits run the loop again.
        /// </summary>
        IEnumerator RefreshPlayers()
        {
            try
            {
                yield return null;
                while (refreshRequested || pendingPeers.Count != 0)
                {
                    // A full pass takes every container, otherwise only the queued ones. The
                    // snapshot is needed because RetireContainer and Attach change these
                    // collections.
                    var batch = (refreshRequested ? (IEnumerable<object>)containers.Keys : pendingPeers).ToArray();
                    refreshRequested = false;
                    pendingPeers.Clear();
                    foreach (var container in batch)
                        if (containers.TryGetValue(container, out var player))
                            if (player == null) { RetireContainer(container); continue; }
                            else RemoveVisual(player.GetComponentInChildren<AvatarMotion>(true));
                    yield return null;
                    foreach (var container in batch)
                        if (containers.TryGetValue(container, out var player) && player != null)
                        {
                            // A re-queue of this container during the wait is dropped, since it is
                            // reattached now with its latest selection.
                            pendingPeers.Remove(container);
                            try { if (featureEnabled.Value) Attach(container); }
                            catch (Exception e) { Error("R004", "Model switch failed; rescan local models and retry.", e); }
                        }
                }
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// RuntimeDiagnostics maps the message to a code and text. Only the first message for each
        /// code is logged, and later messages with the same code are suppressed even when their
        /// text differs.
        /// </summary>
        internal void Warn(string message)
        {
            var diagnostic = RuntimeDiagnostics.Classify(message);
            if (diagnosticCodes.Add(diagnostic.Code))
                Logger.LogWarning(diagnostic.Message + " [" + diagnostic.Code + "]");
        }

        /// <summary>
        /// Logs the fixed message for a code once per session.
        /// </summary>
        void Error(string code, string safeMessage, Exception exception)
        {
            if (diagnosticCodes.Add(code))
                Logger.LogError(safeMessage + " [" + code + "]");
        }

        /// <summary>
        /// Hooks are removed first so no new attachments start. Then every live rig is restored and
        /// destroyed, cached assets and rendering resources are disposed, and experimental
        /// appearance is switched off globally.
        /// </summary>
        void OnDestroy()
        {
            multiplayer?.Remove();
            selectionSync?.ResetSession();
            foreach (var rig in instances)
                if (rig != null) { rig.Restore(); UnityEngine.Object.Destroy(rig.gameObject); }
            foreach (var asset in assets.Values) asset.Dispose();
            RenderingResources?.Dispose();
            AppearanceOptions.Enabled = false;
            if (Instance == this) Instance = null;
        }
    }
}
