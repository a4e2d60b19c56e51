/*
 * Loads per-item grip settings from a JSON array into a case-insensitive table and looks them up
 * by item name. Loading is all-or-nothing: any size, count or field violation empties the table
 * and reports a single warning, leaving callers on the generic grip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
namespace WKPmxAvatar
{
    [Serializable]
    public sealed class ItemGripProfile
    {
        public string item; public string shape;
        /// <summary>
        /// Load requires five curls in 0..1, four fingers then the thumb; a meshAnchor, if given,
        /// needs three values within ±0.5.
        /// </summary>
        public float[] curls; public float[] meshAnchor;
        /// <summary>
        /// Load accepts maxDimension in 0.03..1 and edge in 0..0.48.
        /// </summary>
        public float maxDimension = .2f, edge = .3f;
    }
    public static class ItemGripProfiles
    {
        static readonly Dictionary<string, ItemGripProfile> profiles = new Dictionary<string, ItemGripProfile>(StringComparer.OrdinalIgnoreCase);
        public static int Count => profiles.Count;
        public static void Load(string file, Action<string> warning)
        {
            profiles.Clear();
            try
            {
                // Files over 256 KiB and arrays over 256 entries are rejected before anything is
                // stored.
                if (new FileInfo(file).Length > 262144) throw new InvalidDataException("Grip profile size cap");
                var items = JsonConvert.DeserializeObject<ItemGripProfile[]>(File.ReadAllText(file));
                if (items == null || items.Length > 256) throw new InvalidDataException("Grip profile count");
                foreach (var p in items)
                {
                    // A name repeated with any casing fails the whole load, and a null array
                    // element throws and is caught the same way.
                    if (string.IsNullOrWhiteSpace(p.item) || profiles.ContainsKey(p.item) || p.curls == null || p.curls.Length != 5 || !float.IsFinite(p.maxDimension) || p.maxDimension < .03f || p.maxDimension > 1 || !float.IsFinite(p.edge) || p.edge < 0 || p.edge > .48f || (p.shape != "pinch" && p.shape != "syringe" && p.shape != "cylinder" && p.shape != "handle")) throw new InvalidDataException("Invalid grip profile");
                    if (p.meshAnchor != null)
                    {
                        if (p.meshAnchor.Length != 3) throw new InvalidDataException("Invalid mesh grip anchor");
                        foreach (float value in p.meshAnchor)
                            if (!float.IsFinite(value) || Math.Abs(value) > .5f) throw new InvalidDataException("Invalid mesh grip anchor");
                    }
                    foreach (float c in p.curls) if (!float.IsFinite(c) || c < 0 || c > 1) throw new InvalidDataException("Invalid finger curl");
                    profiles.Add(p.item, p);
                }
            }
            catch (Exception e) { profiles.Clear(); warning?.Invoke("Item grip profiles unavailable; generic grip retained: " + e.Message); }
        }
        public static ItemGripProfile Find(string item)
        {
            if (item == null) return null;
            // Strips the suffix Unity adds to instantiated copies, so clones match their prefab's
            // profile.
            item = item.Replace("(Clone)", "").Trim();
            return profiles.TryGetValue(item, out var value) ? value : null;
        }
        public static string Name(Component hand, GameObject item)
        {
            // Reads a private field of the hand component by reflection; if it is absent or empty,
            // the item's object name is used.
            string local = hand?.GetType().GetField("_itemPrefabName", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(hand) as string;
            return string.IsNullOrEmpty(local) ? item?.name : local;
        }
    }
}
