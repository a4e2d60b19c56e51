using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WKPmxAvatar;

/// <summary>
/// Replaces the local first-person hand sprites that the game shows while a hand holds something.
/// Each &lt;sprite name&gt;.png in the Held folder stands in for the game sprite of that name; the
/// replacement keeps the original pivot and world size. Every renderer showing custom art (these
/// replacements and the pose sprites of FirstPersonAssets) shows the game's colour times the hand
/// brightness; Restore puts every original sprite and the game's colour back.
/// </summary>
public sealed class HeldHandSkin : IDisposable
{
    private static readonly string[] HandRendererFields = { "handSprite", "handForegroundSprite" };
    private readonly Dictionary<string, Texture2D> textures = new(StringComparer.Ordinal);
    private readonly Dictionary<Sprite, Sprite> replacements = new();
    private readonly Dictionary<SpriteRenderer, Sprite> originals = new();
    private readonly Dictionary<SpriteRenderer, (Color Game, Color Shown)> colours = new();
    private readonly List<UnityEngine.Object> owned = new();

    public HeldHandSkin(string folder)
    {
        try
        {
            foreach (string path in Directory.GetFiles(folder, "*.png"))
            {
                byte[] data = File.ReadAllBytes(path); if (data.Length > 16 * 1024 * 1024) throw new InvalidDataException("Held texture size cap");
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false); owned.Add(t);
                if (!ImageConversion.LoadImage(t, data) || t.width > 2048 || t.height > 2048) throw new InvalidDataException("Held PNG invalid: " + Path.GetFileName(path));
                t.name = "GalravanHeld_" + Path.GetFileNameWithoutExtension(path); t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
                textures[Path.GetFileNameWithoutExtension(path)] = t;
            }
            if (textures.Count == 0) throw new FileNotFoundException("No held hand PNG in " + folder);
        }
        catch { Dispose(); throw; }
    }

    public string Status => "held " + textures.Count + " sprites";

    public void Sync(IEnumerable<object> hands, float brightness)
    {
        brightness = float.IsFinite(brightness) ? Mathf.Clamp01(brightness) : .7f;
        var seen = new HashSet<SpriteRenderer>();
        foreach (object hand in hands)
            foreach (string field in HandRendererFields)
            {
                if (hand.GetType().GetField(field)?.GetValue(hand) is not SpriteRenderer r || r == null) continue;
                Sprite shown = r.sprite;
                Sprite source = originals.TryGetValue(r, out Sprite saved) && shown == Replacement(saved) ? saved : shown;
                Sprite replacement = Replacement(source);
                if (replacement != null) { originals[r] = source; r.sprite = replacement; }
                else if (shown == null || !shown.name.StartsWith(FirstPersonAssets.PoseSpritePrefix, StringComparison.Ordinal)) continue;
                // A colour other than the one shown last was set by the game: it becomes the game's colour.
                Color game = colours.TryGetValue(r, out var colour) && r.color == colour.Shown ? colour.Game : r.color;
                r.color = new Color(game.r * brightness, game.g * brightness, game.b * brightness, game.a);
                colours[r] = (game, r.color);
                seen.Add(r);
            }
        foreach (var r in new List<SpriteRenderer>(colours.Keys)) if (!seen.Contains(r)) Restore(r);
    }

    private Sprite Replacement(Sprite original)
    {
        if (original == null) return null;
        if (replacements.TryGetValue(original, out Sprite cached)) return cached;
        if (!textures.TryGetValue(original.name, out Texture2D t)) return null;
        Rect r = original.rect;
        Vector2 pivot = new(original.pivot.x / r.width, original.pivot.y / r.height);
        // The larger density fits the image inside the original's world size.
        float ppu = Mathf.Max(t.width / (r.width / original.pixelsPerUnit), t.height / (r.height / original.pixelsPerUnit));
        cached = Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, ppu, 0, SpriteMeshType.FullRect);
        cached.name = "GalravanHeld/" + original.name; owned.Add(cached); replacements[original] = cached;
        return cached;
    }

    private void Restore(SpriteRenderer r)
    {
        var colour = colours[r]; colours.Remove(r);
        bool held = originals.TryGetValue(r, out Sprite saved); originals.Remove(r);
        if (r == null) return;
        if (held && r.sprite == Replacement(saved)) r.sprite = saved;
        if (r.color == colour.Shown) r.color = colour.Game;
    }

    public void Restore() { foreach (var r in new List<SpriteRenderer>(colours.Keys)) Restore(r); }

    public void Dispose()
    {
        Restore();
        for (int i = owned.Count - 1; i >= 0; i--) if (owned[i]) { if (Application.isPlaying) UnityEngine.Object.Destroy(owned[i]); else UnityEngine.Object.DestroyImmediate(owned[i]); }
        owned.Clear(); textures.Clear(); replacements.Clear();
    }
}
