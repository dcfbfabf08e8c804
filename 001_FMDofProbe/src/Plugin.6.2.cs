using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UIElements;

using FMDofProbe.Pipeline;

namespace FMDofProbe;

public partial class Plugin
{

    // the profiles card. A profile is a set of stat weights, and each active one costs tokens in every chat,
    // so only the active ones are scored. Clicking the box switches a profile on or off, clicking the name
    // opens its fields under it.
    private static void BuildProfilesCard(VisualElement col)
    {
        var card = new VisualElement();
        StyleCard(card);
        var source = SetupSectionNode("profiles");
        // A profile with no "active" key counts as on; the same default is read by the row split
        // below and by ToggleProfile, so all three must agree.
        int on = source.Count(kv => kv.Value is JsonObject o && (o["active"]?.GetValue<bool>() ?? true));
        int max = SetupMaxActive;
        // The title clamps the count, so a file with more active than the cap still reads "max of
        // max".
        AddPanelTitle(card, $"Role profiles — {Math.Min(on, max)} of {max} active");
        SetupSourceLine(card, "profiles", "profiles.yml");
        AddPanelLine(card, "Only active profiles are scored and reach the DoF (each costs about 800 tokens per chat " +
                           "session). Click the box to switch one on or off, the name to edit it.", wrap: true);
        var profiles = source.Where(kv => kv.Value is JsonObject).Select(kv => (name: kv.Key, body: (JsonObject)kv.Value)).ToList();

        // the active ones first, then the rest grouped by position
        var switchedOn = profiles.Where(x => x.body["active"]?.GetValue<bool>() ?? true).ToList();
        var off = profiles.Where(x => !(x.body["active"]?.GetValue<bool>() ?? true)).ToList();
        int rank = 0;
        foreach (var (name, body) in switchedOn)
        {
            // Only the first max active profiles, in file order, are drawn green as scored; any
            // active beyond the cap still show ticked but in the stretch colour.
            bool scored = rank < max; rank++;
            ProfileRow(card, name, body, on: true, scored);
        }
        if (off.Count > 0)
        {
            var more = AddPanelLine(card, _setupShowAllProfiles ? $"   hide the other {off.Count}" : $"   show the other {off.Count} profiles, by position", wrap: true);
            // Styling is wrapped so a style the runtime rejects leaves the default look instead of
            // stopping the card.
            try { more.style.color = new StyleColor(COL_TEXT); } catch { }
            OnClick(more, () => { _setupShowAllProfiles = !_setupShowAllProfiles; RebuildPanelBody(); });
        }
        if (_setupShowAllProfiles)
            foreach (string group in PROFILE_GROUP_ORDER)
            {
                // A profile whose position maps to no group in PROFILE_GROUP_ORDER is never
                // listed, even with the others shown.
                var here = off.Where(x => ProfileGroup(x.body["position"]?.ToString()) == group).ToList();
                if (here.Count == 0) continue;
                var heading = new Label { text = group };
                try
                {
                    heading.style.color = new StyleColor(COL_ACCENT);
                    heading.style.fontSize = new StyleLength(12);
                    heading.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
                    heading.style.marginTop = new StyleLength(8);
                    heading.style.marginBottom = new StyleLength(2);
                } catch { }
                card.Add(heading);
                foreach (var (name, body) in here) ProfileRow(card, name, body, on: false, scored: false);
            }
        SetupResetLine(card, "profiles");
        col.Add(card);
    }

