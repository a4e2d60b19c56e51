using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WKPmxAvatar;

/// <summary>
/// Replaces the local first-person hand sprites that the game shows while a hand holds something.
/// Each &lt;sprite name&gt;.png in the Held folder stands in for the game sprite of that name; the
/// replacement keeps the original pivot and world size and is shaded by the hand brightness.
/// Restore puts every original sprite and colour back.
/// </summary>
public sealed class HeldHandSkin : IDisposable
{
    private static readonly string[] HandRendererFields = { "handSprite", "handForegroundSprite" };
    private readonly Dictionary<string, Texture2D> textures = new(StringComparer.Ordinal);
    private readonly Dictionary<Sprite, Sprite> replacements = new();
    private readonly Dictionary<SpriteRenderer, (Sprite Sprite, Color Color)> originals = new();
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
                Sprite source = originals.TryGetValue(r, out var saved) && shown == Replacement(saved.Sprite) ? saved.Sprite : shown;
                Sprite replacement = Replacement(source);
                if (replacement == null) continue;
                if (!originals.ContainsKey(r) || saved.Sprite != source) originals[r] = (source, r.color);
                r.sprite = replacement;
                r.color = new Color(brightness, brightness, brightness, originals[r].Color.a);
                seen.Add(r);
            }
        foreach (var r in new List<SpriteRenderer>(originals.Keys)) if (!seen.Contains(r)) Restore(r);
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
        var saved = originals[r]; originals.Remove(r);
        if (r != null && replacements.TryGetValue(saved.Sprite, out Sprite replacement) && r.sprite == replacement) { r.sprite = saved.Sprite; r.color = saved.Color; }
    }

    public void Restore() { foreach (var r in new List<SpriteRenderer>(originals.Keys)) Restore(r); }

    public void Dispose()
    {
        Restore();
        for (int i = owned.Count - 1; i >= 0; i--) if (owned[i]) { if (Application.isPlaying) UnityEngine.Object.Destroy(owned[i]); else UnityEngine.Object.DestroyImmediate(owned[i]); }
        owned.Clear(); textures.Clear(); replacements.Clear();
    }
}
