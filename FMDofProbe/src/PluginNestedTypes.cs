/*
 * Supports the plugin's UI Toolkit panel with helpers and nested types. The helpers build
 * clickable labels: each runs a given action and then rebuilds the panel body. GetSummaryReason
 * maps reason text to translated summary strings. Plain data holders carry sections, entries,
 * rows, pitch spots, depth slots, transfer windows and summary targets into the panel. Small
 * builder classes keep a target VisualElement in a field, which must be set before their Add
 * methods run, and append styled cards, route buttons or stat columns to it. PanelFilters pairs a
 * table of static delegate slots with one shared instance whose methods read _panelDismissed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    /// <summary>
    /// Builds a Label styled as a button and appends it to host.buttons, so that element must exist
    /// before the call. Both structs are passed by ref but only read. The Large style raises the
    /// font to 15, padding to 16 by 9 and adds a top margin. A primary button gets the interact
    /// colour over whatever ButtonLook set.
    /// </summary>
    private static void AddActionButton(string text, Action act, bool primary, ref ButtonStyle style, ref ButtonHost host)
    {
        var button = new Label { text = text };
        ButtonLook(button);
        button.style.marginRight = new StyleLength(8f);
        if (style.Large)
        {
            button.style.fontSize = new StyleLength(15f);
            button.style.paddingLeft = button.style.paddingRight = new StyleLength(16f);
            button.style.paddingTop = button.style.paddingBottom = new StyleLength(9f);
            button.style.marginTop = new StyleLength(10f);
        }
        if (primary)
        {
            button.style.backgroundColor = new StyleColor(COL_INTERACT);
        }
        // The action runs before the rebuild, so the rebuilt body shows any state the action
        // changed; if the action throws, the rebuild is skipped.
        OnClick(button, () =>
        {
            act();
            RebuildPanelBody();
        });
        host.buttons.Add(button);
    }

    /// <summary>
    /// Builds a small dim text link with the same run-then-rebuild click as the buttons. It is
    /// added to the given container, or to host.buttons when into is null.
    /// </summary>
    private static void AddLinkLabel(string text, Action act, VisualElement into, ref ButtonHost host)
    {
        var link = new Label { text = text };
        ZeroBox(link.style);
        link.style.color = new StyleColor(COL_DIM);
        link.style.fontSize = new StyleLength(12f);
        link.style.marginLeft = new StyleLength(10f);
        link.style.marginTop = new StyleLength(12f);
        OnClick(link, () =>
        {
            act();
            RebuildPanelBody();
        });
        (into ?? host.buttons).Add(link);
    }

    /// <summary>
    /// Maps free-text reason strings to a translated summary line by case-sensitive substring
    /// checks, and the first match wins. "wage" is tested before "age" because "wage" contains
    /// "age": "wage too high" yields summary.why.wage, not summary.why.age. Both "score" and "bar"
    /// map to the fit text. Null input or text matching none of the words returns null, so callers
    /// must handle a missing line.
    /// </summary>
    internal static string GetSummaryReason(string why)
    {
        if (why == null) return null;
        if (why.Contains("fee")) return Pipeline.Tr.T("summary.why.fee");
        if (why.Contains("wage")) return Pipeline.Tr.T("summary.why.wage");
        if (why.Contains("score") || why.Contains("bar")) return Pipeline.Tr.T("summary.why.fit");
        if (why.Contains("age"))  return Pipeline.Tr.T("summary.why.age");
        return null;
    }

    /// <summary>
    /// One panel block: an optional title plus free lines and structured entries. Both lists start
    /// empty, so callers can add to them without null checks.
    /// </summary>
    private sealed class PanelSection
    {
        public string title;
        public List<string> lines = new List<string>();
        public List<PanelEntry> entries = new List<PanelEntry>();
    }

    /// <summary>
    /// One displayed item, made mostly of ready-to-show strings. Unlike the section lists, reasons
    /// starts null. row carries the structured data behind the entry when there is any.
    /// </summary>
    private sealed class PanelEntry
    {
        public string badge, title, sub, right, big, label, pic, attr,
                      tone, market, id, ask;
        public bool person;
        public List<string> reasons;
        public PanelRow row;
    }

    /// <summary>
    /// Structured row data behind an entry. The nullable ints keep "not known" apart from a real
    /// zero for age, score and report count.
    /// </summary>
    private sealed class PanelRow
    {
        public string kind, uid, club, clubUid, fee, wage, why, expires;
        public int? age, score, reports;
        public bool expiresSoon, idle;
        public List<string> ratings, notes;
        public List<int> last5;
    }

    /// <summary>
    /// A player marker for a pitch view. The name, picture and role strings travel with float x and
    /// y placement values, and duel is a nullable number.
    /// </summary>
    private sealed class PitchSpot
    {
        public string name, pic, pos, role, flag, suggest;
        public int? duel;
        public float x, y;
    }

    /// <summary>
    /// One depth-chart position. slots defaults to 1. Each player tuple holds picture, name, an
    /// optional dur value and a uniq flag. The lists start empty.
    /// </summary>
    private sealed class DepthSlotUi
    {
        public string pos, level, heir;
        public bool faded;
        public int slots = 1;
        public List<(string pic, string name, int? dur, bool uniq)> players
            = new List<(string, string, int?, bool)>();
        public List<string> notes = new List<string>();
    }

    /// <summary>
    /// Score is always present while Rank is nullable, so an unranked verdict still carries a
    /// score.
    /// </summary>
    private sealed class ChipVerdict
    {
        public string Name, Club, Label, Profile, Reason;
        public int Score;
        public int? Rank;
    }

    private sealed class Choice
    {
        public string Label, Ambition, Build, Style;
    }

    /// <summary>
    /// One line in a transfer window list; options is a plain count and mine is a flag.
    /// </summary>
    private sealed class WindowItemUi
    {
        public string kind, pos, why;
        public string name, uid, club, tag, fee, status, note;
        public bool mine;
        public int options;
    }

    /// <summary>
    /// View data for one transfer window. The three lists start empty, and days is a plain int with
    /// no nullable "unknown" state.
    /// </summary>
    private sealed class WindowUi
    {
        public string id, name, phase, opens, closes, agreedOn;
        public string budget, grade, gradeLine, agree, edits;
        public int days;
        public bool agreed, preview, saleOffered;
        public List<WindowItemUi> items = new List<WindowItemUi>();
        public List<string> addChoices = new List<string>();
        public List<string> dropped = new List<string>();
    }

    /// <summary>
    /// A summary candidate. Fee is display text, while FeeValue is the number
    /// BudgetStatsBuilder.FitsBudget compares; a null FeeValue counts as fitting any budget.
    /// </summary>
    private sealed class SummaryTarget
    {
        public string Name, Profile, Badge, Fee, Why;
        public int Score;
        public double? FeeValue;
    }

    /// <summary>
    /// Every static delegate field here starts null. Invoking one before something assigns it
    /// throws NullReferenceException, so assignment must come before use.
    /// </summary>
    [Serializable]
    private sealed class PanelFilters
    {
        public static Func<PanelSection, bool> SectionHasEntries;
        public static Func<PanelSection, (PanelSection, string, bool)> SectionWithTitleFlag;
        public static Func<(string, string, string), bool> TripleMatchesKey;
        public static Func<(string, string, string), string> TripleFirstItem;
        public static Func<(string, string, string), string> TripleSecondItem;
        public static Action RefreshAction;
        public static Func<PanelEntry, bool> EntryIsPrimary;
        public static Func<PanelSection, bool> SectionIsCollapsed;
        public static Func<PanelSection, bool> SectionIsVisible;
        public static Func<PanelSection, bool> SectionHasLines;
        public static Func<PanelEntry, bool> EntryHasReasons;
        public static Func<PanelSection, bool> SectionIsPlayerList;
        public static Func<PanelEntry, bool> EntryIsPerson;
        public static Func<(PanelSection, string, bool), PanelSection> SectionFromTuple;
        public static Func<PanelSection, (PanelSection, string, bool)> SectionToTuple;
        public static Func<string, bool> StringIsNonEmpty;
        public static Func<string, bool> StringIsSetting;
        public static Func<string, bool> StringIsRoute;
        public static Func<string, bool> StringIsProvider;
        public static Func<string, bool> StringIsTeamKey;
        public static Func<string, bool> StringIsClubKey;
        public static Func<string, bool> StringIsPlayerKey;
        public static Func<string, bool> StringIsStatusKey;
        public static Func<string, bool> StringIsPhaseKey;
        public static Func<string, bool> StringIsGradeKey;
        public static Func<string, bool> StringIsAgreeKey;
        public static Func<string, bool> StringIsEditKey;
        public static Func<string, bool> StringIsItemKind;
        public static Func<string, bool> StringIsPositionKey;
        public static Func<string, bool> StringIsTagKey;
        public static Func<string, bool> StringIsNoteKey;
        public static Func<string, bool> StringIsFeeKey;
        public static Func<string, bool> StringIsWageKey;
        public static Func<(PanelSection, int, int), int> TripleSectionRankA;
        public static Func<(PanelSection, int, int), int> TripleSectionRankB;
        public static Func<(PanelSection, int, int), PanelSection> TripleSectionWithRank;
        public static Func<PanelEntry, bool> EntryIsVisible;
        public static Func<string, bool> StringIsHeading;
        public static Func<PanelEntry, bool> EntryIsStarter;
        public static Func<PanelEntry, bool> EntryIsReserve;
        public static Func<PanelEntry, bool> EntryIsLoan;
        public static Func<PanelEntry, bool> EntryIsExpiring;
        public static Predicate<string> StringPredicateA;
        public static Predicate<string> StringPredicateB;
        public static Func<JsonElement, string> JsonElementToString;
        public static Func<string, int> StringToInt;
        public static Func<KeyValuePair<string, int>, bool> CountPairIsPositive;
        public static Func<KeyValuePair<string, int>, string> CountPairToKey;
        public static Func<(int, string), int> RankPairIsPositive;
        public static Func<(int, string), string> RankPairToText;
        public static Func<string, int> StringToRank;
        public static Func<PanelSection, bool> SectionIsLeague;
        public static Func<PanelSection, bool> SectionIsCup;
        public static Func<PanelSection, bool> SectionIsBench;
        public static Func<PanelEntry, bool> EntryIsSelected;
        public static Action ClearSelection;
        public static Action<ClickEvent> ClickHandlerA;
        public static Action ReloadAction;
        public static Action<ClickEvent> ClickHandlerB;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonPropertyIsSet;
        public static Func<KeyValuePair<string, JsonNode>, string> JsonPropertyToText;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonPropertyIsEnabled;
        public static Action ResetAction;
        public static Action<string> LogMessageA;
        public static Action<string> LogMessageB;
        public static Action SaveAction;
        public static Action ApplyAction;
        public static Action<string> ShowNoticeA;
        public static Action<string> ShowNoticeB;
        public static Action<string> ShowNoticeC;
        public static Action<string> ShowNoticeD;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonPropertyIsItem;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonPropertyIsGroup;
        public static Func<KeyValuePair<string, JsonNode>, (string, JsonObject)> JsonPropertyToObject;
        public static Func<(string, JsonObject), string> ObjectPairToName;
        public static Action RebuildAction;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonPropertyIsOption;
        public static Func<JsonNode, string> JsonNodeToText;
        public static Func<string, bool> StringIsPitchKey;
        public static Func<PitchSpot, bool> PitchSpotIsStarter;
        public static Func<PitchSpot, bool> PitchSpotIsBench;
        public static Func<PitchSpot, bool> PitchSpotIsInjured;
        public static Func<PitchSpot, bool> PitchSpotIsSuggested;
        public static Func<(string, string, string), bool> TripleIsMatch;
        public static Func<(string, string, int?, bool), string> DuelTupleToText;
        public static Func<DepthSlotUi, bool> DepthSlotIsFaded;
        public static Func<string, string> StringToTrimmed;
        public static Func<JsonElement, string> JsonElementToLabel;
        public static Func<JsonElement, int> JsonElementToCount;
        public static Func<JsonElement, string> JsonElementToTitle;
        public static Func<PanelEntry, string> EntryToBadge;
        public static Func<string, bool> StringIsHidden;
        public static Func<PanelEntry, bool> EntryIsHidden;
        public static Action<Keyboard> KeyboardHandler;
        public static Action CloseAction;
        public static Func<bool> HasPendingChanges;
        public static Action ConfirmAction;
        public static Action CancelAction;
        public static Action ContinueAction;
        public static Action<JsonObject> ObjectHandlerA;
        public static Action RetryAction;
        public static Action SkipAction;
        public static Action FinishAction;
        public static Action<Pipeline.Handover.Event> HandoverEventHandler;
        public static Func<string, bool> StringIsHandoverKey;
        public static Func<KeyValuePair<string, string>, (string, string)> PairToTuple;
        public static Func<KeyValuePair<string, ChipVerdict>, (string, string)> ChipPairToTuple;
        public static Func<DepthSlotUi, int> DepthSlotToRank;
        public static Func<KeyValuePair<string, JsonNode>, bool> JsonPropertyIsTeam;
        public static Action RefreshPanelAction;
        public static Func<Choice, string> ChoiceToLabel;
        public static Action ChoiceAction;
        public static Action StartAction;
        public static Action StopAction;
        public static Action PauseAction;
        public static Func<string, bool> StringIsFilter;
        public static Action<JsonObject> ObjectHandlerB;
        public static Action SaveDraftAction;
        public static Action<JsonObject> ObjectHandlerC;
        public static Action ExitAction;
        public static Func<PanelSection, bool> SectionIsSummary;
        public static Func<SummaryTarget, bool> TargetIsAffordable;
        public static Func<SummaryTarget, int> TargetToScore;
        public static Func<SummaryTarget, bool> TargetHasFee;
        public static Func<SummaryTarget, bool> TargetHasWhy;
        public static Func<SummaryTarget, bool> TargetHasBadge;
        public static Func<SummaryTarget, string> TargetToName;
        public static Func<SummaryTarget, bool> TargetIsListed;
        public static Func<SummaryTarget, int> TargetToRank;
        public static Func<SummaryTarget, int> TargetToCount;
        public static Func<SummaryTarget, string> TargetToLabel;
        public static Func<string, bool> StringIsSummaryKey;
        public static Func<string, string> StringToSummaryKey;
        public static Func<IGrouping<string, string>, int> GroupToCount;
        public static Func<PanelSection, IEnumerable<PanelEntry>> SectionToEntries;
        public static Func<PanelEntry, string> EntryToTitle;
        public static Func<string, bool> StringIsSectionKey;

        /// <summary>
        /// One shared instance. Its methods keep no state of their own and read the outer static
        /// _panelDismissed collection.
        /// </summary>
        public static readonly PanelFilters Instance = new PanelFilters();

        /// <summary>
        /// True when any dismissed tuple's second item equals name, and false on an empty
        /// collection. The comparison is ordinal string equality.
        /// </summary>
        internal bool HasDismissedLabel(string name)
        {
            return _panelDismissed.Any(dismissed => dismissed.Item2 == name);
        }

        /// <summary>
        /// True when no dismissed tuple's first item equals key. All on an empty collection returns
        /// true, so with nothing dismissed every key passes.
        /// </summary>
        internal bool IsNotDismissedKey(string key)
        {
            return _panelDismissed.All(dismissed => dismissed.Item1 != key);
        }

        /// <summary>
        /// GetString returns null for a JSON null, which becomes "". For numbers, objects and other
        /// non-string kinds it throws InvalidOperationException, so callers must pass string or
        /// null elements.
        /// </summary>
        internal string GetStringOrEmpty(JsonElement element)
        {
            return element.GetString() ?? "";
        }
    }

    /// <summary>
    /// Forwards typed characters and IME composition updates to OnTextInput and OnImeComposition.
    /// Each call passes along the gen value held in this instance, so gen must be set before the
    /// relay receives input.
    /// </summary>
    private sealed class ImeInputRelay
    {
        public int gen;

        internal void HandleTextInput(char c)
        {
            OnTextInput(gen, c);
        }

        internal void HandleImeComposition(IMECompositionString composition)
        {
            OnImeComposition(gen, composition);
        }
    }

    private sealed class ApproachCardState
    {
        public string startedFrom;
        public VisualElement stats;

        /// <summary>
        /// Plain string equality on the template name; a null startedFrom matches only a template
        /// whose Name is also null.
        /// </summary>
        internal bool MatchesStartedFrom(Pipeline.Templates.Entry template)
        {
            return template.Name == startedFrom;
        }

        /// <summary>
        /// Appends one stat card to stats, which must already be set. A flex-grow of 1 with a
        /// flex-basis of 0 splits the row width equally among cards. Only cards after the first get
        /// a left margin, so the row starts flush and has 10px gaps between cards.
        /// </summary>
        internal void AddStatCard(string label, string value, string note)
        {
            var card = new VisualElement();
            card.style.flexGrow = new StyleFloat(1f);
            card.style.flexBasis = new StyleLength(0f);
            if (stats.childCount > 0)
            {
                card.style.marginLeft = new StyleLength(10f);
            }
            card.style.paddingLeft = new StyleLength(12f);
            card.style.paddingRight = new StyleLength(12f);
            card.style.paddingTop = new StyleLength(8f);
            card.style.paddingBottom = new StyleLength(8f);
            card.style.backgroundColor = new StyleColor(new Color(1f, 1f, 1f, 0.035f));
            card.style.borderLeftWidth = new StyleFloat(3f);
            card.style.borderLeftColor = new StyleColor(COL_CARD_EDGE);
            Rounded(card.style, 4f);

            var caption = new Label { text = label };
            ZeroBox(caption.style);
            FmFont(caption, FmFontKind.Condensed);
            caption.style.color = new StyleColor(COL_DIM);
            caption.style.fontSize = new StyleLength(12f);
            card.Add(caption);

            // A null value shows the translated "not set" text in the dim colour instead of the
            // normal text colour. The colour check on the next line tests the same null, so text
            // and tint always agree.
            var valueLabel = new Label { text = value ?? Pipeline.Tr.T("setup.not_set") };
            ZeroBox(valueLabel.style);
            valueLabel.style.color = new StyleColor(value != null ? COL_TEXT : COL_DIM);
            valueLabel.style.fontSize = new StyleLength(18f);
            valueLabel.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            valueLabel.style.marginTop = new StyleLength(2f);
            card.Add(valueLabel);

            // The note line is optional; with a null note the card holds only the caption and the
            // value.
            if (note != null)
            {
                var noteLabel = new Label { text = note };
                ZeroBox(noteLabel.style);
                noteLabel.style.color = new StyleColor(COL_DIM);
                noteLabel.style.fontSize = new StyleLength(11f);
                card.Add(noteLabel);
            }
            stats.Add(card);
        }
    }

    private sealed class ChatRouteBuilder
    {
        public string shown;
        public string ConfigPath;
        public Pipeline.ChatSettings settings;
        public VisualElement card;

        /// <summary>
        /// Adds one route option to card. A filled circle marks the route whose id equals shown,
        /// and a hollow circle marks the others. The click handler takes one of three branches.
        /// "cli" hands off to ChooseCli and returns without a rebuild here. "api" switches straight
        /// away when the provider is not already api and a stored key exists. Any other case
        /// records the id as the pending route choice, clears the key error and rebuilds.
        /// </summary>
        internal void AddRouteButton(string id, string label)
        {
            Label button = ChatAction((id == shown ? "● " : "○ ") + label, () =>
            {
                if (id == "cli")
                {
                    ChooseCli(ConfigPath, settings);
                    return;
                }
                // With the stored key, switching needs no key entry. It clears the pending choice
                // and error and posts a route notice. If UseApiKey throws, the notice instead
                // carries the exception message, and the panel is rebuilt either way.
                if (id == "api" && settings.Provider != "api" && !string.IsNullOrEmpty(settings.ApiKey))
                {
                    try
                    {
                        Pipeline.Hosted.UseApiKey(ConfigPath, settings.ApiKey);
                        _routeChoice = null;
                        _apiKeyError = null;
                        _setupNoticeRoute = true;
                        _setupNotice = Pipeline.Tr.T("setup.route.api_again");
                        Plugin.Log.LogInfo("SETUP: chat route api, the stored key");
                    }
                    catch (Exception ex)
                    {
                        _setupNoticeRoute = true;
                        _setupNotice = Pipeline.Tr.T("setup.yml_failed", new (string, object)[] { ("error", ex.Message) });
                    }
                    RebuildPanelBody();
                    return;
                }
                _routeChoice = id;
                _apiKeyError = null;
                RebuildPanelBody();
            });
            // Any exception while tinting the selected button is swallowed, so the button is still
            // added to the card.
            try
            {
                if (id == shown)
                {
                    button.style.color = new StyleColor(COL_TEXT);
                }
            }
            catch
            {
            }
            card.Add(button);
        }
    }

    private sealed class BudgetStatsBuilder
    {
        public double? left;
        public VisualElement stats;

        /// <summary>
        /// A limit or fee that is missing cannot rule a target out, so either null gives true. The
        /// comparison is inclusive: with 5,000,000 left, a fee of 5,000,000 fits and 5,100,000 does
        /// not.
        /// </summary>
        internal bool FitsBudget(SummaryTarget target)
        {
            if (left.HasValue && target.FeeValue.HasValue)
            {
                return target.FeeValue.Value <= left.Value;
            }
            return true;
        }

        /// <summary>
        /// Appends a right-aligned column to stats: the bold figure on top and a small caption
        /// below. A null figure adds nothing at all, caption included.
        /// </summary>
        internal void AddBigStat(string big, string label)
        {
            if (big == null) return;

            var column = new VisualElement();
            column.style.alignItems = new StyleEnum<Align>(Align.FlexEnd);
            column.style.marginLeft = new StyleLength(18f);

            var bigLabel = new Label { text = big };
            ZeroBox(bigLabel.style);
            bigLabel.style.color = new StyleColor(COL_TEXT);
            bigLabel.style.fontSize = new StyleLength(14f);
            bigLabel.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            column.Add(bigLabel);

            var caption = new Label { text = label };
            ZeroBox(caption.style);
            caption.style.color = new StyleColor(COL_DIM);
            caption.style.fontSize = new StyleLength(11f);
            column.Add(caption);

            stats.Add(column);
        }
    }

    /// <summary>
    /// Groups holds two prefix lists. Both arrays must be non-null, since a default tuple makes
    /// GetSectionRank throw.
    /// </summary>
    private sealed class SectionOrderer
    {
        public (string[], string[]) Groups;

        /// <summary>
        /// Ranks a section by the first prefix its title starts with. A match in the first list
        /// gives its index: a title matching Item1[2] ranks 2. A match in the second list gives 100
        /// plus its index: a match on Item2[3] ranks 103. A title with no match ranks 1000. A null
        /// title is treated as empty. The first list is searched fully before the second, and the
        /// bands stay apart only while the first list has fewer than 100 prefixes and the second
        /// fewer than 900.
        /// </summary>
        internal int GetSectionRank(PanelSection section)
        {
            string title = section.title ?? "";
            for (int i = 0; i < Groups.Item1.Length; i++)
            {
                if (title.StartsWith(Groups.Item1[i])) return i;
            }
            for (int i = 0; i < Groups.Item2.Length; i++)
            {
                if (title.StartsWith(Groups.Item2[i])) return 100 + i;
            }
            return 1000;
        }

        /// <summary>
        /// Carries the section's original index next to its rank, so sections with equal rank can
        /// still be told apart by position.
        /// </summary>
        internal (PanelSection, int, int) CreateRankedSection(PanelSection section, int index)
        {
            return (section, GetSectionRank(section), index);
        }
    }

    private struct JsonDataHolder
    {
        public JsonElement Document;
    }

    private struct JsonEntryHolder
    {
        public JsonElement Entries;
    }

    /// <summary>
    /// Read by AddActionButton, where Large switches to the bigger font, padding and top margin.
    /// </summary>
    private struct ButtonStyle
    {
        public bool Large;
    }

    /// <summary>
    /// buttons is where AddActionButton appends and where AddLinkLabel falls back when it gets no
    /// container.
    /// </summary>
    private struct ButtonHost
    {
        public VisualElement col;
        public VisualElement buttons;
    }

    private struct PanelContext
    {
        public List<PanelEntry> tiles;
        public VisualElement row;
    }

    /// <summary>
    /// Passed to FmFont to pick a typeface; the stat-card captions use Condensed.
    /// </summary>
    private enum FmFontKind { Title, Condensed, Body }
}
