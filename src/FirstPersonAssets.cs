/*
 * Loads one PNG per pose from a folder, keeping each texture together with a horizontally flipped
 * copy, and draws two paw sprites in code. Replace swaps a given sprite for one cut from the pose
 * texture, keeping the original's pivot and sizing it to the original's world size times a scale.
 * Results are cached by pose, sprite instance, mirroring and scale. Every texture and sprite
 * created here goes into one owned list that Dispose destroys, and the constructor disposes on any
 * failure before rethrowing. A map from made sprites back to their originals lets callers detect
 * or undo a replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WKPmxAvatar;

/// <summary>Material-independent First-Person replacement assets; the vanilla paw atlas is never modified.</summary>
public sealed class FirstPersonAssets : IDisposable
{
    /// <summary>
    /// Each name is also a file name, pose + ".png", and a missing file makes the constructor
    /// throw.
    /// </summary>
    public static readonly string[] Poses = { "normal", "open", "grab", "crouch", "sprint" };
    /// <summary>Names every pose sprite made here, so other hand skins can tell this custom art by name.</summary>
    public const string PoseSpritePrefix = "GalravanFP/";
    private readonly Dictionary<string, Texture2D> textures = new();
    private readonly Dictionary<string, Sprite> sprites = new();
    private readonly Dictionary<Sprite, Sprite> originals = new();
    private readonly List<UnityEngine.Object> owned = new();
    private readonly Sprite pawOpen, pawGrip;

    public FirstPersonAssets(string folder)
    {
        try
        {
            foreach (string pose in Poses)
            {
                // The 16 MiB cap is checked before any decoding.
                byte[] data = File.ReadAllBytes(Path.Combine(folder, pose + ".png")); if (data.Length > 16 * 1024 * 1024) throw new InvalidDataException("Hand texture size cap");
                // The texture is tracked before decoding, so a failure still destroys it.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false); owned.Add(t);
                // LoadImage resizes the 2×2 placeholder; images wider or taller than 2048 are
                // rejected.
                if (!ImageConversion.LoadImage(t, data) || t.width > 2048 || t.height > 2048) throw new InvalidDataException("Hand PNG invalid");
                t.name = "GalravanHand_" + pose; t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear; textures[pose] = t;
                var m = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false); owned.Add(m);
                var src = t.GetPixels32();
                var dst = new Color32[src.Length];
                for (int y = 0; y < t.height; y++)
                    for (int x = 0; x < t.width; x++)
                        dst[y * t.width + x] = src[y * t.width + t.width - 1 - x];
                m.SetPixels32(dst);
                m.Apply(); m.wrapMode = TextureWrapMode.Clamp; m.filterMode = FilterMode.Bilinear; textures[pose + "-mirror"] = m;
            }
            pawOpen = MakePaw(false); pawGrip = MakePaw(true);
        }
        catch { Dispose(); throw; }
    }
    /// <summary>Returns a transient sprite using the original pivot, density, and shared mesh, so paw overlay transforms are unchanged.</summary>
    public Sprite Replace(string pose, Sprite original, bool mirrored, float scale)
    {
        // A null sprite or an unknown pose returns the input unchanged.
        if (original == null || !textures.TryGetValue(pose + (mirrored ? "-mirror" : ""), out Texture2D replacement)) return original;
        // A sprite made here is returned as is, so a replacement is never replaced again.
        if (IsHand(original)) return original;
        if (!float.IsFinite(scale)) scale = .85f;
        scale = Mathf.Clamp(scale, .55f, 1.15f);
        // Scale snaps to 1/40 steps to keep cache keys few; 0.913 becomes 37/40 = 0.925.
        scale = Mathf.Round(scale * 40f) / 40f;
        string key = pose + ":" + original.GetInstanceID() + ":" + mirrored + ":" + scale;
        if (sprites.TryGetValue(key, out Sprite cached)) return cached;
        // Past 512 cached sprites, the original is returned instead.
        if (sprites.Count >= 512) return original;
        Rect r = original.rect;
        Vector2 pivot = new(original.pivot.x / r.width, original.pivot.y / r.height);
        // The larger ratio makes the replacement fit inside the original's world size times scale;
        // a 256 px original at 100 ppu is 2.56 units, so a 512 px replacement at scale 1 gets ppu
        // 200.
        float ppu = Mathf.Max(replacement.width / (r.width / original.pixelsPerUnit * scale), replacement.height / (r.height / original.pixelsPerUnit * scale));
        cached = Sprite.Create(replacement, new Rect(0, 0, replacement.width, replacement.height), pivot, ppu, 0, SpriteMeshType.FullRect);
        cached.name = PoseSpritePrefix + pose; owned.Add(cached); sprites[key] = cached; originals[cached] = original;
        return cached;
    }
    public bool IsHand(Sprite s) => s != null && originals.ContainsKey(s);
    public Sprite Original(Sprite s) => s != null && originals.TryGetValue(s, out Sprite original) ? original : s;
    public bool IsPaw(Sprite s) => s != null && (s == pawOpen || s == pawGrip);
    public Sprite Paw(bool gripping) => gripping ? pawGrip : pawOpen;
    /// <summary>
    /// Draws a 128×128 white paw whose alpha is coverage of the toe and pad ellipses, with ppu
    /// equal to size so the sprite is one unit wide.
    /// </summary>
    private Sprite MakePaw(bool filled)
    {
        const int size = 128; var pixels = new Color32[size * size];
        bool ellipse(float x, float y, float cx, float cy, float rx, float ry)
        {
            float dx = (x - cx) / rx, dy = (y - cy) / ry; return dx * dx + dy * dy <= 1f;
        }
        bool mainPad(float x, float y)
        {
            return ellipse(x, y, 64f, 53f, 22f, 23f) || ellipse(x, y, 44f, 34f, 20f, 18f)
                || ellipse(x, y, 84f, 34f, 20f, 18f) || ellipse(x, y, 64f, 36f, 28f, 15f);
        }
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            const int S = 4; int inside = 0;
            for (int sy = 0; sy < S; sy++) for (int sx = 0; sx < S; sx++)
            {
                float fx = x + (sx + .5f) / S, fy = y + (sy + .5f) / S;
                bool toes = ellipse(fx, fy, 25f, 80f, 11f, 15f) || ellipse(fx, fy, 49f, 96f, 11f, 16f)
                    || ellipse(fx, fy, 79f, 96f, 11f, 16f) || ellipse(fx, fy, 103f, 80f, 11f, 15);
                // For the unfilled paw, points inside a copy of the pad shrunk to 0.73 about
                // (64,43) are cut out, leaving a ring.
                bool pad = mainPad(fx, fy); if (!filled && mainPad((fx - 64f) / .73f + 64f, (fy - 43f) / .73f + 43f)) pad = false; if (toes || pad) inside++;
            }
            // Alpha uses 4×4 supersampling; 8 of 16 subsamples inside gives 127.
            pixels[y * size + x] = new((byte)255, (byte)255, (byte)255, (byte)(255 * inside / (S * S)));
        }
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); owned.Add(texture);
        texture.SetPixels32(pixels); texture.Apply(); texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
        var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), size, 0, SpriteMeshType.FullRect);
        owned.Add(sprite); sprite.name = filled ? "GalravanPaw/held" : "GalravanPaw/ready";
        return sprite;
    }
    public void Dispose()
    {
        // Objects are freed newest first; Destroy is used in play mode and DestroyImmediate
        // otherwise.
        for (int i = owned.Count - 1; i >= 0; i--) if (owned[i]) { if (Application.isPlaying) UnityEngine.Object.Destroy(owned[i]); else UnityEngine.Object.DestroyImmediate(owned[i]); }
        owned.Clear(); sprites.Clear(); textures.Clear(); originals.Clear();
    }
}