    // one activation row, plus its fields when its name is opened
    private static void ProfileRow(VisualElement card, string name, JsonObject p, bool on, bool scored)
    {
        var row = SetupRow(card);

        // the box, green when the DoF scores with it; a click switches the profile on or off
        var box = new Label { text = on ? "[x]" : "[  ]" };
        try
        {
            box.style.color = new StyleColor(scored ? COL_SIGN : on ? COL_STRETCH : COL_DIM);
            box.style.fontSize = new StyleLength(13);
            box.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            box.style.minWidth = new StyleLength(28);
        } catch { }
        OnClick(box, () => ToggleProfile(name));
        row.Add(box);

        // An empty or missing label falls back to the key.
        string shown = p["label"]?.ToString(); shown = string.IsNullOrEmpty(shown) ? name : shown;
        var nameLabel = new Label { text = shown };
        try
        {
            nameLabel.style.color = new StyleColor(COL_TEXT);
            nameLabel.style.fontSize = new StyleLength(13);
            nameLabel.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            nameLabel.style.minWidth = new StyleLength(170);
            nameLabel.style.maxWidth = new StyleLength(170);
            nameLabel.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        } catch { }
        // Remove returns false when the name was closed, so one call both closes an open row and,
        // failing that, opens it.
        OnClick(nameLabel, () => { if (!_setupExpanded.Remove(name)) _setupExpanded.Add(name); RebuildPanelBody(); });
        row.Add(nameLabel);

        var body = p["metrics"] as JsonObject;
        var summary = new Label
        {
            text = (p["position"]?.ToString() ?? "?") + " · " + NumText(p["min_minutes"]) + " min"
                   + (p["max_age"] != null ? " · ≤" + NumText(p["max_age"]) : "") + $" · {body?.Count ?? 0} metrics"
        };
        try
        {
            summary.style.color = new StyleColor(COL_DIM);
            summary.style.fontSize = new StyleLength(12);
            summary.style.flexGrow = new StyleFloat(1);
            summary.style.flexShrink = new StyleFloat(1);
            summary.style.flexBasis = new StyleLength(0);
            summary.style.minWidth = new StyleLength(0);
            summary.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        } catch { }
        row.Add(summary);
        card.Add(row);

        // Fields are built only for expanded profiles; collapsed rows stop after the summary.
        if (!_setupExpanded.Contains(name)) return;

        AddPanelLine(card, "   key " + name, wrap: true);
        SetupField(card, "profiles." + name + ".label", "shown as", p["label"]?.ToString() ?? "", t => WriteProfileField(name, "label", t, number: false));
        SetupField(card, "profiles." + name + ".position", "position pattern", p["position"]?.ToString() ?? "", t => WriteProfileField(name, "position", t, number: false));
        SetupField(card, "profiles." + name + ".min_minutes", "minutes floor", NumText(p["min_minutes"]), t => WriteProfileField(name, "min_minutes", t, number: true));
        SetupField(card, "profiles." + name + ".max_age", "max age (blank = none)", p["max_age"] != null ? NumText(p["max_age"]) : "", t => WriteProfileField(name, "max_age", t, number: true));
        if (body is not null)
            // over a copy of the names, since a weight of zero removes a metric from this object
            foreach (string metric in body.Select(kv => kv.Key).ToList())
                SetupField(card, "profiles." + name + ".metrics." + metric, "   " + metric, NumText(body[metric]), t => WriteProfileMetric(name, metric, t));

        SetupField(card, "profiles." + name + ".metrics.+", "   + add metric", "", t => AddProfileMetric(name, t));
        SetupField(card, "profiles." + name + ".+copy", "   + duplicate as", "", t => DuplicateProfile(name, t));
        AddPanelLine(card, "   (weight 0 or blank removes a metric; a new metric is a stat name any profile uses, or attr_<attribute> such as attr_composure; a duplicate starts switched off)", wrap: true);
    }

    // every metric any profile knows about, plus the attributes a profile can score as attr_<name>: the pool
    // a new metric is added from
    private static HashSet<string> KnownMetrics(JsonObject profiles)
    {
        var pool = new HashSet<string>(StringComparer.Ordinal);
        // Built fresh on each add, so a metric removed from every profile drops out of the pool
        // unless it is an attribute.
        foreach (string attr in SavePersons.AttrOrder) pool.Add("attr_" + attr);
        foreach (var kv in profiles)
            if (kv.Value is JsonObject o && o["metrics"] is JsonObject m)
                foreach (var met in m) pool.Add(met.Key);
        return pool;
    }

    // a metric name off the panel: trimmed, lower case, and the spaces a label is read with back to the
    // underscores the stat names use
    private static string SetupSlug(string text) => string.Join('_', (text ?? "").Trim().ToLowerInvariant().Split(new[] { ' ', '-', '\t' }, StringSplitOptions.RemoveEmptyEntries));

