/*
 * Sends the multiplayer mod's player packets with a hammer in the right hand. A visual-only copy
 * must then sit at the avatar's right palm with the middle finger curled, and both must go once an
 * empty item name arrives.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using WKMPMod.Data;
using WKPmxAvatar;
using Xunit;

public sealed class HeldItemTests : HostTest
{
    [Fact]
    public void ItemHeldThroughTheModSitsAtTheAvatarsPalmAndGoesWhenDropped()
    {
        PmxWriter.Humanoid(Path.Combine(folder, "Models", "avatar.pmx"));
        PmxWriter.HumanoidClips(Path.Combine(folder, "Motions"));
        // A hammer grip with the handle shape and every finger fully curled.
        File.WriteAllText(Path.Combine(folder, "item-grips.json"), "[{\"item\":\"Item_Hammer\",\"shape\":\"handle\",\"curls\":[1,1,1,1,1]}]");
        var host = Host.Start(folder, log.WriteLine);
        Host.Floor();
        var remote = host.Spawn(20);
        host.Tick(2);
        var rig = remote.PlayerObject.GetComponentInChildren<AvatarMotion>(true);
        Assert.True(rig.NativeReady, log.ToString());
        var finger = Bone(remote, "右中指２");
        // Builds a packet at the player's current place, upright, with the right hand holding the
        // item, then runs one frame.
        void Send(string item)
        {
            var data = new PlayerData { Position = remote.PlayerObject.transform.position, Rotation = Quaternion.identity, LeftHand = new HandData(), RightHand = new HandData { itemPrefabName = item } };
            remote.HandlePlayerData(ref data);
            host.Tick(1);
        }

        Send("Item_Hammer"); Send("Item_Hammer");
        var copy = GameObject.Find("WKPmx_HeldVisualOnly");
        Assert.NotNull(copy);
        var palm = rig.GetComponent<ContactSolver>().RightPalm;
        Assert.True(Vector3.Distance(copy.GetComponentInChildren<MeshRenderer>().transform.position, palm) < .15f);
        // The grip's curl shows as more than 30° on the middle finger's second joint.
        Assert.True(Quaternion.Angle(Quaternion.identity, finger.localRotation) > 30f);

        // An empty prefab name means an empty hand.
        Send(""); Send("");
        Assert.Null(GameObject.Find("WKPmx_HeldVisualOnly"));
        Assert.True(Quaternion.Angle(Quaternion.identity, finger.localRotation) < 1f);
    }
}
