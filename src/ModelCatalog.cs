/*
 * Catalogs PMX model files by the SHA-256 of their contents, so copies at different paths share
 * one entry. Scan walks a folder tree within fixed limits, adds an optional configured file,
 * hashes each file and orders the entries with the built-in default first. Find and ForPath map
 * ids or paths back to entries, and Resolve picks the local file used for a remote player's chosen
 * model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
namespace WKPmxAvatar
{
    public sealed class ModelEntry
    {
        public string Id { get; } public string Name { get; } public string Path { get; }
        public ModelEntry(string id, string name, string path) { Id = id; Name = name; Path = path; }
    }
    public sealed class ModelCatalog
    {
        public const string Original = "original";
        public const string WireKey = "wkpmx.avatar.v1";
        readonly Dictionary<string, ModelEntry> byId = new Dictionary<string, ModelEntry>(StringComparer.Ordinal);
        public IReadOnlyList<ModelEntry> Entries { get; private set; } = Array.Empty<ModelEntry>();
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Accepts the default id or the exact form Identify returns: the "pmx:" prefix plus 64
        /// lowercase hex digits, 68 characters in all.
        /// </summary>
        public static bool ValidId(string id)
        {
            if (id == Original) return true;
            if (id == null || id.Length != 68 || !id.StartsWith("pmx:", StringComparison.Ordinal)) return false;
            for (int i = 4; i < id.Length; i++) if ((id[i] < '0' || id[i] > '9') && (id[i] < 'a' || id[i] > 'f')) return false;
            return true;
        }
        public static string Identify(string file)
        {
            using (SHA256 hash = SHA256.Create()) using (FileStream stream = File.OpenRead(file))
            return "pmx:" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        public ModelEntry Find(string id) => id != null && byId.TryGetValue(id, out var value) ? value : null;
        /// <summary>
        /// Two name fragments map to a fixed label; other names are used only when they are
        /// nonblank printable ASCII, and otherwise a numbered label is used. Scan passes the
        /// current entry count, so with the default present the first custom model gets 1.
        /// </summary>
        public static string DisplayName(string file, int index)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (name.Contains("洛茜") || name.Contains("洛西")) return "Rossi";
            if (name.All(c => c >= ' ' && c <= '~') && !string.IsNullOrWhiteSpace(name)) return name;
            return "Custom model " + index;
        }
        public ModelEntry ForPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.GetFullPath(path);
            // A path match avoids rehashing; a moved or renamed copy still resolves through its
            // content hash.
            ModelEntry found = Entries.FirstOrDefault(e => e.Path != null && string.Equals(e.Path, full, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
            if (!File.Exists(full)) return null;
            return Find(Identify(full));
        }
        public void Scan(string root, string configuredFile)
        {
            byId.Clear(); Warnings.Clear();
            byId.Add(Original, new ModelEntry(Original, "Default multiplayer model", null));
            var files = new List<string>();
            if (Directory.Exists(root))
            {
                // A depth-first walk with an explicit stack; reparse points are skipped so links
                // cannot loop or lead outside the tree.
                var pending = new Stack<string>(); pending.Push(Path.GetFullPath(root));
                int folders = 0;
                // Stops at 64 files or 512 popped folders; folders left over raise the limit
                // warning, and an unreadable folder only adds a warning.
                while (pending.Count > 0 && files.Count < 64 && folders++ < 512)
                {
                    string folder = pending.Pop();
                    try
                    {
                        foreach (string file in Directory.EnumerateFiles(folder))
                        {
                            if (files.Count >= 64) break;
                            if (!string.Equals(Path.GetExtension(file), ".pmx", StringComparison.OrdinalIgnoreCase)) continue;
                            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                            files.Add(file);
                        }
                        foreach (string child in Directory.EnumerateDirectories(folder))
                            if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                    }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warnings.Add("A model folder could not be read. Check local permissions."); }
                }
                if (pending.Count > 0) Warnings.Add("Scan limit: 64 PMX files and 512 folders.");
            }
            // The configured file is added even from outside root, unless the same full path was
            // already found.
            if (!string.IsNullOrEmpty(configuredFile) && File.Exists(configuredFile) && !files.Any(p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(configuredFile), StringComparison.OrdinalIgnoreCase))) files.Add(configuredFile);
            // Sorting by path makes the choice deterministic when identical files share a hash:
            // the first path wins.
            foreach (string file in files.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (new FileInfo(file).Length > 512L * 1024 * 1024) { Warnings.Add("A PMX file exceeds the 512 MB limit."); continue; }
                    string id = Identify(file);
                    if (!byId.ContainsKey(id)) byId.Add(id, new ModelEntry(id, DisplayName(file, byId.Count), Path.GetFullPath(file)));
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Warnings.Add("A PMX file could not be read. Check local permissions."); }
            }
            Entries = byId.Values.OrderBy(e => e.Id == Original ? 0 : 1).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// A manual override wins; the default id yields null, and an unknown id returns fallback.
        /// </summary>
        public string Resolve(string remoteId, string fallback, string manualOverride)
        {
            if (!string.IsNullOrWhiteSpace(manualOverride)) return manualOverride;
            if (remoteId == Original) return null;
            return Find(remoteId)?.Path ?? fallback;
        }
    }
}