    // add a metric to a profile, at weight 1: a stat any profile already uses, or attr_<attribute>
    private static void AddProfileMetric(string name, string text)
    {
        var profiles = SetupSectionNode("profiles");
        if (profiles[name] is not JsonObject profile) return;
        string metric = SetupSlug(text);
        // Input that is blank or only separators slugs to empty and is ignored silently.
        if (metric.Length == 0) return;
        // A profile without a metrics object gets an empty one, attached before the checks below;
        // if they refuse, it stays in memory unsaved.
        var body = profile["metrics"] as JsonObject ?? (JsonObject)(profile["metrics"] = new JsonObject());
        if (body.ContainsKey(metric)) { _setupNoticeRoute = false; _setupNotice = name + ": " + metric + " is already scored"; RebuildPanelBody(); return; }
        // A new metric must already appear in some profile or be attr_ plus a known attribute, so
        // a typo cannot add a stat the scorer never fills.
        if (!KnownMetrics(profiles).Contains(metric))
        {
            _setupNoticeRoute = false;
            _setupNotice = name + ": '" + metric + "' is not a metric the scorer knows — use a stat name another profile uses, or attr_<attribute> (attr_composure, attr_pace, attr_off_the_ball…)";
            RebuildPanelBody(); return;
        }
        // New metrics start at weight 1; lower_is_better is not set here.
        body[metric] = NumNode(1);
        SetupWrite("profiles", profiles, name + "." + metric + ": added at weight 1");
    }

    // duplicate a profile rather than building one from nothing; the copy starts switched off with
    // everything else the same as what it copies
    private static void DuplicateProfile(string name, string text)
    {
        var profiles = SetupSectionNode("profiles");
        if (profiles[name] is not JsonObject source) return;
        string id = SetupSlug(text);
        if (id.Length == 0) return;
        // Keys compare after slugging, so "Deep Lying" collides with an existing deep_lying.
        if (profiles.ContainsKey(id)) { _setupNoticeRoute = false; _setupNotice = "a profile called " + id + " already exists"; RebuildPanelBody(); return; }
        // A round trip through JSON text gives a deep copy; adding the same node object under a
        // second key would throw, since a JsonNode can have only one parent.
        var copy = JsonNode.Parse(source.ToJsonString()) as JsonObject;
        if (copy is null) return;
        // The copy is forced off so duplicating never pushes the active count past the cap.
        copy["active"] = false;
        profiles[id] = copy;
        // The source row closes and the copy's row opens, so the panel lands on the new profile's
        // fields.
        _setupExpanded.Remove(name); _setupExpanded.Add(id);
        SetupWrite("profiles", profiles, id + ": new profile (copy of " + name + ", off)");
    }

    // switch a profile on or off; switching one on is refused once the maximum are already active
    private static void ToggleProfile(string name)
    {
        try
        {
            var profiles = SetupSectionNode("profiles");
            if (profiles[name] is not JsonObject p) return;
            bool on = p["active"]?.GetValue<bool>() ?? true;
            if (!on)
            {
                // The count is taken only when switching on; switching off is always allowed, even
                // when over the cap.
                int onCount = profiles.Count(kv => kv.Value is JsonObject o && (o["active"]?.GetValue<bool>() ?? true));
                // With a cap of 5 and 5 already on, the sixth is refused and nothing is written.
                if (onCount >= SetupMaxActive)
                {
                    _setupNoticeRoute = false;
                    _setupNotice = $"{onCount} of {SetupMaxActive} profiles already active — switch one off first.";
                    RebuildPanelBody(); return;
                }
            }
            p["active"] = !on;
            SetupWrite("profiles", profiles, name + ": " + (!on ? "active" : "off"));
        }
        catch (Exception e) { Log.LogWarning($"SETUP: toggle {name} failed: {e.Message}"); }
    }

