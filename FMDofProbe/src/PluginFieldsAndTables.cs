/*
 * Holds the static state, colour palette and lookup tables shared by the plugin's in-game panel,
 * plus helpers that build UI Toolkit labels and stat cards and read strings out of JSON. Every
 * field is static, so all partials of Plugin read and change the same fold sets, callback lists,
 * chat draft, interview progress and verdict maps for the life of the process. Several tables are
 * keyed by the same setup field names (the field lists, hint maps, SETUP_RANGES, SETUP_MONEY_KEYS
 * and SETUP_POLICY_CAPS), so a new field needs an entry in each table that should cover it. The UI
 * helpers build elements and append them to a container passed in by the caller. Most of the JSON
 * readers return "" or null instead of throwing when a key is absent or not a string.
 */
using BepInEx.Unity.IL2CPP;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    /// <summary>
    /// Placement values for the pill, handed to style lengths elsewhere; they can be changed at
    /// runtime because they are not readonly.
    /// </summary>
    private static float _pillRight = 24f;
    private static float _pillBottom = 12f;
    private static float _pillTop = -1f;
    /// <summary>
    /// The timestamp starts one full debounce window before tick zero. A check of the form "now
    /// minus last is at least the window" therefore already passes on the very first toggle.
    /// </summary>
    private static long _panelLastToggleTick = -PANEL_TOGGLE_DEBOUNCE_TICKS;
    private static long _panelKeyCheckedTick = -PANEL_KEY_RECHECK_TICKS;
    private static string _panelTitle = "FM-DoF";
    /// <summary>
    /// _foldSeen and _foldedSections are separate sets of section keys, and both use the default
    /// case-sensitive string comparer.
    /// </summary>
    private static readonly HashSet<string> _foldSeen = new HashSet<string>();
    private static float _panelTop = 90f;
    private static float _panelRight = -1f;
    private static float _panelWidthPct = 97f;
    private static float _panelHeightPct = -1f;
    private static float _panelBottom = 24f;
    private static long _panelPosCheckedTick = -PANEL_KEY_RECHECK_TICKS;
    private static readonly HashSet<string> _foldedSections = new HashSet<string>();
    /// <summary>
    /// These lists take plain object references, so any delegate stored in them stays reachable for
    /// as long as it remains in the list.
    /// </summary>
    private static readonly List<object> _panelCallbacks = new List<object>();
    private static readonly List<object> _chatCallbacks = new List<object>();
    /// <summary>
    /// Each key is stored once, so a HashSet Add that returns false shows the error has already
    /// been recorded.
    /// </summary>
    private static readonly HashSet<string> _pollErrorsLogged = new HashSet<string>();
    private static string _activeTab = "Overview";
    /// <summary>
    /// The array order sets the order of the tabs. _activeTab starts on the first entry, and its
    /// value has to match one of these strings exactly.
    /// </summary>
    private static readonly string[] TAB_ORDER = { "Overview", "Squad", "Targets", "Setup", "Ask the DoF" };
    private static readonly List<(string, Label)> _panelTabLabels = new List<(string, Label)>();

    /// <summary>
    /// These four attribute names are matched exactly and case-sensitively.
    /// </summary>
    private static readonly HashSet<string> DofKeyAttrs = new HashSet<string>
    {
        "Judging Player Ability", "Judging Player Potential", "Negotiating", "Analysing Data"
    };

    /// <summary>
    /// Only "Overview" and "Squad" have a layout here. Each pairs one list of section titles with a
    /// second list.
    /// Tab name mapped to section title prefixes for the left and right columns. The order inside
    /// each array sets the display order through SectionOrdering.RankSection.
    /// </summary>
    private static readonly Dictionary<string, (string[], string[])> Layouts = new Dictionary<string, (string[], string[])>
    {
        ["Overview"] = (new[] { "Recruitment team" }, new[] { "Transfers", "Deals in progress", "Recommendations" }),
        ["Squad"] = (new[] { "Squad" }, new[] { "Depth chart", "Depth alerts", "Succession risks" })
    };

    /// <summary>
    /// This is white at 6% alpha, so it only lightens whatever lies underneath it.
    /// </summary>
    private static readonly Color COL_HOVER = new Color(1f, 1f, 1f, 0.06f);
    private static readonly Dictionary<string, Texture2D> _texCache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Ordinal comparison means that two keys differing only in case or culture are kept as
    /// separate entries.
    /// </summary>
    private static readonly HashSet<string> _pendingDrops = new HashSet<string>(StringComparer.Ordinal);
    private static readonly HashSet<string> _pendingRestores = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Any real clock time is later than DateTime.MinValue, so no row click is suppressed until
    /// this field is set to a later time.
    /// </summary>
    private static DateTime _rowClickSuppressUntil = DateTime.MinValue;

    /// <summary>
    /// Hex takes an RGB value and an alpha. ACCENT, VOICE and TEXT share one value, and REJECT
    /// matches DIM, yet each is its own field: changing one leaves the others as they are.
    /// </summary>
    private static readonly Color COL_ACCENT = Hex(0xEDEDED, 1f);
    private static readonly Color COL_INTERACT = Hex(0x4A4A4A, 1f);
    private static readonly Color COL_BRAND = Hex(0xC8F03C, 1f);
    private static readonly Color COL_VOICE = Hex(0xEDEDED, 1f);
    private static readonly Color COL_TEXT = Hex(0xEDEDED, 1f);
    private static readonly Color COL_DIM = Hex(0x9E9E9E, 1f);
    private static readonly Color COL_INK = Hex(0x121212, 1f);
    /// <summary>
    /// The panel background has the same RGB as COL_INK but is very slightly transparent.
    /// </summary>
    private static readonly Color COL_PANEL_BG = Hex(0x121212, 0.985f);
    private static readonly Color COL_PANEL_EDGE = Hex(0xFFFFFF, 0.1f);
    private static readonly Color COL_CARD_BG = Hex(0x181818, 1f);
    private static readonly Color COL_CARD_EDGE = Hex(0x262626, 1f);
    private static readonly Color COL_RAISED = Hex(0x1F1F1F, 1f);
    private static readonly Color COL_SIGN = Hex(0x7FD8A6, 1f);
    private static readonly Color COL_STRETCH = Hex(0xE3CC85, 1f);
    private static readonly Color COL_SCOUT = Hex(0x9DB4E0, 1f);
    private static readonly Color COL_REJECT = Hex(0x9E9E9E, 1f);
    private static readonly Color COL_RISK = Hex(0xD98C8C, 1f);

    private static long _managerFaceTick = -100000L;
    private static string _chatDraft = "";
    private static int _chatLastKeyFrame = -1;
    /// <summary>
    /// This buffer is paired with _pendingLock, a dedicated lock object.
    /// </summary>
    private static readonly StringBuilder _pendingText = new StringBuilder();
    private static readonly object _pendingLock = new object();
    private static string _imeComposition = "";
    /// <summary>
    /// The typing limit starts at CHAT_MAX_DRAFT. It is not readonly, so it can be lowered or
    /// raised later.
    /// </summary>
    private static int _typingMax = CHAT_MAX_DRAFT;
    private static readonly HashSet<string> _setupExpanded = new HashSet<string>();

    /// <summary>
    /// Each tuple holds the field key, the visible label and a flag. In this table the flag is set
    /// only on the three comma-separated entries: formations and the two personality lists.
    /// </summary>
    private static readonly (string, string, bool)[] SETUP_PHIL_FIELDS =
    {
        ("dof_name", "DoF name (blank = the save's real DoF)", false),
        ("identity", "Identity", false),
        ("ambitions", "Ambitions", false),
        ("formations", "Formations (comma-separated)", true),
        ("playing_style", "Playing style", false),
        ("key_role_demands", "Key role demands", false),
        ("squad_rules", "Squad composition", false),
        ("youth_pathway", "Youth pathway", false),
        ("signing_profile", "Signing profile", false),
        ("personality_preferred", "Personalities we want (comma-separated)", true),
        ("personality_avoid", "Personalities we avoid (comma-separated)", true),
        ("no_gos", "No-gos", false),
        ("challenge_me_on", "Challenge me on", false)
    };

    /// <summary>
    /// There is one hint for each of the thirteen keys in SETUP_PHIL_FIELDS, looked up by the same
    /// key string.
    /// </summary>
    private static readonly Dictionary<string, string> SETUP_PHIL_HINTS = new Dictionary<string, string>
    {
        ["dof_name"] = "Leave blank to speak as the save's real DoF; a name here invents a persona.",
        ["identity"] = "Who we are in two or three sentences. The DoF quotes this back at you.",
        ["ambitions"] = "Short term and long term, in plain terms: a finish, a competition, a timescale.",
        ["formations"] = "The shapes you actually play, e.g. 4-3-3, 3-4-3.",
        ["playing_style"] = "How the team plays: press, tempo, possession, transitions.",
        ["key_role_demands"] = "The attributes and numbers that matter to you, by area of the pitch.",
        ["squad_rules"] = "Depth per position, age balance, contract rules, when a replacement must be lined up.",
        ["youth_pathway"] = "What the academy is for and when a young player gets minutes or a loan.",
        ["signing_profile"] = "Age, price, type, where from. Specifics beat slogans: name the age and the fee.",
        ["personality_preferred"] = "FM personality words: professional, determined, model citizen…",
        ["personality_avoid"] = "…and the ones that get a signing vetoed.",
        ["no_gos"] = "Hard lines the DoF should refuse to cross, whatever the player.",
        ["challenge_me_on"] = "What you want him to push back on: panic buys, stockpiling, breaking the structure."
    };

    /// <summary>
    /// The flag is true for every policy field except philosophy.
    /// </summary>
    private static readonly (string, string, bool)[] SETUP_POLICY_FIELDS =
    {
        ("philosophy", "Recruitment philosophy", false),
        ("max_age", "Max signing age (hard)", true),
        ("pref_max_age", "Preferred max age (soft)", true),
        ("max_fee", "Max fee (hard)", true),
        ("max_wage", "Max weekly wage (hard)", true),
        ("wage_structure_top", "Wage vs top earner (fraction)", true),
        ("min_score", "Min role score", true),
        ("min_confidence", "Min scouting confidence", true),
        ("prefer_expiring_months", "Bargain window (months to expiry)", true),
        ("dismiss_months", "Dropped target stays off for (months)", true)
    };

    /// <summary>
    /// Only min_score has a hint, so a lookup of any other policy key here finds nothing.
    /// </summary>
    private static readonly Dictionary<string, string> SETUP_POLICY_HINTS = new Dictionary<string, string>
    {
        ["min_score"] = "Measured against your own players in the target's position, not against the world. 50 = as good as the players you have there now. 55 = a step up on them. 60 = clearly better than your current players there. 65 = a whole level above them, which at a top club almost nobody in the world is. Anyone under the bar is rejected outright, backups included, so set it for the squad player you would accept, not the star you want: 50 to 55 for most clubs, and at a top club 50 already means a player good enough for your first team."
    };

    /// <summary>
    /// The two keys whose ranges are large money amounts, 0–1e9 and 0–2e6.
    /// </summary>
    private static readonly HashSet<string> SETUP_MONEY_KEYS = new HashSet<string> { "max_fee", "max_wage" };
    /// <summary>
    /// These are the first six policy keys: philosophy, the age, fee and wage caps, and the wage
    /// structure fraction. The score, confidence and month settings are not included.
    /// </summary>
    private static readonly string[] SETUP_POLICY_CAPS = { "philosophy", "max_age", "pref_max_age", "max_fee", "max_wage", "wage_structure_top" };

    /// <summary>
    /// Each entry holds a lower bound, an upper bound and the text shown to the user. The text has
    /// to agree with the numbers: 1e9 is shown as 1000M and 2e6 as 2M.
    /// </summary>
    private static readonly Dictionary<string, (double, double, string)> SETUP_RANGES = new Dictionary<string, (double, double, string)>
    {
        ["max_age"] = (15d, 45d, "an age, 15–45"),
        ["pref_max_age"] = (15d, 45d, "an age, 15–45"),
        ["max_fee"] = (0d, 1e9, "0–1000M"),
        ["max_wage"] = (0d, 2e6, "0–2M a week"),
        ["wage_structure_top"] = (0d, 5d, "a fraction of the top earner, e.g. 0.6"),
        ["min_score"] = (0d, 100d, "0–100 (50 = as good as our players there, 65 = a level above them)"),
        ["min_confidence"] = (0d, 1d, "0–1"),
        ["prefer_expiring_months"] = (0d, 36d, "0–36 months"),
        ["dismiss_months"] = (1d, 60d, "1–60 months"),
        ["min_minutes"] = (0d, 5000d, "0–5000 minutes"),
        ["metric"] = (0d, 10d, "a weight 0–10")
    };

    /// <summary>
    /// Display order for the profile groups, with "Other" last.
    /// </summary>
    private static readonly string[] PROFILE_GROUP_ORDER =
    {
        "Goalkeepers", "Centre backs", "Full backs and wing backs", "Defensive midfielders",
        "Central midfielders", "Attacking midfielders", "Wingers", "Strikers", "Other"
    };

    private static readonly Color COL_PITCH = new Color(0.075f, 0.15f, 0.105f, 1f);
    private static readonly Color COL_PITCH_LINE = new Color(1f, 1f, 1f, 0.22f);

    /// <summary>
    /// Each entry is a position (x, y) as a fraction of the pitch. Smaller y is nearer the top, so
    /// ST at 0.09 sits above GK at 0.91.
    /// </summary>
    private static readonly Dictionary<string, (float, float)> DepthSpots = new Dictionary<string, (float, float)>
    {
        // The wide spots sit at 0.17 and 0.83, mirrored around the 0.5 centre line. Each code has
        // only one spot, so CB is a single central point.
        ["ST"] = (0.5f, 0.09f),
        ["LW"] = (0.17f, 0.26f),
        ["AM"] = (0.5f, 0.26f),
        ["RW"] = (0.83f, 0.26f),
        ["CM"] = (0.5f, 0.43f),
        ["DM"] = (0.5f, 0.59f),
        ["LB"] = (0.17f, 0.75f),
        ["CB"] = (0.5f, 0.75f),
        ["RB"] = (0.83f, 0.75f),
        ["GK"] = (0.5f, 0.91f)
    };

    /// <summary>
    /// Each widths array lines up index by index with its heads array (7, 7, 6 and 4 entries), and
    /// they have to stay the same length. Every table starts with a 34-wide column that has no
    /// heading.
    /// </summary>
    private static readonly float[] TableCols = { 34f, 0f, 38f, 92f, 44f, 82f, 76f };
    private static readonly string[] TableHeads = { "", "Player", "Age", "Verdict", "Score", "Fee", "Wage" };
    private static readonly float[] SquadCols = { 34f, 0f, 38f, 54f, 74f, 76f, 70f };
    private static readonly string[] SquadHeads = { "", "Player", "Age", "Minutes", "Contract", "Value", "Wage" };
    private static readonly float[] StaffCols = { 34f, 0f, 62f, 92f, 92f, 92f };
    private static readonly string[] StaffHeads = { "", "Staff", "Reports", "Ability", "Potential", "Adapt / Data" };
    private static readonly float[] DealCols = { 34f, 0f, 86f, 80f };
    private static readonly string[] DealHeads = { "", "Player", "Move", "Fee" };

    /// <summary>
    /// Each pending check holds an image, a due time, its frame element and a string key.
    /// </summary>
    private static readonly List<(SI.UI.Image img, DateTime due, VisualElement frame, string key)> _picChecks = new List<(SI.UI.Image, DateTime, VisualElement, string)>();
    private static readonly HashSet<string> _newgenUids = new HashSet<string>();
    private static readonly Dictionary<FmFontKind, FontDefinition> _fmFonts = new Dictionary<FmFontKind, FontDefinition>();
    /// <summary>
    /// DateTime.MinValue makes these timestamps count as long past the first time they are
    /// compared.
    /// </summary>
    private static DateTime _fmFontsScan = DateTime.MinValue;
    private static DateTime _chatLastCheck = DateTime.MinValue;
    private static readonly List<object> _topChipCallbacks = new List<object>();
    private static List<(int, string)> _deskItems = new List<(int, string)>();
    private static DateTime _topChipFaceCheck = DateTime.MinValue;
    /// <summary>
    /// These two maps are not readonly, so they can be replaced as a whole rather than edited in
    /// place.
    /// </summary>
    private static Dictionary<string, ChipVerdict> _verdicts = new Dictionary<string, ChipVerdict>();
    private static Dictionary<string, string> _ours = new Dictionary<string, string>();
    private static readonly List<object> _profileChipCallbacks = new List<object>();
    /// <summary>
    /// The pattern matches from a "&lt;" up to the next "&gt;", so no match crosses a closing
    /// bracket. Replacing matches with "" turns "&lt;b&gt;Bid&lt;/b&gt;" into "Bid".
    /// </summary>
    private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// There are three questions with four choices each. The first question's choices fill
    /// Ambition, the second's fill Build and the third's fill Style.
    /// </summary>
    private static readonly (string, Choice[])[] InterviewQuestions =
    {
        ("Before I start on the market: what has the board asked of us this season?", new[]
        {
            new Choice { Label = "Stay up", Ambition = "Stay in the division this season; survival comes before everything." },
            new Choice { Label = "Mid-table, steady", Ambition = "Finish comfortably mid-table and build steadily." },
            new Choice { Label = "Push for the top places", Ambition = "Finish in the top places: promotion if there is a division above us, Europe if we are in the top flight." },
            new Choice { Label = "Win the league", Ambition = "Win the league this season and compete for trophies." }
        }),
        ("And how do you want to build the squad?", new[]
        {
            new Choice { Label = "Ready-made players", Build = "proven" },
            new Choice { Label = "Young players to develop and sell", Build = "trade" },
            new Choice { Label = "Bargains the market misses", Build = "bargain" },
            new Choice { Label = "Our own academy", Build = "academy" }
        }),
        ("Last one: how do we play?", new[]
        {
            new Choice { Label = "Press and counter", Style = "High press and quick counters: intense, physical, nobody hides." },
            new Choice { Label = "Keep the ball", Style = "Possession: patient build-up, technical players, control the tempo." },
            new Choice { Label = "Direct and physical", Style = "Direct: get it forward early, win the second ball, strong in both boxes." },
            new Choice { Label = "Balanced", Style = "Balanced: organised without the ball, quick to break with it." }
        })
    };

    private static int _interviewStep = -1;
    /// <summary>
    /// The answer array has one slot per question in InterviewQuestions, in the same order.
    /// </summary>
    private static readonly Choice[] _interviewAnswers = new Choice[3];
    /// <summary>
    /// These keys line up by index with the three questions in InterviewQuestions.
    /// </summary>
    private static readonly string[] InterviewQuestionKeys = { "interview.q.board", "interview.q.build", "interview.q.style" };

    /// <summary>
    /// The keys are the exact Choice label texts, so renaming a Label in InterviewQuestions breaks
    /// its lookup unless the key here is renamed too.
    /// </summary>
    private static readonly Dictionary<string, string> InterviewAnswerKeys = new Dictionary<string, string>
    {
        ["Stay up"] = "interview.a.stay_up",
        ["Mid-table, steady"] = "interview.a.mid_table",
        ["Push for the top places"] = "interview.a.top_places",
        ["Win the league"] = "interview.a.win_league",
        ["Ready-made players"] = "interview.a.ready_made",
        ["Young players to develop and sell"] = "interview.a.trade",
        ["Bargains the market misses"] = "interview.a.bargains",
        ["Our own academy"] = "interview.a.academy",
        ["Press and counter"] = "interview.a.press",
        ["Keep the ball"] = "interview.a.possession",
        ["Direct and physical"] = "interview.a.direct",
        ["Balanced"] = "interview.a.balanced"
    };

    // Short money text; the currency symbol is taken from the last panel figure that carries one.
    private static string MoneyShort(double v)
    {
        // The pound sign is the fallback whenever no sampled figure carries a symbol.
        string symbol = "£";
        try
        {
            // Sections and entries are scanned in order, and FirstOrDefault keeps the first "big"
            // text that starts with £, € or $.
            string sample = _lastSections?
                .SelectMany(s => s.entries)
                .Select(e => e.big)
                .FirstOrDefault(b => b != null && (b.StartsWith("£") || b.StartsWith("€") || b.StartsWith("$")));
            // Substring(0, 1) keeps just that one leading character as the symbol.
            if (sample != null)
                symbol = sample.Substring(0, 1);
        }
        catch
        {
        }

        // Worked examples: 2,500,000 gives "£2.5M" and exactly 1,000,000 gives "£1.0M".
        // InvariantCulture keeps the decimal point a dot.
        if (v >= 1e6)
            return symbol + (v / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + "M";
        // Math.Round uses banker's rounding, so 2,500 gives "£2K", 1,499 gives "£1K" and 400 gives
        // "£0K". Negative values also land here, so -2,000,000 gives "£-2000K".
        return symbol + Math.Round(v / 1000d).ToString(CultureInfo.InvariantCulture) + "K";
    }

    private static PanelEntry FindTile(Func<string, bool> byId, Func<string, bool> byLabel, ref PanelContext context)
    {
        // When a tile has an id, only byId is tested and its label is ignored. byLabel runs only
        // for tiles whose id is null. The result is the first match, or null if nothing matches.
        return context.tiles.FirstOrDefault(t => t.id != null ? byId(t.id) : t.label != null && byLabel(t.label));
    }

    private static void AddStatCard(string title, PanelEntry head, string headLabel, List<(string, string)> lines, double? barFrac, ref PanelContext context)
    {
        // With no head tile, nothing at all is added to the row.
        if (head == null)
            return;

        var card = new VisualElement();
        StyleCard(card);
        // Flex-grow 1 with a zero basis makes the cards in a row share its width equally, whatever
        // their content.
        card.style.width = new StyleLength(StyleKeyword.Auto);
        card.style.flexGrow = new StyleFloat(1f);
        card.style.flexBasis = new StyleLength(0f);
        // Only cards after the first get the left gap, so the first card sits flush with the row
        // edge.
        if (context.row.childCount > 0)
            card.style.marginLeft = new StyleLength(12f);
        AddPanelTitle(card, title);

        var value = new Label { text = head.big };
        ZeroBox(value.style);
        value.style.color = new StyleColor(COL_ACCENT);
        value.style.fontSize = new StyleLength(24f);
        value.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
        value.style.marginTop = new StyleLength(4f);
        card.Add(value);

        // A null headLabel falls back to the tile's own label.
        var caption = new Label { text = headLabel ?? head.label };
        ZeroBox(caption.style);
        caption.style.color = new StyleColor(COL_DIM);
        caption.style.fontSize = new StyleLength(12f);
        card.Add(caption);

        if (barFrac.HasValue)
        {
            var track = new VisualElement();
            track.style.height = new StyleLength(6f);
            track.style.marginTop = new StyleLength(8f);
            track.style.backgroundColor = new StyleColor(COL_CARD_EDGE);
            Rounded(track.style, 3f);

            var fill = new VisualElement();
            fill.style.height = new StyleLength(6f);
            // The fill width is clamped to 0–1, so 1.3 draws a full bar and -0.2 draws an empty
            // one.
            float frac = (float)Math.Max(0d, Math.Min(1d, barFrac.Value));
            fill.style.width = new StyleLength(new Length(frac * 100f, LengthUnit.Percent));
            // The colour test uses the unclamped value, so both 0.96 and 1.3 draw in COL_STRETCH,
            // while 0.95 stays COL_INTERACT.
            fill.style.backgroundColor = new StyleColor(barFrac.Value > 0.95 ? COL_STRETCH : COL_INTERACT);
            Rounded(fill.style, 3f);
            track.Add(fill);
            card.Add(track);
        }

        foreach (var (key, val) in lines)
        {
            // Lines with a null value are skipped, but lines with an empty string still render.
            if (val == null)
                continue;

            VisualElement line = TableLine();
            // SpaceBetween pushes the dim key to the left edge and the bold value to the right
            // edge.
            line.style.justifyContent = new StyleEnum<Justify>(Justify.SpaceBetween);
            line.style.marginTop = new StyleLength(6f);

            var keyLabel = new Label { text = key };
            ZeroBox(keyLabel.style);
            keyLabel.style.color = new StyleColor(COL_DIM);
            keyLabel.style.fontSize = new StyleLength(12f);

            var valLabel = new Label { text = val };
            ZeroBox(valLabel.style);
            valLabel.style.color = new StyleColor(COL_TEXT);
            valLabel.style.fontSize = new StyleLength(12f);
            valLabel.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);

            line.Add(keyLabel);
            line.Add(valLabel);
            card.Add(line);
        }

        context.row.Add(card);
    }

    /// <summary>
    /// Returns "" when the key is absent or holds any non-string kind, including JSON null.
    /// </summary>
    private static string ReadStringOrEmpty(string key, ref JsonDataHolder holder)
    {
        if (!holder.Document.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return "";
        return value.GetString();
    }

    /// <summary>
    /// Returns null when the key is absent. GetString also gives null for a JSON null, but throws
    /// InvalidOperationException for a number, bool, object or array.
    /// </summary>
    private static string ReadOptionalString(string key, ref JsonEntryHolder holder)
    {
        if (!holder.Entries.TryGetProperty(key, out JsonElement value))
            return null;
        return value.GetString();
    }

    internal static bool IsActiveEntry((string, JsonObject) entry)
    {
        // A missing "active" key or a JSON null counts as active. A value that is not a bool makes
        // GetValue throw.
        return entry.Item2["active"]?.GetValue<bool>() ?? true;
    }

    /// <summary>
    /// Returns null when the key is absent or the value is not a JSON string. ReadStringValue below
    /// has the same body.
    /// </summary>
    internal static string ReadStringProperty(JsonElement element, string key)
    {
        if (!element.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    internal static string ReadStringValue(JsonElement element, string key)
    {
        if (!element.TryGetProperty(key, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    /// <summary>
    /// Builds a single-line label that shrinks before its neighbours do and cuts overflow with an
    /// ellipsis.
    /// </summary>
    internal static Label CreateLabel(string text, Color color, bool bold = false, float size = 13f)
    {
        var label = new Label { text = text };
        ZeroBox(label.style);
        label.style.color = new StyleColor(color);
        label.style.fontSize = new StyleLength(size);
        label.style.marginRight = new StyleLength(8f);
        label.style.flexShrink = new StyleFloat(1f);
        label.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        label.style.textOverflow = new StyleEnum<TextOverflow>(TextOverflow.Ellipsis);
        label.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.NoWrap);
        if (bold)
            label.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
        // With PickingMode.Ignore, pointer events pass through the label to the element under it,
        // such as a clickable row.
        label.pickingMode = PickingMode.Ignore;
        return label;
    }

    /// <summary>
    /// Builds a wrapping text label, adds it to host.col and returns it so the caller can change
    /// the text later.
    /// </summary>
    private static Label AddVoiceLabel(string text, ref ButtonStyle style, ref ButtonHost host)
    {
        var label = new Label { text = text };
        ZeroBox(label.style);
        label.style.color = new StyleColor(COL_VOICE);
        // Large buttons get 19-point text and all others get 15-point text.
        label.style.fontSize = new StyleLength(style.Large ? 19f : 15f);
        label.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        label.style.marginBottom = new StyleLength(6f);
        host.col.Add(label);
        return label;
    }
}
