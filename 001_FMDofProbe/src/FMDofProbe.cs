using BepInEx;
using BepInEx.Unity.IL2CPP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    private static float _pillRight = 24f, _pillBottom = 12f, _pillTop = -1f;
    /// <summary>
    /// Tick stamps start negative so that the first toggle and position checks pass any "enough
    /// ticks since last" test straight away.
    /// </summary>
    private static long _panelLastToggleTick = -30;
    private static long _panelKeyCheckedTick = -600;
    private static string _panelTitle = "FM-DoF";
    private static readonly HashSet<string> _foldSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 appears to mean that the value is unset and the other edge or size applies instead.
    /// </summary>
    private static float _panelTop = 90f, _panelRight = -1f, _panelWidthPct = 97f, _panelHeightPct = -1f, _panelBottom = 24f;
    private static long _panelPosCheckedTick = -600;
    private static readonly HashSet<string> _foldedSections = new(StringComparer.Ordinal);
    private sealed class PanelSection
    {
        public string title;
        public List<string> lines = new();
        public List<PanelEntry> entries = new();
    }
    private sealed class PanelEntry
    {
        public string badge, title, sub, right, big, label, pic, attr, tone, market, ask;
        public bool person;
        public List<string> reasons;
    }
    /// <summary>
    /// Holds strong references to the callbacks registered with UI elements so that they stay alive
    /// as long as the panel does.
    /// </summary>
    private static readonly List<object> _panelCallbacks = new();
    private static readonly List<object> _chatCallbacks = new();
    private static string _activeTab = "Overview";
    private static readonly string[] TAB_ORDER = { "Overview", "Squad", "Targets", "Setup", "Ask the DoF" };
    private static readonly List<(string id, Label el)> _panelTabLabels = new();
    private static readonly HashSet<string> DofKeyAttrs = new()
    {
        "Judging Player Ability", "Judging Player Potential", "Negotiating", "Analysing Data"
    };
    /// <summary>
    /// Tab name mapped to section title prefixes for the left and right columns. The order inside
    /// each array sets the display order through SectionOrdering.RankSection.
    /// </summary>
    private static readonly Dictionary<string, (string[] left, string[] right)> Layouts = new()
    {
        ["Overview"] = (new[] { "Recruitment team", "Transfers" }, new[] { "Deals in progress", "Recommendations" }),
        ["Squad"]    = (new[] { "Squad" }, new[] { "Depth alerts", "Succession risks" }),
    };
    private static readonly Color COL_HOVER = new(0.52f, 0.30f, 0.92f, 0.14f);
    private static readonly Dictionary<string, Texture2D> _texCache = new();
    private static readonly HashSet<string> _pendingDrops = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _pendingRestores = new(StringComparer.Ordinal);
    /// <summary>
    /// Row clicks are ignored until this time, so a click that has just triggered another control
    /// does not also open the row. MinValue means no suppression.
    /// </summary>
    private static DateTime _rowClickSuppressUntil = DateTime.MinValue;

    private static readonly Color COL_ACCENT = new(0.93f, 0.42f, 0.81f, 1f);
    private static readonly Color COL_INTERACT = new(0.52f, 0.30f, 0.92f, 1f);
    private static readonly Color COL_BRAND = new(0.88f, 0.16f, 0.44f, 1f);
    private static readonly Color COL_VOICE = new(0.18f, 0.84f, 0.88f, 1f);
    private static readonly Color COL_TEXT = new(0.97f, 0.97f, 0.99f, 1f);
    private static readonly Color COL_DIM = new(0.74f, 0.73f, 0.80f, 1f);
    private static readonly Color COL_PANEL_BG = new(0.055f, 0.05f, 0.075f, 0.985f);
    private static readonly Color COL_PANEL_EDGE = new(0.88f, 0.16f, 0.44f, 0.35f);
    private static readonly Color COL_CARD_BG = new(0.09f, 0.085f, 0.12f, 1f);
    private static readonly Color COL_CARD_EDGE = new(0.16f, 0.15f, 0.22f, 1f);
    private static readonly Color COL_SIGN = new(0.24f, 0.80f, 0.47f, 1f);
    private static readonly Color COL_STRETCH = new(0.88f, 0.72f, 0.32f, 1f);
    private static readonly Color COL_SCOUT = new(0.50f, 0.62f, 0.95f, 1f);
    private static readonly Color COL_REJECT = new(0.90f, 0.42f, 0.50f, 1f);
    private static List<(string team, string id, string kind)> _panelDismissed = new();
    private static long _managerFaceTick = -100000;
    private static string _chatDraft = "";
    private static int _chatLastKeyFrame = -1;
    /// <summary>
    /// Text typed between frames is buffered here. Access must hold _pendingLock, because input
    /// callbacks may arrive outside the frame that drains it.
    /// </summary>
    private static readonly StringBuilder _pendingText = new();
    private static readonly object _pendingLock = new();
    /// <summary>
    /// Upper bound on the chat draft length.
    /// </summary>
    private static int _typingMax = 300;
    private static readonly HashSet<string> _setupExpanded = new();
    /// <summary>
    /// multi marks comma-separated list fields as opposed to a single free-text value.
    /// </summary>
    private static readonly (string key, string label, bool multi)[] SETUP_PHIL_FIELDS =
    {
        ("dof_name", "DoF name (blank = the save's real DoF)", false), ("identity", "Identity", false),
        ("ambitions", "Ambitions", false), ("formations", "Formations (comma-separated)", true),
        ("playing_style", "Playing style", false), ("key_role_demands", "Key role demands", false),
        ("squad_rules", "Squad composition", false), ("youth_pathway", "Youth pathway", false),
        ("signing_profile", "Signing profile", false), ("personality_preferred", "Personalities we want (comma-separated)", true),
        ("personality_avoid", "Personalities we avoid (comma-separated)", true), ("no_gos", "No-gos", false),
        ("challenge_me_on", "Challenge me on", false),
    };
    private static readonly Dictionary<string, string> SETUP_PHIL_HINTS = new() {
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
        ["challenge_me_on"] = "What you want him to push back on: panic buys, stockpiling, breaking the structure.",
    };
    /// <summary>
    /// num marks fields that are parsed and range-checked as numbers. philosophy is free text.
    /// </summary>
    private static readonly (string key, string label, bool num)[] SETUP_POLICY_FIELDS =
    {
        ("philosophy", "Recruitment philosophy", false),
        ("max_age", "Max signing age (hard)", true), ("pref_max_age", "Preferred max age (soft)", true),
        ("max_fee", "Max fee (hard)", true), ("max_wage", "Max weekly wage (hard)", true),
        ("wage_structure_top", "Wage vs top earner (fraction)", true),
        ("min_score", "Min role score", true), ("min_confidence", "Min scouting confidence", true),
        ("prefer_expiring_months", "Bargain window (months to expiry)", true),
        ("dismiss_months", "Dropped target stays off for (months)", true),
    };
    /// <summary>
    /// Only min_score has a long hint. The other policy fields rely on their label and SETUP_RANGES
    /// note.
    /// </summary>
    private static readonly Dictionary<string, string> SETUP_POLICY_HINTS = new() {
        ["min_score"] = "Measured against your own players in the target's position, not against the world. 50 = as good as the players you have there now. 55 = a step up on them. 60 = clearly better than your current players there. 65 = a whole level above them, which at a top club almost nobody in the world is. Anyone under the bar is rejected outright, backups included, so set it for the squad player you would accept, not the star you want: 50 to 55 for most clubs, and at a top club 50 already means a player good enough for your first team.",
    };
    /// <summary>
    /// Fields whose numbers are amounts of money, as against ages, fractions or months.
    /// </summary>
    private static readonly HashSet<string> SETUP_MONEY_KEYS = new() { "max_fee", "max_wage" };
    /// <summary>
    /// The hard caps among the policy fields; min_score, min_confidence and the month fields are
    /// not in this list.
    /// </summary>
    private static readonly string[] SETUP_POLICY_CAPS = { "philosophy", "max_age", "pref_max_age", "max_fee", "max_wage", "wage_structure_top" };
    /// <summary>
    /// Bounds are inclusive lo..hi in the field's own units. The note is the text shown to the user
    /// when a value is out of range. max_fee tops out at 1,000,000,000, which the note writes as
    /// 1000M.
    /// </summary>
    private static readonly Dictionary<string, (double lo, double hi, string note)> SETUP_RANGES = new() {
        ["max_age"] = (15, 45, "an age, 15–45"), ["pref_max_age"] = (15, 45, "an age, 15–45"),
        ["max_fee"] = (0, 1_000_000_000, "0–1000M"), ["max_wage"] = (0, 2_000_000, "0–2M a week"),
        ["wage_structure_top"] = (0, 5, "a fraction of the top earner, e.g. 0.6"),
        ["min_score"] = (0, 100, "0–100 (50 = as good as our players there, 65 = a level above them)"),
        ["min_confidence"] = (0, 1, "0–1"), ["prefer_expiring_months"] = (0, 36, "0–36 months"),
        ["dismiss_months"] = (1, 60, "1–60 months"),
        ["min_minutes"] = (0, 5000, "0–5000 minutes"), ["metric"] = (0, 10, "a weight 0–10"),
    };
    private static readonly string[] PROFILE_GROUP_ORDER = {
        "Goalkeepers", "Centre backs", "Full backs and wing backs", "Defensive midfielders",
        "Central midfielders", "Attacking midfielders", "Wingers", "Strikers", "Other",
    };
    /// <summary>
    /// Returns "" when the key is missing or the value is not a JSON string.
    /// </summary>
    private static string ReadStringProperty(string k, ref JsonObjectRef b) => b.Element.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
    /// <summary>
    /// Unlike ReadStringProperty, a missing key gives null. A present non-string value makes
    /// GetString throw.
    /// </summary>
    private static string ReadNullableString(string k, ref JsonEntryRef b) => b.Entries.TryGetProperty(k, out var v) ? v.GetString() : null;

    private static readonly Color COL_PITCH = new(0.075f, 0.15f, 0.105f, 1f);
    private static readonly Color COL_PITCH_LINE = new(1f, 1f, 1f, 0.22f);
    private static DateTime _chatLastCheck = DateTime.MinValue;
    private struct JsonObjectRef { public JsonElement Element; }
    private struct JsonEntryRef { public JsonElement Entries; }
    private sealed class PitchSpot
    {
        public string name, pic, pos, role, flag, suggest;
        public int? duel;
        public float x, y;
    }

    private sealed class DismissalFilters
    {
        public static readonly DismissalFilters Instance = new();
        public static Func<PanelSection, bool> PanelSectionMatch;
        public static Func<PanelSection, (PanelSection, string, bool)> PanelSectionWithFlag;
        public static Func<(string, string, string), bool> DismissedEntryMatch;
        public static Func<(string, string, string), string> DismissedEntryTitle;
        public static Func<(string, string, string), string> DismissedEntryKey;
        public static Action RefreshAction;
        public static Func<PanelEntry, bool> PanelEntryMatch;
        public static Func<PanelSection, bool> SectionVisibleTest;
        public static Func<PanelSection, bool> SectionHasLinesTest;
        public static Func<PanelEntry, bool> EntryHasReasonsTest;
        public static Func<PanelSection, bool> SectionHasEntriesTest;
        public static Func<PanelEntry, bool> EntryIsPersonTest;
        public static Func<(PanelSection, string, bool), PanelSection> TupleToSection;
        public static Func<PanelSection, (PanelSection, string, bool)> SectionToTuple;
        public static Func<(PanelSection, int, int), int> RankedIndexKey;
        public static Func<(PanelSection, int, int), int> RankedIndexOrder;
        public static Func<(PanelSection, int, int), PanelSection> RankedToSection;
        public static Func<PanelEntry, bool> EntryBadgeTest;
        public static Func<string, bool> StringKeyMatch;
        public static Func<PanelEntry, bool> EntryActionMatch;
        public static Predicate<string> StringPredicateA;
        public static Predicate<string> StringPredicateB;
        public static Func<JsonElement, string> JsonElementText;
        public static Func<string, int> StringToInt;
        public static Func<KeyValuePair<string, int>, bool> PairFilter;
        public static Func<KeyValuePair<string, int>, string> PairKeyText;
        public static Func<(int, string), int> RankTupleKey;
        public static Func<(int, string), string> RankTupleText;
        public static Func<string, int> StringRankLookup;
        public static Func<PanelSection, bool> SectionFilterB;
        public static Func<PanelSection, bool> SectionFilterC;
        public static Func<PanelSection, bool> SectionFilterD;
        public static Func<PanelEntry, bool> EntryFilterB;
        public static Action ResetAction;
        public static Action<ClickEvent> ClickHandler;
        public static Action ClearAction;
        public static Action<ClickEvent> ClickHandlerB;
        public static Action<string> StringActionA;
        public static Action<string> StringActionB;
        public static Action VoidActionA;
        public static Action VoidActionB;
        public static Action<string> StringActionC;
        public static Action<string> StringActionD;
        public static Action<string> StringActionE;
        public static Action<string> StringActionF;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonNodePairFilterA;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonNodePairFilterB;
        public static Func<KeyValuePair<string, JsonNode>, (string, JsonObject)> JsonNodePairToObject;
        public static Func<(string, JsonObject), bool> JsonObjectTupleFilterA;
        public static Func<(string, JsonObject), bool> JsonObjectTupleFilterB;
        public static Action JsonSaveAction;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonNodePairFilterC;
        public static Func<JsonNode, string> JsonNodeText;
        public static Func<string, bool> StringFilter;
        public static Func<PitchSpot, bool> PitchSpotFilterA;
        public static Func<PitchSpot, bool> PitchSpotFilterB;
        public static Func<PitchSpot, bool> PitchSpotFilterC;
        public static Func<PitchSpot, bool> PitchSpotFilterD;
        public static Func<(string, string, string), bool> StringTupleFilter;
        public static Action<Keyboard> KeyboardAction;
        public static Action PlainAction;
        public static Func<bool> BoolSupplier;
        public static Action PlainActionB;
        public static Action PlainActionC;
        public static Action<Handover.Event> HandoverEventAction;

        /// <summary>
        /// Matches on the dismissed entry's id field.
        /// </summary>
        internal bool IsDismissedTitle(string n) => _panelDismissed.Any(d => d.id == n);
        /// <summary>
        /// Matches on the team field. It is true only when no dismissal at all carries this team.
        /// </summary>
        internal bool IsKeyUndismissed(string k) => _panelDismissed.All(d => d.team != k);
        /// <summary>
        /// A JSON null string becomes "" so callers never see null. GetString throws for elements
        /// that are not strings or null.
        /// </summary>
        internal string ReadElementString(JsonElement x) => x.GetString() ?? "";
    }

    private sealed class TextInputForwarder
    {
        public int gen;
        /// <summary>
        /// Captures the generation number at the time of forwarding so that OnTextInput can tell
        /// input from an older forwarder apart from the current one.
        /// </summary>
        internal void ForwardTextInput(char c) => OnTextInput(gen, c);
    }

    private sealed class ChatPanelState
    {
        public string active;
        public string yml;
        public ChatSettings settings;
        public string shown;
        public VisualElement card;

        internal void AddRouteChoice(string id, string label)
        {
            // The filled or hollow dot marks the configured route, not the one being displayed.
            Label c = ChatAction((id == active ? "● " : "○ ") + label, () =>
            {
                if (id == "cli") { ChooseCli(yml, settings); return; }
                // Switching back to the API route writes the stored key straight into the config
                // only when a key exists and the provider is not already "api". In every other
                // case the choice is only recorded in _routeChoice for the panel to finish.
                if (id == "api" && settings.Provider != "api" && !string.IsNullOrEmpty(settings.ApiKey))
                {
                    try
                    {
                        Hosted.UseApiKey(yml, settings.ApiKey);
                        _routeChoice = null;
                        _apiKeyError = null;
                        _setupNoticeRoute = true;
                        _setupNotice = "The chat uses your own Anthropic key again from the next question.";
                        Log.LogInfo("SETUP: chat route api, the stored key");
                    }
                    catch (Exception e)
                    {
                        _setupNoticeRoute = true;
                        _setupNotice = "Could not write config/chat.yml: " + e.Message;
                    }
                    // The body is rebuilt on both success and failure, so the notice appears at
                    // once. The return skips the generic route selection below.
                    RebuildPanelBody();
                    return;
                }
                _routeChoice = id;
                _apiKeyError = null;
                RebuildPanelBody();
            });
            // Highlights the route currently shown in the panel (shown), which can differ from the
            // configured one (active). Style access errors are swallowed so that one label never
            // blocks the card.
            try { if (id == shown) c.style.color = new StyleColor(COL_TEXT); } catch { }
            card.Add(c);
        }
    }

    private sealed class SectionOrdering
    {
        public (string[], string[]) Layout;

        /// <summary>
        /// Gives a sort key for a section by its title prefix. Left-column matches rank 0..n-1,
        /// right-column matches 100+i, and anything unmatched 1000, so left sections sort before
        /// right ones and unknown titles go last. This holds only while each column lists fewer
        /// than 100 names.
        /// </summary>
        internal int RankSection(PanelSection s)
        {
            // A null title ranks like an empty one; it matches no non-empty prefix and falls
            // through to 1000.
            string t = s.title ?? "";
            for (int i = 0; i < Layout.Item1.Length; i++)
                if (t.StartsWith(Layout.Item1[i])) return i;
            for (int i = 0; i < Layout.Item2.Length; i++)
                if (t.StartsWith(Layout.Item2[i])) return 100 + i;
            return 1000;
        }

        /// <summary>
        /// Keeps the original index i next to the rank, so sections with equal rank can keep their
        /// incoming order as a tie-breaker.
        /// </summary>
        internal (PanelSection, int, int) RankedSection(PanelSection s, int i) => (s, RankSection(s), i);
    }
}

/// <summary>
/// FNV-1a over UTF-16 code units: the hash starts at the offset basis 0x811C9DC5, and each char is
/// XORed in and then multiplied by the prime 0x01000193, wrapping in unchecked uint arithmetic. A
/// null string returns 0, and so does nothing else by design, so null and a string that happens to
/// hash to 0 collide.
/// </summary>
internal sealed class StringHasher { internal static uint ComputeStringHash(string s) { uint hash = 0; if (s == null) return hash; unchecked { hash = (uint)0x811C9DC5; for (int i = 0; i < s.Length; i++) hash = ((uint)s[i] ^ hash) * 0x01000193; } return hash; } }
