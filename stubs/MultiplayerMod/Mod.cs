// Stand-in for the multiplayer mod (WKMultiPlayerMod): its BepInEx plugin, the lobby UI manager,
// remote player containers and their manager, the session core, the local player sender and the
// Steam lobby transport. Plain stand-in of the mod, not the mod: there is no network; the lobby's
// member data is kept in memory, and the host asks the manager to spawn or remove remote players,
// which calls the same methods that the plug-in hooks.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using WKMPMod.Data;
using WKMPMod.Util;

namespace WKMPMod
{
    [BepInPlugin("daldavia.MultiPlayerMod", "WKMultiPlayerMod", "1.8.7.2")]
    public class MPMain : BaseUnityPlugin { }
}

namespace WKMPMod.NetWork
{
    public class MPSteamworks
    {
        static MPSteamworks _instance;
        readonly Dictionary<(ulong, string), string> members = new Dictionary<(ulong, string), string>();
        public static MPSteamworks Instance => _instance;
        public static ulong UserSteamId { get; private set; }
        public bool IsInLobby { get; private set; }
        public ulong LobbyId { get; private set; }

        /// <summary>Creates the transport and joins the lobby as the given local user.</summary>
        public static MPSteamworks Join(ulong lobby, ulong user)
        {
            UserSteamId = user;
            return _instance = new MPSteamworks { IsInLobby = true, LobbyId = lobby };
        }

        public string GetMemberData(ulong member, string key) => members.TryGetValue((member, key), out var value) ? value : "";
        public void SetMemberData(string key, string value) => SetMemberData(UserSteamId, key, value);
        /// <summary>What a peer's client publishes arrives here.</summary>
        public void SetMemberData(ulong member, string key, string value) => members[(member, key)] = value;
    }
}

namespace WKMPMod.UI
{
    public class UI_Manager : MonoBehaviour
    {
        GameObject _mpScreen;

        public void CreateLobbyScreen()
        {
            _mpScreen = new GameObject("MP Screen", typeof(RectTransform));
            var pane = new GameObject("Lobby Pane", typeof(RectTransform), typeof(CanvasGroup));
            pane.transform.SetParent(_mpScreen.transform, false);
            var open = pane.AddComponent<UI_LerpOpen>();
            open.group = pane.GetComponent<CanvasGroup>();
        }
    }
}

namespace WKMPMod.RemotePlayers
{
    public class RemoteHand : MonoBehaviour
    {
        public byte handType;
        GameObject _item;
        string _itemPrefabName;

        /// <summary>
        /// The pick-up and drop step: the hand holds a plain item of the named prefab (a small box
        /// mesh, as the game's item carries), replaced when the name changes and gone when it is empty.
        /// </summary>
        public void HandleHandData(HandData data)
        {
            string name = data?.itemPrefabName ?? "";
            if (name == (_itemPrefabName ?? "")) return;
            if (_item != null) Destroy(_item);
            _item = null; _itemPrefabName = name;
            if (name.Length == 0) return;
            var mesh = new Mesh { name = name, vertices = Enumerable.Range(0, 8).Select(c => new Vector3((c & 1) * .05f, (c >> 1 & 1) * .05f, (c >> 2) * .3f)).ToArray() };
            mesh.RecalculateBounds();
            _item = new GameObject(name + "(Clone)", typeof(MeshFilter), typeof(MeshRenderer));
            _item.GetComponent<MeshFilter>().sharedMesh = mesh;
            _item.transform.SetParent(transform, false);
        }
    }

    public class RPContainer
    {
        public GameObject PlayerObject { get; private set; }
        public ulong PlayerId { get; }
        public RPContainer(ulong id) { PlayerId = id; }

        public bool Initialize(GameObject prefab, Transform parent)
        {
            PlayerObject = Object.Instantiate(prefab, parent, false);
            PlayerObject.SetActive(true);
            return true;
        }

        /// <summary>Applies a received pose to the remote player, as the mod does.</summary>
        public void HandlePlayerData(ref PlayerData data)
        {
            if (PlayerObject == null) return;
            PlayerObject.transform.SetPositionAndRotation(data.Position, data.Rotation);
            foreach (var hand in PlayerObject.GetComponentsInChildren<RemoteHand>(true)) hand.HandleHandData(hand.handType == 0 ? data.LeftHand : data.RightHand);
        }
        public bool ApplyMemberData(Dictionary<string, string> data) => data != null;
        public void HandleExtraPlayerData(Dictionary<string, string> data) { }
    }

    public class RPManager
    {
        public readonly Dictionary<ulong, RPContainer> Players = new Dictionary<ulong, RPContainer>();
        GameObject prefab;

        /// <summary>A remote player: a body mesh, the body grab trigger and two hands, inactive as a template.</summary>
        GameObject Prefab()
        {
            if (prefab != null) return prefab;
            prefab = new GameObject("RemotePlayer");
            prefab.SetActive(false);
            prefab.AddComponent<CapsuleCollider>().isTrigger = true;
            var body = new GameObject("Body", typeof(MeshFilter), typeof(MeshRenderer));
            body.transform.SetParent(prefab.transform, false);
            for (byte side = 0; side < 2; side++)
            {
                var hand = new GameObject(side == 0 ? "LeftHand" : "RightHand");
                hand.transform.SetParent(prefab.transform, false);
                hand.transform.localPosition = new Vector3(side == 0 ? -.3f : .3f, 0f, .4f);
                hand.AddComponent<RemoteHand>().handType = side;
            }
            return prefab;
        }

        public RPContainer PlayerAdd(ulong id)
        {
            var container = new RPContainer(id);
            Players[id] = container;
            container.Initialize(Prefab(), null);
            return container;
        }

        public void PlayerRemove(ulong id)
        {
            if (!Players.TryGetValue(id, out var container)) return;
            Players.Remove(id);
            if (container.PlayerObject != null) Object.Destroy(container.PlayerObject);
        }
    }
}

namespace WKMPMod.Core
{
    public class MPCore
    {
        public readonly RemotePlayers.RPManager Players = new RemotePlayers.RPManager();
        public void ResetStateVariables() { foreach (var id in new List<ulong>(Players.Players.Keys)) Players.PlayerRemove(id); }
    }
}

namespace WKMPMod.Components
{
    public class LocalPlayer : MonoBehaviour
    {
        TickTimer _minUpdateFrequencyTimer = new TickTimer(1f);
        public Dictionary<string, string> BuildExtraPlayerData() => new Dictionary<string, string>();
        void TrySendLocalPlayerData() { if (_minUpdateFrequencyTimer.TryTick()) BuildExtraPlayerData(); }
    }
}
