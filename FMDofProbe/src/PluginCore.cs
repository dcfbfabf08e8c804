using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMDofProbe
{
    // Setup panel cards: search profiles, policy and philosophy, each edited in place
    // and written back to its own section.
    public partial class Plugin : BasePlugin
    {
        // One native draw row for the compact profile cards: on/off toggle, name
        // (click to expand), and summary.
        // one activation row, plus its fields when its name is opened
        static void ProfileRow(VisualElement card, string name, System.Text.Json.Nodes.JsonObject p, bool on, bool scored)
        {
            var row = SetupRow(card);
            // the box, green when the DoF scores with it; a click switches the profile on or off
            var toggle = new Label { text = on ? "[x]" : "[  ]" };
            // Style setters are wrapped because a failure here should leave an unstyled label
            // rather than abort building the whole card.
            try
            {
                // Colour gives priority to scored, then on, then off.
                toggle.style.color = new(scored ? COL_SIGN : on ? COL_STRETCH : COL_DIM);
                toggle.style.fontSize = 13f;
                toggle.style.unityFontStyleAndWeight = FontStyle.Bold;
                toggle.style.minWidth = 28f;
            }
            catch { }
            OnClick(toggle, () => ToggleProfile(name));
            row.Add(toggle);
            // Fall back to the profile key when the label is missing or empty, so the row never
            // shows a blank name.
            var label = Pipeline.Tr.Fm(p["label"]?.ToString() is { Length: > 0 } l ? l : name);
            var nameLabel = new Label { text = label };
            try
            {
                nameLabel.style.color = new(COL_TEXT);
                nameLabel.style.fontSize = 13f;
                nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                nameLabel.style.minWidth = 170f;
                nameLabel.style.maxWidth = 170f;
                nameLabel.style.whiteSpace = WhiteSpace.Normal;
            }
            catch { }
            OnClick(nameLabel, () =>
            {
                // Remove returns false when the name was not expanded, so this one line toggles
                // expansion both ways.
                if (!_setupExpanded.Remove(name)) _setupExpanded.Add(name);
                RebuildPanelBody();
            });
            row.Add(nameLabel);
            var metrics = p["metrics"] as System.Text.Json.Nodes.JsonObject;
            // max_age appears in the summary only when it is set, matching the "blank means no
            // upper bound" rule applied when it is written.
            var summary = Pipeline.Tr.T("setup.profile.summary", ("pos", p["position"]?.ToString() ?? "?"),
                ("min", NumText(p["min_minutes"]))) + (p["max_age"] != null ? " · ≤" + NumText(p["max_age"]) : "")
                + " · " + Pipeline.Tr.N("setup.profile.metrics", metrics?.Count ?? 0);
            var sumLabel = new Label { text = summary };
            try
            {
                sumLabel.style.color = new(COL_DIM);
                sumLabel.style.fontSize = 12f;
                // Second column of the same native row: the width left over after
                // the two label columns.
                sumLabel.style.flexGrow = 1f;
                sumLabel.style.flexShrink = 1f;
                sumLabel.style.flexBasis = 0f;
                sumLabel.style.minWidth = 0f;
                sumLabel.style.whiteSpace = WhiteSpace.Normal;
            }
            catch { }
            row.Add(sumLabel);
            card.Add(row);
            if (!_setupExpanded.Contains(name)) return;
            // Expanded: the profile key, native fields for the profile's own identity,
            // one row per metric the profile has, a "+" row to add one, and a row to
            // duplicate the profile.
            AddPanelLine(card, "   " + Pipeline.Tr.T("setup.profile.key", ("key", name)), true);
            SetupField(card, "profiles." + name + ".label",
                Pipeline.Tr.T("setup.profile.label"), p["label"]?.ToString() ?? "",
                text => WriteProfileField(name, "label", text, false));
            SetupField(card, "profiles." + name + ".position",
                Pipeline.Tr.T("setup.profile.position"), p["position"]?.ToString() ?? "",
                text => WriteProfileField(name, "position", text, false));
            SetupField(card, "profiles." + name + ".min_minutes",
                Pipeline.Tr.T("setup.profile.min_minutes"), NumText(p["min_minutes"]),
                text => WriteProfileField(name, "min_minutes", text, true));
            SetupField(card, "profiles." + name + ".max_age",
                Pipeline.Tr.T("setup.profile.max_age"),
                p["max_age"] != null ? NumText(p["max_age"]) : "",
                text => WriteProfileField(name, "max_age", text, true));
            if (metrics != null)
                // over a copy of the names, since a weight of zero removes a metric from this object
                foreach (var kv in metrics.ToList()) // snapshot: OnSubmit -> Write -> RebuildPanelBody -> ProfileRow mutates the live collection
                {
                    var metric = kv.Key;
                    SetupField(card, "profiles." + name + ".metrics." + metric, "   " + metric,
                        NumText(kv.Value), text => WriteProfileMetric(name, metric, text));
                }
            SetupField(card, "profiles." + name + ".metrics.+",
                "   " + Pipeline.Tr.T("setup.profile.add_metric"), "",
                text => AddProfileMetric(name, text));
            SetupField(card, "profiles." + name + ".+copy",
                "   " + Pipeline.Tr.T("setup.profile.duplicate"), "",
                text => DuplicateProfile(name, text));
            AddPanelLine(card, "   " + Pipeline.Tr.T("setup.profile.metric_help"), true);
        }

        // Metrics a profile may add: every raw attribute (attr_*) and any metric an
        // existing profile already uses.
        static HashSet<string> KnownMetrics(System.Text.Json.Nodes.JsonObject profiles)
        {
            // Built fresh on each add, so a metric removed from every profile drops out of the pool
            // unless it is an attribute.
            var known = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in Pipeline.SavePersons.AttrOrder)
                known.Add("attr_" + g);
            foreach (var kv in profiles)
                if (kv.Value is System.Text.Json.Nodes.JsonObject p
                    && p["metrics"] is System.Text.Json.Nodes.JsonObject m)
                    foreach (var key in m)
                        known.Add(key.Key);
            return known;
        }

        // a metric name off the panel: trimmed, lower case, and the spaces a label is read with back to the
        // underscores the stat names use
        /// <summary>
        /// Lowercases and joins words with underscores: " Pass Accuracy-Long " becomes
        /// "pass_accuracy_long". Whitespace-only text becomes empty, which every caller treats as
        /// "do nothing".
        /// </summary>
        static string SetupSlug(string text) =>
            string.Join("_", (text ?? "").Trim().ToLowerInvariant().Split(new[] { ' ', '-', '\t' },
                StringSplitOptions.RemoveEmptyEntries));

        // add a metric to a profile, at weight 1: a stat any profile already uses, or attr_<attribute>
        static void AddProfileMetric(string name, string text)
        {
            var profiles = SetupSectionNode("profiles");
            if (profiles[name] is not System.Text.Json.Nodes.JsonObject p) return;
            var metric = SetupSlug(text);
            // Input that is blank or only separators slugs to empty and is ignored silently.
            if (metric.Length == 0) return;
            // Create the metrics object on demand so a profile with no "metrics" key can still
            // gain one.
            if (p["metrics"] is not System.Text.Json.Nodes.JsonObject metrics)
            {
                metrics = new(); p["metrics"] = metrics;
            }
            // An existing metric is reported, not reset, so its current weight survives a repeated
            // add.
            if (metrics.ContainsKey(metric))
            {
                _setupNoticeRoute = false;
                _setupNotice = Pipeline.Tr.T("setup.metric.exists", ("name", name), ("metric", metric));
                RebuildPanelBody();
                return;
            }
            // Accept only raw attr_ names and metrics some profile already uses; a typo is
            // reported instead of being saved as a metric that nothing scores.
            if (!KnownMetrics(profiles).Contains(metric))
            {
                _setupNoticeRoute = false;
                _setupNotice = Pipeline.Tr.T("setup.metric.unknown", ("name", name), ("metric", metric));
                RebuildPanelBody();
                return;
            }
            // A new metric starts at weight 1; it can then be edited in its own row.
            metrics[metric] = NumNode(1);
            SetupWrite("profiles", profiles, Pipeline.Tr.T("setup.metric.added", ("name", name), ("metric", metric)));
        }

        // Copy a profile under a new (slugged) name, switched off, then expand the
        // copy for editing. An existing name is refused - the copy never overwrites
        // anything.
        static void DuplicateProfile(string name, string text)
        {
            var profiles = SetupSectionNode("profiles");
            if (profiles[name] is not System.Text.Json.Nodes.JsonObject p) return;
            var dest = SetupSlug(text);
            if (dest.Length == 0) return;
            // Keys compare after slugging, so "Deep Lying" collides with an existing deep_lying.
            // Refuse an existing key, including the source's own name, so a duplicate never
            // replaces a profile.
            if (profiles.ContainsKey(dest))
            {
                _setupNoticeRoute = false;
                _setupNotice = Pipeline.Tr.T("setup.profile.exists", ("name", dest));
                RebuildPanelBody();
                return;
            }
            // Deep copy through a JSON round trip so that edits to the copy's metrics or lists
            // never reach the source profile.
            // A round trip through JSON text gives a deep copy; adding the same node object under a
            // second key would throw, since a JsonNode can have only one parent.
            var copy = System.Text.Json.Nodes.JsonNode.Parse(p.ToJsonString())
                as System.Text.Json.Nodes.JsonObject;
            if (copy == null) return;
            // The copy always starts switched off, so duplicating can never push the active count
            // past SetupMaxActive.
            copy["active"] = false;
            profiles[dest] = copy;
            // Collapse the source and expand the copy so the next rebuild shows the new profile
            // ready for editing.
            _setupExpanded.Remove(name);
            _setupExpanded.Add(dest);
            SetupWrite("profiles", profiles, Pipeline.Tr.T("setup.profile.copied", ("name", dest), ("from", name)));
        }

        // switch a profile on or off; switching one on is refused once the maximum are already active
        static void ToggleProfile(string name)
        {
            try
            {
                var profiles = SetupSectionNode("profiles");
                if (profiles[name] is not System.Text.Json.Nodes.JsonObject p) return;
                // A missing "active" key means the profile is on, so the first click on such a
                // profile switches it off.
                var on = p["active"]?.GetValue<bool>() ?? true;
                if (!on)
                {
                    // Count only when switching on: turning a profile off never hits the cap. A
                    // profile with no "active" key counts as on, matching the default read above.
                    int actives = profiles.Count(kv => kv.Value is System.Text.Json.Nodes.JsonObject o && (o["active"]?.GetValue<bool>() ?? true));
                    // With a cap of 5 and 5 already on, the sixth is refused and nothing is written.
                    if (actives >= SetupMaxActive)
                    {
                        _setupNoticeRoute = false;
                        _setupNotice = Pipeline.Tr.T("setup.profile.cap", ("active", actives), ("cap", SetupMaxActive));
                        RebuildPanelBody();
                        return;
                    }
                }
                p["active"] = !on;
                SetupWrite("profiles", profiles, Pipeline.Tr.T(!on ? "setup.profile.now_on" : "setup.profile.now_off", ("name", name)));
            }
            catch (Exception e) { Log.LogWarning($"SETUP: toggle {name} failed: {e.Message}"); }
        }

        // the label, the position pattern and the minute and age floors of a profile. Numbers go through the
        // same bounds as everything else
        static void WriteProfileField(string name, string key, string text, bool number)
        {
            var profiles = SetupSectionNode("profiles");
            if (profiles[name] is not System.Text.Json.Nodes.JsonObject p) return;
            text = (text ?? "").Trim();
            if (number)
            {
                if (text.Length == 0)
                {
                    // A blank min_minutes is ignored and keeps its stored value; only max_age may
                    // be cleared.
                    if (key != "max_age") return;   // these only make sense when set
                    p.Remove(key);                  // blank max_age = no upper bound
                }
                else if (SetupParseNumber(text, out var v))
                {
                    // Range check is by key name, so min_minutes and max_age each get their own bounds
                    // from SetupInRange.
                    if (!SetupInRange(key, v, out var rangeErr))
                    {
                        _setupNoticeRoute = false;
                        // The range notice is built from the raw text the user typed, not the
                        // parsed value.
                        _setupNotice = $"{name}.{key}: {text} {rangeErr}";
                        RebuildPanelBody();
                        return;
                    }
                    p[key] = NumNode(v);
                }
                else
                {
                    _setupNoticeRoute = false;
                    _setupNotice = Pipeline.Tr.T("setup.not_number", ("field", key), ("text", text));
                    RebuildPanelBody();
                    return;
                }
            }
            else
            {
                if (text.Length == 0)
                {
                    _setupNoticeRoute = false;
                    _setupNotice = Pipeline.Tr.T("setup.not_blank", ("field", key));
                    RebuildPanelBody();
                    return;
                }
                // Text fields cannot be blanked: label and position keep their old value and a
                // notice is shown instead.
                p[key] = text;
            }
            SetupWrite("profiles", profiles, name + "." + key);
        }

        // a metric's weight: blank or 0 removes the metric (and its lower_is_better mark), a bad number writes nothing
        static void WriteProfileMetric(string name, string metric, string text)
        {
            var profiles = SetupSectionNode("profiles");
            if (profiles[name] is not System.Text.Json.Nodes.JsonObject p) return;
            if (p["metrics"] is not System.Text.Json.Nodes.JsonObject metrics)
                { metrics = new(); p["metrics"] = metrics; }
            text = (text ?? "").Trim();
            // Blank text and any number that parses to zero both mean "unscored": the metric is
            // removed rather than stored as 0, so a zero weight never stays in the profile.
            if (text.Length == 0 || (SetupParseNumber(text, out var zeroTest) && zeroTest == 0))
            {
                metrics.Remove(metric); // blank or 0 = unscored for this profile
                // A removed metric also leaves the lower_is_better list.
                if (p["lower_is_better"] is System.Text.Json.Nodes.JsonArray lower)
                {
                    // Walk backwards so RemoveAt does not shift entries still to be checked; every
                    // duplicate of the metric is removed, and an empty list is dropped entirely.
                    for (var i = lower.Count - 1; i >= 0; i--)
                        if (lower[i]?.ToString() == metric) lower.RemoveAt(i);
                    if (lower.Count == 0) p.Remove("lower_is_better");
                }
            }
            else if (SetupParseNumber(text, out var v))
            {
                if (!SetupInRange("metric", v, out var rangeErr))
                {
                    _setupNoticeRoute = false;
                    _setupNotice = $"{name}.{metric}: {text} {rangeErr}";
                    RebuildPanelBody();
                    return;
                }
                metrics[metric] = NumNode(v);
            }
            else
            {
                _setupNoticeRoute = false;
                _setupNotice = Pipeline.Tr.T("setup.not_number", ("field", metric), ("text", text));
                RebuildPanelBody();
                return;
            }
            SetupWrite("profiles", profiles, name + "." + metric);
        }

        // the recruitment policy card: the caps and the bar, one field each; a blank field removes its key.
        // Money fields take 25M, 60K or a plain number.
        static void BuildPolicyCard(VisualElement col)
        {
            var card = new VisualElement();
            StyleCard(card);
            var policy = SetupSectionNode("policy");
            AddPanelTitle(card, Pipeline.Tr.T("setup.policy.title"));
            SetupSourceLine(card, "policy", "policy.yml");
            // Scope line leads the card: which club these numbers decide.
            var club = (!string.IsNullOrEmpty(_panelClub) && _panelClub != "?") ? _panelClub : Pipeline.Tr.T("setup.policy.club_unknown");
            AddPanelLine(card, _panelScreensRead != null
                ? Pipeline.Tr.T("setup.policy.club_screens", ("club", club), ("time", _panelScreensRead))
                : Pipeline.Tr.T("setup.policy.club", ("club", club)), true);
            AddPanelLine(card, SetupSource("policy") == "save"
                ? Pipeline.Tr.T("setup.policy.money_help") : Pipeline.Tr.T("setup.policy.defaults_help"), true);
            bool capsShown = false, barShown = false;
            // Fields arrive in SETUP_POLICY_FIELDS order; each group head prints once, before the
            // first cap field and before the first non-cap field. Interleaving the two kinds in
            // that list would not repeat a head.
            foreach (var (key, _, number) in SETUP_POLICY_FIELDS)
            {
                var label = Pipeline.Tr.T("setup.policy." + key);
                var isCap = Array.IndexOf(SETUP_POLICY_CAPS, key) >= 0;
                if (isCap && !capsShown)
                {
                    capsShown = true;
                    SetupGroupHead(card, Pipeline.Tr.T("setup.policy.caps"), Pipeline.Tr.T("setup.policy.caps_help"));
                }
                if (!isCap && !barShown)
                {
                    barShown = true;
                    SetupGroupHead(card, Pipeline.Tr.T("setup.policy.bar"), Pipeline.Tr.T("setup.policy.bar_help"));
                }
                var val = policy[key];
                // Money values are shown already converted to the display currency, so the value
                // typed back is converted again on submit.
                var display = val == null ? "" : number
                    ? (SETUP_MONEY_KEYS.Contains(key) ? MoneyText(val) : NumText(val))
                    : val.ToString();
                SetupField(card, "policy." + key, label, display, text =>
                {
                    // Fetch the section again on submit instead of capturing "policy", since the
                    // panel may have been rebuilt since this card was drawn.
                    var pol = SetupSectionNode("policy");
                    text = (text ?? "").Trim();
                    if (number)
                    {
                        // A blank number box removes the key, so the value falls back to whatever
                        // applies when it is unset.
                        // A blank number field removes the key so the default takes over, unlike
                        // profile fields where a blank minutes floor is refused.
                        if (text.Length == 0) { pol.Remove(key); }
                        else if (SetupParseNumber(text, out var v))
                        {
                            // Money boxes are shown in the display currency; convert back
                            // before storing.
                            if (SETUP_MONEY_KEYS.Contains(key)) v = Math.Round(v / Pipeline.Values.Rate);
                            if (!SetupInRange(key, v, out var rangeErr))
                            {
                                _setupNoticeRoute = false;
                                _setupNotice = $"{label}: {text} {rangeErr}";
                                RebuildPanelBody();
                                return;
                            }
                            pol[key] = NumNode(v);
                        }
                        else
                        {
                            _setupNoticeRoute = false;
                            _setupNotice = Pipeline.Tr.T("setup.not_money", ("field", label), ("text", text));
                            RebuildPanelBody();
                            return;
                        }
                    }
                    else if (text.Length == 0) pol.Remove(key);
                    else pol[key] = text;
                    SetupWrite("policy", pol, key);
                });
                if (SETUP_POLICY_HINTS.ContainsKey(key))
                    AddPanelLine(card, Pipeline.Tr.T("setup.policy_hint." + key), true);
            }
            SetupResetLine(card, "policy");
            col.Add(card);
        }

        // the club philosophy: free-text fields the DoF argues from, each stacked with its hint; a field left
        // empty is removed
        // Philosophy fields: plain text, or lists separated by comma, semicolon or
        // middle dot.
        static void BuildPhilosophyCard(VisualElement col)
        {
            var card = new VisualElement();
            StyleCard(card);
            var philosophy = SetupSectionNode("philosophy");
            AddPanelTitle(card, Pipeline.Tr.T("setup.btn.philosophy"));
            SetupSourceLine(card, "philosophy", "philosophy.yml");
            AddPanelLine(card, Pipeline.Tr.T("setup.phil.help"), true);
            foreach (var (key, _, isList) in SETUP_PHIL_FIELDS)
            {
                var label = Pipeline.Tr.T("setup.phil." + key);
                var val = philosophy[key];
                // Blank list entries are hidden when shown, so re-saving the field also drops
                // them.
                var display = val is System.Text.Json.Nodes.JsonArray list
                    ? string.Join(", ", list.Select(x => x?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x)))
                    : val?.ToString() ?? "";
                SetupFieldStacked(card, "philosophy." + key, label, display,
                    SETUP_PHIL_HINTS.ContainsKey(key) ? Pipeline.Tr.T("setup.phil_hint." + key) : null,
                    text =>
                    {
                        var phil = SetupSectionNode("philosophy");
                        text = (text ?? "").Trim();
                        // Blank text removes the key for both list and plain fields rather than
                        // storing an empty value.
                        if (text.Length == 0) phil.Remove(key);
                        else if (isList)
                        {
                            var items = new System.Text.Json.Nodes.JsonArray();
                            // Separators are comma, semicolon and middle dot; entries that are
                            // blank after trimming are dropped, so "a,, b ;" gives ["a","b"]. The
                            // display joins with ", ", so the list survives a save unchanged.
                            // Splits on comma, semicolon and middle dot, so an item containing a comma
                            // becomes two items.
                            foreach (var s in text.Split(new[] { ',', ';', '·' }, StringSplitOptions.RemoveEmptyEntries))
                                if (s.Trim().Length > 0) items.Add(s.Trim());
                            phil[key] = items;
                        }
                        else phil[key] = text;
                        SetupWrite("philosophy", phil, key);
                    });
            }
            SetupResetLine(card, "philosophy");
            col.Add(card);
        }

        // a horizontal row the width of the card, its items aligned to the top
        static VisualElement SetupRow(VisualElement parent)
        {
            var row = new VisualElement();
            try
            {
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.FlexStart;
                row.style.marginBottom = 2f;
                // Full width lets the summary column's flexGrow take whatever space is left after
                // the fixed-width toggle and name columns.
                row.style.width = new Length(100f, LengthUnit.Percent);
            }
            catch { }
            return row;
        }

        static void SetupGroupHead(VisualElement card, string title, string note)
        {
            var head = new Label { text = title };
            try
            {
                head.style.color = new(COL_ACCENT);
                head.style.fontSize = 12f;
                head.style.unityFontStyleAndWeight = FontStyle.Bold;
                head.style.marginTop = 8f;
            }
            catch { }
            card.Add(head);
            if (!string.IsNullOrEmpty(note))
                AddPanelLine(card, note, true);
        }
    }
}
