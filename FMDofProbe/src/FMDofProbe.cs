/*
 * Supporting state and helpers for the Plugin partial class. A shared list of dismissed panel
 * items is matched by id or by team. Small readers pull strings out of JSON elements, returning
 * empty or null when a value is absent. A route picker builds clickable labels that either write
 * the chat config straight away or record the pending choice before rebuilding the panel. Sections
 * are ranked by title prefix, and a standalone 32-bit FNV-1a hash is provided for strings.
 */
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
    /// <summary>
    /// Shared static list of dismissed items. IsDismissedTitle compares against the id field and
    /// IsKeyUndismissed against the team field, so the same entry can be looked up in two ways.
    /// </summary>
    private static List<(string team, string id, string kind)> _panelDismissed = new();
    /// <summary>
    /// Gives "" both when the key is missing and when the value is not a JSON string, so callers
    /// never see null.
    /// </summary>
    private static string ReadStringProperty(string k, ref JsonObjectRef b) => b.Element.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
    /// <summary>
    /// Unlike the reader above, this gives null for a missing key. GetString throws
    /// InvalidOperationException if the value is present but is neither a string nor null.
    /// </summary>
    private static string ReadNullableString(string k, ref JsonEntryRef b) => b.Entries.TryGetProperty(k, out var v) ? v.GetString() : null;

    /// <summary>
    /// Single-field wrapper so the readers above can take the element by ref.
    /// </summary>
    private struct JsonObjectRef { public JsonElement Element; }
    private struct JsonEntryRef { public JsonElement Entries; }

    /// <summary>
    /// One static instance plus a bank of static delegate fields. The fields start out null, so
    /// invoking one before it has been assigned throws NullReferenceException.
    /// </summary>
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
        /// False on an empty list. Otherwise true as soon as any dismissed entry has id equal to n.
        /// </summary>
        internal bool IsDismissedTitle(string n) => _panelDismissed.Any(d => d.id == n);
        /// <summary>
        /// True on an empty list. False if any dismissed entry has team equal to k.
        /// </summary>
        internal bool IsKeyUndismissed(string k) => _panelDismissed.All(d => d.team != k);
        /// <summary>
        /// A JSON null value becomes "" instead of null.
        /// </summary>
        internal string ReadElementString(JsonElement x) => x.GetString() ?? "";
    }

    private sealed class TextInputForwarder
    {
        public int gen;
        /// <summary>
        /// Reads gen at the moment each character arrives and passes it to OnTextInput along with
        /// the character.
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
            // Marks the active route with a filled dot and every other route with a hollow one.
            // The click handler captures id and reads this object's yml and settings when it runs.
            Label c = ChatAction((id == active ? "● " : "○ ") + label, () =>
            {
                // The cli choice is handed straight to ChooseCli, with no rebuild done here.
                if (id == "cli") { ChooseCli(yml, settings); return; }
                // Switching to api when a key is already stored writes the config at once. Any
                // other case falls through and only records the choice as pending.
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
                        // A write failure is shown as a setup notice rather than thrown. The panel
                        // is rebuilt on both success and failure.
                        _setupNotice = "Could not write config/chat.yml: " + e.Message;
                    }
                    RebuildPanelBody();
                    return;
                }
                _routeChoice = id;
                _apiKeyError = null;
                RebuildPanelBody();
            });
            // Highlights the route currently shown. Any error from setting the style is ignored,
            // and the label is still added.
            try { if (id == shown) c.style.color = new StyleColor(COL_TEXT); } catch { }
            card.Add(c);
        }
    }

    private sealed class SectionOrdering
    {
        public (string[], string[]) Layout;

        /// <summary>
        /// Titles matching a prefix in the first array rank by their index there, and titles
        /// matching the second array rank at 100 plus the index. For example, with Item1 {"A","B"}
        /// and Item2 {"X"}, "Bravo" ranks 1, "Xray" ranks 100 and "Zulu" ranks 1000. The first
        /// matching prefix wins, and Item1 is checked before Item2.
        /// </summary>
        internal int RankSection(PanelSection s)
        {
            // A null title is treated as "", which matches only an empty prefix.
            string t = s.title ?? "";
            for (int i = 0; i < Layout.Item1.Length; i++)
                if (t.StartsWith(Layout.Item1[i])) return i;
            for (int i = 0; i < Layout.Item2.Length; i++)
                if (t.StartsWith(Layout.Item2[i])) return 100 + i;
            return 1000;
        }

        /// <summary>
        /// Keeps the original position i next to the rank, so sections with equal rank can still be
        /// ordered by where they started.
        /// </summary>
        internal (PanelSection, int, int) RankedSection(PanelSection s, int i) => (s, RankSection(s), i);
    }
}

/// <summary>
/// Each character is XORed into the hash, and the result is multiplied by the FNV prime, wrapping
/// on overflow. Null returns 0, while "" returns the offset basis 0x811C9DC5, so the two inputs
/// hash differently.
/// </summary>
internal sealed class StringHasher { internal static uint ComputeStringHash(string s) { uint hash = 0; if (s == null) return hash; unchecked { hash = 0x811C9DC5; for (int i = 0; i < s.Length; i++) hash = (s[i] ^ hash) * 0x01000193; } return hash; } }
