// Plain stand-in for the TorveRex core plug-in's Core, not the core itself: the frame tick, the game's
// screen root, the shared pill tray, and the host's plain part of the live pipeline calls (they write
// the mod folder's setup.json and the template files, config/templates/<slug>.yml; nothing re-plans).
// Everything a host would know (tick, root, folders, the last profile opened) is a settable static.
// Core sits in the global namespace so that every plug-in file finds it whatever TorveRex using it has.

using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.UIElements;
using YamlDotNet.Serialization;

namespace TorveRex.Core
{
    /// <summary>The in-process pipeline runner; here it only records the commits asked for.</summary>
    public sealed class PipelineRunner
    {
        public List<(string what, bool flag)> Requests { get; } = new();

        public void RequestCommit(string what, bool flag) { lock (Requests) Requests.Add((what, flag)); }
    }
}

namespace TorveRex.SI.UI { internal static class NamespaceAnchor { } }

public static class Core
{
    static readonly string[] Sections = { "policy", "profiles", "philosophy" };
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The frame tick; the host adds one each frame.</summary>
    public static long _tick;

    /// <summary>Null means the pipeline is off.</summary>
    public static TorveRex.Core.PipelineRunner _runner = new();

    /// <summary>Host side: the game's screen root (the PanelManager container); null while no save is loaded.</summary>
    public static VisualElement MainRoot { get; set; }

    public static VisualElement FindMainRoot() => MainRoot;

    /// <summary>Every mod that announced its panel opening, in order.</summary>
    public static List<string> PanelsOpened { get; } = new();

    public static void PanelOpening(string modName) => PanelsOpened.Add(modName);

    // ---- the shared pill tray

    static readonly Dictionary<VisualElement, int> _pillOrder = new();

    /// <summary>The tray on the root that holds the minimised mods' pills; made on the first pill.</summary>
    public static VisualElement PillTray { get; private set; }

    public static float PillTrayRight { get; private set; } = 24f;
    public static float PillTrayBottom { get; private set; } = 12f;
    public static float PillTrayTop { get; private set; } = -1f;

    /// <summary>Puts the pill in the tray, sorted by order; a pill already there stays as it is.</summary>
    public static void ShowPill(VisualElement pill, int order)
    {
        var root = FindMainRoot();
        if (pill == null || root == null) return;
        if (PillTray == null)
        {
            PillTray = new VisualElement { name = "torverex-pill-tray" };
            PillTray.style.position = Position.Absolute;
            PillTray.style.flexDirection = FlexDirection.Row;
            PlaceTray();
        }
        if (PillTray.parent != root) root.Add(PillTray);
        _pillOrder[pill] = order;
        if (pill.parent == PillTray) return;
        int at = 0;
        while (at < PillTray.childCount && _pillOrder.GetValueOrDefault(PillTray.ElementAt(at)) <= order) at++;
        PillTray.Insert(at, pill);
    }

    /// <summary>The tray's insets; a negative top means "sit at the bottom".</summary>
    public static void SetPillTrayPlace(float right, float bottom, float top)
    {
        PillTrayRight = right;
        PillTrayBottom = bottom;
        PillTrayTop = top;
        PlaceTray();
    }

    static void PlaceTray()
    {
        if (PillTray == null) return;
        PillTray.style.right = PillTrayRight;
        if (PillTrayTop >= 0) { PillTray.style.top = PillTrayTop; PillTray.style.bottom = StyleKeyword.Null; }
        else { PillTray.style.bottom = PillTrayBottom; PillTray.style.top = StyleKeyword.Null; }
    }

    // ---- folders and the game's state, set by the host

    /// <summary>The pipeline's config folder (chat.yml, templates/); null while the pipeline is off.</summary>
    public static string LiveConfigDir { get; set; }

    /// <summary>Core's own plug-in folder.</summary>
    public static string PluginDir { get; set; }

    /// <summary>The current save's database; null while no save is loaded.</summary>
    public static string CurrentDbPath { get; set; }

    public static string LiveCurrentDbPath() => CurrentDbPath;

    /// <summary>The data reference of the player profile last opened. In this stand-in it is the person's uid (a long).</summary>
    public static object LastProfileDref { get; set; }

    public static long? UidOfDref(object dref) => dref is long uid ? uid : null;

    // ---- the live pipeline calls: each returns false while the pipeline is off (LiveConfigDir null)

    static string ModDir => Path.Combine(BepInEx.Paths.PluginPath, "FMDofProbe");
    static string SetupPath => Path.Combine(ModDir, "setup.json");
    static string TemplatesDir => Path.Combine(LiveConfigDir, "templates");

