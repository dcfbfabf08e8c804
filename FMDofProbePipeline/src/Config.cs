/*
 * Reads the program's YAML settings files into typed objects or plain string-keyed maps. Root
 * parses a file and hands back its first document's root mapping, Get looks up one key in it, and
 * Dbl and Text turn the scalar found there into a number or text. Each loader is independent: it
 * checks File.Exists first and returns its defaults when the file is missing, and it parses the
 * file again on every call. Only LoadChat catches parse failures and routes them to Log; the other
 * loaders let YamlDotNet exceptions reach the caller.
 */
using System.Globalization;
using YamlDotNet.RepresentationModel;

namespace FMDofProbe.Pipeline;

public static class Config
{
    // ----- generic loading -----
    private static YamlMappingNode? Root(string path)
    {
        using var sr = new StreamReader(path);
        var ys = new YamlStream();
        ys.Load(sr);
        // An empty file, or a root that is a list or a scalar, gives null, which every later Get
        // turns into "key absent".
        return ys.Documents.Count == 0 ? null : ys.Documents[0].RootNode as YamlMappingNode;
    }

    /// <summary>
    /// A null map returns null rather than throwing, so lookups can be chained through sections
    /// that may not exist.
    /// </summary>
    private static YamlNode? Get(YamlMappingNode? map, string key) =>
        map != null && map.Children.TryGetValue(new YamlScalarNode(key), out var v) ? v : null;

