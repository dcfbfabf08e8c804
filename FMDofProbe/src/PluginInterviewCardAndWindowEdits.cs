/*
 * Builds the interview card shown in the plugin's panel and drives it step by step, and provides
 * the helpers used to edit the current window's plan. BuildInterview renders the card according to
 * _interviewStep: steps 0 to 2 ask the questions and each answer advances the step, step 3
 * proposes a template and applies it, step 5 asks for a route, and any other step shows the
 * closing line. Applying stores a philosophy object and a two-minute deadline; InterviewPoll then
 * waits for setup.json to change to the chosen template before merging those answers into its
 * philosophy section. InterviewPending throttles its own check to once every five seconds.
 * EditWindow parses the window's edits JSON, makes sure the expected keys exist, lets a callback
 * change it, and sends the result back to Core.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FMDofProbe.Pipeline;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMDofProbe
{
    public partial class Plugin : BasePlugin
    {
        // The interview card: the director's picture beside the current question and its answers,
        // then the proposed approach, the route notice or the closing line.
        private static bool BuildInterview(bool big)
        {
            // The Add* helpers receive style and host by ref, so they can read the Large flag and
            // add into host.col and host.buttons; both of those are assigned below, before any
            // helper is called.
            var style = new ButtonStyle { Large = big };
            var host = new ButtonHost();
            try
            {
                var card = new VisualElement();
                StyleCard(card);
                card.style.flexShrink = 0f;
                card.style.borderLeftWidth = 4f;
                card.style.borderLeftColor = COL_CARD_EDGE;
                // The large layout uses auto width capped at 980 and extra padding. It also adds a
                // one-pixel border in COL_VOICE at 45% alpha on the three sides that the 4px left
                // edge doesn't cover.
                if (style.Large)
                {
                    card.style.width = new StyleLength(StyleKeyword.Auto);
                    card.style.maxWidth = 980f;
                    card.style.paddingLeft = 28f;
                    card.style.paddingRight = 28f;
                    card.style.paddingTop = 18f;
                    card.style.paddingBottom = 24f;
                    card.style.marginTop = 40f;
                    var faint = new Color(COL_VOICE.r, COL_VOICE.g, COL_VOICE.b, 0.45f);
                    card.style.borderTopColor = card.style.borderRightColor = card.style.borderBottomColor = faint;
                    card.style.borderTopWidth = card.style.borderRightWidth = card.style.borderBottomWidth = 1f;
                }
                // The title key is "done" for step 4, "route" for step 5 and "start" for every
                // other step.
                var title = AddPanelTitle(card, Tr.T(_interviewStep == 4 ? "interview.title.done" : _interviewStep == 5 ? "interview.title.route" : "interview.title.start"));
                if (style.Large) title.style.fontSize = TOPBAR_FACE;

                var row = TableLine();
                row.style.alignItems = Align.FlexStart;
                row.style.marginTop = 4f;
                string name = _dofName ?? Tr.Fm(PersonRole);
                float size = style.Large ? 96f : 48f;
                // The texture is only probed when a uid exists. If there is a uid but the picture
                // path loads no texture, the card draws FmPicture keyed "person_" plus the uid;
                // otherwise it draws Avatar from the path.
                VisualElement pic = _dofUid != null && LoadTexture(_dofPicPath) == null
                    ? FmPicture("person_" + _dofUid, name, size, true)
                    : Avatar(_dofPicPath, name, size, true);
                pic.style.marginRight = style.Large ? 24f : 14f;
                row.Add(pic);
                host.col = new VisualElement();
                host.col.style.flexGrow = 1f;
                host.col.style.flexShrink = 1f;
                row.Add(host.col);
                card.Add(row);
                host.buttons = TableLine();
                host.buttons.style.flexWrap = Wrap.Wrap;

                // Steps 0, 1 and 2 index InterviewQuestions, and each step shows its own question
                // and answer buttons.
                if (_interviewStep <= 2)
                {
                    var choices = InterviewQuestions[_interviewStep].Item2;
                    if (_interviewStep == 0) AddVoiceLabel(Tr.T("interview.intro", ("name", name)), ref style, ref host);
                    AddVoiceLabel(Tr.T(InterviewQuestionKeys[_interviewStep]), ref style, ref host);
                    // The closures use this local copy, so a click records the step the card was
                    // built for rather than whatever the field holds later. Clicking stores the
                    // choice at that index and moves on one step.
                    int step = _interviewStep;
                    foreach (var choice in choices)
                    {
                        AddActionButton(Tr.T(InterviewAnswerKeys[choice.Label]), () =>
                        {
                            _interviewAnswers[step] = choice;
                            _interviewStep = step + 1;
                        }, false, ref style, ref host);
                    }
                    // The back link appears only from the second question onward.
                    if (_interviewStep > 0) AddLinkLabel(Tr.T("interview.back"), () => _interviewStep = step - 1, null, ref host);
                    // Answering it yourself marks the interview done and hides the card with -1.
                    // Resetting _interviewPendingAt to MinValue makes the next InterviewPending
                    // call recheck at once instead of waiting up to five seconds.
                    AddLinkLabel(Tr.T("interview.myself"), () =>
                    {
                        MarkInterviewDone();
                        _interviewStep = -1;
                        _interviewPendingAt = DateTime.MinValue;
                        _activeTab = SETUP_TAB;
                    }, null, ref host);
                    // The progress count is one-based: step 1 passes n=2 with of=3.
                    var progress = new Label { text = Tr.T("interview.progress", ("n", _interviewStep + 1), ("of", 3)) };
                    ZeroBox(progress.style);
                    progress.style.color = COL_DIM;
                    progress.style.fontSize = 11f;
                    progress.style.marginTop = 8f;
                    host.col.Add(host.buttons);
                    host.col.Add(progress);
                }
                else if (_interviewStep == 3)
                {
                    string tName = InterviewTemplate();
                    // The entry is matched by name and is null when no setup template carries that
                    // name.
                    var entry = SetupTemplates().FirstOrDefault(t => t.Name == tName);
                    string shape = InterviewShape();
                    string blurb = TemplateBlurb(entry);
                    // Only for English, the blurb's first letter is lowercased before it is placed
                    // into the approach_blurb sentence.
                    if (!string.IsNullOrEmpty(blurb) && Tr.Lang == "en") blurb = char.ToLowerInvariant(blurb[0]) + blurb.Substring(1);
                    AddVoiceLabel(string.IsNullOrEmpty(blurb)
                        ? Tr.T("interview.approach", ("template", TemplateName(entry) ?? tName))
                        : Tr.T("interview.approach_blurb", ("template", TemplateName(entry) ?? tName), ("blurb", blurb)), ref style, ref host);
                    AddVoiceLabel(shape != null ? Tr.T("interview.plan_shape", ("shape", shape)) : Tr.T("interview.plan"), ref style, ref host);
                    AddActionButton(Tr.T("interview.set_it_up"), () =>
                    {
                        // If there is no entry or LiveApplyTemplate returns false, a notice is
                        // shown and the card stays on step 3.
                        if (entry == null || !Core.LiveApplyTemplate(entry.Slug))
                        {
                            _setupNoticeRoute = false;
                            _setupNotice = entry == null ? Tr.T("interview.no_template", ("template", tName)) : Tr.T("interview.pipeline_off");
                            return;
                        }
                        // The philosophy takes Ambition from the first answer and Style from the
                        // third; a missing answer gives a null value, which InterviewPoll later
                        // skips.
                        var philosophy = new JsonObject { ["ambitions"] = _interviewAnswers[0]?.Ambition, ["playing_style"] = _interviewAnswers[2]?.Style };
                        if (shape != null) philosophy["formations"] = new JsonArray(shape);
                        _interviewPhilosophy = philosophy;
                        _interviewAwaitTemplate = tName;
                        _interviewWaitUntil = DateTime.UtcNow.AddMinutes(2);
                        LoadSetupJson();
                        // This snapshots setup.json's modification time at submit, so
                        // InterviewPoll can tell when the template has actually been written.
                        _interviewSetupMtime = _setupJsonMtime;
                        MarkInterviewDone();
                        // The card goes to step 4 when the route is already usable and to step 5
                        // otherwise.
                        _interviewStep = SetupRouteOk(out _) ? 4 : 5;
                        _interviewPendingAt = DateTime.MinValue;
                        Log.LogInfo($"INTERVIEW: {tName} ({string.Join(" / ", _interviewAnswers.Select(a => a?.Label))}), shape {shape ?? "?"}");
                    }, true, ref style, ref host);
                    AddLinkLabel(Tr.T("interview.start_again"), () =>
                    {
                        // This clears all three stored answers and returns to the first question.
                        Array.Clear(_interviewAnswers, 0, 3);
                        _interviewStep = 0;
                    }, null, ref host);
                    host.col.Add(host.buttons);
                }
                else if (_interviewStep == 5)
                {
                    AddVoiceLabel(Tr.T("interview.route.need"), ref style, ref host);
                    AddVoiceLabel(Tr.T("interview.route.patreon"), ref style, ref host);
                    BuildHostedCard(host.col);
                    var later = TableLine();
                    // "Later" skips to the closing step without a route and clears
                    // _setupOpenChosen; InterviewPoll also moves step 5 to step 4 once the route
                    // becomes usable.
                    AddLinkLabel(Tr.T("interview.later"), () =>
                    {
                        _interviewStep = 4;
                        _setupOpenChosen = false;
                    }, later, ref host);
                    host.col.Add(later);
                }
                else
                {
                    // The card says "setting up" while InterviewPoll is still waiting for the
                    // template to land, and "done" otherwise.
                    AddVoiceLabel(_interviewAwaitTemplate != null ? Tr.T("interview.setting_up") : Tr.T("interview.done"), ref style, ref host);
                    AddActionButton(Tr.T("interview.see_setup"), () =>
                    {
                        _interviewStep = -1;
                        _activeTab = SETUP_TAB;
                    }, false, ref style, ref host);
                    AddLinkLabel(Tr.T("interview.close"), () => _interviewStep = -1, null, ref host);
                    host.col.Add(host.buttons);
                }

                // The large card is wrapped in a centring column before it is added.
                if (style.Large)
                {
                    var centre = new VisualElement();
                    centre.style.flexShrink = 0f;
                    centre.style.alignItems = Align.Center;
                    centre.Add(card);
                    AddFullWidth(centre);
                }
                else
                {
                    // The card is added only here, after it is fully built, so an exception
                    // earlier leaves nothing half-built in the panel.
                    AddFullWidth(card);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"INTERVIEW: card failed: {ex.Message}");
                return false;
            }
        }

        // Whether the interview should show: a step is under way, or the save still wants one.
        // Probed at most every five seconds.
        private static bool InterviewPending()
        {
            // _interviewPendingAt holds the time of the next probe, and MinValue forces an
            // immediate one. The card is pending for steps 0 to 3, or when no step is active and
            // InterviewWanted returns true; steps 4 and 5 give false, and so does any exception.
            if (DateTime.UtcNow > _interviewPendingAt)
            {
                _interviewPendingAt = DateTime.UtcNow.AddSeconds(5);
                try
                {
                    _interviewPending = _interviewStep >= 0 && _interviewStep < 4
                        || _interviewStep < 0 && InterviewWanted();
                }
                catch { _interviewPending = false; }
            }
            return _interviewPending;
        }

        private static void InterviewPoll()
        {
            // Once a route exists, a card waiting on step 5 moves to the closing step, and the
            // panel is rebuilt if it is visible.
            if (_interviewStep == 5 && SetupRouteOk(out _))
            {
                _interviewStep = 4;
                if (_panelVisible) { RebuildPanelBody(); }
            }
            if (_interviewAwaitTemplate == null) { return; }
            try
            {
                // After the two-minute deadline the pending answers are dropped without being
                // written.
                if (DateTime.UtcNow > _interviewWaitUntil)
                {
                    Log.LogWarning($"INTERVIEW: {_interviewAwaitTemplate} never reached setup.json; the answers were not written");
                    _interviewAwaitTemplate = null; _interviewPhilosophy = null;
                    return;
                }
                // mtime gate: nothing to do until setup.json has changed since the submit
                LoadSetupJson();
                if (_setupJsonMtime == _interviewSetupMtime) { return; }

                // A changed file only counts when the loaded config's template.name equals the
                // awaited name; otherwise polling continues until the deadline.
                if (!_panelConfig.HasValue || !_panelConfig.Value.TryGetProperty("template", out var tpl) || !tpl.TryGetProperty("name", out var nm) || nm.GetString() != _interviewAwaitTemplate) { return; }

                var philObj = SetupSectionNode("philosophy");
                // Each non-null value is deep-copied by serializing and reparsing it, because a
                // JsonNode can belong to only one parent. Keys from the answers overwrite keys of
                // the same name in the section node.
                foreach (var kv in _interviewPhilosophy.ToList()) if (kv.Value != null) philObj[kv.Key] = JsonNode.Parse(kv.Value.ToJsonString());
                Core.LiveSetConfig("philosophy", philObj.ToJsonString());
                Log.LogInfo($"INTERVIEW: answers written into the {_interviewAwaitTemplate} philosophy");
                _interviewAwaitTemplate = null; _interviewPhilosophy = null;
                if (_panelVisible) { RebuildPanelBody(); }
            }
            catch (Exception ex) { Log.LogWarning($"INTERVIEW: answers not written: {ex.Message}"); _interviewAwaitTemplate = null; _interviewPhilosophy = null; }
        }

        private static void EditWindow(Action<JsonObject> change)
        {
            // With no current window, nothing happens.
            var win = _window;
            if (win == null) return;
            JsonObject e;
            // An empty, invalid or non-object edits string starts a fresh object instead.
            try { e = (JsonNode.Parse(win.edits ?? "") as JsonObject) ?? new JsonObject(); }
            catch { e = new JsonObject(); }
            e["id"] = win.id;
            // Arr returns the existing array under the key, or stores a new one in its place, so
            // callbacks can always index removed, added and target_skip.
            JsonArray Arr(string k) => (e[k] as JsonArray) ?? (JsonArray)(e[k] = new JsonArray());
            Arr("removed");
            Arr("added");
            if (!(e["target_skip"] is JsonObject)) e["target_skip"] = new JsonObject();
            change(e);
            _windowAdding = false;
            // The notice is shown only when Core accepts the plan, and it clears on the next
            // reload; the panel is rebuilt whether or not Core accepts it.
            if (Core.LiveEditWindowPlan(e.ToJsonString()))
            {
                _setupNoticeRoute = false; _setupNotice = Tr.T("wcard.changed"); _setupNoticeClearOnReload = true;
            }
            RebuildPanelBody();
        }

        // JsonArray is IList<JsonNode>: remove-all by value, the edits file's own dedup shape.
        private static void ArrRemove(JsonObject e, string key, string value)
        {
            if (!(e[key] is JsonArray arr)) return;
            // This iterates over a snapshot so entries can be removed during the loop, and it
            // removes every entry equal to the value, not just the first.
            foreach (var n in arr.ToList()) if (n?.GetValue<string>() == value) arr.Remove(n);
        }

        /// <summary>
        /// This is false when the key is missing or doesn't hold an array.
        /// </summary>
        private static bool ArrHas(JsonObject e, string key, string value) =>
            e[key] is JsonArray arr && arr.Any(n => n?.GetValue<string>() == value);

        // Muted text link (EDIT / REMOVE / ADD); lights up on hover.
        private static Label EditLink(string text, Action act)
        {
            var b = new Label { text = text };
            var s = b.style;
            ZeroBox(s);
            s.color = COL_DIM; s.fontSize = 12; s.marginRight = 14;
            // Hovering swaps the captured style's colour to COL_TEXT, and leaving restores
            // COL_DIM.
            OnHover(b, () => s.color = COL_TEXT, () => s.color = COL_DIM);
            OnClick(b, act);
            return b;
        }

        /// <summary>
        /// This falls back to the raw string when DisplayDate returns null, and to "?" when that
        /// string is null too.
        /// </summary>
        private static string PrettyDate(string iso) => PanelExport.DisplayDate(iso) ?? iso ?? "?";
        /// <summary>
        /// Only the first character is uppercased, using Tr.Culture, so "bid" becomes "Bid"; null
        /// or empty input is returned unchanged.
        /// </summary>
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : s.Substring(0, 1).ToUpper(Tr.Culture) + s.Substring(1);

        // The window's trigger words and status labels, shared with the panel's own text block.
        private static string WindowWord(string name) => PanelExport.WindowWord(name);

        // Status -> tag tile in the status color.
        private static Label StatusTag(string status)
        {
            switch (status)
            {
                case "done": return Tag(Tr.Up(Tr.T("wcard.status.done")), COL_SIGN, true, 64);
                case "bid": return Tag(Tr.Up(Tr.T("wcard.status.bid")), COL_STRETCH, true, 64);
                case "missed": return Tag(Tr.Up(Tr.T("wcard.status.missed")), COL_RISK, false, 64);
                default: return Tag(Tr.Up(Tr.T("wcard.status.todo")), COL_DIM, false, 64);
            }
        }

    }
}