    static JsonObject ReadSetup() =>
        File.Exists(SetupPath) ? JsonNode.Parse(File.ReadAllText(SetupPath)) as JsonObject ?? new JsonObject() : new JsonObject();

    static void WriteSetup(JsonObject setup)
    {
        Directory.CreateDirectory(ModDir);
        File.WriteAllText(SetupPath, setup.ToJsonString(Indented));
    }

    static JsonObject Source(JsonObject setup)
    {
        if (setup["source"] is JsonObject s) return s;
        var fresh = new JsonObject();
        setup["source"] = fresh;
        return fresh;
    }

    /// <summary>Stores the section as this save's own (source "save"); null drops it back to the defaults.</summary>
    public static bool LiveSetConfig(string section, string json)
    {
        if (LiveConfigDir == null) return false;
        var setup = ReadSetup();
        if (json == null)
        {
            setup.Remove(section);
            Source(setup)[section] = "defaults";
        }
        else
        {
            setup[section] = JsonNode.Parse(json);
            Source(setup)[section] = "save";
        }
        WriteSetup(setup);
        return true;
    }

    static readonly List<string> _applying = new();

    /// <summary>
    /// Queues templates/&lt;slug&gt;.yml for the pipeline's next turn (LiveStep), as the pipeline
    /// stores an applied template after the call returns.
    /// </summary>
    public static bool LiveApplyTemplate(string slug)
    {
        if (LiveConfigDir == null) return false;
        lock (_applying) _applying.Add(slug);
        return true;
    }

    /// <summary>
    /// Host side, once a frame: the pipeline's turn. Each template applied since copies its sections
    /// and its name into setup.json; a template that isn't there changes nothing.
    /// </summary>
    public static void LiveStep()
    {
        string[] slugs;
        lock (_applying) { slugs = _applying.ToArray(); _applying.Clear(); }
        foreach (var slug in slugs)
        {
            var path = LiveConfigDir == null ? null : Path.Combine(TemplatesDir, slug + ".yml");
            if (path == null || !File.Exists(path)) continue;
            // Read as the pipeline reads its config files; an empty file has nothing to apply.
            var template = (JsonObject)JsonSerializer.SerializeToNode(FMDofProbe.Pipeline.Config.LoadTree(path));
            if (template.Count == 0) continue;
            var setup = ReadSetup();
            foreach (var section in Sections)
            {
                if (template[section] == null) continue;
                setup[section] = template[section].DeepClone();
                Source(setup)[section] = "save";
            }
            setup["template"] = new JsonObject { ["name"] = template["name"]?.ToString() ?? slug };
            WriteSetup(setup);
        }
    }

    /// <summary>Writes setup.json's sections as templates/&lt;slug of name&gt;.yml.</summary>
    public static bool LiveDumpTemplate(string name)
    {
        if (LiveConfigDir == null) return false;
        var setup = ReadSetup();
        var template = new Dictionary<string, object> { ["name"] = name };
        foreach (var section in Sections)
            if (setup[section] != null) template[section] = Plain(setup[section]);
        Directory.CreateDirectory(TemplatesDir);
        File.WriteAllText(Path.Combine(TemplatesDir, Slug(name) + ".yml"),
            new SerializerBuilder().WithQuotingNecessaryStrings().Build().Serialize(template));
        return true;
    }

    // JSON as the plain values the YAML serializer writes.
    static object Plain(JsonNode n) => n switch
    {
        JsonObject o => o.ToDictionary(kv => kv.Key, kv => Plain(kv.Value)),
        JsonArray a => a.Select(Plain).ToList(),
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number => v.GetValue<double>(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        },
        _ => null,
    };

    /// <summary>Keeps the last window-plan edit in the mod folder's window_edit.json and, as the
    /// core's next commit would, under panel.json's window.edits (no re-planning).</summary>
    public static bool LiveEditWindowPlan(string editsJson)
    {
        if (LiveConfigDir == null) return false;
        Directory.CreateDirectory(ModDir);
        File.WriteAllText(Path.Combine(ModDir, "window_edit.json"), editsJson);
        var panel = Path.Combine(ModDir, "panel.json");
        if (File.Exists(panel) && JsonNode.Parse(File.ReadAllText(panel)) is JsonObject p && p["window"] is JsonObject w)
        {
            w["edits"] = JsonNode.Parse(editsJson);
            File.WriteAllText(panel, p.ToJsonString(Indented));
        }
        return true;
    }

    /// <summary>"My Plan B!" to "my-plan-b".</summary>
    static string Slug(string name)
    {
        var s = new string((name ?? "").ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (s.Contains("--")) s = s.Replace("--", "-");
        s = s.Trim('-');
        return s.Length > 0 ? s : "template";
    }
}
