/*
 * Runs the plug-in in the host against remote players built from the test humanoid. It checks
 * attachment at start, crouch received as extra player data, the body-grab trigger fitted to the
 * avatar, motion states on the ground and in the air, and teleports. The assembly attribute below
 * runs the tests one at a time, since each one drives the engine and resets it on disposal.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using WKPmxAvatar;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class StartTests : HostTest
{
    [Fact]
    public void StartAttachesTheModelToASpawnedRemotePlayer()
    {
        PmxWriter.Humanoid(Path.Combine(folder, "Models", "avatar.pmx"));
        var host = Host.Start(folder, log.WriteLine);
        host.Join(1, 10);
        host.Tick(2);
        var remote = host.Spawn(20);
        host.Tick(5);

        // The start log must report the install on RPContainer.Initialize and the attached model.
        Assert.Contains("WKPMX remote-model: installed RPContainer.Initialize.", log.ToString());
        Assert.Contains("PMX attached", log.ToString());
        var rig = remote.PlayerObject.GetComponentInChildren<AvatarMotion>(true);
        Assert.NotNull(rig);
        Assert.Contains(remote.PlayerObject.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.transform.IsChildOf(rig.transform));
        // Starting writes the settings file into the plug-in folder.
        Assert.True(File.Exists(Path.Combine(folder, "local.whiteknuckle.pmxavatar.cfg")));
    }
}

public sealed class CrouchSyncTests : HostTest
{
    [Fact]
    public void ReceivedCrouchBendsTheAvatarUntilItExpires()
    {
        PmxWriter.Humanoid(Path.Combine(folder, "Models", "avatar.pmx"));
        var host = Host.Start(folder, _ => { });
        var remote = host.Spawn(20);
        var rig = remote.PlayerObject.GetComponentInChildren<AvatarMotion>(true);
        // The crouch arrives as an entry in a string map, where "1" means crouched.
        remote.HandleExtraPlayerData(new System.Collections.Generic.Dictionary<string, string> { ["wkpmx.crouched"] = "1" });
        host.Tick(30);
        Assert.True(rig.CrouchWeight > .5f);

        // Moves the engine clock on by 26 in one step; thirty more frames must then bring the
        // weight under .01, since the crouch received earlier has run out.
        Engine.Tick(26f);
        host.Tick(30);
        Assert.True(rig.CrouchWeight < .01f);
    }
}

public sealed class BodyGrabTests : HostTest
{
    [Fact]
    public void BodyGrabTriggerFitsTheAvatarAndIsRestoredWhenTheSettingTurnsOff()
    {
        PmxWriter.Humanoid(Path.Combine(folder, "Models", "avatar.pmx"));
        var host = Host.Start(folder, _ => { });
        var remote = host.Spawn(20);
        var trigger = remote.PlayerObject.GetComponents<CapsuleCollider>().Single(c => c.isTrigger);
        // The trigger's own centre, height and radius, taken before the plug-in fits it.
        var (center, height, radius) = (trigger.center, trigger.height, trigger.radius);
        host.Tick(5);

        // span is the head bone's height above the mean of the two ankles. The fitted height must
        // lie between span and 1.2 × span and differ from the original to 3 decimals.
        float span = Bone(remote, "頭").position.y - (Bone(remote, "左足首").position.y + Bone(remote, "右足首").position.y) * .5f;
        Assert.InRange(trigger.height, span, span * 1.2f);
        Assert.NotEqual(height, trigger.height, 3);

        host.Plugin.Config.Bind("Interaction", "AlignBodyGrab", true).Value = false;
        host.Tick(1);
        // Turning AlignBodyGrab off gives back all three values exactly.
        Assert.Equal((center, height, radius), (trigger.center, trigger.height, trigger.radius));
    }
}

public sealed class MotionTests : HostTest
{
    /// <summary>
    /// Without clips the rig reports the plain state names; with the native clips its state names
    /// start with "Remote original:".
    /// </summary>
    [Theory]
    [InlineData(false, "Walking", "Falling")]
    [InlineData(true, "Remote original: Ground", "Remote original: Falling")]
    public void RemotePlayerWalkingOverTheFloorGroundsTheAvatarAndSwingsItsThigh(bool nativeClips, string walking, string falling)
    {
        PmxWriter.Humanoid(Path.Combine(folder, "Models", "avatar.pmx"));
        if (nativeClips) PmxWriter.HumanoidClips(Path.Combine(folder, "Motions"));
        var host = Host.Start(folder, _ => { });
        var floor = Host.Floor();
        var remote = host.Spawn(20);
        var rig = remote.PlayerObject.GetComponentInChildren<AvatarMotion>(true);
        var thigh = Bone(remote, "左足");
        // Thirty frames at 1.6 a second along z settle the walk before the thigh's reference
        // rotation is taken.
        host.Walk(remote, new Vector3(0f, 0f, 1.6f), 30);
        var first = thigh.localRotation;
        float swing = 0f;
        for (int frame = 0; frame < 60; frame++)
        {
            host.Walk(remote, new Vector3(0f, 0f, 1.6f), 1);
            // The swing is the widest angle from that reference over the next 60 frames.
            swing = Mathf.Max(swing, Quaternion.Angle(first, thigh.localRotation));
        }
        Assert.StartsWith(walking, rig.CurrentState);
        Assert.True(swing > 10f, "thigh swung " + swing + "°");

        // Layer 2 lies outside GroundLayerMask's default.
        floor.gameObject.layer = 2;
        host.Walk(remote, new Vector3(0f, 0f, 1.6f), 30);
        Assert.StartsWith(falling, rig.CurrentState);
    }

    [Fact]
    public void TeleportShowsTheNewNativePoseWithoutFadingBackToTheOldOne()
    {
        PmxWriter.Humanoid(Path.Combine(folder, "Models", "avatar.pmx"));
        PmxWriter.HumanoidClips(Path.Combine(folder, "Motions"));
        var host = Host.Start(folder, _ => { });
        Host.Floor();
        var remote = host.Spawn(20);
        var thigh = Bone(remote, "左足");
        var rest = thigh.localRotation;
        host.Walk(remote, new Vector3(0f, 0f, 1.6f), 30);
        // Walks until the thigh is more than 10° off rest, for at most 60 frames, so the teleport
        // lands mid-stride.
        for (int frame = 0; frame < 60 && Quaternion.Angle(rest, thigh.localRotation) < 10f; frame++) host.Walk(remote, new Vector3(0f, 0f, 1.6f), 1);
        var striding = thigh.localRotation;

        // One frame's step of 10 units is a teleport.
        host.Walk(remote, new Vector3(10f / Time.deltaTime, 0f, 0f), 1);
        var landed = thigh.localRotation;
        host.Tick(1);
        // The new pose must differ from the stride by more than 5°, and the next frame must stay
        // within 1° of it rather than blend back.
        Assert.True(Quaternion.Angle(striding, landed) > 5f);
        Assert.True(Quaternion.Angle(landed, thigh.localRotation) < 1f, "moved " + Quaternion.Angle(landed, thigh.localRotation) + "° back toward the stride");
    }
}
