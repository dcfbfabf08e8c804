/*
 * Finds face and club-logo image files by numeric id inside a graphics folder tree. Configure
 * installs shared static settings and clears the folder index and the per-id caches. The first
 * lookup builds the index: it is read from a JSON cache file whose stored root matches the current
 * root, or else produced by a bounded directory walk that is then written back. Folders listed in
 * the settings are placed ahead of the scanned ones. FacePath and ClubLogoPath probe each folder
 * with file-name patterns in order and remember every result, misses included.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FMDofProbe.Pipeline;

public static class Graphics
{
    /// <summary>
    /// Root overrides auto-detection, Faces and Logos are extra folders searched before scanned
    /// ones, and ClubUid replaces whatever id is passed to ClubLogoPath.
    /// </summary>
    public sealed class Settings
    {
        public bool Enabled = true;
        public List<string> Faces = new();
        public List<string> Logos = new();
        public string Root;
        public long? ClubUid;
    }

    private sealed class Index
    {
        public string Root;
        public List<string> Faces = new();
        public List<string> Logos = new();
    }

    /// <summary>
    /// Receives one summary line each time a scan runs; by default the message is discarded.
    /// </summary>
    public static System.Action<string> Log = _ => { };

    /// <summary>
    /// Case-insensitive; accepts names such as "face_123.png" or "123.jpg", and the logo pattern
    /// accepts "123_club.png", "123_logo.jpg" or "123.png".
    /// </summary>
    private static readonly Regex FaceRe = new(
        @"^(?:face_)?\d+\.(?:png|jpg)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LogoRe = new(
        @"^\d+(?:_club|_logo)?\.(?:png|jpg)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// MaxDepth stops descent four levels below the root, Peek caps the file names kept for
    /// classification, and MaxScan caps the entries read per directory, subfolders included.
    /// </summary>
    private const int MaxDepth = 4;
    private const int Peek = 200;
    private const int MaxScan = 2000;

    /// <summary>
    /// Map a trimmed id to its found path, or to null for a miss; entries last until Configure
    /// clears them.
    /// </summary>
    private static readonly Dictionary<string, string> _faceCache = new();
    private static readonly Dictionary<string, string> _logoCache = new();
    private static Index _index;
    private static Settings _settings = new();
    private static string _cachePath;

    /// <summary>
    /// Tries the FMDOF_GRAPHICS variable first, then a path under Documents, then one under the
    /// home folder's Library/Application Support, then a fixed /mnt path, and returns the first
    /// that exists, or null.
    /// </summary>
    public static string DefaultRoot()
    {
        var env = System.Environment.GetEnvironmentVariable("FMDOF_GRAPHICS");
        if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return env;
        var cands = new List<string>();
        try
        {
            var docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            if (!string.IsNullOrEmpty(docs))
                cands.Add(Path.Combine(docs, "Sports Interactive", "Football Manager 26", "graphics"));
            var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
                cands.Add(Path.Combine(home, "Library", "Application Support",
                    "Sports Interactive", "Football Manager 26", "graphics"));
        } catch { }
        cands.Add("/mnt/c/Users/melnotix/Documents/Sports Interactive/Football Manager 26/graphics");
        return cands.FirstOrDefault(Directory.Exists);
    }

    public static void Configure(Settings settings, string cachePath)
    {
        // Clearing the index and both caches makes the next lookup rebuild everything with the new
        // settings.
        _settings = settings ?? new Settings();
        _cachePath = cachePath;
        _index = null;
        _faceCache.Clear();
        _logoCache.Clear();
    }

    /// <summary>
    /// Returns the path unchanged if it exists; otherwise tries the other OS form, e.g. "C:\g\x"
    /// becomes "/mnt/c/g/x" and "/mnt/d/x" becomes "D:\x". If neither form exists, the input comes
    /// back as is.
    /// </summary>
    private static string Native(string p)
    {
        if (string.IsNullOrEmpty(p)) return p;
        if (Directory.Exists(p)) return p;
        var m = Regex.Match(p, @"^([A-Za-z]):[\\/](.*)$");
        if (m.Success)
        {
            var n = "/mnt/" + m.Groups[1].Value.ToLowerInvariant() + "/" +
                    m.Groups[2].Value.Replace('\\', '/');
            if (Directory.Exists(n)) return n;
        }
        m = Regex.Match(p, @"^/mnt/([a-z])/(.*)$");
        if (m.Success)
        {
            var w = m.Groups[1].Value.ToUpperInvariant() + ":\\" +
                    m.Groups[2].Value.Replace('/', '\\');
            if (Directory.Exists(w)) return w;
        }
        return p;
    }

    private static string GraphicsRoot()
    {
        if (!_settings.Enabled) return null;
        if (!string.IsNullOrEmpty(_settings.Root))
        {
            var r = Native(_settings.Root);
            return Directory.Exists(r) ? r : null;
        }
        return DefaultRoot();
    }

    /// <summary>
    /// A folder name containing "face" or "portrait" wins regardless of contents. Logos need a
    /// LogoRe match plus a name hint. Faces found by content need both a FaceRe match and a "face_"
    /// file. Only the peeked names are seen.
    /// </summary>
    private static string Classify(List<string> names, string dirname)
    {
        var dn = dirname.ToLowerInvariant();
        var imgs = names.Where(n => n.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase) ||
            n.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (dn.Contains("face") || dn.Contains("portrait")) return "faces";
        if (imgs.Any(n => LogoRe.IsMatch(n)) && (dn.Contains("logo") || dn.Contains("club") || dn.Contains("normal")))
            return "logos";
        if (imgs.Any(n => FaceRe.IsMatch(n)) && imgs.Any(n => n.StartsWith("face_", System.StringComparison.OrdinalIgnoreCase)))
            return "faces";
        return null;
    }

    private static Index Scan(string root)
    {
        var i = new Index { Root = root };
        var stack = new Stack<(string dir, int depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (dir, depth) = stack.Pop();
            var names = new List<string>();
            var subs = new List<string>();
            try
            {
                int count = 0;
                foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                {
                    if (++count > MaxScan) break;
                    if ((info.Attributes & FileAttributes.Directory) != 0) subs.Add(info.FullName);
                    else if (names.Count < Peek && !info.Name.StartsWith(".")) names.Add(info.Name);
                }
            }
            catch (System.Exception) { continue; }

            // Trailing separators are trimmed so a root given as "x/" still yields "x" as its
            // name.
            var kind = Classify(names, Path.GetFileName(dir.TrimEnd('/', '\\')));
            // A classified folder is recorded and not descended further; only unclassified folders
            // within depth push their subfolders.
            if (kind == "faces") i.Faces.Add(dir);
            else if (kind == "logos") i.Logos.Add(dir);
            else if (depth < MaxDepth)
                foreach (var s in subs) stack.Push((s, depth + 1));
        }
        // Order decides which folder Find returns first. Faces put "iconface" paths last; logos
        // put "normal" paths first, then paths without the variant words, each tier ordered by its
        // lower-cased path.
        i.Faces = i.Faces.OrderBy(p => p.ToLowerInvariant().Contains("iconface") ? 1 : 0)
            .ThenBy(p => p.ToLowerInvariant(), System.StringComparer.Ordinal).ToList();
        i.Logos = i.Logos.OrderBy(p => p.ToLowerInvariant().Contains("normal") ? 0 : 1)
            .ThenBy(p => new[] { "default", "fantasy", "retro", "alternative", "small" }
                .Any(k => p.ToLowerInvariant().Contains(k)) ? 1 : 0)
            .ThenBy(p => p.ToLowerInvariant(), System.StringComparer.Ordinal).ToList();
        return i;
    }

    private static Index GetIndex()
    {
        if (_index != null) return _index;
        var root = GraphicsRoot();
        Index idx = null;

        // A cache file is reused only when its stored root equals the current root exactly.
        if (root != null && _cachePath != null && File.Exists(_cachePath))
        {
            // Unreadable JSON, or missing "faces" or "logos" keys, throw here; idx stays null and
            // a fresh scan runs.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_cachePath));
                var e = doc.RootElement;
                if (e.TryGetProperty("root", out var cr) && cr.GetString() == root)
                {
                    idx = new Index
                    {
                        Root = root,
                        Faces = e.GetProperty("faces").EnumerateArray().Select(x => x.GetString()).ToList(),
                        Logos = e.GetProperty("logos").EnumerateArray().Select(x => x.GetString()).ToList()
                    };
                }
            }
            catch (System.Exception) { idx = null; }
        }

        if (idx == null)
        {
            // With no root an empty index is still stored in _index, so lookups return null until
            // Configure is called again.
            idx = root != null ? Scan(root) : new Index();
            Log($"graphics: scanned {root ?? "(no packs)"}: {idx.Faces.Count} face " +
                $"folders, {idx.Logos.Count} logo folders");
            if (_cachePath != null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_cachePath));
                    File.WriteAllText(_cachePath, JsonSerializer.Serialize(new
                    {
                        root, faces = idx.Faces, logos = idx.Logos
                    }, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch (System.Exception) { }
            }
        }

        // Extra folders are applied after loading and are never written to the cache file; ones
        // that don't exist are dropped.
        idx.Faces = _settings.Faces.Select(Native).Where(Directory.Exists).Concat(idx.Faces).ToList();
        idx.Logos = _settings.Logos.Select(Native).Where(Directory.Exists).Concat(idx.Logos).ToList();
        _index = idx;
        return idx;
    }

    private static readonly string[] FacePatterns = { "face_{0}.png", "{0}.png", "face_{0}.jpg", "{0}.jpg" };
    private static readonly string[] LogoPatterns = { "{0}_club.png", "{0}.png", "{0}_club.jpg", "{0}_logo.png", "{0}.jpg" };

    /// <summary>
    /// For uid "42" with the face patterns, each folder is tried for face_42.png, 42.png,
    /// face_42.jpg and 42.jpg before moving to the next folder.
    /// </summary>
    private static string Find(Dictionary<string, string> cache, IEnumerable<string> dirs,
        string uid, string[] patterns)
    {
        if (string.IsNullOrEmpty(uid)) return null;
        uid = uid.Trim();
        // Ids with any non-digit character are rejected without touching the cache.
        if (!uid.All(char.IsDigit)) return null;
        if (cache.TryGetValue(uid, out var hit)) return hit;
        string found = null;
        foreach (var d in dirs)
        {
            foreach (var pat in patterns)
            {
                var file = Path.Combine(d, string.Format(pat, uid));
                if (File.Exists(file)) { found = file; break; }
            }
            if (found != null) break;
        }
        // Misses are cached too, so files added later stay unseen until Configure.
        cache[uid] = found;
        return found;
    }

    public static string FacePath(string uid)
    {
        if (!_settings.Enabled) return null;
        // Any exception from building the index or probing files turns into a null result.
        try { return Find(_faceCache, GetIndex().Faces, uid, FacePatterns); }
        catch (System.Exception) { return null; }
    }

    public static string ClubLogoPath(string uid)
    {
        if (!_settings.Enabled) return null;
        // A configured club id overrides the caller's id, so every call looks up the same logo.
        if (_settings.ClubUid.HasValue) uid = _settings.ClubUid.Value.ToString();
        try { return Find(_logoCache, GetIndex().Logos, uid, LogoPatterns); }
        catch (System.Exception) { return null; }
    }

    /// <summary>
    /// Builds the index if needed; root is null when no graphics folder was found.
    /// </summary>
    public static (string root, int faces, int logos) Status()
    {
        var idx = GetIndex();
        return (idx.Root, idx.Faces.Count, idx.Logos.Count);
    }
}
