/*
 * Checks the first-person hands. They swap to the custom sprites from Hands and Hands/Held, and
 * while custom art shows the game's tint is multiplied by the Brightness setting. Sprite and tint
 * go back when the game shows art of its own or the hands are switched off.
 */
using System;
using System.IO;
using UnityEngine;
using WKPmxAvatar;
using Xunit;

public sealed class FirstPersonTests : HostTest
{
    /// <summary>
    /// Only the name ties this sprite to the game's art; its size and pixels play no part.
    /// </summary>
    static Sprite GameSprite(string name)
    {
        var sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
        sprite.name = name;
        return sprite;
    }

    [Fact]
    public void HandBrightnessMultipliesTheGameTintOfCustomArtAndGivesItBack()
    {
        Directory.CreateDirectory(Path.Combine(folder, "Hands", "Held"));
        // Writes a one-pixel image for each pose, plus a held-item image named after the game's
        // flashlight sprite.
        foreach (var pose in FirstPersonAssets.Poses) File.WriteAllBytes(Path.Combine(folder, "Hands", pose + ".png"), Png);
        File.WriteAllBytes(Path.Combine(folder, "Hands", "Held", "held_flashlight.png"), Png);
        var host = Host.Start(folder, _ => { });
        // The Rossi profile gate is passed here, in the tests alone.
        FirstPersonSkin.Current.HandsEnabled = () => true;
        host.Plugin.Config.Bind("FirstPerson", "Brightness", .7f).Value = .5f;
        var renderer = new GameObject("Hand", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        var hand = new ENT_Player.Hand { id = 0, handSprite = renderer };
        hand.handPoses.Add(new ENT_Player.HandPose { id = "normal", sprite = GameSprite("hand_normal") });
        ENT_Player.playerObject = new GameObject("Player").AddComponent<ENT_Player>();
        ENT_Player.playerObject.hands.Add(hand);
        var tint = new Color(.8f, .6f, .4f, .9f);
        // Tint times the .5 brightness in RGB, with alpha kept: .8, .6, .4 become .4, .3, .2.
        var dimmed = new Color(.4f, .3f, .2f, .9f);
        renderer.color = tint;

        renderer.sprite = hand.GetPoseSprite("normal");
        host.Tick(2);
        Assert.StartsWith("GalravanFP/", renderer.sprite.name);
        Assert.Equal(dimmed, renderer.color);

        renderer.sprite = GameSprite("held_flashlight");
        host.Tick(2);
        Assert.StartsWith("GalravanHeld/", renderer.sprite.name);
        Assert.Equal(dimmed, renderer.color);

        // The item is dropped: the game shows a sprite of its own.
        renderer.sprite = GameSprite("hand_empty");
        host.Tick(1);
        // hand_empty has no custom art, so the plain game tint returns.
        Assert.Equal(tint, renderer.color);

        renderer.sprite = hand.GetPoseSprite("normal");
        host.Tick(1);
        Assert.Equal(dimmed, renderer.color);
        FirstPersonSkin.Current.HandsEnabled = () => false;
        host.Tick(1);
        // With the hands off, the game's own sprite and tint come back.
        Assert.Equal("hand_normal", renderer.sprite.name);
        Assert.Equal(tint, renderer.color);
    }
}
