// Stand-in for the multiplayer mod's shared assembly (WKMultiPlayerMod.Shared): the player data
// packet and the tick timer. Plain stand-in, not the mod: the members the plug-in reads and the
// remote player's pose that the mod applies.
namespace WKMPMod.Data
{
    /// <summary>One hand's state; itemPrefabName names the held item's prefab, empty when the hand holds none.</summary>
    public class HandData { public int interactState; public string itemPrefabName = ""; }

    public struct PlayerData
    {
        public ulong playId;
        public UnityEngine.Vector3 Position;
        public UnityEngine.Quaternion Rotation;
        public HandData LeftHand, RightHand;
        public bool IsTeleport;
    }
}

namespace WKMPMod.Util
{
    public class TickTimer
    {
        readonly float interval; float elapsed;
        public TickTimer(float interval) { this.interval = interval; }
        public void Advance(float seconds) => elapsed += seconds;
        public bool TryTick() { if (elapsed < interval) return false; elapsed = 0f; return true; }
    }
}
