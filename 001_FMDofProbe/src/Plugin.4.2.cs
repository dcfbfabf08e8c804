using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;
using String = System.String;
using Environment = System.Environment;
using Path = System.IO.Path;
using File = System.IO.File;

namespace FMDofProbe
{
    public partial class Plugin : BasePlugin
    {
        static String ChatThreadPath() => Responder.ThreadPath(ModDir, Core.LiveCurrentDbPath(), Persona);

        static List<(String who, String text, String date)>? LoadChatThread(out bool pending)
        {
            pending = false;
            try
            {
                // The path is resolved once and then kept; ArchiveChatThread falls back to
                // ChatThreadPath only while it is still null.
                if (_answerJsonPath == null) _answerJsonPath = ChatThreadPath(); // per-save thread (Pipeline.Responder)
                // No thread file clears the cache, so a thread recreated later is always parsed
                // rather than matched against stale results.
                if (!File.Exists(_answerJsonPath)) { _chatParsed = null; return null; }
                // The mtime is recorded before the cache check so ArchiveChatThread can reset it
                // to default and force the next open to re-parse.
                _answerJsonMtime = File.GetLastWriteTimeUtc(_answerJsonPath);
                // The cached parse is reused only when path and write time both match, so
                // switching saves or an external write forces a fresh read.
                if (_chatParsed != null && _chatParsedPath == _answerJsonPath && _chatParsedMtime == _answerJsonMtime)
                {
                    pending = _chatParsedPending;
                    return _chatParsed;
                }
                using var doc = JsonDocument.Parse(File.ReadAllText(_answerJsonPath));
                var root = doc.RootElement;
                // A missing "pending" key leaves pending false; a non-boolean value throws and the
                // whole load returns null through the catch.
                if (root.TryGetProperty("pending", out var p)) pending = p.GetBoolean();
                var msgs = new List<(String, String, String?)>();
                if (root.TryGetProperty("messages", out var arr))
                    foreach (var item in arr.EnumerateArray())
                        msgs.Add((item.TryGetProperty("who", out var w) ? (w.GetString() ?? "dof") : "dof",
                                  item.TryGetProperty("text", out var t) ? (t.GetString() ?? "") : "",
                                  item.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null));
                _chatParsed = msgs;
                _chatParsedPath = _answerJsonPath;
                _chatParsedMtime = _answerJsonMtime;
                _chatParsedPending = pending;
                return msgs;
            }
            catch (Exception ex) { Log.LogWarning($"CHAT: thread parse failed: {ex.Message}"); return null; }
        }

        // "--- Sun 8 Mar 2026 ---" date rule between chat days, formatted with the
        // invariant culture.
        static void AddChatDateRule(VisualElement parent, String iso)
        {
            VisualElement Rule() => new VisualElement { style = {
                flexGrow = 1, height = 1, backgroundColor = new StyleColor(COL_CARD_EDGE) } };
            try
            {
                String label = iso;
                if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    label = dt.ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture);
                var row = new VisualElement { style = { flexDirection = FlexDirection.Row,
                    alignItems = Align.Center, marginTop = 6, marginBottom = 12 } };
                row.Add(Rule());
                var txt = new Label { text = label };
                txt.style.color = new StyleColor(COL_DIM);
                txt.style.fontSize = 11;
                txt.style.marginLeft = 10;
                txt.style.marginRight = 10;
                row.Add(txt);
                row.Add(Rule());
                parent.Add(row);
            }
            catch { }
        }