    // the label, the position pattern and the minute and age floors of a profile. Numbers go through the
    // same bounds as everything else
    private static void WriteProfileField(string name, string key, string text, bool number)
    {
        text = (text ?? "").Trim();
        var profiles = SetupSectionNode("profiles");
        if (profiles[name] is not JsonObject profile) return;
        if (number)
        {
            if (text.Length == 0)
            {
                // Only max_age may be cleared; a blank minutes floor, or any other number key,
                // returns without writing or notice, leaving the old value.
                if (key != "max_age") return; // a minutes floor must stand as a number
                profile.Remove(key);
            }
            else if (SetupParseNumber(text, out double v))
            {
                // Range check is by key name, so min_minutes and max_age each get their own bounds
                // from SetupInRange.
                if (!SetupInRange(key, v, out string wrong))
                {
                    _setupNoticeRoute = false;
                    _setupNotice = $"{name}.{key}: {text} {wrong}";
                    RebuildPanelBody(); return;
                }
                profile[key] = NumNode(v);
            }
            else { _setupNoticeRoute = false; _setupNotice = key + ": '" + text + "' is not a number"; RebuildPanelBody(); return; }
        }
        else
        {
            // a text field left empty keeps what is there
            if (text.Length == 0) { _setupNoticeRoute = false; _setupNotice = key + ": cannot be blank"; RebuildPanelBody(); return; }
            profile[key] = text;
        }
        SetupWrite("profiles", profiles, name + "." + key);
    }

    // a metric's weight: blank or 0 removes the metric (and its lower_is_better mark), a bad number writes nothing
    private static void WriteProfileMetric(string name, string metric, string text)
    {
        var profiles = SetupSectionNode("profiles");
        if (profiles[name] is not JsonObject p) return;
        var body = p["metrics"] as JsonObject ?? (JsonObject)(p["metrics"] = new JsonObject());
        text = (text ?? "").Trim();
        // Blank, or a number that parses to exactly 0, means remove; a text that fails to parse
        // falls through to the else branch and reports "not a number" instead of removing.
        if (text.Length == 0 || SetupParseNumber(text, out double weight) && weight == 0)
        {
            body.Remove(metric);
            if (p["lower_is_better"] is JsonArray lib)
            {
                // Walks backwards so RemoveAt does not shift entries not yet checked; every
                // duplicate entry for the metric is removed.
                for (int i = lib.Count - 1; i >= 0; i--) if (lib[i]?.ToString() == metric) lib.RemoveAt(i);
                // An emptied list is dropped rather than written back as [].
                if (lib.Count == 0) p.Remove("lower_is_better");
            }
        }
        else
        {
            if (!SetupParseNumber(text, out double v)) { _setupNoticeRoute = false; _setupNotice = metric + ": '" + text + "' is not a number"; RebuildPanelBody(); return; }
            if (!SetupInRange("metric", v, out string wrong)) { _setupNoticeRoute = false; _setupNotice = $"{name}.{metric}: {text} {wrong}"; RebuildPanelBody(); return; }
            body[metric] = NumNode(v);
        }
        SetupWrite("profiles", profiles, name + "." + metric);
    }

