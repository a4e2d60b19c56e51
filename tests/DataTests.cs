/*
 * Checks the plug-in's embedded data. The two grip files must parse, and a hair chain built from
 * the embedded physics profile must fall under gravity and keep clear of the head collider while
 * the remote player sways and turns.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using WKPmxAvatar;
using Xunit;

public sealed class DataTests : HostTest
{
    /// <summary>
    /// Reads a resource embedded in the plug-in's assembly as text, looked up by its full manifest
    /// name.
    /// </summary>
    static string Resource(string name)
    {
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(name);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void GripFilesLoadThroughTheirParsers()
    {
        Assert.NotNull(AuthoredGripLayer.Load(Resource("WKPmxAvatar.AuthoredGrips.json")));
        Assert.NotNull(AuthoredAssemblyGrips.Load(Resource("WKPmxAvatar.AuthoredAssemblyGrips.json")));
    }

    [Fact]
    public void HairChainOfTheProfileRigSagsUnderGravityAndStaysOutsideTheHead()
    {
        // The profile holds parallel arrays: bone i takes Names[i], Parents[i] as its parent
        // index, and Rest[i] as x, y, z.
        var profile = JObject.Parse(Resource("WKPmxAvatar.PhysicsProfile.json"));
        var names = profile["Names"].ToObject<string[]>();
        var parents = profile["Parents"].ToObject<int[]>();
        var rest = profile["Rest"].ToObject<float[][]>();
        PmxWriter.Write(Path.Combine(folder, "Models", "avatar.pmx"), names.Select((n, i) =>
            new PmxWriter.Bone { Name = n, X = rest[i][0], Y = rest[i][1], Z = rest[i][2], Parent = parents[i] }).ToArray());
        var host = Host.Start(folder, _ => { });
        var remote = host.Spawn(20);
        var tip = Bone(remote, "後髪3");
        var head = Bone(remote, "頭");
        // The tip's height above the head at spawn; after 60 frames it must be more than .01
        // lower.
        float before = tip.position.y - head.position.y;
        host.Tick(60);

        Assert.True(tip.position.y - head.position.y < before - .01f);

        // The head collider (bone 頭, A (0,-1,0), B (0,2,0), radius 2) keeps the hair out while the player sways and spins.
        var hair = new[] { Bone(remote, "後髪2"), tip };
        // Dividing head-space points by the length of 後髪1's offset puts them in the collider's
        // units. gap keeps the smallest clearance seen.
        float scale = Bone(remote, "後髪1").localPosition.magnitude, gap = float.MaxValue;
        for (int frame = 0; frame < 120; frame++)
        {
            // The player sways ±.3 sideways and turns 12° of yaw a frame, so 120 frames make four
            // full turns.
            remote.PlayerObject.transform.SetPositionAndRotation(new Vector3(Mathf.Sin(frame * .2f) * .3f, 0, 0), Quaternion.Euler(0, frame * 12f, 0));
            host.Tick(1);
            foreach (var point in hair)
            {
                var local = head.InverseTransformPoint(point.position) / scale;
                // Clearance from the capsule: clamp y to the segment, take the distance, subtract
                // the radius. Local (0,3,0) gives 1 − 2 = −1, which is inside.
                gap = Mathf.Min(gap, (local - new Vector3(0, Mathf.Clamp(local.y, -1, 2), 0)).magnitude - 2f);
            }
        }
        Assert.True(gap > .1f, "hair reached " + gap + " from the head collider");
    }
}
