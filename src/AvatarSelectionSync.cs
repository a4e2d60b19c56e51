/*
 * Keeps each lobby member's avatar model id in step through lobby member data, which it reaches by
 * reflection on the game's network type. Configure resolves the singleton field, the lobby
 * properties and the get/set member-data methods, and the channel works only when all of them
 * resolve. Update runs at most once a second. Every five seconds it mounts the avatar menu on live
 * lobby screens, then it confirms the session, republishes the local choice and polls each remote
 * container. Static hooks with Harmony-style parameters pass lobby screens, member-data changes,
 * resets and player removals into the same instance. PeerSelections holds the accepted choice for
 * each player id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WKPmxAvatar;

public sealed class AvatarSelectionSync : UnityEngine.MonoBehaviour
{
    private readonly PeerSelections peers = new PeerSelections();

    internal Plugin Owner;
    private Type uiManager;
    private FieldInfo screenField, networkField;
    private PropertyInfo lobbyActive, lobbyId, steamId, playerId;
    private MethodInfo getMember, setMember;
    private object currentNetwork;
    private ulong currentLobby;
    private string published;
    private float nextUpdate, nextPublish, nextUiRecovery;

    /// <summary>
    /// Screen and player-id members are not required here, only the lobby data members.
    /// </summary>
    internal bool HasMemberChannel => networkField != null && lobbyActive != null && lobbyId != null
        && steamId != null && getMember != null && setMember != null;

    internal void Configure(Type ui, FieldInfo screen, Type network, PropertyInfo containerId)
    {
        uiManager = ui;
        screenField = screen;
        playerId = containerId;
        // Walks base types until a declared static non-public "_instance" field turns up, then
        // discards it unless its type is exactly the network type.
        for (var type = network; type != null && networkField == null; type = type.BaseType)
            networkField = type.GetField("_instance", BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Static);
        if (networkField?.FieldType != network) networkField = null;

        lobbyActive = Property(network, "IsInLobby", typeof(bool), false);
        lobbyId = Property(network, "LobbyId", typeof(ulong), false);
        steamId = Property(network, "UserSteamId", typeof(ulong), true);
        getMember = MultiplayerHooks.Find(network, "GetMemberData", typeof(string),
            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public, new[] { typeof(ulong), typeof(string) });
        setMember = MultiplayerHooks.Find(network, "SetMemberData", typeof(void),
            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public, new[] { typeof(string), typeof(string) });
    }

    private static PropertyInfo Property(Type type, string name, Type value, bool isStatic)
    {
        var flags = BindingFlags.DeclaredOnly | BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
        var property = type?.GetProperty(name, flags);
        // A property whose type differs or whose getter is not public comes back null, which keeps
        // HasMemberChannel false.
        return property?.PropertyType == value && (property.GetMethod?.IsPublic ?? false) ? property : null;
    }

    /// <summary>
    /// Clearing published defeats Publish's five-second throttle, and zeroing nextUpdate lets the
    /// next frame's Update run.
    /// </summary>
    internal void Invalidate()
    {
        published = null;
        nextUpdate = 0;
    }

    internal void PublishSelection()
    {
        Invalidate();
        try { if (SyncSession()) Publish(); }
        catch (Exception exception) { Warn(exception); }
    }

    /// <summary>
    /// Reports whether a live lobby exists. A destroyed Unity object compares equal to null even
    /// when the reference is set, hence the second test. Leaving the lobby resets once. A new
    /// network instance or lobby id also resets and clears the publish throttle.
    /// </summary>
    private bool SyncSession()
    {
        if (!HasMemberChannel) return false;
        var network = networkField.GetValue(null);
        if (network == null || (network is UnityEngine.Object unity && unity == null) ||
            lobbyActive.GetValue(network) is not true ||
            lobbyId.GetValue(network) is not ulong lobby || lobby == 0)
        {
            if (currentNetwork != null) ResetSession();
            return false;
        }
        if (network != currentNetwork || lobby != currentLobby)
        {
            if (currentNetwork != null) ResetSession();
            currentNetwork = network;
            currentLobby = lobby;
            published = null;
            nextPublish = 0;
        }
        return true;
    }

    private void Publish()
    {
        var model = Owner.PersonalModelId;
        // Example: if model "a" is published at t=10, repeats are skipped until t=15, but a
        // changed model publishes at once.
        if (!ModelCatalog.ValidId(model) || (published == model && UnityEngine.Time.unscaledTime < nextPublish)) return;
        var id = (ulong)steamId.GetValue(null);
        if (id == 0) return;
        // Writes only when the lobby's stored value differs. Published and the timer advance
        // either way.
        if (ReadMember(id) != model) setMember.Invoke(currentNetwork, new object[] { ModelCatalog.WireKey, model });
        published = model;
        nextPublish = UnityEngine.Time.unscaledTime + 5f;
    }

    private string ReadMember(ulong id) => getMember.Invoke(currentNetwork, new object[] { id, ModelCatalog.WireKey }) as string;

    private ulong Id(object container)
    {
        // A container of the wrong type yields 0, which every caller treats as no player.
        if (playerId?.DeclaringType.IsInstanceOfType(container) != true) return 0;
        return (ulong)playerId.GetValue(container);
    }

    /// <summary>
    /// A failed or invalid read leaves any earlier stored choice in place. The return is null
    /// unless a choice is stored for this exact id and container.
    /// </summary>
    internal string ForAttach(object container, ulong id)
    {
        try
        {
            if (id != 0 && SyncSession() && ReadMember(id) is { } model && ModelCatalog.ValidId(model)) peers.Accept(id, container, model);
        }
        catch (Exception exception)
        {
            Warn(exception);
        }
        return peers.Find(id, container);
    }

    private void ApplyMember(object container, Dictionary<string, string> data)
    {
        if (data == null || !data.TryGetValue(ModelCatalog.WireKey, out var model) || !ModelCatalog.ValidId(model) || !SyncSession()) return;
        var id = Id(container);
        if (id == 0 || Owner.IsRetiredContainer(container)) return;

        var current = peers.Find(id, container);
        // When the incoming value disagrees with the stored one, a valid live read from the
        // network wins over the event's dictionary.
        if (current != null && current != model && ReadMember(id) is { } live && ModelCatalog.ValidId(live)) model = live;
        // The avatar is refreshed only when Accept reports a change.
        if (peers.Accept(id, container, model)) Owner.RefreshSelection(container);
    }

    private void Update()
    {
        if (Owner == null || UnityEngine.Time.unscaledTime < nextUpdate) return;
        nextUpdate = UnityEngine.Time.unscaledTime + 1f;
        try
        {
            // The UI pass has its own try, so a failure there does not stop the sync below.
            if (UnityEngine.Time.unscaledTime >= nextUiRecovery)
            {
                nextUiRecovery = UnityEngine.Time.unscaledTime + 5f;
                if (uiManager != null && screenField != null)
                    foreach (var ui in UnityEngine.Resources.FindObjectsOfTypeAll(uiManager))
                        if (ui is UnityEngine.Component component && component.gameObject.scene.IsValid()) Mount(ui);
            }
        }
        catch (Exception exception)
        {
            Warn(exception);
        }

        try
        {
            if (!SyncSession()) return;
            Publish();
            foreach (var container in Owner.RemoteContainers)
            {
                var id = Id(container);
                // Null, invalid or unchanged reads are rejected by Accept, so only real changes
                // trigger a refresh.
                if (id != 0 && peers.Accept(id, container, ReadMember(id))) Owner.RefreshSelection(container);
            }
        }
        catch (Exception exception)
        {
            Warn(exception);
        }
    }

    internal void ResetSession()
    {
        currentNetwork = null;
        currentLobby = 0;
        published = null;
        nextPublish = 0;
        // Containers are retired before Clear, since they can no longer be enumerated afterwards.
        foreach (var container in peers.Containers) Owner?.RetireContainer(container);
        peers.Clear();
        CrouchSync.ResetSession();
        Owner?.ClearRemoteSession();
    }

    /// <summary>
    /// Returns false when the screen field is missing or does not hold a live GameObject.
    /// </summary>
    private bool Mount(object ui) => screenField?.GetValue(ui) is UnityEngine.GameObject root && root != null &&
        LobbyAvatarMenu.Mount(root, Owner);

    /// <summary>
    /// Only the type name of the innermost exception is passed on.
    /// </summary>
    private void Warn(Exception e) => Owner?.SelectionWarning(e.GetBaseException().GetType().Name);

    /// <summary>
    /// Each hook finds the instance through Plugin.Instance and routes exceptions to Warn, so
    /// nothing propagates into the hooked game method.
    /// </summary>
    internal static void AfterLobbyScreen(object __instance)
    {
        var sync = Plugin.Instance?.SelectionSync;
        try { sync?.Mount(__instance); }
        catch (Exception exception) { sync?.Warn(exception); }
    }

    internal static void AfterMemberData(object __instance,
        Dictionary<string, string> __0)
    {
        var sync = Plugin.Instance?.SelectionSync;
        try { sync?.ApplyMember(__instance, __0); }
        catch (Exception exception) { sync?.Warn(exception); }
    }

    internal static void AfterResetSession()
    {
        var sync = Plugin.Instance?.SelectionSync;
        try { sync?.ResetSession(); }
        catch (Exception exception) { sync?.Warn(exception); }
    }

    internal static void AfterPlayerRemove(ulong __0)
    {
        var plugin = Plugin.Instance;
        var sync = plugin?.SelectionSync;
        try
        {
            // A container is retired only if the id had a stored entry. RemoveRemoteMember runs
            // either way.
            if (sync?.peers.Remove(__0) is { } container) plugin.RetireContainer(container);
            plugin?.RemoveRemoteMember(__0);
        }
        catch (Exception exception) { sync?.Warn(exception); }
    }
}

/// <summary>
/// Holds one entry per player id: the container it was last accepted for and that model id. A new
/// container replaces the old one.
/// </summary>
internal sealed class PeerSelections
{
    private readonly Dictionary<ulong, (object Container, string Choice)> selections = new();
    /// <summary>
    /// Containers are compared by reference, so a new container for the same id reads null until
    /// accepted.
    /// </summary>
    internal string Find(ulong id, object container) =>
        selections.TryGetValue(id, out var item) && item.Container == container ? item.Choice : null;

    internal bool Accept(ulong id, object container, string choice)
    {
        // Example: the same container with the same model returns false. The same model with a new
        // container returns true and replaces the entry.
        if (id == 0 || container == null || !ModelCatalog.ValidId(choice) || Find(id, container) == choice) return false;
        selections[id] = (container, choice);
        return true;
    }

    internal IEnumerable<object> Containers { get { foreach (var item in selections.Values) yield return item.Container; } }

    internal object Remove(ulong id)
    {
        return selections.Remove(id, out var item) ? item.Container : null;
    }

    internal void Clear() => selections.Clear();
}