        // The hosted free-tier quota line, or a nudge when no model route is set up.
        // The chat YAML is re-read only when its mtime changes - never per repaint.
        static String? HostedQuotaLine()
        {
            try
            {
                var yml = ChatYmlPath;
                if (yml == null || !File.Exists(yml)) return null;
                var m = File.GetLastWriteTimeUtc(yml);
                // Any mtime change, including an older one, re-evaluates the route; the nudge is
                // computed once here and reused on every call after.
                if (m != _chatYmlMtime)
                {
                    _chatYmlMtime = m;
                    var cs = Pipeline.Config.LoadChat(yml);
                    _chatYmlProvider = cs.Provider;
                    _chatRouteNudge =
                          cs.Provider == "hosted"   ? (string.IsNullOrEmpty(cs.Token) ? "No way to reach a model yet: Setup tab, Talking to him. Free Agent on Patreon gets 10 questions on us" : null)
                        : cs.Provider == "api"      ? (string.IsNullOrEmpty(cs.ApiKey) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY")) ? "No way to reach a model yet: Setup tab, Talking to him. Free Agent on Patreon gets 10 questions on us" : null)
                        : cs.Provider == "openai"   ? (string.IsNullOrEmpty(cs.OpenAiBaseUrl) || string.IsNullOrEmpty(cs.OpenAiModel) ? "No way to reach a model yet: Setup tab, Talking to him. Free Agent on Patreon gets 10 questions on us" : null)
                        : CliProvider.FindClaude(cs.ClaudePath) == null ? "No way to reach a model yet: Setup tab, Talking to him. Free Agent on Patreon gets 10 questions on us"
                        : null;
                }
                // A nudge always wins over the quota line, so the quota shows only when the hosted
                // route has a token.
                if (_chatRouteNudge != null) return _chatRouteNudge;
                if (_chatYmlProvider != "hosted") return null;
                // The last hosted response is preferred; the stored quota on disk is read only
                // when none has been seen this session.
                return Hosted.QuotaLine(_hostedLast ?? Hosted.LoadQuota(Core.PluginDir));
            }
            catch { return null; }
        }

        // Small dim clickable action word.
        static Label ChatAction(String text, Action onClick)
        {
            var l = new Label { text = text };
            try
            {
                l.style.color = new StyleColor(COL_DIM);
                l.style.fontSize = 12;
                System.Action<ClickEvent> cb = (new System.Action<ClickEvent>(_ =>
                {
                    try { onClick(); } catch (Exception ex) { Log.LogWarning($"CHAT action failed: {ex.Message}"); }
                }));
                // UI Toolkit on IL2CPP needs an EventCallback built by DelegateSupport; a plain
                // managed Action cannot be registered directly.
                var cbIl2cpp = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>((Delegate)cb);
                // Both the managed delegate and its IL2CPP wrapper are kept in _panelCallbacks so
                // neither is collected while the label can still fire the click.
                _panelCallbacks.Add(cb); _panelCallbacks.Add(cbIl2cpp);
                l.RegisterCallback<ClickEvent>(cbIl2cpp);
            }
            catch { }
            return l;
        }

        // Clearing the chat archives the whole thread (timestamp in the file name), so
        // the next talk opens on a fresh thread.
        static void ArchiveChatThread(bool silent = false)
        {
            var src = _answerJsonPath ?? ChatThreadPath();
            if (src == null || !File.Exists(src))
            {
                // Disarm even when there is nothing to archive, so the confirm state never sticks.
                _chatArchiveArmed = false;
                if (!silent) RebuildPanelBody();
                return;
            }
            var now = DateTime.Now;
            // Minute resolution: two clears in the same minute produce the same name, and the
            // overwrite flag on the move lets the later one replace the earlier archive.
            var stamp = now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
            var dst = Path.ChangeExtension(src, null);
            // Strips a trailing ".chat" before appending ".chat.<stamp>.json", so "x.chat.json"
            // becomes e.g. "x.chat.20260308-1415.json" rather than "x.chat.chat....".
            dst = (dst.EndsWith(".chat") ? dst.Substring(0, dst.Length - 5) : dst) + ".chat." + stamp + ".json";
            File.Move(src, dst, true);
            _chatArchiveArmed = false;
            // Reset so a fresh thread opens collapsed and a later clear needs arming again.
            _chatShowAll = false;
            _answerJsonMtime = default; // force re-parse next open
            Log.LogInfo($"CHAT: thread archived to {Path.GetFileName(dst)}");
            if (!silent) RebuildPanelBody();
        }

        // setup.json is the engine's resolved config. Read-only here: the mtime check
        // makes it cheap per repaint.
        static void LoadSetupJson()
        {
            try
            {
                if (_setupJsonPath == null) _setupJsonPath = Path.Combine(ModDir, "setup.json");
                // Resetting the mtime to default makes SetupJsonChanged report a change as soon as
                // the file reappears.
                if (!File.Exists(_setupJsonPath)) { _panelConfig = null; _setupJsonMtime = default; return; }
                var m = File.GetLastWriteTimeUtc(_setupJsonPath);
                // Skips the reparse only when the mtime matches and a config is loaded, so a
                // failed earlier parse is retried on the next call.
                if (m == _setupJsonMtime && _panelConfig != null) return;
                _setupJsonMtime = m;
                using var doc = JsonDocument.Parse(File.ReadAllText(_setupJsonPath));
                // Clone is required because the JsonDocument is disposed at the end of this
                // method; a non-object root is treated as no config.
                _panelConfig = doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch (Exception ex) { Log.LogWarning($"SETUP: setup.json parse failed: {ex.Message}"); }
        }

        // Cheap repaint gate, mtime only; the actual parse happens on rebuild.
        static bool SetupJsonChanged()
        {
            try
            {
                if (_setupJsonPath == null) _setupJsonPath = Path.Combine(ModDir, "setup.json");
                // A missing file reports no change, so deleting setup.json alone never triggers a
                // rebuild.
                return File.Exists(_setupJsonPath)
                    && File.GetLastWriteTimeUtc(_setupJsonPath) != _setupJsonMtime;
            }
            catch { return false; }
        }

        // Money display in the game's currency, shortened to K / M.
        static String MoneyText(System.Text.Json.Nodes.JsonNode? n)
        {
            if (n == null) return "";
            try
            {
                var dp = n.GetValue<double>();
                var v = Values.Disp(dp);
                var s = Values.Sym;
                // Shortens by display value, e.g. 2,350,000 shows as "2.4M" and 1,500 as "1.5K";
                // below 1000 it is rounded to a whole number.
                if (v >= 1000000) return $"{s}{v / 1000000:0.#}M";
                if (v >= 1000) return $"{s}{v / 1000:0.#}K";
                return $"{s}{v:0}";
            }
            catch { return n.ToString(); }
        }

        // Hard floors, checked on save (never clamped).
        static bool SetupInRange(String key, double d, out String why)
        {
            why = null;
            // Keys without a range always pass; range bounds are inclusive and Item3 is the human
            // wording shown after "needs".
            if (!SETUP_RANGES.TryGetValue(key, out var range)) return true;
            if (d >= range.Item1 && d <= range.Item2) return true;
            why = "needs " + range.Item3;
            return false;
        }

        static int SetupMaxActive
        {
            get
            {
                if (_panelConfig != null && _panelConfig.Value.TryGetProperty("max_active_profiles", out var m)
                    && m.ValueKind == JsonValueKind.Number)
                    return m.GetInt32();
                // Defaults to 4 when the config is missing or the value is not a number.
                return 4;
            }
        }

        static String SetupSource(String section)
        {
            if (_panelConfig != null && _panelConfig.Value.TryGetProperty("source", out var src)
                && src.TryGetProperty(section, out var s))
                return s.GetString();
            return null;
        }

        static JsonObject SetupSectionNode(String section)
        {
            try
            {
                if (_panelConfig != null && _panelConfig.Value.TryGetProperty(section, out var sec)
                    && sec.ValueKind == JsonValueKind.Object)
                    return JsonNode.Parse(sec.GetRawText()) as JsonObject ?? new JsonObject();
            }
            catch (Exception ex) { Log.LogWarning($"SETUP: config.{section} parse failed: {ex.Message}"); }
            return new JsonObject();
        }

        // ---- Setup tab. Reads the engine's resolved setup.json and writes via
        // Core.LiveSetConfig. Every value is typeable; the hard floors are enforced
        // on save, never clamped.
        static void BuildUiProbeCard()
        {
            try
            {
                var dbg = new VisualElement();
                StyleCard(dbg);
                dbg.style.width = new StyleLength(new Length(100, LengthUnit.Percent));
                AddPanelTitle(dbg, "UI probe (uiprobe.txt present)");
                var hoverHint = new Label { text = "1. Move the mouse over this row. It should light up, and the log should say "
                    + "UIPROBE: hover enter / leave." };
                hoverHint.style.color = new StyleColor(COL_TEXT);
                hoverHint.style.fontSize = 13;
                hoverHint.style.paddingLeft = 6; hoverHint.style.paddingTop = 6; hoverHint.style.paddingBottom = 6;
                hoverHint.style.marginBottom = 8;
                hoverHint.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
                Rounded(hoverHint.style, 6);
                try
                {
                    System.Action<PointerEnterEvent> hoverIn = (new System.Action<PointerEnterEvent>((_) =>
                    {
                        try
                        {
                            hoverHint.style.backgroundColor = new StyleColor(new Color(COL_INTERACT.r, COL_INTERACT.g, COL_INTERACT.b, 0.25f));
                            // The enter event is logged once per session to avoid flooding the
                            // log; leave is logged every time.
                            if (!_probeHoverLogged) { _probeHoverLogged = true; Log.LogInfo("UIPROBE: hover enter fired (PointerEnterEvent)"); }
                        }
                        catch { }
                    }));
                    System.Action<PointerLeaveEvent> hoverOut = (new System.Action<PointerLeaveEvent>((_) =>
                    {
                        try { hoverHint.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0f)); Log.LogInfo("UIPROBE: hover leave fired (PointerLeaveEvent)"); }
                        catch { }
                    }));
                    var inIl2cpp = DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>((Delegate)hoverIn);
                    var outIl2cpp = DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>((Delegate)hoverOut);
                    _panelCallbacks.Add(hoverIn); _panelCallbacks.Add(hoverOut);
                    _panelCallbacks.Add(inIl2cpp); _panelCallbacks.Add(outIl2cpp);
                    hoverHint.RegisterCallback<PointerEnterEvent>(inIl2cpp);
                    hoverHint.RegisterCallback<PointerLeaveEvent>(outIl2cpp);
                    Log.LogInfo("UIPROBE: hover callbacks registered");
                }
                catch (Exception ex) { Log.LogWarning($"UIPROBE: hover registration FAILED: {ex.Message}"); }
                dbg.Add(hoverHint);
                var bgHint = new Label { text = "2. This label should show the club badge behind this text." };
                bgHint.style.color = new StyleColor(COL_TEXT);
                bgHint.style.fontSize = 13;
                bgHint.style.height = 64;
                bgHint.style.paddingLeft = 72;
                bgHint.style.marginBottom = 8;
                bgHint.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
                try
                {
                    var badgeTex = LoadTexture(_panelBadgePath);
                    if (badgeTex != null)
                    {
                        bgHint.style.backgroundImage = new StyleBackground(badgeTex);
                        Log.LogInfo("UIPROBE: label background image SET (badge texture); check it renders");
                    }
                    else Log.LogWarning("UIPROBE: no badge texture to test the label image with");
                }
                catch (Exception ex) { Log.LogWarning($"UIPROBE: label background image FAILED: {ex.Message}"); }
                dbg.Add(bgHint);
                try
                {
                    AddPanelLine(dbg, "3. The box below should scroll on its own (30 lines in 120px), "
                        + "with the page behind it staying put.", true);
                    var nested = new ScrollView();
                    nested.style.height = 120;
                    nested.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.25f));
                    Rounded(nested.style, 6);
                    // The nested box's line count is tied to PANEL_TOGGLE_DEBOUNCE_TICKS, so the
                    // 30 in the hint and log holds only while that constant equals 30.
                    for (int i = 1; i <= PANEL_TOGGLE_DEBOUNCE_TICKS; i++)
                        AddPanelLine(nested, "nested line " + i, i % 2 == 0);
                    dbg.Add(nested);
                    Log.LogInfo("UIPROBE: nested ScrollView built (30 lines in 120px); check it scrolls independently");
                }
                catch (Exception ex) { Log.LogWarning($"UIPROBE: nested ScrollView FAILED: {ex.Message}"); }
                _panelBody.Add(dbg);
            }
            catch (Exception ex) { Log.LogWarning($"UIPROBE: card failed: {ex.Message}"); }
        }

        static void BuildSetupTab()
        {
            try
            {
                LoadSetupJson();
                // Without setup.json no cards are built, since every card reads _panelConfig.
                if (_panelConfig == null)
                {
                    AddPanelLine(_panelBody, "No setup.json in the plugin folder yet. It appears on "
                        + "the pipeline's next commit (visit a screen, or save the game).", true);
                    return;
                }
                if (File.Exists(Path.Combine(ModDir, "uiprobe.txt"))) BuildUiProbeCard();
                // One line near the top naming the template this config started from.
                String template = null;
                try
                {
                    if (_panelConfig != null && _panelConfig.Value.TryGetProperty("template", out var tpl)
                        && tpl.TryGetProperty("name", out var tn) && tn.ValueKind == System.Text.Json.JsonValueKind.String)
                        template = tn.GetString();
                }
                catch { }
                var tip = AddPanelLine(_panelBody,
                    (template != null ? "Started from the " + template + " template. " : "")
                    + "Click a value and type. Enter or clicking another field saves it, Esc cancels, "
                    + "Shift+Enter starts a new line.", true);
                try { tip.style.width = new StyleLength(new Length(100, LengthUnit.Percent)); tip.style.marginBottom = 8; } catch { }
                var col = new VisualElement[2];
                for (int ci = 0; ci < 2; ci++)
                {
                    col[ci] = new VisualElement();
                    try
                    {
                        col[ci].style.flexGrow = 1;
                        // A zero flex basis with equal grow gives the two columns equal widths
                        // regardless of content.
                        col[ci].style.flexBasis = 0;
                        if (ci == 0) col[ci].style.marginRight = 10;
                    }
                    catch { }
                }
                if (_setupNotice != null)
                {
                    var sn = AddPanelLine(_panelBody, _setupNotice, true);
                    try { sn.style.width = new StyleLength(new Length(100, LengthUnit.Percent)); sn.style.color = new StyleColor(COL_STRETCH); } catch { }
                }
                BuildTemplatesCard(_panelBody);
                // The columns are added after the templates card and before they are filled, so
                // the templates card spans the full width above both.
                _panelBody.Add(col[0]);
                _panelBody.Add(col[1]);
                BuildHostedCard(col[0]);
                BuildProfilesCard(col[0]);
                BuildPolicyCard(col[1]);
                BuildPhilosophyCard(col[1]);
            }
            catch (Exception ex) { Log.LogWarning($"SETUP: tab build error: {ex.Message}"); }
        }

        static void SetupSourceLine(VisualElement card, String section, String file)
        {
            var src = SetupSource(section);
            AddPanelLine(card, src == "save"
                ? "This save's own values."
                : "Defaults from config/" + file + ". Editing any value makes a copy for this save.", true);
        }

        // Confirm twice: the first click arms, the second resets.
        static void SetupResetLine(VisualElement card, String section)
        {
            // The reset line shows only for a save's own values; defaults have nothing to reset.
            if (SetupSource(section) != "save") return;
            bool armed = _setupResetArmed == section;
            var b = AddPanelLine(card, armed
                ? "   Click again to reset this save to the defaults"
                : "   reset to defaults", true);
            try { if (armed) b.style.color = new StyleColor(COL_REJECT); } catch { }
            OnClick(b, new System.Action(() =>
            {
                if (_setupResetArmed == section)
                {
                    _setupResetArmed = null;
                    // The route notice flag is cleared only when the engine accepts the reset; the
                    // refresh notice is shown either way.
                    if (Core.LiveSetConfig(section, null)) _setupNoticeRoute = false;
                    _setupNotice = section + ": back to the defaults — refreshing…";
                }
                else _setupResetArmed = section;
                RebuildPanelBody();
            }));
        }
    }
}
