using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;

namespace FMDofProbe
{
    public partial class Plugin : BasePlugin
    {
        private static void ReadVerdicts()
        {
            try
            {
                var path = System.IO.Path.Combine(ModDir, VERDICTS_FILE);
                if (!System.IO.File.Exists(path)) return;
                var mtime = System.IO.File.GetLastWriteTimeUtc(path);
                // An unchanged write time skips the re-parse, so this is cheap to call repeatedly;
                // a rewrite within the file system's timestamp resolution is not seen.
                if (mtime == _verdictsMtime) return;
                // The stamp is taken before parsing, so a file that fails to parse is not retried
                // until it is written again.
                _verdictsMtime = mtime;
                using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
                var root = doc.RootElement;
                // Missing keys and non-string values both read as null, so a malformed field never
                // throws.
                string S(System.Text.Json.JsonElement el, string k) =>
                    el.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                        ? v.GetString() : null;
                // ours is uid -> name
                var ours = new Dictionary<string, string>();
                if (root.TryGetProperty("ours", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var kv in o.EnumerateObject())
                        if (kv.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                            ours[kv.Name] = kv.Value.GetString();
                // players is uid -> { name, club, label, profile, reason, score, rank }
                var verdicts = new Dictionary<string, ChipVerdict>();
                if (root.TryGetProperty("players", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var kv in p.EnumerateObject())
                    {
                        var v = kv.Value;
                        // A duplicate uid key in the file leaves the last entry standing.
                        verdicts[kv.Name] = new ChipVerdict
                        {
                            Name = S(v, "name"),
                            Club = S(v, "club"),
                            Label = S(v, "label"),
                            Profile = S(v, "profile"),
                            Reason = S(v, "reason"),
                            Score = v.TryGetProperty("score", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number && s.TryGetInt32(out var si) ? si : 0,
                            Rank = v.TryGetProperty("rank", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.Number && r.TryGetInt32(out var ri) ? ri : (int?)null,
                        };
                    }
                // Both maps are swapped in whole only after a full parse, so readers never see a
                // half-built set.
                _ours = ours;
                _verdicts = verdicts;
                // Clearing the cached chip owner forces the next pass to rebuild the card against
                // the new verdicts.
                _profileChipFor = null;   // the chip rebuilds from the new file
                Log.LogInfo($"PROFILECHIP: {verdicts.Count} verdicts, {ours.Count} of ours");
            }
            catch (System.Exception ex)
            {
                // On failure the previous verdicts stay in place.
                Log.LogWarning($"PROFILECHIP: verdicts.json not read: {ex.Message}");
            }
        }

        /// <summary>The profile page's PlayerReport panel under ReportBody, or null while
        /// the body is hidden, the report is missing or hidden, or it is not laid out yet
        /// (under 100px tall).</summary>
        private static VisualElement OpenPlayerReport(VisualElement root)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                var body = root.ElementAt(i);
                if (body.name != "ReportBody") continue;
                // Only the first ReportBody child is looked at; a hidden one ends the search
                // rather than trying another.
                if (body.resolvedStyle.display == DisplayStyle.None) return null;
                var rep = FindByName(body, "PlayerReport");
                // The 100px floor keeps the card off a report that exists but has not been laid
                // out yet.
                return rep != null && rep.layout.height >= 100f
                    && rep.resolvedStyle.display != DisplayStyle.None
                    ? rep : null;
            }
            return null;
        }

        /// <summary>The open page's name off its MenuTitle head, tags stripped, or null
        /// while the PlayerName node is not laid out yet (width 0) or is empty.</summary>
        private static string Breadcrumb(VisualElement root)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                var title = root.ElementAt(i);
                if (title.name != "MenuTitle") continue;
                var nameText = FindByName(title, "PlayerName")?.TryCast<TextElement>();
                // A zero width means the heading text is not final yet, so the caller waits a
                // frame rather than matching a stale name.
                if (nameText == null || nameText.layout.width <= 0f) return null;
                var s = Tags.Replace(nameText.text ?? "", "").Trim();
                return s.Length > 0 ? s : null;
            }
            return null;
        }

        /// <summary>Whether a page heading names the given full name: an exact or surname
        /// match, or for an abbreviated heading ("X. Surname") the same initial and surname.</summary>
        private static bool CrumbMatches(string crumb, string full)
        {
            if (string.IsNullOrEmpty(full)) return false;
            // A dot at index 0 or none falls to the plain comparison; "J. Smith" splits into
            // initial "J" and surname "Smith".
            int dot = crumb.IndexOf(". ", StringComparison.Ordinal);
            if (dot <= 0)
                return string.Equals(crumb, full, StringComparison.OrdinalIgnoreCase)
                    || full.EndsWith(" " + crumb, StringComparison.OrdinalIgnoreCase);
            var initial = crumb.Substring(0, dot);
            var surname = crumb.Substring(dot + 2);
            // The initial is compared as a prefix, so "J. Smith" matches both "John Smith" and
            // "Jack Smith".
            return full.StartsWith(initial, StringComparison.OrdinalIgnoreCase)
                && full.EndsWith(" " + surname, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The name a uid carries in the verdicts, else in ours.</summary>
        private static string NameOfUid(string uid)
        {
            if (uid == null) return null;
            // A verdict entry wins over ours, and its name may be null.
            if (_verdicts.TryGetValue(uid, out var v)) return v.Name;
            return _ours.TryGetValue(uid, out var n) ? n : null;
        }

        /// <summary>The open page's (uid, name): the profile the game last opened when its
        /// name matches the heading, else the one verdicts/ours entry the heading matches.</summary>
        private static (string uid, string name) WhoIsOpen(string crumb)
        {
            var last = Core.UidOfDref(Core.LastProfileDref);
            var uid = last.HasValue ? last.GetValueOrDefault().ToString() : null;
            var name = NameOfUid(uid);
            // The profile the game last opened is trusted first, since the heading alone can match
            // several players.
            if (name != null && CrumbMatches(crumb, name)) return (uid, name);
            var hits = _ours.Where(kv => CrumbMatches(crumb, kv.Value))
                .Select(kv => (kv.Key, kv.Value))
                .Concat(_verdicts.Where(kv => CrumbMatches(crumb, kv.Value.Name))
                    .Select(kv => (kv.Key, kv.Value.Name)))
                .Distinct()
                .ToList();
            // An ambiguous heading, two players sharing a surname for example, yields no player
            // rather than a guess.
            return hits.Count == 1 ? hits[0] : (null, null);
        }

        /// <summary>The tier colour on a profile page - the same tones the list rows use;
        /// any other label gets the neutral tone.</summary>
        private static UnityEngine.Color VerdictColour(string label) => label switch
        {
            "SIGN" => COL_SIGN,
            "STRETCH" => COL_STRETCH,
            "SCOUT FIRST" => COL_SCOUT,
            _ => COL_REJECT
        };

        /// <summary>The verdict card at the top right of a profile page: the tier badge,
        /// rank and reason for a listed player, a note for one of ours or an unlisted one,
        /// and a button that asks the advisor about the player.</summary>
        private static VisualElement BuildProfileChip(string uid, string name)
        {
            try
            {
                // The advisor is named by the last word of his name.
                var dof = (_chipDofName ?? "").Split(new[] { ' ' },
                              StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? Tr.T("chip.the_dof");
                // A null uid is looked up as the empty key so TryGetValue does not throw.
                var have = _verdicts.TryGetValue(uid ?? "", out var v);
                var ours = uid != null && _ours.ContainsKey(uid);
                var card = new VisualElement { name = "fmdof-profile-chip" };
                var ps = card.style;
                ps.position = Position.Absolute;
                ps.top = 10;
                ps.right = 24;
                ps.maxWidth = DEPTH_H;
                ps.flexDirection = FlexDirection.Row;
                ps.alignItems = Align.Center;
                ps.paddingTop = 5; ps.paddingBottom = 5;
                ps.paddingLeft = 8; ps.paddingRight = 5;
                // The card background keeps its colour but is forced to 0.92 alpha so the page
                // shows faintly through.
                ps.backgroundColor = new StyleColor(new UnityEngine.Color(COL_CARD_BG.r, COL_CARD_BG.g, COL_CARD_BG.b, 0.92f));
                var edge = new StyleColor(COL_CARD_EDGE);
                ps.borderTopColor = ps.borderBottomColor = ps.borderLeftColor = ps.borderRightColor = edge;
                ps.borderTopWidth = ps.borderBottomWidth = ps.borderLeftWidth = ps.borderRightWidth = 1f;
                Rounded(ps, 6f);
                FmFontOn(card);

                card.Add(CreateLabel($"{dof}:", COL_VOICE, true));

                string question = null;
                // Ours is checked over the verdict, so one of our own players listed in players
                // still gets the ours note.
                if (have && !ours)
                {
                    var badge = CreateLabel(BadgeLabel(v.Label), UnityEngine.Color.black, true, 11f);
                    badge.style.flexShrink = 0f;
                    badge.style.backgroundColor = new StyleColor(VerdictColour(v.Label));
                    badge.style.paddingLeft = 7f; badge.style.paddingRight = 7f;
                    badge.style.paddingTop = 2f; badge.style.paddingBottom = 2f;
                    Rounded(badge.style, 3f);
                    card.Add(badge);
                    var rank = CreateLabel(v.Rank is int listRank
                            ? Tr.T("chip.rank_for", ("rank", listRank), ("profile", Tr.Fm(v.Profile)))
                            : Tr.Fm(v.Profile),
                        COL_TEXT, true);
                    // never truncated
                    rank.style.flexShrink = 0f;
                    card.Add(rank);
                    // SIGN's own reason would repeat the tier; it gets the fixed line instead.
                    var detail = v.Label == "SIGN" ? Tr.T("chip.clears_every_rule") : v.Reason;
                    if (!string.IsNullOrEmpty(detail))
                        card.Add(CreateLabel(detail, COL_DIM, false));
                    question = v.Club != null
                        ? Tr.T("chip.ask.target_at", ("name", v.Name), ("club", v.Club))
                        : Tr.T("chip.ask.target", ("name", v.Name));
                }
                else if (ours)
                {
                    card.Add(CreateLabel(Tr.T("chip.one_of_ours"), COL_DIM, false));
                    question = Tr.T("chip.ask.ours", ("name", name));
                }
                else
                {
                    card.Add(CreateLabel(Tr.T("chip.not_on_lists"), COL_DIM, false));
                    question = Tr.T("chip.ask.unknown", ("name", name));
                }

                var ask = CreateLabel(Tr.T("chip.ask_name", ("name", dof)),
                    UnityEngine.Color.white, true, 12f);
                ask.style.flexShrink = 0f;
                ask.style.marginRight = 0f;
                ask.style.paddingLeft = 10f; ask.style.paddingRight = 10f;
                ask.style.paddingTop = 4f; ask.style.paddingBottom = 4f;
                var normal = new StyleColor(COL_INTERACT);
                // The hover tone lifts each channel by 0.10, capped at 1 so a light base colour
                // stays valid.
                var lit = new StyleColor(new UnityEngine.Color(Math.Min(1f, COL_INTERACT.r + 0.10f),
                                                          Math.Min(1f, COL_INTERACT.g + 0.10f),
                                                          Math.Min(1f, COL_INTERACT.b + 0.10f), 1f));
                ask.style.backgroundColor = normal;
                Rounded(ask.style, 12f);
                ask.pickingMode = PickingMode.Position;
                // These handlers go through HookEvent with the shared list, so the card's
                // callbacks can be released together.
                void enter() => ask.style.backgroundColor = lit;
                void leave() => ask.style.backgroundColor = normal;
                // The question is captured when the card is built, so a card outliving a verdicts
                // reload asks the old question.
                void click() => AskFromProfile(question);
                HookEvent<PointerEnterEvent>(ask, enter, _profileChipCallbacks);
                HookEvent<PointerLeaveEvent>(ask, leave, _profileChipCallbacks);
                HookEvent<ClickEvent>(ask, click, _profileChipCallbacks);
                card.Add(ask);
                return card;
            }
            catch (System.Exception ex)
            {
                Log.LogWarning($"PROFILECHIP: build failed: {ex.Message}");
                // A null return means no card is shown for this page rather than the failure
                // reaching the UI loop.
                return null;
            }
        }

        /// <summary>Hides the chip, brings the panel up (restored or opened) and asks
        /// the question there.</summary>
        private static void AskFromProfile(string question)
        {
            // The chip is hidden first so it does not sit over the panel that opens.
            HideProfileChip();
            if (!_panelVisible)
            {
                // A minimised panel is restored instead of toggled, since toggling could hide it.
                if (_panelMinimised) RestorePanel(); else TogglePanel();
            }
            // Visibility is checked again because opening the panel may not succeed; the question
            // is then dropped.
            if (_panelVisible)
                AskFromPanel(question);
            Log.LogInfo("PROFILECHIP: asked from a player's profile");
        }

        /// <summary>Each heartbeat: on an open player profile the verdict card sits at the
        /// report's top right, built once per player (and again when verdicts.json changes);
        /// when the page closes the card goes with it.</summary>
        private static void ProfileChipPoll()
        {
            try
            {
                var root = Core.FindMainRoot();
                var report = root != null ? OpenPlayerReport(root) : null;
                var crumb = report != null ? Breadcrumb(root) : null;
                if (crumb == null)
                {
                    if (_profileChip != null) HideProfileChip();
                    return;
                }
                var (uid, name) = WhoIsOpen(crumb);
                var key = uid ?? crumb;
                if (_profileChip != null && _profileChipFor == key && _profileChip.parent == report) return;
                HideProfileChip();
                var chip = BuildProfileChip(uid, name ?? crumb);
                if (chip == null) return;
                report.Add(chip);
                _profileChip = chip;
                _profileChipFor = key;
            }
            catch (System.Exception ex) { Log.LogWarning($"PROFILECHIP: poll failed: {ex.Message}"); }
        }

        /// <summary>The club template the interview's first three answers point to.</summary>
        private static string InterviewTemplate()
        {
            var aim = _interviewAnswers[0]?.Label;
            var build = _interviewAnswers[1]?.Build;
            var style = _interviewAnswers[2]?.Label;
            // Order sets priority: a survival aim overrides every build and style answer.
            if (aim == "Stay up") return "Survival";
            if (build == "academy")
                return style == "Keep the ball" ? "Possession and academy" : "Youth development";
            if (build == "trade") return "Trading club";
            if (build == "bargain") return "Moneyball";
            if (style == "Press and counter") return "High intensity";
            return "Win now";
        }

        /// <summary>The outfield shape of the depth slots ("4-3-3", or "4-1-2-3" with
        /// holding midfielders), or null when there are none or they do not add up to ten.</summary>
        private static string InterviewShape()
        {
            // The local function is only called after the null check below, so a null depth list
            // never reaches Where.
            int N(string[] pos) => _depth.Where(e => pos.Contains(e.pos)).Sum(f => f.slots);
            if (_depth == null || _depth.Count == 0) return null;
            int back = N(new[] { "LB", "CB", "RB" });
            int holding = N(new[] { "DM" });
            int mid = N(new[] { "CM" });
            int front = N(new[] { "AM", "LW", "RW", "ST" });
            // Ten outfield players are required; "GK" and any unlisted position do not count, so
            // such slots make the shape null.
            if (back + holding + mid + front != 10) return null;
            // Example: back 4, DM 1, CM 2, front 3 gives "4-1-2-3"; with no DM, 4, 3, 3 gives
            // "4-3-3".
            return holding > 0 ? $"{back}-{holding}-{mid}-{front}" : $"{back}-{mid}-{front}";
        }

        /// <summary>Whether the interview was already finished for this save.</summary>
        private static bool InterviewDoneFor(string save)
        {
            try
            {
                var path = System.IO.Path.Combine(ModDir, INTERVIEW_FILE);
                return save != null && System.IO.File.Exists(path)
                    && System.IO.File.ReadAllLines(path).Contains(save);
            }
            catch { return false; }
        }

        /// <summary>Records the current save as interviewed, one save id per line.</summary>
        private static void MarkInterviewDone()
        {
            try
            {
                // The done check keeps the file to one line per save.
                if (_deskSave == null || InterviewDoneFor(_deskSave)) return;
                System.IO.File.AppendAllLines(System.IO.Path.Combine(ModDir, INTERVIEW_FILE), new[] { _deskSave });
            }
            catch (System.Exception ex)
            {
                Log.LogWarning($"INTERVIEW: {INTERVIEW_FILE} not written: {ex.Message}");
            }
        }

        /// <summary>Whether to offer the interview: not dismissed, a known save not yet
        /// interviewed, a setup loaded with no template and no philosophy filled in.</summary>
        private static bool InterviewWanted()
        {
            if (_interviewDismissed || _deskSave == null || InterviewDoneFor(_deskSave)) return false;
            LoadSetupJson();
            // No loaded setup means no interview, since there is nowhere to write its result.
            if (!(_panelConfig is System.Text.Json.JsonElement config)) return false;
            if (config.TryGetProperty("template", out var template)
                && template.ValueKind == System.Text.Json.JsonValueKind.Object)
                return false;
            // A philosophy value counts as filled unless null, blank or an empty JSON array.
            return !SetupSectionNode("philosophy").Any(kv => kv.Value != null
                && !string.IsNullOrWhiteSpace(kv.Value.ToString())
                && kv.Value.ToString() != "[]");
        }

        #pragma warning restore CA1416
    }
}
