using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>Test base: a fresh plug-in folder and log per test, removed with every engine object afterwards.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string folder = Path.Combine(Path.GetTempPath(), "wkpmx-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter log = new StringWriter();
    /// <summary>A 1×1 white PNG.</summary>
    protected static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGP4DwQACfsD/fteaysAAAAASUVORK5CYII=");

    /// <summary>The bone or other transform of that name under the remote player.</summary>
    protected static Transform Bone(WKMPMod.RemotePlayers.RPContainer remote, string name) =>
        remote.PlayerObject.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

    public void Dispose()
    {
        Engine.Reset();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
