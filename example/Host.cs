// The host's part and no more: what BepInEx's chainloader and Unity do to start the plug-in,
// done against the stand-ins. Used by Program and by the tests.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using WKMPMod.Core;
using WKMPMod.Data;
using WKMPMod.NetWork;
using WKMPMod.RemotePlayers;
using WKPmxAvatar;

public sealed class Host
{
    public Plugin Plugin { get; private set; }
    public MPCore Core { get; } = new MPCore();

    /// <summary>Loads the game and the mod, registers both plug-ins from the folder and runs Awake.</summary>
    public static Host Start(string folder, Action<string> log)
    {
        folder = Path.GetFullPath(folder);
        BepInEx.Logging.Logger.Listeners += (source, level, data) => log("[" + level + " : " + source.SourceName + "] " + data);
        Paths.ConfigPath = folder;
        // The game's assembly is loaded before any plug-in, as in the game process.
        typeof(ENT_Player).Assembly.GetName();
        new GameObject("WKMultiPlayerMod").AddComponent<WKMPMod.MPMain>();
        var metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = Path.Combine(folder, "WKPmxAvatar.dll") };
        var host = new Host();
        host.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return host;
    }

    /// <summary>Joins an in-memory lobby as the local user.</summary>
    public MPSteamworks Join(ulong lobby, ulong user) => MPSteamworks.Join(lobby, user);

    /// <summary>The mod spawns a remote player; its Initialize is what the plug-in hooks.</summary>
    public RPContainer Spawn(ulong id) => Core.Players.PlayerAdd(id);

    public void Tick(int frames) { for (int i = 0; i < frames; i++) Engine.Tick(); }

    /// <summary>
    /// The level's floor, a box collider on the given layer, under a remote player at height 0: its
    /// top lies at the feet, 1.125 below the player's root (the plug-in's FeetOffset default).
    /// </summary>
    public static BoxCollider Floor(int layer = 0)
    {
        var floor = new GameObject("Floor", typeof(BoxCollider)) { layer = layer };
        floor.transform.position = new Vector3(0f, -1.625f, 0f);
        var box = floor.GetComponent<BoxCollider>();
        box.size = new Vector3(500f, 1f, 500f);
        return box;
    }

    /// <summary>The mod receives one pose a frame for a remote player moving at the given velocity, facing its way.</summary>
    public void Walk(RPContainer remote, Vector3 velocity, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            var data = new PlayerData { playId = remote.PlayerId, Position = remote.PlayerObject.transform.position + velocity * Time.deltaTime, Rotation = Quaternion.LookRotation(velocity) };
            remote.HandlePlayerData(ref data);
            Tick(1);
        }
    }
}
