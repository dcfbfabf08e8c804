using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    /// <summary>
    /// Cached list of setup templates, re-read from the live config directory at most every ten
    /// seconds. Without the pipeline's directory it returns an empty list and leaves the cache
    /// untouched.
    /// </summary>
    static List<Pipeline.Templates.Entry> SetupTemplates()
    {
        var dir = Core.LiveConfigDir;
        if (dir == null) return new List<Pipeline.Templates.Entry>();
        // A null cache forces a re-read; the save-as handler nulls it so a freshly written
        // template appears on the next rebuild instead of up to ten seconds later.
        if (_setupTemplates == null || (DateTime.UtcNow - _setupTemplatesRead).TotalSeconds > 10)
        {
            try { _setupTemplates = Pipeline.Templates.List(dir); }
            catch (Exception ex)
            {
                Log.LogWarning($"SETUP: template listing failed: {ex.Message}");
                // A failed listing is cached as empty for the same ten seconds, so a broken
                // directory logs at most one warning per interval rather than one per rebuild.
                _setupTemplates = new List<Pipeline.Templates.Entry>();
            }
            // The timestamp moves on success and failure alike; it marks the last attempt, not the
            // last good read.
            _setupTemplatesRead = DateTime.UtcNow;
        }
        return _setupTemplates;
    }

    /// <summary>The live chat settings file: config/chat.yml.  Null until the in-process
    /// pipeline has located the plugin.</summary>
    static string ChatYmlPath => Core.LiveConfigDir is { } d ? Path.Combine(d, "chat.yml") : null;

    /// <summary>How the chat reaches a model: the route picker and the chosen route's fields.</summary>
    static void BuildHostedCard(VisualElement col)
    {
        var card = new VisualElement();
        StyleCard(card);
        AddPanelTitle(card, "Talking to him");

        // Only notices raised by the route handlers show here; template notices set the route flag
        // false and belong to the templates card.
        if (_setupNotice != null && _setupNoticeRoute)
        {
            var msg = AddPanelLine(card, _setupNotice);
            try { msg.style.color = new StyleColor(COL_STRETCH); } catch { }
        }

        var yml = ChatYmlPath;
        if (yml == null)
        {
            AddPanelLine(card,
                "The in-process pipeline is off, so the chat settings cannot be written from here. "
              + "Edit config/chat.yml by hand.");
            col.Add(card);
            return;
        }
        Pipeline.ChatSettings settings;
        // An unreadable chat.yml falls back to default settings so the card still renders and the
        // player can pick a route to write a fresh one.
        try { settings = Pipeline.Config.LoadChat(yml); }
        catch { settings = new Pipeline.ChatSettings(); }
        // Any provider other than the three named ones, including null, is treated as the
        // command-line route.
        var active = settings.Provider is "hosted" or "api" or "openai"
            ? settings.Provider : "cli";
        // A route the player clicked but has not yet completed overrides the saved one; the
        // handlers reset the choice to null once they write chat.yml, so the card then follows the
        // file again.
        var shown = _routeChoice ?? active;

        AddPanelLine(card,
            "The chat needs a way to reach a model. Pick one; the others stay a click away.");
        // Clicking a route only changes what is shown; nothing is written until that route's own
        // check succeeds, or ChooseCli runs for the command-line route.
        void AddRouteChoice(string which, string label)
        {
            var l = ChatAction((which == shown ? "• " : "  ") + label,
                () => { _routeChoice = which; RebuildPanelBody(); });
            card.Add(l);
        }
        AddRouteChoice("hosted", "Hosted by TorveRex: a code from your Patreon, nothing to install");
        AddRouteChoice("api", "My own Anthropic API key: pay per question, no limit");
        AddRouteChoice("cli", "Claude Code on this machine: free, needs it installed and logged in");
        AddRouteChoice("openai", "Another model: any OpenAI-compatible endpoint (OpenAI, OpenRouter, Ollama, LM Studio)");
        if (shown == "hosted") BuildHostedRoute(card, yml, settings);
        else if (shown == "api") BuildApiRoute(card, yml, settings);
        else if (shown == "openai") BuildOpenAiRoute(card, yml, settings);
        else BuildCliRoute(card, settings);

        col.Add(card);
    }

    static void BuildHostedRoute(VisualElement card, string yml, Pipeline.ChatSettings settings)
    {
        // The route already chosen: status first, and the fields for changing or replacing it.
        if (settings.Provider == "hosted" && !string.IsNullOrEmpty(settings.Token))
        {
            // The last check result is preferred; before any check this session the quota stored
            // under the plugin directory is used instead.
            var q = _hostedLast ?? Pipeline.Hosted.LoadQuota(Core.PluginDir);
            // The name comes only from a check made this session, never from the stored quota, so
            // it can be absent even when the quota line shows.
            var name = _hostedLast?.Name;
            var head = name is { Length: > 0 } ? $"Linked to {name}'s Patreon. " : "Linked to your Patreon. ";
            var has = Pipeline.Hosted.QuotaLine(q);
            AddPanelLine(card, head + (has != null ? has + "." : "The questions left show here after the first answer."));
            var last = _hostedLast?.Error;
            if (last is { Length: > 0 }) AddPanelLine(card, "Last check: " + last);
            // The field's initial text is the masked token; the link handler ignores any text
            // containing the ellipsis, so submitting it unchanged starts no new check.
            SetupField(card, "hosted.code", "Your code", Masked(settings.Token), text => HostedLinkAsync(text));
            var check = ChatAction(_hostedChecking ? "Checking…" : "Check the code",
                () => { if (!_hostedChecking) HostedCheckAsync(settings.Token, settings.BaseUrl); });
            card.Add(check);
            return;
        }
        AddPanelLine(card,
            $"Get your code at {"https://api.hosted-dof.example".Replace("https://", "")}/link (Patreon "
          + "login), then paste it here. Hosted questions come with First Team and above, and a "
          + "free taste with Free Agent.");
        if (_hostedLast?.Error is { Length: > 0 }) AddPanelLine(card, "That code did not work: " + _hostedLast.Error);
        SetupField(card, "hosted.code", "Paste your code", _hostedChecking ? "checking…" : null, text => HostedLinkAsync(text));
        var open = ChatAction("Get my code: open the link page in your browser", () =>
        {
            try { Application.OpenURL("https://api.hosted-dof.example" + "/link"); }
            catch (Exception ex) { Log.LogWarning($"HOSTED: OpenURL failed: {ex.Message}"); }
        });
        ButtonLook(open);
        card.Add(open);
    }

    static void BuildApiRoute(VisualElement card, string yml, Pipeline.ChatSettings settings)
    {
        // The key counts as in place only when the saved provider is api; a key left in the file
        // under another provider shows the unlinked text.
        var linked = settings.Provider == "api" && !string.IsNullOrEmpty(settings.ApiKey);
        AddPanelLine(card, linked
            ? "Your key is in place. Every question is billed to your Anthropic account, about a penny "
              + "each with the briefing cached."
            : "A key from console.anthropic.com (API keys). Paste it here; it is checked with a one-token "
              + "request and kept in config/chat.yml on this machine.");
        if (_apiKeyError != null) AddPanelLine(card, "That key did not work: " + _apiKeyError);
        SetupField(card, "api.key", linked ? "Your key" : "Paste your key",
            _hostedChecking ? "checking…" : Masked(linked ? settings.ApiKey : null),
            text => ApiKeyAsync(text, settings.Model));
        if (!linked)
        {
            var open = ChatAction("Get a key: open console.anthropic.com in your browser", () =>
            {
                try { Application.OpenURL("https://console.anthropic.com/settings/keys"); }
                catch (Exception ex) { Log.LogWarning($"SETUP: OpenURL failed: {ex.Message}"); }
            });
            ButtonLook(open);
            card.Add(open);
        }
    }

    static void BuildOpenAiRoute(VisualElement card, string yml, Pipeline.ChatSettings settings)
    {
        var linked = settings.Provider == "openai"
            && !string.IsNullOrEmpty(settings.OpenAiBaseUrl) && !string.IsNullOrEmpty(settings.OpenAiModel);
        AddPanelLine(card, linked
            ? $"Questions go to {settings.OpenAiModel} at {settings.OpenAiBaseUrl}. Nothing touches TorveRex."
            : "Any server that speaks the OpenAI chat format: OpenAI (https://api.openai.com/v1), OpenRouter, "
              + "Groq, Mistral, DeepSeek, or a local Ollama (http://localhost:11434/v1) or LM Studio "
              + "(http://localhost:1234/v1). The briefing is about 10,000 tokens, so a local model needs a "
              + "context window of 16k or more, and the Director was tuned on Claude: a small model will be "
              + "blunter and looser with what the scouts know.");
        if (_openAiError != null) AddPanelLine(card, "That did not work: " + _openAiError);
        // Typed values live in statics until a successful check writes them, so they survive the
        // rebuild each edit triggers; unset ones fall back to the saved settings.
        var baseUrl = _openAiBase ?? settings.OpenAiBaseUrl;
        var model = _openAiModel ?? settings.OpenAiModel;
        var key = _openAiKey ?? settings.OpenAiKey;
        SetupField(card, "openai.base", "Base URL", baseUrl, text => { _openAiBase = text.Trim(); RebuildPanelBody(); });
        SetupField(card, "openai.model", "Model", model, text => { _openAiModel = text.Trim(); RebuildPanelBody(); });
        // When the saved key is shown, the masked value comes back on submit; Trim keeps the
        // ellipsis, so the mask would then be stored as the key, not the saved one.
        SetupField(card, "openai.key", "Key (blank for a local server)",
            _openAiKey != null ? Masked(_openAiKey) : Masked(settings.OpenAiKey),
            text => { _openAiKey = text.Trim(); RebuildPanelBody(); });
        var check = ChatAction(_hostedChecking ? "Checking…" : "Check and use this model",
            () => { if (!_hostedChecking) OpenAiAsync(baseUrl, model, key); });
        ButtonLook(check);
        card.Add(check);
    }

    /// <summary>Ask the endpoint one short question; write the route once it answers.</summary>
    static void OpenAiAsync(string baseUrl, string model, string key)
    {
        // Null inputs become empty strings, so a missing key is sent as empty, which the field
        // label allows for a local server.
        baseUrl = (baseUrl ?? "").Trim();
        model = (model ?? "").Trim();
        key = (key ?? "").Trim();
        var yml = ChatYmlPath;
        // One check at a time: a second request while the flag is set returns without touching the
        // notice or error.
        if (yml == null || _hostedChecking) return;
        if (baseUrl.Length == 0 || model.Length == 0)
        {
            _openAiError = "the base URL and the model are both needed";
            RebuildPanelBody();
            return;
        }
        // The flag goes up before the thread starts so the rebuild below already shows "Checking…"
        // and blocks repeat clicks.
        _hostedChecking = true;
        _setupNoticeRoute = true;
        _setupNotice = $"Asking {model} at {baseUrl}…";
        new System.Threading.Thread(() =>
        {
            try
            {
                var err = Pipeline.Hosted.CheckOpenAi(baseUrl, model, key);
                _openAiError = err;
                if (err == null)
                {
                    Pipeline.Hosted.UseOpenAi(yml, baseUrl, model, key);
                    // On success the typed overrides are cleared so the card reads the newly
                    // written settings rather than stale drafts.
                    _routeChoice = null; _openAiKey = null; _openAiModel = null; _openAiBase = null;
                    _setupNoticeRoute = true;
                    _setupNotice = $"{model} answered: the chat uses it from the next question.";
                    Log.LogInfo($"SETUP: chat route openai, {model} at {baseUrl}");
                }
                else { _setupNoticeRoute = true; _setupNotice = "That did not work: " + err; }
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = "Check failed: " + ex.Message; }
            finally { _hostedChecking = false; _hostedDirty = true; }
        }) { IsBackground = true, Name = "fmdof-openai-check" }.Start();
        // This rebuild runs right away on the calling thread, showing the "Asking…" notice before
        // the worker answers.
        RebuildPanelBody();
    }

    static void BuildCliRoute(VisualElement card, Pipeline.ChatSettings settings)
    {
        var found = Pipeline.CliProvider.FindClaude(settings.ClaudePath);
        AddPanelLine(card, found != null
            ? $"Claude Code found at {found}. Questions go through your own login, free."
            : "Claude Code was not found on this machine. Install it from claude.com/code, log in once, "
              + "then click the route again.");
    }

    /// <summary>
    /// Writes the command-line route at once with no check; a missing tool only changes the notice,
    /// the route is saved regardless.
    /// </summary>
    static void ChooseCli(string yml, Pipeline.ChatSettings settings)
    {
        try
        {
            Pipeline.Hosted.UseCli(yml);
            _routeChoice = null; _apiKeyError = null;
            var found = Pipeline.CliProvider.FindClaude(settings.ClaudePath);
            _setupNoticeRoute = true;
            _setupNotice = found != null
                ? "The chat uses Claude Code on this machine from the next question."
                : "The chat is set to Claude Code, but it was not found on this machine: install it and log in, "
                  + "or pick another route.";
            Log.LogInfo("SETUP: chat route cli");
        }
        catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = "Could not write config/chat.yml: " + ex.Message; }
        RebuildPanelBody();
    }

    /// <summary>Check an Anthropic key in the background and write the api route if it is good.</summary>
    static void ApiKeyAsync(string key, string model)
    {
        key = (key ?? "").Trim();
        // Text containing the ellipsis is taken as the masked placeholder echoed back, not a new
        // key, and starts no check.
        if (key.Length == 0 || key.Contains("…")) return;
        var yml = ChatYmlPath;
        if (yml == null || _hostedChecking) return;
        _hostedChecking = true;
        _setupNoticeRoute = true;
        _setupNotice = "Checking the key with Anthropic…";
        new System.Threading.Thread(() =>
        {
            try
            {
                var err = Pipeline.Hosted.CheckApiKey(key, model);
                // Errors are written from the worker thread, and the api card shows them on its
                // next rebuild.
                _apiKeyError = err;
                if (err == null)
                {
                    Pipeline.Hosted.UseApiKey(yml, key);
                    _routeChoice = null;
                    _setupNoticeRoute = true;
                    _setupNotice = "Key accepted: the chat uses your own Anthropic account from the next question.";
                    Log.LogInfo("SETUP: chat route api, key accepted");
                }
                else { _setupNoticeRoute = true; _setupNotice = "That key did not work: " + err; }
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = "Key check failed: " + ex.Message; }
            finally { _hostedChecking = false; _hostedDirty = true; }
        }) { IsBackground = true, Name = "fmdof-key-check" }.Start();
        RebuildPanelBody();
    }

    /// <summary>
    /// Style setters are wrapped because a failure in any one of them leaves the label plain rather
    /// than breaking the panel build.
    /// </summary>
    static void ButtonLook(Label l)
    {
        try
        {
            l.style.color = new StyleColor(COL_TEXT);
            l.style.backgroundColor = new StyleColor(COL_CARD_EDGE);
            l.style.borderTopWidth = l.style.borderRightWidth = l.style.borderBottomWidth = l.style.borderLeftWidth = new StyleFloat(1);
            l.style.borderTopColor = l.style.borderRightColor = l.style.borderBottomColor = l.style.borderLeftColor = new StyleColor(COL_BRAND);
            Rounded(l.style, 4f);
            l.style.paddingLeft = l.style.paddingRight = new StyleLength(10);
            l.style.paddingTop = l.style.paddingBottom = new StyleLength(5);
            l.style.marginTop = new StyleLength(6);
            l.style.alignSelf = new StyleEnum<Align>(Align.FlexStart);
        }
        catch { }
    }

    /// <summary>An existing secret, shown as its first and last four characters, or •••• when short.</summary>
    static string Masked(string secret)
        => string.IsNullOrEmpty(secret) ? null
           : secret.Length <= 8 ? "••••" : $"{secret[..4]}…{secret[^4..]}";

    /// <summary>Check a hosted code in a background thread; the answer reports through the standing
    /// notice and the next card rebuild shows the linked route.</summary>
    static void HostedLinkAsync(string code)
    {
        code = (code ?? "").Trim();
        if (code.Length == 0 || code.Contains("…")) return;
        var yml = ChatYmlPath;
        if (yml == null || _hostedChecking) return;
        _hostedChecking = true;
        _setupNoticeRoute = true;
        _setupNotice = "Checking the code with the hosted DoF…";
        new System.Threading.Thread(() =>
        {
            try
            {
                var q = Pipeline.Hosted.Check("https://api.hosted-dof.example", code);
                // The code is remembered alongside the result even when it is rejected.
                _hostedLast = q; _hostedLastCode = code; _hostedCheckedAt = DateTime.UtcNow;
                if (q.Ok)
                {
                    Pipeline.Hosted.Link(yml, "https://api.hosted-dof.example", code);
                    _routeChoice = null;
                    _setupNoticeRoute = true;
                    _setupNotice = $"Hosted DoF linked{(q.Name != null ? " to " + q.Name : "")}: "
                        + $"{Pipeline.Hosted.QuotaLine(q)}. The next question goes through it.";
                    Log.LogInfo("HOSTED: code accepted, config/chat.yml now provider hosted");
                }
                else { _setupNoticeRoute = true; _setupNotice = "That code did not work: " + q.Error; }
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = "Hosted DoF check failed: " + ex.Message; }
            finally { _hostedChecking = false; _hostedDirty = true; }
        }) { IsBackground = true, Name = "fmdof-hosted-check" }.Start();
        RebuildPanelBody();
    }

    /// <summary>
    /// Rechecks an already linked code with no duplicate-check guard and no write to chat.yml; the
    /// caller's button checks the flag before calling.
    /// </summary>
    static void HostedCheckAsync(string code, string baseUrl)
    {
        _hostedChecking = true;
        new System.Threading.Thread(() =>
        {
            try
            {
                var q = Pipeline.Hosted.Check(baseUrl, code);
                _hostedLast = q; _hostedCheckedAt = DateTime.UtcNow;
                _setupNoticeRoute = true;
                _setupNotice = q.Ok ? $"Hosted DoF: {Pipeline.Hosted.QuotaLine(q)}." : "Hosted DoF: " + q.Error;
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = "Hosted DoF check failed: " + ex.Message; }
            finally { _hostedChecking = false; _hostedDirty = true; }
        }) { IsBackground = true, Name = "fmdof-hosted-check" }.Start();
        RebuildPanelBody();
    }

    static void BuildTemplatesCard(VisualElement body)
    {
        // The pipeline's own template directory, or none — the card is hidden without the pipeline.
        if (Core.LiveConfigDir == null) return;
        var entries = SetupTemplates();
        var card = new VisualElement();
        StyleCard(card);
        try { card.style.width = new StyleLength(new Length(100, LengthUnit.Percent)); } catch { }
        AddPanelTitle(card, "Templates");
        AddPanelLine(card, "A template sets the philosophy, the 4 active profiles and the policy in one go, "
            + "with the fee and wage caps sized to this save's transfer budget and top earner. Click a name, "
            + "then click again to apply it. Everything stays editable below.");
        if (entries.Count == 0)
            AddPanelLine(card, "   no templates in config/templates yet");
        foreach (var entry in entries)
        {
            var slug = entry.Slug;
            // Applying takes two clicks: the first arms the row, the second on the same slug
            // applies it. Clicking another row re-arms that one instead.
            var armed = _setupTemplateArmed == slug;
            var row = SetupRow(card);
            var name = new Label { text = armed ? $"Click again to apply {entry.Name}" : entry.Name };
            try
            {
                name.style.color = new StyleColor(armed ? COL_REJECT : COL_TEXT);
                name.style.fontSize = new StyleLength(13);
                name.style.unityFontStyleAndWeight = new StyleEnum<UnityEngine.FontStyle>(UnityEngine.FontStyle.Bold);
                // Column-aligned like the note column: the Label's preferred width is its own text.
                name.style.minWidth = name.style.maxWidth = new StyleLength(230);
                name.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            }
            catch { }
            OnClick(name, () =>
            {
                if (_setupTemplateArmed != slug) _setupTemplateArmed = slug;
                else
                {
                    // Disarmed before applying, so a failed apply does not leave the row waiting
                    // for a third click.
                    _setupTemplateArmed = null;
                    if (Core.LiveApplyTemplate(slug))
                    {
                        _setupNoticeRoute = false;
                        _setupNotice = $"{entry.Name}: applying — the tab refreshes when the pipeline has stored it";
                        // The applying notice stays until the pipeline's reload clears it, since
                        // the apply finishes asynchronously.
                        _setupNoticeClearOnReload = true;
                        Log.LogInfo($"SETUP: template {slug} -> pipeline");
                    }
                    else
                    {
                        _setupNoticeRoute = false;
                        _setupNotice = $"{entry.Name}: not applied (pipeline off)";
                    }
                }
                RebuildPanelBody();
            });
            row.Add(name);
            // flex-basis 0 so the blurb takes the rest of the row instead of the Label's own
            // longest word-chain.
            var note = new Label { text = entry.Blurb ?? "" };
            try
            {
                note.style.color = new StyleColor(COL_DIM);
                note.style.fontSize = new StyleLength(12);
                note.style.flexGrow = new StyleFloat(1f);
                note.style.flexShrink = new StyleFloat(1f);
                note.style.flexBasis = new StyleLength(0f);
                note.style.minWidth = new StyleLength(0f);
                note.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            }
            catch { }
            row.Add(note);
            card.Add(row);
        }
        // Save-as: one more row under the list; writes the live setup to config/templates.
        SetupField(card, "templates.+save", "+ save this setup as", "", text =>
        {
            var name = (text ?? "").Trim();
            // A blank name writes nothing and leaves any armed template armed.
            if (name.Length == 0) return;
            _setupTemplateArmed = null;
            if (Core.LiveDumpTemplate(name))
            {
                _setupNoticeRoute = false;
                _setupNotice = $"{name}: written to config/templates — it is in the list on the next rebuild";
                // Nulling the cache skips the ten-second wait so the new template lists on the
                // next rebuild.
                _setupTemplates = null;
                Log.LogInfo($"SETUP: template dump '{name}' -> pipeline");
            }
            else
            {
                _setupNoticeRoute = false;
                _setupNotice = $"{name}: not written (pipeline off)";
            }
            RebuildPanelBody();
        });
        body.Add(card);
    }

    /// <summary>The position-group label the profile list is bucketed under.</summary>
    static string ProfileGroup(string position)
    {
        // Matching is by prefix in order, so the longer codes must come first where they overlap:
        // "AMC" is tested before "AM[" and the wing forms, and "DM" sits after "DC" and the
        // full-back checks. Null or unknown positions land in "Other".
        var u = (position ?? "").ToUpperInvariant();
        if (u.StartsWith("GK")) return "Goalkeepers";
        if (u.StartsWith("DC")) return "Centre backs";
        if (u.StartsWith("D[") || u.StartsWith("DL") || u.StartsWith("DR") || u.StartsWith("WB"))
            return "Full backs and wing backs";
        if (u.StartsWith("DM")) return "Defensive midfielders";
        if (u.StartsWith("MC")) return "Central midfielders";
        if (u.StartsWith("AMC")) return "Attacking midfielders";
        if (u.StartsWith("AM[") || u.StartsWith("AML") || u.StartsWith("AMR") || u.StartsWith("M[")) return "Wingers";
        if (u.StartsWith("ST")) return "Strikers";
        return "Other";
    }
}