    private static double? Dbl(YamlNode? n)
    {
        if (n is not YamlScalarNode s || s.Value == null) return null;
        // Underscores are stripped so "1_000" reads as 1000, and the invariant culture makes "1.5"
        // parse the same under every locale; text that is not a number gives null.
        return double.TryParse(s.Value.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : (double?)null;
    }

    /// <summary>
    /// Mappings and sequences give null here, so a key holding a block where text was expected is
    /// treated as missing.
    /// </summary>
    private static string? Text(YamlNode? n) => (n as YamlScalarNode)?.Value;

    /// <summary>
    /// A YAML file as a plain tree: nested mappings become string-keyed dictionaries, lists become
    /// lists, scalars typed by their YAML form.
    /// </summary>
    public static Dictionary<string, object?> LoadTree(string path)
    {
        if (!File.Exists(path)) return new Dictionary<string, object?>(StringComparer.Ordinal);
        // A file whose root is not a mapping also comes back as an empty dictionary.
        return ToObject(Root(path)) as Dictionary<string, object?>
               ?? new Dictionary<string, object?>(StringComparer.Ordinal);
    }

    public static object? ToObject(YamlNode? n) => n switch
    {
        YamlMappingNode m => ((Func<Dictionary<string, object?>>)(() =>
        {
            var d = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Keys that are not scalars are skipped, since the tree only has string keys.
            foreach (var kv in m.Children) { var k = Text(kv.Key); if (k != null) d[k] = ToObject(kv.Value); }
            return d;
        }))(),
        YamlSequenceNode s => s.Select(ToObject).ToList(),
        YamlScalarNode sc => ((Func<object?>)(() =>
        {
            if (sc.Value == null) return null;
            if (sc.Style is YamlDotNet.Core.ScalarStyle.SingleQuoted or YamlDotNet.Core.ScalarStyle.DoubleQuoted)
                return sc.Value;                       // a quoted scalar is a string, whatever its text
            var v = sc.Value;
            if (v is "true" or "True") return true;
            if (v is "false" or "False") return false;
            // An empty plain scalar stays "", while null and ~ become null.
            if (v is "null" or "~" or "") return v == "" ? "" : null;
            // Numbers come back as double even when written as integers, so "3" is 3.0; text that
            // does not parse, such as "abc", stays a string.
            var nv = Dbl(sc);
            return nv.HasValue ? (object)nv.Value : v;
        }))(),
        _ => null
    };

    // ----- profiles.yml -----
    public static Dictionary<string, Scoring.Profile> LoadProfiles(string path)
    {
        var profiles = new Dictionary<string, Scoring.Profile>(StringComparer.Ordinal);
        if (!File.Exists(path)) return profiles;
        var body = Get(Root(path), "profiles") as YamlMappingNode;
        if (body == null) return profiles;

        foreach (var kv in body.Children)
        {
            var name = Text(kv.Key);
            // An entry whose value is not a mapping is skipped without a warning.
            if (name == null || kv.Value is not YamlMappingNode pm) continue;
            var p = new Scoring.Profile
            {
                Name = name,
                Label = Text(Get(pm, "label")),
                Position = Text(Get(pm, "position")),
                MinMinutes = Dbl(Get(pm, "min_minutes")) ?? 0,
                MaxAge = Dbl(Get(pm, "max_age")),
            };
            if (Get(pm, "metrics") is YamlMappingNode mm)
                foreach (var m in mm.Children)
                {
                    var mk = Text(m.Key);
                    var v = Dbl(m.Value);
                    // Metric weights that are not numeric are dropped silently rather than stored
                    // as zero.
                    if (mk != null && v != null) p.Metrics[mk] = v.Value;
                }
            if (Get(pm, "lower_is_better") is YamlSequenceNode ls)
                foreach (var n in ls) { var s = Text(n); if (s != null) p.LowerIsBetter.Add(s); }
            // `active: false` (or no/off) retires a profile without deleting it.
            // Any other value, including absence, leaves it on.
            var act = Text(Get(pm, "active"))?.Trim().ToLowerInvariant();
            if (act is "false" or "no" or "off") p.Active = false;

            profiles[name] = p;
        }
        return profiles;
    }

    // ----- league_profiles.yml ------------------------------------------------------------------
    /// <summary>
    /// The per-division multipliers applied to a raw rating. <c>_default</c> holds the file's
    /// <c>default</c> (1.0 if absent), <c>_free_agent</c> the file's <c>free_agent</c> (the default if absent).
    /// </summary>
    public static Dictionary<string, double> LoadDivisions(string path)
    {
        // _default is seeded before the existence check so it is present even without a file;
        // _free_agent is only added once a file is read.
        var div = new Dictionary<string, double>(StringComparer.Ordinal) { ["_default"] = 1.0 };
        if (!File.Exists(path)) return div;   // a missing file is "weight everything 1.0", not an error

        var body = Root(path);
        // This must come before the free_agent line, which falls back to it: with default 0.8 and
        // no free_agent, _free_agent is 0.8.
        div["_default"] = Dbl(Get(body, "default")) ?? 1.0;
        div["_free_agent"] = Dbl(Get(body, "free_agent")) ?? div["_default"];
        if (Get(body, "divisions") is YamlMappingNode muls)
            foreach (var kv in muls.Children)
            {
                // Division names are trimmed and lowercased, so " Premier League" is stored as
                // "premier league" and callers must look names up in lowercase.
                var k = Text(kv.Key)?.Trim().ToLowerInvariant();
                if (k == null) continue;
                var v = Dbl(kv.Value);
                if (v != null) div[k] = v.Value;
            }
        return div;
    }

    // ----- transfer_windows.yml -------------------------------------------------------------------
    public sealed class Window
    {
        public string Name;
        /// <summary>
        /// Months and days are kept exactly as parsed; nothing checks their range.
        /// </summary>
        public int OpenM, OpenD, CloseM, CloseD;   // the mapping is 1-BASED (Jan=1)
    }

    /// <summary>
    /// The windows per nation, in the order the file lists them, and the file's <c>default</c> nation,
    /// which gets the built-in windows if the file lists none for it (or doesn't exist).
    /// </summary>
    public static (string Default, Dictionary<string, List<Window>> Windows) LoadWindows(string path)
    {
        // The same fallback list instance is handed to every nation that receives it.
        var fallback = new List<Window>
        {
            new() { Name = "winter", OpenM = 1, OpenD = 1,  CloseM = 2, CloseD = 2 },
            new() { Name = "summer", OpenM = 6, OpenD = 16, CloseM = 9, CloseD = 1 },
        };
        var windows = new Dictionary<string, List<Window>>(StringComparer.Ordinal);
        // With no file, only ENG is defined, and it is the default.
        if (!File.Exists(path)) { windows["ENG"] = fallback; return ("ENG", windows); }

        var root = Root(path);
        // The default nation is uppercased to match the uppercased nation keys below.
        var def = (Text(Get(root, "default")) ?? "ENG").Trim().ToUpperInvariant();
        if (Get(root, "windows") is YamlMappingNode body)
            foreach (var kv in body.Children)
            {
                var nation = Text(kv.Key)?.Trim().ToUpperInvariant();
                if (nation == null || kv.Value is not YamlSequenceNode list) continue;
                var wins = new List<Window>();
                foreach (var n in list.Children)
                {
                    if (n is not YamlMappingNode w) continue;
                    var name = Text(Get(w, "name"));
                    var opens = Text(Get(w, "opens"));   // "M-D"
                    var closes = Text(Get(w, "closes"));
                    if (name == null || opens == null || closes == null) continue;
                    // "6-16" splits into "6" and "16"; an entry whose opens or closes value does
                    // not split into two integers is skipped.
                    var o = opens.Split('-'); var c = closes.Split('-');
                    if (o.Length == 2 && c.Length == 2
                        && int.TryParse(o[0], out var om) && int.TryParse(o[1], out var od)
                        && int.TryParse(c[0], out var cm) && int.TryParse(c[1], out var cd))
                        wins.Add(new Window { Name = name, OpenM = om, OpenD = od, CloseM = cm, CloseD = cd });
                }
                // A nation with no valid windows is not stored, so WindowsFor sends it to the
                // default nation.
                if (wins.Count > 0) windows[nation] = wins;
            }
        // This guarantees that windows[def] exists, which WindowsFor relies on.
        if (!windows.ContainsKey(def)) windows[def] = fallback;
        return (def, windows);
    }

    /// <summary>The windows for a club of this nation; a nation the file doesn't list gets the
    /// default nation's windows.</summary>
    public static List<Window> WindowsFor(string path, string nation)
    {
        var (def, windows) = LoadWindows(path);
        // A null nation becomes "" and falls through to the default. Input is uppercased but not
        // trimmed, so "eng" matches ENG while " eng" does not.
        var n = (nation ?? "").ToUpperInvariant();
        return windows.TryGetValue(n, out var w) ? w : windows[def];
    }

    // ----- development.yml -------------------------------------------------------------------
    public static Development LoadDevelopment(string path)
    {
        var d = new Development();
        if (!File.Exists(path)) return d;
        var root = Root(path);
        // peak_age keys keep their case and are compared ordinally against position tokens in
        // Development.Window.
        if (Get(root, "peak_age") is YamlMappingNode pa)
            foreach (var kv in pa.Children)
            {
                var k = Text(kv.Key); var v = Dbl(kv.Value);
                if (k != null && v != null) d.PeakAge[k] = v.Value;
            }
        // These defaults match the field initialisers in Development, so a file without these keys
        // changes nothing.
        d.DefaultPeak = Dbl(Get(root, "default_peak")) ?? 26.0;
        d.DeclineGrace = Dbl(Get(root, "decline_grace")) ?? 1.0;
        return d;
    }

    // ----- philosophy.yml --------------------------------------------------------------------
    /// <summary>The club's stated recruitment philosophy as a free-form map of texts and lists.</summary>
    public static Dictionary<string, object?> LoadPhilosophy(string path)
    {
        var p = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!File.Exists(path)) return p;
        var body = Get(Root(path), "philosophy") as YamlMappingNode;
        if (body == null) return p;
        foreach (var kv in body.Children)
        {
            var k = Text(kv.Key);
            if (k == null) continue;
            // Blank scalars and empty lists are left out, so a key exists only when it has
            // content; values are not trimmed.
            if (kv.Value is YamlScalarNode s && !string.IsNullOrWhiteSpace(s.Value)) p[k] = s.Value;
            else if (kv.Value is YamlSequenceNode ls)
            {
                // Blank list items are removed before the count check, so a list holding only
                // blanks is dropped.
                var items = ls.Select(Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
                if (items.Count > 0) p[k] = items;
            }
        }
        return p;
    }

    // ----- chat.yml --------------------------------------------------------------------------
    // Omitted or unloadable settings leave the defaults.
    public static ChatSettings LoadChat(string path)
    {
        var st = new ChatSettings();
        if (!File.Exists(path)) return st;
        // Declared outside the try so the local Setting can read it; it is set before any Setting call.
        YamlMappingNode? body = null;
        try
        {
            body = Get(Root(path), "chat") as YamlMappingNode;
            if (body == null) return st;
            // Setting gives null for blank values, so ?? keeps the default; keys without ?? are
            // set to null when absent.
            st.Provider = Setting("provider") ?? st.Provider;
            st.Model = Setting("model") ?? st.Model;
            st.ApiKey = Setting("api_key");
            st.BaseUrl = Setting("base_url") ?? st.BaseUrl;
            st.Token = Setting("token");
            st.ClaudePath = Setting("claude_path");
            st.OpenAiBaseUrl = Setting("openai_base_url");
            st.OpenAiModel = Setting("openai_model");
            st.OpenAiKey = Setting("openai_key");
            // The cast truncates, so 4096.9 becomes 4096.
            if (Dbl(Get(body, "max_tokens")) is { } mx) st.MaxTokens = (int)mx;
            if (Dbl(Get(body, "timeout_seconds")) is { } to) st.TimeoutSeconds = to;
            if (Setting("usage_log") is { } ul)
                st.UsageLog = ul.ToLowerInvariant() is "true" or "yes" or "on" or "1";
        }
        catch (Exception e) { Log($"chat.yml: {e.Message}"); }
        return st;

        string? Setting(string k)
        {
            var v = Text(Get(body, k));
            // Values are trimmed, and whitespace-only values count as unset.
            return string.IsNullOrWhiteSpace(v) ? null : v!.Trim();
        }
    }

    // ----- graphics.yml ----------------------------------------------------------------------
    /// <summary>Read the <c>graphics:</c> block of the settings file.</summary>
    public static Graphics.Settings LoadGraphics(string path)
    {
        var g = new Graphics.Settings();
        if (!File.Exists(path)) return g;
        var root = Root(path);

        // The block may sit under a `graphics:` key; a bare file (root IS the block) is accepted too.
        var body = (Get(root, "graphics") as YamlMappingNode) ?? root;
        // Null here means the file's root was not a mapping at all.
        if (body == null) return g;

        var e = Text(Get(body, "enabled"));
        // The enabled key can only switch graphics off; any other value leaves the default
        // untouched.
        if (e != null) { var t = e.Trim().ToLowerInvariant(); if (t is "false" or "no" or "off") g.Enabled = false; }
        g.Root = Text(Get(body, "root"));
        // Blank entries are removed, so an empty string never reaches the face or logo lists.
        if (Get(body, "faces") is YamlSequenceNode f) g.Faces = f.Select(Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList()!;
        if (Get(body, "logos") is YamlSequenceNode lg) g.Logos = lg.Select(Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList()!;
        // club_uid goes through double and the cast truncates toward zero.
        if (Dbl(Get(body, "club_uid")) is { } cu) g.ClubUid = (long)cu;
        return g;
    }

    // ----- policy.yml ------------------------------------------------------------------------
    /// <summary>The <c>policy:</c> block as a plain map: numeric scalars as numbers, other scalars
    /// as text, lists as lists of text.</summary>
    public static Dictionary<string, object?> LoadPolicy(string path)
    {
        var p = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!File.Exists(path)) return p;
        var body = Get(Root(path), "policy") as YamlMappingNode;
        if (body == null) return p;
        foreach (var kv in body.Children)
        {
            var k = Text(kv.Key);
            if (k == null) continue;
            // A numeric scalar is stored as a double; anything else is stored as its raw text, or
            // as null when the value is null.
            if (kv.Value is YamlScalarNode s) { p[k] = Dbl(s) is { } d ? d : (object)s.Value; continue; }
            // Null items are dropped but blank strings are kept, unlike the philosophy and
            // graphics lists.
            if (kv.Value is YamlSequenceNode seq) p[k] = seq.Select(Text).Where(t => t != null).ToList();
        }
        return p;
    }

    /// <summary>Sink for configuration warnings; silent until a caller replaces it.</summary>
    public static Action<string> Log = _ => { };
}
