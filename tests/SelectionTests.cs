/*
 * Checks how a remote player's avatar is chosen. A peer's published model id in lobby member data
 * picks it and switches it when the id changes. A per-player override in the config file beats the
 * configured model, and the lobby menu's Apply stores the chosen id and publishes it.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WKPmxAvatar;
using Xunit;

public sealed class SelectionTests : HostTest
{
    /// <summary>
    /// Each model gets a single material named after it, so the worn material's name tells which
    /// model is on.
    /// </summary>
    string Model(string name)
    {
        string path = Path.Combine(folder, "Models", name + ".pmx");
        PmxWriter.Humanoid(path, null, new[] { new PmxWriter.Material { Name = name } });
        return path;
    }

    /// <summary>
    /// Single throws unless exactly one skinned renderer sits under an AvatarMotion, so an old
    /// avatar left after a switch fails the test.
    /// </summary>
    static string Worn(WKMPMod.RemotePlayers.RPContainer remote) =>
        remote.PlayerObject.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.GetComponentInParent<AvatarMotion>() != null).sharedMaterials[0].name;

    [Fact]
    public void PeersChoiceOverLobbyMemberDataPicksAndSwitchesItsAvatar()
    {
        string alpha = Model("alpha"), beta = Model("beta");
        var host = Host.Start(folder, log.WriteLine);
        var lobby = host.Join(1, 10);
        // The peer's choice is set before it spawns, so the first avatar built must already be
        // beta.
        lobby.SetMemberData(20, ModelCatalog.WireKey, ModelCatalog.Identify(beta));
        var remote = host.Spawn(20);
        host.Tick(2);
        Assert.Equal("beta", Worn(remote));

        lobby.SetMemberData(20, ModelCatalog.WireKey, ModelCatalog.Identify(alpha));
        // The switch is given 90 frames.
        host.Tick(90);
        Assert.Equal("alpha", Worn(remote));
        // The local choice (the default multiplayer model here) is published for the peers.
        Assert.Equal(ModelCatalog.Original, lobby.GetMemberData(10, ModelCatalog.WireKey));
    }

    [Fact]
    public void PlayerOverrideWinsOverTheConfiguredModel()
    {
        Model("avatar"); Model("beta");
        // Maps player 30 to beta; player 20 has no entry and gets avatar.pmx.
        File.WriteAllText(Path.Combine(folder, "local.whiteknuckle.pmxavatar.cfg"), "[Model]\nPlayerOverrides = 30=Models/beta.pmx\n");
        var host = Host.Start(folder, log.WriteLine);
        var plain = host.Spawn(20);
        var overridden = host.Spawn(30);
        host.Tick(2);
        Assert.Equal("avatar", Worn(plain));
        Assert.Equal("beta", Worn(overridden));
    }
}

public sealed class LobbyMenuTests : HostTest
{
    [Fact]
    public void LobbyMenuMountsOnTheLobbyScreenAndAppliesAndPublishesTheChosenAvatar()
    {
        string beta = Path.Combine(folder, "Models", "beta.pmx");
        PmxWriter.Humanoid(beta);
        var host = Host.Start(folder, log.WriteLine);
        var lobby = host.Join(1, 10);
        var ui = new GameObject("UI").AddComponent<WKMPMod.UI.UI_Manager>();
        ui.CreateLobbyScreen();
        var pane = Object.FindObjectOfType<UI_LerpOpen>();
        pane.Show();
        host.Tick(1);
        // Presses the one active button with that name; Single fails if none or several are
        // active.
        void Click(string name) => Object.FindObjectsOfType<UnityEngine.UI.Button>().Single(b => b.name == name && b.gameObject.activeInHierarchy).onClick.Invoke();

        string id = ModelCatalog.Identify(beta);
        Click("OpenAvatarPicker");
        Click("Model_" + id);
        Click("Apply");

        // Apply writes the id to the PersonalAvatarId setting and publishes it under member 10.
        Assert.Equal(id, host.Plugin.Config.Bind("Model", "PersonalAvatarId", "").Value);
        Assert.Equal(id, lobby.GetMemberData(10, ModelCatalog.WireKey));
    }
}