    // the recruitment policy card: the caps and the bar, one field each; a blank field removes its key.
    // Money fields take 25M, 60K or a plain number.
    private static void BuildPolicyCard(VisualElement col)
    {
        var card = new VisualElement();
        StyleCard(card);
        var pol = SetupSectionNode("policy");
        AddPanelTitle(card, "Recruitment policy");
        SetupSourceLine(card, "policy", "policy.yml");
        AddPanelLine(card, "Club: " + (_panelClub is not null && _panelClub.Length > 0 && _panelClub != "?" ? _panelClub : "not captured yet, visit your Squad screen") + " (from the game" + (_panelScreensRead != null ? ", screens read at " + _panelScreensRead : "") + ").", wrap: true);
        AddPanelLine(card, SetupSource("policy") == "save" ? "Fees and wages take 25M, 60K or a plain number." : "The caps below are the defaults until you change one; they are pitched at a Premier League budget. Fees and wages take 25M, 60K or a plain number.", wrap: true);
        bool capsHead = false, barHead = false;
        foreach (var (key, label, number) in SETUP_POLICY_FIELDS)
        {
            // The fields are listed caps-first; each group heading is written once, at its first
            // member, so a cap listed after a bar field would sit under the bar heading.
            bool cap = Array.IndexOf(SETUP_POLICY_CAPS, key) >= 0;
            if (cap && !capsHead) { capsHead = true; SetupGroupHead(card, "The caps", "what a signing may cost and how old he may be; a template sizes the fee and wage caps to this save"); }
            if (!cap && !barHead) { barHead = true; SetupGroupHead(card, "The bar", "what a target must clear before the DoF will back him"); }
            var current = pol[key];
            // A missing key shows empty, and money keys are shown in the 25M/60K form they are
            // typed in.
            string shown = current is null ? "" : number ? (SETUP_MONEY_KEYS.Contains(key) ? MoneyText(current) : NumText(current)) : current.ToString();
            SetupField(card, "policy." + key, label, shown, t =>
            {
                var node = SetupSectionNode("policy");
                t = (t ?? "").Trim();
                if (number)
                {
                    // A blank number field removes the key so the default takes over, unlike
                    // profile fields where a blank minutes floor is refused.
                    if (t.Length == 0) node.Remove(key);
                    else if (SetupParseNumber(t, out double d))
                    {
                        // Money is converted by Values.Rate and rounded to a whole number before
                        // the range check, so the bounds apply to the stored value, not to what
                        // was typed.
                        if (SETUP_MONEY_KEYS.Contains(key)) d = Math.Round(d / Values.Rate);
                        if (!SetupInRange(key, d, out string wrong)) { _setupNoticeRoute = false; _setupNotice = $"{label}: {t} {wrong}"; RebuildPanelBody(); return; }
                        node[key] = NumNode(d);
                    }
                    else { _setupNoticeRoute = false; _setupNotice = label + ": '" + t + "' is not a number (25M, 60K, 0.6 all work)"; RebuildPanelBody(); return; }
                }
                else if (t.Length == 0) node.Remove(key);
                else node[key] = t;
                SetupWrite("policy", node, key);
            });
            if (SETUP_POLICY_HINTS.TryGetValue(key, out string h)) AddPanelLine(card, h, wrap: true);
        }
        SetupResetLine(card, "policy");
        col.Add(card);
    }

    // the club philosophy: free-text fields the DoF argues from, each stacked with its hint; a field left
    // empty is removed
    private static void BuildPhilosophyCard(VisualElement col)
    {
        var card = new VisualElement();
        StyleCard(card);
        var phil = SetupSectionNode("philosophy");
        AddPanelTitle(card, "Club philosophy");
        SetupSourceLine(card, "philosophy", "philosophy.yml");
        AddPanelLine(card, "Free text the DoF argues from. Specifics beat slogans. He quotes it in the brief and the chat.", wrap: true);
        foreach (var (key, label, isList) in SETUP_PHIL_FIELDS)
        {
            // List values are joined with ", " for editing, which the split on save reads back as
            // the same items.
            string shown = phil[key] is JsonArray arr ? string.Join(", ", arr.Select(x => x?.ToString()).Where(x => !string.IsNullOrWhiteSpace(x))) : phil[key]?.ToString() ?? "";
            SetupFieldStacked(card, "philosophy." + key, label, shown, SETUP_PHIL_HINTS.TryGetValue(key, out string h) ? h : null, t =>
            {
                var node = SetupSectionNode("philosophy");
                t = (t ?? "").Trim();
                // An emptied field removes the key rather than storing an empty string or empty
                // list.
                if (t.Length == 0) node.Remove(key);
                else if (isList)
                {
                    // a field left as one blob of sentences is a list with no rows: split it on the same
                    // lines the file's own lists use, so an item comes back out one per chip
                    var items = new JsonArray();
                    // Splits on comma, semicolon and middle dot, so an item containing a comma
                    // becomes two items.
                    foreach (string item in t.Split(new[] { ',', ';', '·' }, StringSplitOptions.RemoveEmptyEntries)) if (item.Trim().Length > 0) items.Add(item.Trim());
                    node[key] = items;
                }
                else node[key] = t;
                SetupWrite("philosophy", node, key);
            });
        }
        SetupResetLine(card, "philosophy");
        col.Add(card);
    }

    // a horizontal row the width of the card, its items aligned to the top
    private static VisualElement SetupRow(VisualElement parent)
    {
        var row = new VisualElement();
        try
        {
            row.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            row.style.alignItems = new StyleEnum<Align>(Align.FlexStart);
            row.style.marginBottom = new StyleLength(2);
            row.style.width = new StyleLength(new Length(100, LengthUnit.Percent));
        } catch { }
        return row;
    }

}
