using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using FMDofProbe.Pipeline;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UIElements;
using TorveRex.Core;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    /// <summary>Ask the endpoint one short question; write the route once it answers.</summary>
    // openai-compatible route: url + model + optional key, one silent model check; the
    // accepted route is written to the chat config
    private static void OpenAiAsync(string baseUrl, string model, string key)
    {
        // Null inputs become empty strings so the length checks and the trimmed values sent to the
        // server agree.
        baseUrl = (baseUrl ?? "").Trim(); model = (model ?? "").Trim(); key = (key ?? "").Trim();

        string yml = ChatYmlPath;
        // Only one background check runs at a time across the hosted, API-key and OpenAI routes.
        // Each worker's finally block clears _hostedChecking and sets _hostedDirty so the panel
        // redraws with the result.
        if (yml == null || _hostedChecking) return;

        // Both fields are required, so no thread starts. The error is shown at once, and the key
        // alone may stay empty.
        if (baseUrl.Length == 0 || model.Length == 0) { _openAiError = Tr.T("setup.openai.both"); RebuildPanelBody(); return; }

        // The flag goes up before the thread starts so the rebuild below already shows "Checking…"
        // and blocks repeat clicks.
        _hostedChecking = true;
        _setupNoticeRoute = true;
        _setupNotice = Tr.T("setup.openai.asking", ("model", model), ("url", baseUrl));

        // Background threads keep the network round trip off the game's UI thread and never hold
        // the process open on exit.
        new Thread(() =>
        {
            try
            {
                string error = Hosted.CheckOpenAi(baseUrl, model, key);
                // A null error means the server accepted the model. Only then is the chat config
                // written.
                _openAiError = error;
                if (error == null)
                {
                    Hosted.UseOpenAi(yml, baseUrl, model, key);
                    // On success the typed overrides are cleared so the card reads the newly
                    // written settings rather than stale drafts.

                    _routeChoice = null;
                    _openAiKey = null;
                    _openAiModel = null;
                    _openAiBase = null;   // fields reload from the written yml
                    _setupNoticeRoute = true;
                    _setupNotice = Tr.T("setup.openai.ok", ("model", model));
                    Log.LogInfo($"SETUP: chat route openai, {model} at {baseUrl}");
                }
                else
                {
                    _setupNoticeRoute = true; _setupNotice = Tr.T("setup.failed", ("error", error));
                }
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = Tr.T("setup.check_failed", ("error", ex.Message)); }
            finally { _hostedChecking = false; _hostedDirty = true; }
        }) { IsBackground = true, Name = "fmdof-openai-check" }.Start();

        // This rebuild runs right away on the calling thread, showing the "Asking…" notice before
        // the worker answers.
        RebuildPanelBody();   // the card shows its waiting line right away
    }

    private static void BuildCliRoute(VisualElement card, ChatSettings settings)
    {
        string cli = CliProvider.Locate(settings.ClaudePath);

        // The card waits only while the search is still pending and nothing has been found yet. A
        // found path ends the wait even if the search is still pending.
        _cliWaiting = cli == null && CliProvider.Pending;

        // The search directories are logged once per session, and only after the search has
        // finished empty.
        if (cli == null && !CliProvider.Pending && !_cliMissLogged)
        {
            // announce the not-found detail once
            _cliMissLogged = true;
            Log.LogInfo("SETUP: Claude Code not found (claude_path "
                        + (string.IsNullOrEmpty(settings.ClaudePath) ? "unset" : $"'{settings.ClaudePath}'")
                        + ", no claude in WSL); looked in: " + string.Join(" | ", CliProvider.SearchDirs()));
        }

        // "WSL" is a sentinel returned by Locate, so it must be tested before the generic non-null
        // branch, which would otherwise print it as a path.
        AddPanelLine(card, cli == "WSL"
            ? Tr.T("setup.cli.wsl")
            : cli != null
            ? Tr.T("setup.cli.found", ("path", cli))
            : CliProvider.Pending
            ? Tr.T("setup.cli.looking")
            : Tr.T("setup.cli.missing", ("steps", CliProvider.LoginSteps(false, null))), true);

        if (cli != null)
        {
            // The login steps differ for a WSL install, so the sentinel is passed as a flag
            // alongside the path.
            AddPanelLine(card, Tr.T("setup.cli.login", ("steps", CliProvider.LoginSteps(cli == "WSL", cli))), true);
        }
    }

    /// <summary>
    /// Writes the command-line route at once with no check; a missing tool only changes the notice,
    /// the route is saved regardless.
    /// </summary>
    private static void ChooseCli(string yml, ChatSettings settings)
    {
        try
        {
            // The route is written even when no CLI is found. A pending search counts as found for
            // the notice, so the user is not warned before the search ends.
            Hosted.UseCli(yml);
            _routeChoice = null;
            _apiKeyError = null;
            string cli = CliProvider.Locate(settings.ClaudePath);
            _setupNoticeRoute = true;
            _setupNotice = cli != null || CliProvider.Pending
                ? Tr.T("setup.cli.chosen")
                : Tr.T("setup.cli.chosen_missing");
            Log.LogInfo("SETUP: chat route cli");
        }
        catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = Tr.T("setup.yml_failed", ("error", ex.Message)); }
        RebuildPanelBody();
    }

    /// <summary>Check an Anthropic key in the background and write the api route if it is good.</summary>
    private static void ApiKeyAsync(string key, string model)
    {
        key = (key ?? "").Trim();
        // A masked copy from Masked always contains "…" once the secret is longer than 8
        // characters. Pasting it back would otherwise send the mask itself as a key.
        if (key.Length == 0 || key.Contains("…")) return;   // empty, or the masked display copy
        string yml = ChatYmlPath;
        // This shares the single _hostedChecking slot with the other route checks, so a second
        // click while any check runs is dropped.
        if (yml == null || _hostedChecking) return;

        _hostedChecking = true;
        _setupNoticeRoute = true;
        _setupNotice = Tr.T("setup.api.checking");
        new Thread(() =>
        {
            try
            {
                string error = Hosted.CheckApiKey(key, model);
                // Errors are written from the worker thread, and the api card shows them on its
                // next rebuild.
                _apiKeyError = error;
                if (error == null)
                {
                    Hosted.UseApiKey(yml, key);
                    _routeChoice = null;
                    _setupNoticeRoute = true;
                    _setupNotice = Tr.T("setup.api.ok");
                    Log.LogInfo("SETUP: chat route api, key accepted");
                }
                else
                {
                    _setupNoticeRoute = true; _setupNotice = Tr.T("setup.api.bad", ("error", error));
                }
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = Tr.T("setup.check_failed", ("error", ex.Message)); }
            finally { _hostedChecking = false; _hostedDirty = true; }
        }) { IsBackground = true, Name = "fmdof-key-check" }.Start();

        RebuildPanelBody();
    }

    /// <summary>
    /// Style setters are wrapped because a failure in any one of them leaves the label plain rather
    /// than breaking the panel build.
    /// </summary>
    // an action row inside the route card: muted, quiet border
    private static void ButtonLook(Label l)
    {
        try
        {
            l.style.color = new StyleColor(COL_TEXT);
            l.style.backgroundColor = new StyleColor(COL_CARD_EDGE);
            l.style.borderBottomWidth = l.style.borderTopWidth =
                l.style.borderLeftWidth = l.style.borderRightWidth = new StyleFloat(1f);
            l.style.borderBottomColor = l.style.borderTopColor =
                l.style.borderLeftColor = l.style.borderRightColor = new StyleColor(COL_PANEL_EDGE);
            Rounded(l.style, 4f);
            l.style.paddingLeft = l.style.paddingRight = new StyleLength(10f);
            l.style.paddingTop = l.style.paddingBottom = new StyleLength(5f);
            l.style.marginTop = new StyleLength(6f);
            l.style.alignSelf = new StyleEnum<Align>(Align.FlexStart);
        }
        catch { }
    }

    /// <summary>
    /// For "sk-abcdef123456" (15 chars) this gives "sk-a…3456". Anything of 8 characters or fewer
    /// shows only "••••", so no part of a short secret is exposed. Null or empty gives null.
    /// </summary>
    private static string Masked(string secret) =>
        string.IsNullOrEmpty(secret) ? null
        : secret.Length <= 8 ? "••••"
        : secret.Substring(0, 4) + "…" + secret.Substring(secret.Length - 4);

    /// <summary>Check a hosted code in a background thread; the answer reports through the standing
    /// notice and the next card rebuild shows the linked route.</summary>
    // the link-code question, asked for real against the gateway. Valid = the code is
    // linked into the chat config; invalid = nothing written, the card's line shows the
    // server's error
    private static void HostedLinkAsync(string code, string baseUrl)
    {
        code = (code ?? "").Trim();
        // The same masked-copy rule as the API key. A code shown as "ABCD…WXYZ" is the display
        // form, not something the user typed.
        if (code.Length == 0 || code.Contains("…")) return;  // empty, or the masked display copy
        string yml = ChatYmlPath;
        // While another route's check is in flight this returns without feedback; the card already
        // shows that check's waiting line.
        if (yml == null || _hostedChecking) return;

        _hostedChecking = true;
        _setupNoticeRoute = true;
        _setupNotice = Tr.T("setup.hosted.checking");
        new Thread(() =>
        {
            try
            {
                Hosted.Quota quota = Hosted.Check(baseUrl, code);
                _hostedLast = quota;
                // The code is remembered on every answer, good or bad, together with the time it
                // was checked.
                _hostedLastCode = code;
                _hostedCheckedAt = DateTime.UtcNow;
                if (quota.Ok)
                {
                    // The chat config is written only after the gateway reports Ok. A rejected
                    // code leaves the current route as it was.
                    Hosted.Link(yml, baseUrl, code);

                    _routeChoice = null;
                    _setupNoticeRoute = true;
                    _setupNotice = quota.Name != null
                        ? Tr.T("setup.hosted.ok_name", ("name", quota.Name), ("quota", Hosted.QuotaLine(quota)))
                        : Tr.T("setup.hosted.ok", ("quota", Hosted.QuotaLine(quota)));
                    Log.LogInfo("HOSTED: code accepted, config/chat.yml now provider hosted");
                }
                else
                {
                    _setupNoticeRoute = true;
                    _setupNotice = Tr.T("setup.hosted.bad_code", ("error", quota.Error));
                }
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = Tr.T("setup.hosted.check_failed", ("error", ex.Message)); }
            finally { _hostedChecking = false; _hostedDirty = true; }
        })
        { IsBackground = true, Name = "fmdof-hosted-check" }.Start();

        RebuildPanelBody();   // the card shows its "checking…" line right away
    }

    /// <summary>
    /// Rechecks an already linked code with no duplicate-check guard and no write to chat.yml; the
    /// caller's button checks the flag before calling.
    /// </summary>
    // check a code without committing it: nothing is written
    private static void HostedCheckAsync(string code, string baseUrl)
    {
        // The flag is raised before the thread starts so the RebuildPanelBody below already sees a
        // check in progress.
        _hostedChecking = true;
        new Thread(() =>
        {
            try
            {
                // Only the quota fields are refreshed here; the config file and _hostedLastCode
                // stay untouched.
                Hosted.Quota quota = Hosted.Check(baseUrl, code);
                _hostedLast = quota;
                _hostedCheckedAt = DateTime.UtcNow;
                _setupNoticeRoute = true; _setupNotice = Tr.T("setup.hosted.status", ("status", quota.Ok ? Hosted.QuotaLine(quota) : quota.Error));
            }
            catch (Exception ex) { _setupNoticeRoute = true; _setupNotice = Tr.T("setup.hosted.check_failed", ("error", ex.Message)); }
            finally { _hostedChecking = false; _hostedDirty = true; }
        })
        { IsBackground = true, Name = "fmdof-hosted-check" }.Start();

        RebuildPanelBody();
    }

    private static string TemplateName(Templates.Entry t) =>
        t == null ? null : Tr.Has($"template.{t.Slug}.name") ? Tr.T($"template.{t.Slug}.name") : t.Name;
    private static string TemplateBlurb(Templates.Entry t) =>
        t == null ? null : Tr.Has($"template.{t.Slug}.blurb") ? Tr.T($"template.{t.Slug}.blurb") : t.Blurb;

    // the stored creed is exact English text; map it back to this language's line
    private static string CreedShown(string creed)
    {
        // Collapsing whitespace runs lets a creed stored with different line breaks still match.
        // "Win  the\nday " becomes "Win the day".
        static string Norm(string x) => Regex.Replace(x ?? "", @"\s+", " ").Trim();
        string want = Norm(creed);
        // The stored text is compared against the English table, whatever the current language,
        // because that is the form it was saved in.
        foreach (var (key, val) in Tr.Load("en"))
        { if (key.StartsWith("creed.") && Norm(val) == want) return Tr.T(key); }
        return creed;   // the player authored a custom creed: their words win
    }

    // the template library: every template as a card. the first click arms it, the
    // second applies it live; the field saves the live shape as a new template
    private static void BuildTemplatesCard(VisualElement body)
    {
        // The pipeline's own template directory, or none — the card is hidden without the pipeline.
        if (Core.LiveConfigDir == null) return;   // no live config yet
        List<Templates.Entry> entries = SetupTemplates();

        VisualElement card = new VisualElement();
        StyleCard(card);
        // Styling is wrapped in try/catch so a style the UI runtime refuses cannot stop the card
        // from building.
        try { card.style.width = new StyleLength(new Length(100f, LengthUnit.Percent)); }
        catch { }
        AddPanelTitle(card, Tr.T("setup.templates.title"));
        AddPanelLine(card, Tr.T("setup.templates.help"), true);

        if (entries.Count == 0) AddPanelLine(card, "   " + Tr.T("setup.templates.none"), true);
        foreach (Templates.Entry t in entries)
        {
            string slug = t.Slug;
            // A template needs two clicks: the first arms its slug, the second applies it. Arming
            // another template replaces the armed one, so only one is ever armed.
            bool armed = _setupTemplateArmed == slug;
            VisualElement row = SetupRow(card);
            string shownName = TemplateName(t);
            Label name = new Label
            {
                text = armed
                    ? Tr.T("setup.templates.confirm", ("template", shownName))
                    : shownName
            };
            try
            {
                name.style.color = new StyleColor(armed ? COL_RISK : COL_TEXT);
                name.style.fontSize = new StyleLength(13f);
                name.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
                // Column-aligned like the note column: the Label's preferred width is its own text.
                name.style.minWidth = new StyleLength(230f);
                name.style.maxWidth = new StyleLength(230f);
                name.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            }
            catch { }
            OnClick(name, () =>
            {
                if (_setupTemplateArmed == slug)
                {
                    // The template is disarmed before applying, so a failed apply does not leave
                    // it armed for a silent retry.
                    _setupTemplateArmed = null;
                    if (Core.LiveApplyTemplate(slug))
                    {
                        _setupNoticeRoute = false;
                        _setupNotice = Tr.T("setup.templates.applying", ("template", shownName));
                        // The "applying" notice lasts until the live config reloads with the new
                        // template.
                        _setupNoticeClearOnReload = true;
                        Log.LogInfo($"SETUP: template {slug} -> pipeline");
                    }
                    else
                    {
                        _setupNoticeRoute = false;
                        _setupNotice = Tr.T("setup.templates.off", ("template", shownName));
                    }
                }
                else _setupTemplateArmed = slug;
                RebuildPanelBody();
            });
            row.Add(name);
            // flex-basis 0 so the blurb takes the rest of the row instead of the Label's own
            // longest word-chain.
            Label blurb = new Label { text = TemplateBlurb(t) ?? "" };
            try
            {
                blurb.style.color = new StyleColor(COL_DIM);
                blurb.style.fontSize = new StyleLength(12f);
                blurb.style.flexGrow = new StyleFloat(1f);
                blurb.style.flexShrink = new StyleFloat(1f);
                blurb.style.flexBasis = new StyleLength(0f);
                blurb.style.minWidth = new StyleLength(0f);
                blurb.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            }
            catch { }
            row.Add(blurb);
            card.Add(row);
        }

        // Save-as: one more row under the list; writes the live setup to config/templates.
        SetupField(card, "templates.+save", Tr.T("setup.templates.save_as"), "", text =>
        {
            string nm = (text ?? "").Trim();
            // An empty or all-space name is ignored and nothing is written.
            if (nm.Length == 0) return;
            // Saving a new template also cancels any armed one, so a later click cannot apply a
            // stale choice.
            _setupTemplateArmed = null;
            if (Core.LiveDumpTemplate(nm))
            {
                _setupNoticeRoute = false;
                _setupNotice = Tr.T("setup.templates.written", ("name", nm));
                // Nulling the cache skips the ten-second wait so the new template lists on the
                // next rebuild.
                _setupTemplates = null;   // the new card shows on the next scan
                Log.LogInfo($"SETUP: template dump '{nm}' -> pipeline");
            }
            else { _setupNoticeRoute = false; _setupNotice = Tr.T("setup.templates.not_written", ("name", nm)); }
            RebuildPanelBody();
        });
        body.Add(card);
    }

    /// <summary>The position-group label the profile list is bucketed under.</summary>
    // positions bucketed into the groups the profiles card bands by
    private static string ProfileGroup(string position)
    {
        // Matching is upper-cased first, so "gk" and "GK" land in the same group. A null position
        // falls through to "Other".
        string c = (position ?? "").ToUpperInvariant();
        if (c.StartsWith("GK")) return "Goalkeepers";
        // The DC check comes before the full-back checks, and the "D[" form catches the bracketed
        // multi-side notation.
        if (c.StartsWith("DC")) return "Centre backs";
        if (c.StartsWith("D[") || c.StartsWith("DL") || c.StartsWith("DR") || c.StartsWith("WB")) return "Full backs and wing backs";
        if (c.StartsWith("DM")) return "Defensive midfielders";
        if (c.StartsWith("MC")) return "Central midfielders";
        // AMC is tested before the AM[/AML/AMR wing checks, so a central attacking midfielder is
        // never banded with the wingers.
        if (c.StartsWith("AMC")) return "Attacking midfielders";
        if (c.StartsWith("AM[") || c.StartsWith("AML") || c.StartsWith("AMR") || c.StartsWith("M[")) return "Wingers";
        if (c.StartsWith("ST")) return "Strikers";
        return "Other";
    }

    // the profiles card. A profile is a set of stat weights, and each active one costs tokens in every chat,
    // so only the active ones are scored. Clicking the box switches a profile on or off, clicking the name
    // opens its fields under it.
    // profiles card: the active profiles (the first SetupMaxActive are live), or every
    // profile banded by position group
    private static void BuildProfilesCard(VisualElement col)
    {
        VisualElement card = new VisualElement(); StyleCard(card);
        JsonObject node = SetupSectionNode("profiles");
        // An entry with no "active" key counts as active, and non-object values are ignored. The
        // title caps the count, so 14 active with a cap of 11 shows 11.
        int present = node.Count(kv => kv.Value is JsonObject jo && (jo["active"]?.GetValue<bool>() ?? true));
        int cap = SetupMaxActive;
        AddPanelTitle(card, Tr.T("setup.profiles.title", ("active", Math.Min(present, cap)), ("cap", cap)));
        SetupSourceLine(card, "profiles", "profiles.yml");
        AddPanelLine(card, Tr.T("setup.profiles.help"), true);

        var all = node
            .Where(kv => kv.Value is JsonObject)
            .Select(kv => (kv.Key, jo: (JsonObject)kv.Value))
            .ToList();
        var directory = all.Where(IsActiveEntry).ToList();
        // Only the first cap active entries, in file order, are marked live. Later active entries
        // are still listed but flagged not live.
        var shown = new HashSet<string>(directory.Take(cap).Select(x => x.Key));

        Label more;
        if (!_setupShowAllProfiles)
        {
            foreach (var (key, jo) in directory)
                ProfileRow(card, key, jo, true, shown.Contains(key));
        }
        // The same line toggles between the active list and the full list. The count it shows
        // includes inactive profiles.
        more = AddPanelLine(card, _setupShowAllProfiles ? "   " + Tr.T("setup.profiles.only_active")
            : "   " + Tr.T("setup.profiles.show_all", ("n", all.Count)), true);
        try { more.style.color = new StyleColor(COL_TEXT); } catch { }
        OnClick(more, () => { _setupShowAllProfiles = !_setupShowAllProfiles; RebuildPanelBody(); });
        if (_setupShowAllProfiles)
        {
            foreach (string group in PROFILE_GROUP_ORDER)
            {
                // The group names must match PROFILE_GROUP_ORDER exactly. A group missing from
                // that list never gets a band, even if ProfileGroup returns it.
                var band = all.Where(x => ProfileGroup(x.jo["position"]?.ToString()) == group).ToList();
                if (band.Count == 0) continue;
                // The translation key is built from the group name, so "Centre backs" becomes
                // "setup.group.centre_backs".
                Label g = new Label { text = Tr.T($"setup.group.{group.ToLowerInvariant().Replace(' ', '_')}") };
                try { g.style.color = new StyleColor(COL_ACCENT); g.style.fontSize = new StyleLength(12f); g.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold); g.style.marginTop = new StyleLength(8f); g.style.marginBottom = new StyleLength(2f); } catch { }
                card.Add(g);
                foreach (var entry in band)
                    ProfileRow(card, entry.Key, entry.jo, IsActiveEntry(entry), shown.Contains(entry.Key));
            }
        }
        SetupResetLine(card, "profiles");
        col.Add(card);
    }
}
