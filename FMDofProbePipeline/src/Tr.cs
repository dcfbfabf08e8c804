/*
 * Translates overlay text according to FM's language setting, which is read from
 * Responder.FmLanguage unless Force is set. Every public lookup goes through Cur, which builds a
 * new State only when that setting string changes. A State holds FM's language name, the code of
 * our own string table if one exists, FM's word list from FmWords, and a culture used for
 * upper-casing. T falls back from the active table to the embedded English table and then to the
 * key itself, while Fill and N substitute {slot} tokens. Check compares every table with English.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace FMDofProbe.Pipeline;

public static class Tr
{
        /// <summary>
        /// Build scans these in order and stops at the first sub found anywhere in the lowered
        /// setting, so order decides overlaps. A null code means FM's words and native name apply
        /// but our strings stay English.
        /// </summary>
        static readonly (string sub, string code, string native)[] Codes =
        {
            // FM spells the UI language in English, always. Arabic is "Arabic".
            ("arab",   null, "اَلْعَرَبِيَّةُ"),
            ("chin",   null, "简体中文"),
            ("dan",    null, "Dansk"),
            ("dutch",  null, "Nederlands"),
            ("french", "fr", "Français"),
            ("german", "de", "Deutsch"),
            ("greek",  null, "Ελληνικά"),
            ("indonesia", null, "Bahasa Indonesia"),
            ("ital",   null, "Italiano"),
            ("japan",  null, "日本語"),
            ("korea",  null, "한국어"),
            ("norw",   null, "Norsk"),
            ("polish", null, "Polski"),
            ("brazil", "pt", "Português"),
            ("portug", "pt", "Português"),
            ("russia", null, "Русский"),
            ("latin",  "es", "Español latinoamericano"), // before "spanish": the setting contains both
            ("latam",  "es", "Español latinoamericano"),
            ("spanish","es", "Español"),
            ("swed",   null, "Svenska"),
            ("turk",   null, "Türkçe"),
        };

        /// <summary>
        /// Languages with embedded string tables; Check skips "en" because it is the reference.
        /// </summary>
        public static readonly string[] Tables = { "en", "de", "fr", "pt", "es" };

        /// <summary>
        /// Replaced whole rather than mutated, so a reader holding the old State always sees a
        /// consistent set of fields.
        /// </summary>
        static volatile State _s = new();
        /// <summary>
        /// Raised only when Lang or FmLang actually changes, not on every new setting string.
        /// </summary>
        static int _version;
        /// <summary>
        /// Caches each table per code, including empty tables for missing or unreadable resources,
        /// so a failed load is not retried.
        /// </summary>
        static readonly ConcurrentDictionary<string, Dictionary<string, string>> _tables = new();
        static readonly ConcurrentDictionary<string, byte> _missingLogged = new();

        public static Action<string> Log = _ => { };

        /// <summary>
        /// Reading Cur first means a setting change made since the last lookup is applied before
        /// the counter is returned.
        /// </summary>
        public static int Version { get { _ = Cur; return Volatile.Read(ref _version); } }

        public static string Lang => Cur.Lang;
        public static string FmLanguage => Cur.FmLang;

        /// <summary>
        /// When non-null, used instead of FM's setting.
        /// </summary>
        public static string Force;

        static State Cur
        {
            get
            {
                // Compared ordinally with the cached setting, so even a change of case or spacing
                // forces a rebuild.
                var setting = Force ?? Responder.FmLanguage;
                var s = _s;
                if (string.Equals(setting, s.Setting, StringComparison.Ordinal)) return s;
                s = Build(setting);
                var prev = _s;
                _s = s;
                if (prev.Lang != s.Lang || prev.FmLang != s.FmLang)
                    Interlocked.Increment(ref _version);
                return s;
            }
        }

        sealed class State
        {
            public string Setting, FmLang;
            public string Lang = "en";
            public Dictionary<string, string> Table, Words;
            public CultureInfo Culture = CultureInfo.InvariantCulture;
        }

        static State Build(string setting)
        {
            var s = new State { Setting = setting };
            // Matching is case-insensitive and substring-based, e.g. a setting containing "latin"
            // and "spanish" hits ("latin", "es") first.
            var k = (setting ?? "").Trim().ToLowerInvariant();
            // "english" is empty too, but en.json is already the fallback: no table is a table.
            if (k.Length == 0 || k.StartsWith("english")) return s;

            foreach (var (sub, code, native) in Codes)
                if (k.Contains(sub))
                {
                    s.FmLang = native;

                    // FM's own words follow FM's language, even where no string table of ours exists.
                    if (FmWords.Words.TryGetValue(native, out var words)) s.Words = words;
                    if (code != null)
                    {
                        s.Lang = code; s.Table = Load(code);
                        // A culture the runtime cannot supply leaves the invariant culture in
                        // place.
                        try { s.Culture = CultureInfo.GetCultureInfo(code); } catch { }
                    }
                    break;
                }

            // Turkish has no table of ours, but its casing rules still apply.
            if (s.Lang == "en" && k.Contains("turk"))
                try { s.Culture = CultureInfo.GetCultureInfo("tr"); } catch { }

            // A language without a table of ours falls back to English strings.
            return s;
        }

        // strings/<lang>.json, embedded. No table: never throw into a HUD.
        public static Dictionary<string, string> Load(string lang)
        {
            // The factory runs once per code in the normal case; its result, including an empty
            // dictionary on failure, is cached for good.
            return _tables.GetOrAdd(lang, static l => {
                try
                {
                    using var stream = typeof(Tr).Assembly.GetManifestResourceStream($"strings.{l}.json");
                    if (stream == null) return new Dictionary<string, string>();
                    using var rd = new StreamReader(stream, Encoding.UTF8);
                    return Parse(rd.ReadToEnd());
                }
                catch (Exception e) { Log($"TR: strings/{l}.json unreadable: {e.Message}"); return new Dictionary<string, string>(); }
            });
        }

        // Keys starting with _ are metadata, ordinal comparison.
        public static Dictionary<string, string> Parse(string json)
        {
            var all = JsonSerializer.Deserialize<Dictionary<string, string>>(json,
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Metadata keys are dropped before lookup, so T never returns them and Check never
            // counts them.
            foreach (var (k, v) in all) if (!k.StartsWith("_")) d[k] = v;
            return d;
        }

        // The active table, else strings/en.json, else the key itself (logged once).
        // Never throws out of T: this is called from overlay refresh.
        public static string T(string key)
        {
            var s = Cur;
            // An empty translation counts as missing and falls through to English. With Lang "en",
            // Table is null and this step is skipped.
            if (s.Table != null && s.Table.TryGetValue(key, out var t) && !string.IsNullOrEmpty(t)) return t;
            if (Load("en").TryGetValue(key, out t)) return t;
            // TryAdd succeeds only the first time for a key, so a missing key is logged once per
            // process rather than on every refresh.
            if (_missingLogged.TryAdd(key, 0)) Log($"TR: no English text for key '{key}'");
            return key;
        }

        public static string T(string key, params (string slot, object value)[] slots) => Fill(T(key), slots);

        // Picks key.one or key.other for the active language; {n} is filled with the count.
        public static string N(string key, long n, params (string slot, object value)[] slots)
        {
            // E.g. n = 0 picks "goals.other" in English but "goals.one" in French.
            var form = One(Cur.Lang, n) ? ".one" : ".other";
            var all = new (string slot, object value)[slots.Length + 1];
            // The count comes first, and Fill takes the first matching slot, so a caller slot
            // named "n" cannot override the count.
            all[0] = ("n", n); Array.Copy(slots, 0, all, 1, slots.Length);
            return Fill(T(key + form), all);
        }

        // fr and pt treat 0 as singular (French's own rule).
        public static bool One(string lang, long n) =>
            lang == "fr" || lang == "pt" ? n == 0 || n == 1 : n == 1;

        // FM's own word for an English term, in FM's language.
        public static string Fm(string english)
        {
            if (english == null) return null;
            return Cur.Words != null && Cur.Words.TryGetValue(english, out var w) && !string.IsNullOrEmpty(w)
                 ? w : english;
        }

        public static string Positions(string codes)
        {
            if (string.IsNullOrEmpty(codes) || Cur.Words == null) return codes;
            // Each run of two or three capitals is replaced on its own, e.g. "DC/ST" becomes
            // Fm("DC") + "/" + Fm("ST").
            return Regex.Replace(codes, @"[A-Z]{2,3}", m => Fm(m.Value));
        }

        /// <summary>
        /// E.g. "RB" maps to FM's code "DR" and then to FM's word for it. With no word list, "RB"
        /// is returned unchanged rather than "DR".
        /// </summary>
        public static string Bucket(string bucket) =>
            Cur.Words != null && bucket != null && BucketCodes.TryGetValue(bucket, out var c)
                ? Fm(c) : bucket;

        static readonly Dictionary<string, string> BucketCodes = new() {
            ["GK"] = "GK", ["RB"] = "DR", ["CB"] = "DC", ["LB"] = "DL", ["DM"] = "DM",
            ["CM"] = "MC", ["AM"] = "AMC", ["RW"] = "AMR", ["LW"] = "AML", ["ST"] = "ST" };

        // Header titles are looked up under title.<slug>.
        public static string TitleKey(string english) =>
            "title." + Regex.Replace((english ?? "").ToLowerInvariant(), @"[^a-z0-9]+", "_").Trim('_');

        public static string Title(string english)
        {
            if (string.IsNullOrEmpty(english)) return english;
            var k = TitleKey(english);
            // Has checks only the English table, so a title key present only in a translation is
            // ignored.
            return Has(k) ? T(k) : english;
        }

        public static string Up(string s) => s?.ToUpper(Cur.Culture);
        public static CultureInfo Culture => Cur.Culture;

        public static bool Has(string key) => Load("en").ContainsKey(key);

        // {name} is one slot token.
        static readonly Regex Slot = new(@"\{([A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.Compiled);

        public static string Fill(string text, (string slot, object value)[] slots)
        {
            // With no slots, tokens such as "{n}" are left in place.
            if (text == null || slots == null || slots.Length == 0) return text;
            return Slot.Replace(text, m => {
                foreach (var (slot, value) in slots)
                    if (slot == m.Groups[1].Value)
                        return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
                // An unknown token is kept as written.
                return m.Value;
            });
        }

        public static SortedSet<string> Slots(string text)
        {
            var set = new SortedSet<string>(StringComparer.Ordinal);
            if (text != null) foreach (Match m in Slot.Matches(text)) set.Add(m.Groups[1].Value);
            return set;
        }

        // Compares every table with English: missing keys, slot mismatches, extra keys and plural pairs.
        public static List<string> Check(Func<string, Dictionary<string, string>> load = null)
        {
            // The load parameter lets tables be supplied from elsewhere; by default it checks the
            // embedded ones.
            load ??= Load;
            var errs = new List<string>();
            var en = load("en");
            if (en.Count == 0) { errs.Add("en: no strings/en.json"); return errs; }
            foreach (var lang in Tables)
            {
                if (lang == "en") continue;
                var t = load(lang);
                var miss = 0;
                foreach (var (key, english) in en)
                {
                    if (!t.TryGetValue(key, out var xl) || string.IsNullOrEmpty(xl))
                    { miss++; errs.Add($"{lang}: missing {key}"); continue; }
                    var want = Slots(english);
                    var got = Slots(xl);
                    // For plural keys "n" is ignored on both sides, so a ".one" form may spell out
                    // the count instead of using {n}.
                    if (key.EndsWith(".one") || key.EndsWith(".other")) { want.Remove("n"); got.Remove("n"); }
                    if (!want.SetEquals(got))
                        errs.Add($"{lang}: SLOTS {key}: English {{{string.Join("}{", want)}}} vs {{{string.Join("}{", got)}}}");
                }
                foreach (var key in t.Keys)
                    if (!en.ContainsKey(key)) errs.Add($"{lang}: EXTRA {key} (not in English)");
                // A summary line is added for every language, so the list is never empty once
                // en.json exists.
                errs.Add($"{lang}: {en.Count - miss} of {en.Count} keys");
            }
            foreach (var key in en.Keys)
                if (key.EndsWith(".one") && !en.ContainsKey(key[..^4] + ".other")) errs.Add($"en: PLURAL {key} has no .other");
            return errs;
        }
}
