/*
 * Builds two cards of the setup panel. The approach card summarises the policy, profiles and
 * philosophy sections and offers buttons that open each setup section. The chat-route card loads
 * chat.yml and lets the user preview and configure one of four routes. The cards share static
 * fields with their click handlers: the open section, a pending route choice, notices, the last
 * hosted check, and unsaved OpenAI-compatible edits. Each handler changes that state and then
 * calls RebuildPanelBody, so the cards are rebuilt from the state rather than updated in place.
 * SetupTemplates caches the template list between these frequent rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP;
using FMDofProbe.Pipeline;
using UnityEngine;
using UnityEngine.UIElements;
using Entry = FMDofProbe.Pipeline.Templates.Entry;
namespace FMDofProbe;

public partial class Plugin
{
    private static void BuildApproachCard(VisualElement body, string startedFrom, string routeLine, bool routeOk)
    {
        // Reads template.<key> from _panelConfig only when it is a JSON string and passes it
        // through Display.TemplateNote. A missing key, a non-string value or any exception gives
        // null, so each caller's ?? falls back to its translated default note.
        string TplNote(string key) { try { if (_panelConfig is { } pc && pc.TryGetProperty("template", out var t) && t.TryGetProperty(key, out var s) && s.ValueKind == System.Text.Json.JsonValueKind.String) return Display.TemplateNote(s.GetString()); } catch { } return null; }
        var state = new ApproachCardState();
        state.startedFrom = startedFrom;
        var card = new VisualElement();
        StyleCard(card);
        // As with the other style writes wrapped in try here, a failure to apply the style is
        // ignored so the rest of the card still gets built.
        try { card.style.width = new StyleLength(new Length(100, LengthUnit.Percent)); } catch { }
        AddPanelTitle(card, Tr.T("setup.approach.title"));

        var policy = SetupSectionNode("policy");
        var profs = SetupSectionNode("profiles");
        var phil = SetupSectionNode("philosophy");

        var head = TableLine();
        head.style.alignItems = Align.FlexStart;
        var left = new VisualElement();
        left.style.flexGrow = 1; left.style.flexShrink = 1; left.style.flexBasis = new StyleLength(0);
        left.style.marginRight = new StyleLength(24);
        // A matching template is looked up only when the setup started from one. If no template
        // matches, or TemplateName yields null, the heading shows the raw startedFrom text
        // instead.
        var own = state.startedFrom != null ? SetupTemplates().FirstOrDefault(state.MatchesStartedFrom) : null;
        var from = new Label { text = state.startedFrom != null ? (TemplateName(own) ?? state.startedFrom) : Tr.T("setup.approach.own") };
        ZeroBox(from.style);
        from.style.color = new StyleColor(COL_ACCENT); from.style.fontSize = new StyleLength(22);
        from.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
        left.Add(from);
        var fromWhat = new Label { text = Tr.T(state.startedFrom != null ? "setup.approach.from_template" : "setup.approach.no_template") };
        ZeroBox(fromWhat.style);
        fromWhat.style.color = new StyleColor(COL_DIM); fromWhat.style.fontSize = new StyleLength(12);
        left.Add(fromWhat);
        // The creed is the "philosophy" entry of the policy section, not the philosophy section.
        // It is shown only when it is not blank.
        var creed = policy["philosophy"]?.ToString();
        if (!string.IsNullOrWhiteSpace(creed))
        {
            var credoLine = new Label { text = CreedShown(creed) };
            ZeroBox(credoLine.style);
            credoLine.style.color = new StyleColor(COL_VOICE); credoLine.style.fontSize = new StyleLength(14);
            credoLine.style.marginTop = new StyleLength(8);
            credoLine.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            left.Add(credoLine);
        }
        head.Add(left);
        card.Add(head);

        // NumText runs only for keys that are present. A missing max_age or pref_max_age leaves
        // the stat value or note as null.
        var maxAge = policy["max_age"] != null ? NumText(policy["max_age"]) : null;
        var prefAge = policy["pref_max_age"] != null ? NumText(policy["pref_max_age"]) : null;
        state.stats = TableLine();
        state.stats.style.marginTop = new StyleLength(12);
        state.stats.style.alignItems = Align.Stretch;
        // The stat cards are added to state.stats in a fixed order: age, fee, wage, score. The fee
        // and wage notes prefer the template's own text.
        state.AddStatCard(Tr.T("setup.stat.age"),
            maxAge != null ? Tr.T("setup.stat.age_value", ("age", maxAge)) : null,
            prefAge != null ? Tr.T("setup.stat.age_note", ("age", prefAge)) : null);
        state.AddStatCard(Tr.T("setup.stat.fee"),
            policy["max_fee"] != null ? MoneyText(policy["max_fee"]) : null,
            TplNote("fee_note") ?? Tr.T("setup.stat.fee_note"));
        state.AddStatCard(Tr.T("setup.stat.wage"),
            policy["max_wage"] != null ? Tr.T("money.per_week", ("amount", MoneyText(policy["max_wage"]))) : null,
            TplNote("wage_note") ?? Tr.T("setup.stat.wage_note"));
        state.AddStatCard(Tr.T("setup.stat.score"), policy["min_score"] != null ? NumText(policy["min_score"]) : null,
            Tr.T("setup.stat.score_note"));
        card.Add(state.stats);

        // A profile is kept when its value is a JSON object and "active" is not explicitly false,
        // so a missing flag counts as active. At most SetupMaxActive profiles are kept, in
        // dictionary order. Each is labelled by "label", or by its key when that is missing.
        var shownProfs = profs.Where(kv =>
            kv.Value is System.Text.Json.Nodes.JsonObject p && !(p["active"]?.GetValue<bool>() == false))
            .Take(SetupMaxActive).Select(kv =>
            Tr.Fm(((System.Text.Json.Nodes.JsonObject)kv.Value)["label"]?.ToString() ?? kv.Key)).ToList();
        var row = TableLine();
        row.style.flexWrap = new StyleEnum<Wrap>(Wrap.Wrap);
        row.style.marginTop = new StyleLength(12);
        var lead = new Label { text = Tr.T("setup.shortlisting_for") };
        ZeroBox(lead.style);
        lead.style.color = new StyleColor(COL_DIM); lead.style.fontSize = new StyleLength(12);
        lead.style.marginRight = new StyleLength(10);
        row.Add(lead);
        foreach (var pname in shownProfs)
        {
            var tag = Tag(pname, COL_INTERACT, true);
            tag.style.width = new StyleLength(StyleKeyword.Auto);
            tag.style.color = new StyleColor(Color.white);
            tag.style.fontSize = new StyleLength(11);
            tag.style.paddingLeft = new StyleLength(8); tag.style.paddingRight = new StyleLength(8);
            tag.style.paddingTop = new StyleLength(3); tag.style.paddingBottom = new StyleLength(3);
            tag.style.marginRight = new StyleLength(6);
            row.Add(tag);
        }
        card.Add(row);
        // The philosophy counts as empty when no entry has a value that is non-null, non-blank and
        // not the empty array "[]". An entry-less section is empty too. For example, {"likes": [],
        // "notes": " "} is treated as empty and triggers the warning.
        var philosophyEmpty = !phil.Any(kv => kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.ToString())
                                              && kv.Value.ToString() != "[]");
        if (philosophyEmpty)
        {
            var warn = AddPanelLine(card, Tr.T("setup.phil_empty"), wrap: true);
            try { warn.style.color = new StyleColor(COL_STRETCH); warn.style.marginTop = new StyleLength(10); } catch { }
        }

        // A null routeLine still produces a line, with empty text. The line is coloured as a
        // warning only when routeOk is false.
        var routeTodo = AddPanelLine(card, routeLine ?? "", wrap: true);
        try { if (!routeOk) routeTodo.style.color = new StyleColor(COL_STRETCH); } catch { }

        var buttons = TableLine();
        buttons.style.flexWrap = new StyleEnum<Wrap>(Wrap.Wrap);
        buttons.style.marginTop = new StyleLength(6);
        // There are five section buttons. Clicking one opens its section, and clicking the open
        // one again closes it.
        foreach (var (key, label) in new[] {
            ("templates", Tr.T("setup.btn.templates")), ("profiles", Tr.T("setup.btn.profiles")),
            ("rules", Tr.T("setup.btn.rules")),
            ("philosophy", Tr.T("setup.btn.philosophy")),
            ("route", Tr.T("setup.btn.route")) })
        {
            var open = _setupOpen == key;
            var btn = new Label { text = label };
            ButtonLook(btn);
            try
            {
                btn.style.marginRight = new StyleLength(8);
                if (open) btn.style.backgroundColor = new StyleColor(COL_INTERACT);
                // The philosophy and route buttons get warning-coloured borders under the same
                // conditions that raise the warnings above, which points the user to the section
                // that needs work.
                if ((key == "philosophy" && philosophyEmpty) || (key == "route" && !routeOk))
                    btn.style.borderTopColor = btn.style.borderBottomColor = btn.style.borderLeftColor =
                        btn.style.borderRightColor = new StyleColor(COL_STRETCH);
            }
            catch { }
            var which = key;
            OnClick(btn, () =>
            {
                // Choosing any section other than "route" discards a pending, unsaved route
                // preview. Reopening the route section then shows the saved provider.
                _setupOpenChosen = true;
                _setupOpen = _setupOpen == which ? null : which;
                if (which != "route") _routeChoice = null;
                RebuildPanelBody();
            });
            buttons.Add(btn);
        }
        {
            // The talk button uses the last space-separated word of _dofName, so "Ana Silva"
            // becomes "Silva". Without a name it uses a translated fallback. It is built after the
            // section buttons but inserted at index 0, so it appears first.
            var talk = new Label { text = Tr.T("setup.talk", ("name", _dofName != null ? _dofName.Split(' ').Last() : Tr.T("chip.the_dof"))) };
            ButtonLook(talk);
            try { talk.style.backgroundColor = new StyleColor(COL_INTERACT); } catch { }
            OnClick(talk, () => InterviewRestart());
            buttons.Insert(0, talk);
            try { talk.style.marginRight = new StyleLength(8); } catch { }
            card.Add(buttons);
            body.Add(card);
        }
    }

    /// <summary>
    /// Maps section ids to translated titles for notices. An unknown id is shown as-is.
    /// </summary>
    private static string SectionName(string section)
        => section switch { "philosophy" => Tr.T("setup.btn.philosophy"), "policy" => Tr.T("setup.policy.title"),
                            "profiles" => Tr.T("setup.btn.profiles"), _ => section };

    private static void SetupSourceLine(VisualElement card, string section, string file)
    {
        // A source of "save" means the section's values come from the save. Any other source is
        // reported as the defaults from the given file.
        var src = SetupSource(section);
        AddPanelLine(card, src == "save"
            ? Tr.T("setup.source.save") : Tr.T("setup.source.defaults", ("file", file)), wrap: true);
    }

    // Confirm twice: the first click arms, the second resets.
    private static void SetupResetLine(VisualElement card, string section)
    {
        // The reset line appears only for sections whose values come from the save. There is
        // nothing to reset otherwise.
        if (SetupSource(section) != "save") return;
        var armed = _setupResetArmed == section;
        var line = AddPanelLine(card, "   " + Tr.T(armed ? "setup.reset.confirm" : "setup.reset"), wrap: true);
        try { if (armed) line.style.color = new StyleColor(COL_RISK); } catch { }
        OnClick(line, () =>
        {
            // Only a second click on the same armed section resets it. Clicking another section's
            // line moves the arm there, so at most one section is armed at a time.
            if (_setupResetArmed == section)
            {
                _setupResetArmed = null;
                // The reset notice is shown only if LiveSetConfig reports success.
                // _setupNoticeRoute is cleared so the route card does not show this notice.
                if (Core.LiveSetConfig(section, null))
                { _setupNoticeRoute = false; _setupNotice = Tr.T("setup.reset.done", ("section", SectionName(section))); }
            }
            else _setupResetArmed = section;
            // Rebuilding on both clicks is what swaps the line between its normal text and its
            // warning-coloured confirm text.
            RebuildPanelBody();
        });
    }

    private static List<Entry> SetupTemplates()
    {
        var dir = Core.LiveConfigDir;
        // Without a config directory, a new empty list is returned and not cached, so listing is
        // attempted again once the directory is known.
        if (dir == null) return new List<Entry>();
        // The template list is re-read at most once every 10 seconds, since the panel body is
        // rebuilt on every click. A failed listing is cached as empty for the same period, so it
        // is not retried on each rebuild.
        // A null cache forces a re-read; the save-as handler nulls it so a freshly written
        // template appears on the next rebuild instead of up to ten seconds later.
        if (_setupTemplates == null || (DateTime.UtcNow - _setupTemplatesRead).TotalSeconds > 10)
        {
            try { _setupTemplates = Templates.List(dir); }
            catch (Exception ex)
            { Log.LogWarning($"SETUP: template listing failed: {ex.Message}"); _setupTemplates = new List<Entry>(); }
            // The timestamp is set after success and failure alike, which is what holds a failed
            // listing for the full period.
            _setupTemplatesRead = DateTime.UtcNow;
        }
        return _setupTemplates;
    }

    /// <summary>The live chat settings file: config/chat.yml.  Null until the in-process
    /// pipeline has located the plugin.</summary>
    private static string ChatYmlPath => Core.LiveConfigDir != null
        ? Path.Combine(Core.LiveConfigDir, "chat.yml") : null;

    /// <summary>How the chat reaches a model: the route picker and the chosen route's fields.</summary>
    private static void BuildHostedCard(VisualElement col)
    {
        var builder = new ChatRouteBuilder();
        builder.card = new VisualElement();
        StyleCard(builder.card);
        AddPanelTitle(builder.card, Tr.T("setup.route.title"));
        if (_setupNotice != null && _setupNoticeRoute)
        {
            var note = AddPanelLine(builder.card, _setupNotice, wrap: true);
            try { note.style.color = new StyleColor(COL_STRETCH); } catch { }
        }

        builder.ConfigPath = ChatYmlPath;
        // With no config path, the card shows only the pipeline-off note and returns before any
        // settings are read.
        if (builder.ConfigPath == null) { AddPanelLine(builder.card, Tr.T("setup.route.pipeline_off"), wrap: true); col.Add(builder.card); return; }
        // If chat.yml cannot be loaded, default ChatSettings are used so the route builders still
        // have values to show.
        try { builder.settings = Config.LoadChat(builder.ConfigPath); } catch { builder.settings = new ChatSettings(); }
        var provider = builder.settings.Provider;
        // Any provider other than hosted, api or openai, including null, is treated as the "cli"
        // route.
        var actual = provider == "hosted" || provider == "api" || provider == "openai"
            ? builder.settings.Provider : "cli";
        // A route the user has clicked but not yet saved (_routeChoice) takes precedence over the
        // saved one, so the card can preview another route while the saved one stays in effect.
        // The handlers reset the choice to null once they write chat.yml, so the card then follows
        // the file again.
        builder.shown = _routeChoice ?? actual;


        AddPanelLine(builder.card, Tr.T("setup.route.pick"), wrap: true);
        builder.AddRouteButton("hosted", Tr.T("setup.route.opt.hosted"));
        builder.AddRouteButton("api", Tr.T("setup.route.opt.api"));
        builder.AddRouteButton("cli", Tr.T("setup.route.opt.cli"));
        builder.AddRouteButton("openai", Tr.T("setup.route.opt.openai"));
        // While a different route is being previewed, this line names the route still in effect,
        // so the user knows nothing has changed yet.
        if (builder.shown != actual)
            AddPanelLine(builder.card, Tr.T("setup.route.still", ("route", RouteName(actual))), wrap: true);

        // Only the shown route's fields are built. The cli builder gets no config path.
        if (builder.shown == "hosted") BuildHostedRoute(builder.card, builder.ConfigPath, builder.settings);
        else if (builder.shown == "api") BuildApiRoute(builder.card, builder.ConfigPath, builder.settings);
        else if (builder.shown == "openai") BuildOpenAiRoute(builder.card, builder.ConfigPath, builder.settings);
        else BuildCliRoute(builder.card, builder.settings);
        col.Add(builder.card);
    }

    /// <summary>
    /// Any id other than the three named ones maps to "Claude Code", matching the fallback to "cli"
    /// in BuildHostedCard.
    /// </summary>
    private static string RouteName(string id) => id switch {
        "hosted" => Tr.T("setup.route.name.hosted"),
        "api" => Tr.T("setup.route.name.api"),
        "openai" => "OpenAI-compatible",
        _ => "Claude Code"
    };

    private static void BuildHostedRoute(VisualElement card, string yml, ChatSettings settings)
    {
        // The linked view needs both the hosted provider and a token. A token saved while another
        // provider is active still leads to the linking instructions.
        if (settings.Provider == "hosted" && !string.IsNullOrEmpty(settings.Token))
        {
            // The route already chosen: status first, and the fields for changing or replacing it.
            // The last check result in memory takes precedence over the quota loaded from the
            // plugin directory.
            var quota = _hostedLast ?? Hosted.LoadQuota(Core.PluginDir);
            var name = _hostedLast?.Name;
            var head = (name != null && name.Length > 0)
                ? Tr.T("setup.hosted.linked_name", ("name", name)) : Tr.T("setup.hosted.linked");
            var qline = Hosted.QuotaLine(quota);
            // When a quota line is available it is appended with a period, for example head + " "
            // + "N left."; otherwise a "quota later" note is used.
            AddPanelLine(card, head + " " + (qline != null ? qline + "." : Tr.T("setup.hosted.quota_later")), wrap: true);
            var lastErr = _hostedLast?.Error;
            if (lastErr != null && lastErr.Length > 0)
                AddPanelLine(card, Tr.T("setup.hosted.last_check", ("error", lastErr)), wrap: true);
            // The field starts with the masked token. Submitted text goes to HostedLinkAsync with
            // the settings' base URL.
            SetupField(card, "hosted.code", Tr.T("setup.hosted.code"), Masked(settings.Token),
                text => HostedLinkAsync(text, settings.BaseUrl));
            // The button label changes while a check is running, and clicks during that time are
            // ignored.
            var actions = ChatAction(Tr.T(_hostedChecking ? "setup.checking" : "setup.hosted.check"), () =>
            { if (!_hostedChecking) HostedCheckAsync(settings.Token, settings.BaseUrl); });
            card.Add(actions);
        }
        else
        {
            AddPanelLine(card, Tr.T("setup.hosted.get", ("url", settings.BaseUrl.Replace("https://", "") + "/link")), wrap: true);
            var bad = _hostedLast?.Error;
            if (bad != null && bad.Length > 0)
                AddPanelLine(card, Tr.T("setup.hosted.bad_code", ("error", bad)), wrap: true);
            SetupField(card, "hosted.code", Tr.T("setup.hosted.paste"),
                _hostedChecking ? Tr.T("setup.checking_lower") : null, text => HostedLinkAsync(text, settings.BaseUrl));
            var open = ChatAction(Tr.T("setup.hosted.open"), () =>
            {
                // A failure to open the browser is only logged. The card stays as it is.
                try { Application.OpenURL(settings.BaseUrl + "/link"); }
                catch (Exception ex) { Log.LogWarning($"HOSTED: OpenURL failed: {ex.Message}"); }
            });
            ButtonLook(open);
            card.Add(open);
        }
    }

    private static void BuildApiRoute(VisualElement card, string yml, ChatSettings settings)
    {
        // The API route counts as set up only when it is the active provider and a key is saved.
        // Only then is the saved key shown, masked.
        var setUp = settings.Provider == "api" && !string.IsNullOrEmpty(settings.ApiKey);
        AddPanelLine(card, setUp ? Tr.T("setup.api.set") : Tr.T("setup.api.how"), wrap: true);
        if (_apiKeyError != null)
            AddPanelLine(card, Tr.T("setup.api.bad", ("error", _apiKeyError)), wrap: true);
        // The placeholder reads from the shared _hostedChecking flag, so a check running on any
        // route shows the checking text here too.
        SetupField(card, "api.key", Tr.T(setUp ? "setup.api.key" : "setup.api.paste"),
            _hostedChecking ? Tr.T("setup.checking_lower") : Masked(setUp ? settings.ApiKey : null),
            text => ApiKeyAsync(text, settings.Model));
        // The link to the key page is offered only before a key is set up.
        if (!setUp)
        {
            var open = ChatAction(Tr.T("setup.api.open"), () =>
            {
                try { Application.OpenURL("https://console.anthropic.com/settings/keys"); }
                catch (Exception ex) { Log.LogWarning($"SETUP: OpenURL failed: {ex.Message}"); }
            });
            ButtonLook(open);
            card.Add(open);
        }
    }

    private static void BuildOpenAiRoute(VisualElement card, string yml, ChatSettings settings)
    {
        // Set up means base URL and model are both present. A key is not required, so a server
        // without a key still counts as set up.
        var setUp = settings.Provider == "openai" && !string.IsNullOrEmpty(settings.OpenAiBaseUrl)
                                                  && !string.IsNullOrEmpty(settings.OpenAiModel);
        AddPanelLine(card, setUp
            ? Tr.T("setup.openai.set", ("model", settings.OpenAiModel), ("url", settings.OpenAiBaseUrl))
            : Tr.T("setup.openai.how"), wrap: true);
        if (_openAiError != null)
            AddPanelLine(card, Tr.T("setup.failed", ("error", _openAiError)), wrap: true);
        // Pending edits in _openAiBase, _openAiModel and _openAiKey take precedence over the saved
        // values. Field submits only store trimmed text and rebuild, without writing chat.yml.
        var baseUrl = _openAiBase ?? settings.OpenAiBaseUrl;
        var model = _openAiModel ?? settings.OpenAiModel;
        var key = _openAiKey ?? settings.OpenAiKey;
        SetupField(card, "openai.base", Tr.T("setup.openai.base"), baseUrl,
            text => { _openAiBase = text.Trim(); RebuildPanelBody(); });
        SetupField(card, "openai.model", Tr.T("setup.openai.model"), model,
            text => { _openAiModel = text.Trim(); RebuildPanelBody(); });
        // When the saved key is shown, the masked value comes back on submit; like the other
        // routes' masked copies it is not taken as a key, so the key in place stays.
        SetupField(card, "openai.key", Tr.T("setup.openai.key"),
            _openAiKey != null ? Masked(_openAiKey) : Masked(settings.OpenAiKey),
            text => { if (!text.Contains("…")) _openAiKey = text.Trim(); RebuildPanelBody(); });
        // The use button sends the values captured when the card was built. Each submit rebuilds
        // the card, so these are the latest submitted edits. Clicks while a check is running are
        // ignored.
        var use = ChatAction(Tr.T(_hostedChecking ? "setup.checking" : "setup.openai.use"), () =>
        {
            if (_hostedChecking) return;
            OpenAiAsync(baseUrl, model, key);
        });
        ButtonLook(use);
        card.Add(use);
    }
}
