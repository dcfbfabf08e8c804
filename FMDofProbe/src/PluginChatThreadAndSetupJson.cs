using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;
using Label = UnityEngine.UIElements.Label;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    // UK layout: key, plain character, shifted character. Rebuilt only when the keyboard device changes.
    // key -> the char it types (unshifted, shifted). Rebuilt when the
    // InputSystem keyboard instance changes.
    static (KeyControl key, char plain, char shifted)[] ChatKeyMap(Keyboard kb)
    {
        // Matched by reference, so a new Keyboard instance rebuilds the table.
        // The cache is tied to the device instance; a reconnected or different keyboard gets a
        // fresh map because KeyControls belong to one device.
        if (_chatKeyMap != null && ReferenceEquals(_chatKeyMapKb, kb))
            return _chatKeyMap;
        _chatKeyMapKb = kb;
        // Shifted symbols are fixed here rather than taken from the OS layout, e.g. Shift+2 types
        // '"' and Shift+quote types '@'. Numpad keys type the same char in both cases.
        _chatKeyMap = new (KeyControl, char, char)[]
        {
            (kb.aKey, 'a', 'A'), (kb.bKey, 'b', 'B'), (kb.cKey, 'c', 'C'), (kb.dKey, 'd', 'D'),
            (kb.eKey, 'e', 'E'), (kb.fKey, 'f', 'F'), (kb.gKey, 'g', 'G'), (kb.hKey, 'h', 'H'),
            (kb.iKey, 'i', 'I'), (kb.jKey, 'j', 'J'), (kb.kKey, 'k', 'K'), (kb.lKey, 'l', 'L'),
            (kb.mKey, 'm', 'M'), (kb.nKey, 'n', 'N'), (kb.oKey, 'o', 'O'), (kb.pKey, 'p', 'P'),
            (kb.qKey, 'q', 'Q'), (kb.rKey, 'r', 'R'), (kb.sKey, 's', 'S'), (kb.tKey, 't', 'T'),
            (kb.uKey, 'u', 'U'), (kb.vKey, 'v', 'V'), (kb.wKey, 'w', 'W'), (kb.xKey, 'x', 'X'),
            (kb.yKey, 'y', 'Y'), (kb.zKey, 'z', 'Z'),
            (kb.digit1Key, '1', '!'), (kb.digit2Key, '2', '"'), (kb.digit3Key, '3', '£'),
            (kb.digit4Key, '4', '$'), (kb.digit5Key, '5', '%'), (kb.digit6Key, '6', '^'),
            (kb.digit7Key, '7', '&'), (kb.digit8Key, '8', '*'), (kb.digit9Key, '9', '('),
            (kb.digit0Key, '0', ')'),
            (kb.spaceKey, ' ', ' '), (kb.commaKey, ',', '<'), (kb.periodKey, '.', '>'),
            (kb.slashKey, '/', '?'), (kb.minusKey, '-', '_'), (kb.quoteKey, '\'', '@'),
            (kb.semicolonKey, ';', ':'), (kb.leftBracketKey, '[', '{'), (kb.rightBracketKey, ']', '}'),
            (kb.backslashKey, '\\', '|'), (kb.equalsKey, '=', '+'),
            (kb.numpad0Key, '0', '0'), (kb.numpad1Key, '1', '1'), (kb.numpad2Key, '2', '2'),
            (kb.numpad3Key, '3', '3'), (kb.numpad4Key, '4', '4'), (kb.numpad5Key, '5', '5'),
            (kb.numpad6Key, '6', '6'), (kb.numpad7Key, '7', '7'), (kb.numpad8Key, '8', '8'),
            (kb.numpad9Key, '9', '9'), (kb.numpadPeriodKey, '.', '.'), (kb.numpadMinusKey, '-', '-'),
            (kb.numpadPlusKey, '+', '+'),
        };
        return _chatKeyMap;
    }

    // The ask button is kept so the click test is a real hit test.
    static bool AskButtonClicked()
    {
        try
        {
            var mouse = Mouse.current;
            if (mouse is null || !mouse.leftButton.wasPressedThisFrame)
                return false;
            return MouseOver(_chatAskBtn);
        }
        catch
        {
            return false;
        }
    }

    // Hit-test in panel space; falls back to a flipped-Y screen position if the conversion throws.
    static bool MouseOver(VisualElement el)
    {
        try
        {
            var mouse = Mouse.current;
            if (mouse is null || el is null || el.panel is null)
                return false;
            Vector2 screen = mouse.position.ReadValue();
            Vector2 local;
            try
            {
                local = RuntimePanelUtils.ScreenToPanel(el.panel, screen);
            }
            catch
            {
                // Fallback flips y from bottom-left screen space to top-left panel space, e.g.
                // y=100 on a 1080-high screen gives 980. Panel scaling is not applied here.
                local = new Vector2(screen.x, Screen.height - screen.y);
            }
            return el.worldBound.Contains(local);
        }
        catch
        {
            return false;
        }
    }

    static string TabUnderMouse()
    {
        foreach (var (name, label) in _panelTabLabels)
        {
            if (MouseOver(label))
                return name;
        }
        return null;
    }

    // The question is appended to question.txt in the mod folder.
    static void SendChatQuestion()
    {
        try
        {
            if (_chatTyping)
                StopChatTyping();
            // Only trimmed text is sent; an empty or whitespace draft is kept and nothing is
            // written.
            string question = _chatDraft?.Trim();
            if (string.IsNullOrEmpty(question))
            {
                Log.LogInfo("CHAT: empty question — click the box and type (or edit question.txt by hand)");
                return;
            }
            string path = Path.Combine(ModDir, "question.txt");
            // Questions accumulate: each one is appended after a blank line rather than replacing
            // the file.
            if (File.Exists(path))
                File.AppendAllText(path, "\n\n" + question);
            else
                File.WriteAllText(path, question);
            // The draft is cleared only after the write succeeds; if the file write throws,
            // the text is kept for another try.
            _chatDraft = "";
            _chatCursor = 0;
            UpdateChatDraftDisplay();
            // Set before the rebuild so the panel shows the waiting state.
            _chatAwaitingAnswer = true;
            Log.LogInfo($"CHAT: question sent ({question.Length} chars) → question.txt");
            RebuildPanelBody();
            ChatScrollToEnd();
        }
        catch (Exception e)
        {
            Log.LogWarning($"CHAT send failed: {e.Message}");
        }
    }

    static string ChatThreadPath() =>
        Responder.ThreadPath(ModDir, Core.LiveCurrentDbPath(), Persona);

    // Parsed thread cache, keyed by the thread path + mtime: an unchanged
    // file is not re-parsed; any path/mtime change misses and reparses.
    static List<(string who, string text, string date)> LoadChatThread(out bool pending)
    {
        pending = false;
        try
        {
            // The thread path is resolved only while _answerJsonPath is null.
            _answerJsonPath ??= ChatThreadPath();
            if (!File.Exists(_answerJsonPath))
            {
                // Dropping the cache means a file recreated with the same mtime is still parsed.
                _chatParsed = null;
                return null;
            }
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
            if (root.TryGetProperty("pending", out var pendingEl))
                pending = pendingEl.GetBoolean();
            var messages = new List<(string who, string text, string date)>();
            if (root.TryGetProperty("messages", out var list))
            {
                foreach (var m in list.EnumerateArray())
                {
                    // A missing or null "who" becomes "dof" and a missing "text" becomes "". A
                    // date is kept only when it is a JSON string.
                    messages.Add((
                        m.TryGetProperty("who", out var who) ? who.GetString() ?? "dof" : "dof",
                        m.TryGetProperty("text", out var text) ? text.GetString() ?? "" : "",
                        m.TryGetProperty("date", out var date) && date.ValueKind == JsonValueKind.String ? date.GetString() : null));
                }
            }
            _chatParsed = messages;
            _chatParsedPath = _answerJsonPath;
            _chatParsedMtime = _answerJsonMtime;
            _chatParsedPending = pending;
            return messages;
        }
        catch (Exception e)
        {
            // The cache is left as it was, so a bad file misses the mtime check and is re-parsed
            // on every call until it changes.
            Log.LogWarning($"CHAT: thread parse failed: {e.Message}");
            return null;
        }
    }

    // "--- Sun 8 Mar 2026 ---" date rule between chat days, formatted with the
    // game language's culture (Tr.Culture).
    static void AddChatDateRule(VisualElement parent, string iso)
    {
        VisualElement Rule() => new VisualElement
        {
            style =
            {
                flexGrow = new StyleFloat(1f),
                height = new StyleLength(1f),
                backgroundColor = new StyleColor(COL_CARD_EDGE),
            }
        };

        try
        {
            string shown = iso;
            // An unparseable date is shown as the raw string.
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                shown = when.ToString("ddd d MMM yyyy", Tr.Culture);
            var row = new VisualElement();
            row.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            row.style.alignItems = new StyleEnum<Align>(Align.Center);
            row.style.marginTop = new StyleLength(6f);
            row.style.marginBottom = new StyleLength(12f);
            row.Add(Rule());
            var label = new Label { text = shown };
            label.style.color = new StyleColor(COL_DIM);
            label.style.fontSize = new StyleLength(11f);
            label.style.marginLeft = new StyleLength(10f);
            label.style.marginRight = new StyleLength(10f);
            row.Add(label);
            row.Add(Rule());
            parent.Add(row);
        }
        catch
        {
        }
    }

    // Provider-aware missing-route text, else the hosted quota line.
    // chat.yml is only re-read when its mtime changes or a recheck is due.
    static string HostedQuotaLine()
    {
        try
        {
            string path = ChatYmlPath;
            if (path == null || !File.Exists(path))
                return null;
            DateTime mtime = File.GetLastWriteTimeUtc(path);
            if (mtime != _chatYmlMtime || (_chatNudgeRecheck && !CliProvider.Pending))
            {
                _chatYmlMtime = mtime;
                // Reset before the switch so the CLI branch can arm it again.
                _chatNudgeRecheck = false;
                ChatSettings settings = FMDofProbe.Pipeline.Config.LoadChat(path);
                _chatYmlProvider = settings.Provider;
                // The default branch covers the CLI provider. If the CLI is not found while a
                // lookup is still pending, the assignment sets _chatNudgeRecheck and makes noRoute
                // false. No nudge shows yet, and chat.yml is re-evaluated on the first call after
                // Pending clears.
                bool noRoute = settings.Provider switch
                {
                    "hosted" => string.IsNullOrEmpty(settings.Token),
                    "api" => string.IsNullOrEmpty(settings.ApiKey)
                             && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY")),
                    "openai" => string.IsNullOrEmpty(settings.OpenAiBaseUrl) || string.IsNullOrEmpty(settings.OpenAiModel),
                    _ => CliProvider.Locate(settings.ClaudePath) == null
                         && !(_chatNudgeRecheck = CliProvider.Pending),
                };
                _chatRouteNudge = noRoute ? Tr.T("chat.no_route") : null;
            }
            // A nudge always wins over the quota line, so the quota shows only when the hosted
            // route has a token.
            if (_chatRouteNudge != null)
                return _chatRouteNudge;
            // Quota text applies only to the hosted provider.
            if (_chatYmlProvider != "hosted")
                return null;
            // The last in-memory quota is preferred, and the file is read only when none is held.
            return Hosted.QuotaLine(_hostedLast ?? Hosted.LoadQuota(Core.PluginDir));
        }
        catch
        {
            return null;
        }
    }

    // Small dim clickable action word.
    static Label ChatAction(string text, Action onClick)
    {
        var label = new Label { text = text };
        try
        {
            label.style.color = new StyleColor(COL_DIM);
            label.style.fontSize = new StyleLength(12f);
            Action<ClickEvent> handler = _ =>
            {
                try
                {
                    onClick();
                }
                catch (Exception e)
                {
                    Log.LogWarning($"CHAT action failed: {e.Message}");
                }
            };
            // UI Toolkit on IL2CPP needs an EventCallback built by DelegateSupport; a plain
            // managed Action cannot be registered directly.
            // Both the managed delegate and its IL2CPP wrapper are kept in _panelCallbacks so
            // neither is collected while the label still holds the callback.
            var callback = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(handler);
            _panelCallbacks.Add(handler);
            _panelCallbacks.Add(callback);
            label.RegisterCallback<ClickEvent>(callback, TrickleDown.NoTrickleDown);
        }
        catch
        {
        }
        return label;
    }

    // Clearing the chat archives the whole thread (timestamp in the file name), so
    // the next talk opens on a fresh thread.
    static void ArchiveChatThread(bool silent = false)
    {
        string path = _answerJsonPath ?? ChatThreadPath();
        if (path == null || !File.Exists(path))
        {
            // Disarm even when there is nothing to archive, so the confirm state never sticks.
            _chatArchiveArmed = false;
            if (!silent)
                RebuildPanelBody();
            return;
        }
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        string stem = Path.ChangeExtension(path, null);
        // Drops a trailing ".chat" (5 chars) so the name is not doubled: "thread.chat.json"
        // becomes "thread.chat.<yyyyMMdd-HHmm>.json".
        stem = stem.EndsWith(".chat") ? stem.Substring(0, stem.Length - 5) : stem;
        string dest = stem + ".chat." + stamp + ".json";
        // The stamp has minute resolution, so a second archive within the same minute takes a
        // counter rather than overwriting the first.
        for (int n = 2; File.Exists(dest); n++) dest = stem + ".chat." + stamp + "-" + n + ".json";
        File.Move(path, dest, true);
        _chatArchiveArmed = false;
        // Reset so a fresh thread opens collapsed and a later clear needs arming again.
        _chatShowAll = false;
        _answerJsonMtime = default; // force re-parse next open
        Log.LogInfo($"CHAT: thread archived to {Path.GetFileName(dest)}");
        if (!silent)
            RebuildPanelBody();
    }

    // setup.json is the engine's resolved config. Read-only here: the mtime check
    // makes it cheap per repaint.
    // setup.json is mtime-watched; null when absent or not an object.
    static void LoadSetupJson()
    {
        try
        {
            _setupJsonPath ??= Path.Combine(ModDir, "setup.json");
            // Resetting the mtime to default makes SetupJsonChanged report a change as soon as
            // the file reappears.
            if (!File.Exists(_setupJsonPath))
            {
                _panelConfig = null;
                _setupJsonMtime = default;
                return;
            }
            DateTime mtime = File.GetLastWriteTimeUtc(_setupJsonPath);
            if (mtime == _setupJsonMtime && _panelConfig.HasValue)
                return;
            // The mtime is recorded before parsing. A parse failure therefore keeps the previous
            // _panelConfig, and that previous config stays until the file changes again. A root
            // that is not an object leaves _panelConfig null, and HasValue fails, so such a file
            // is re-parsed on every call.
            _setupJsonMtime = mtime;
            using var doc = JsonDocument.Parse(File.ReadAllText(_setupJsonPath));
            // Clone is required because the document is disposed when this method returns.
            _panelConfig = doc.RootElement.ValueKind == JsonValueKind.Object
                ? doc.RootElement.Clone()
                : null;
        }
        catch (Exception e)
        {
            Log.LogWarning($"SETUP: setup.json parse failed: {e.Message}");
        }
    }

    // Cheap repaint gate, mtime only; the actual parse happens on rebuild.
    static bool SetupJsonChanged()
    {
        try
        {
            _setupJsonPath ??= Path.Combine(ModDir, "setup.json");
            // A deleted file reports no change here, so only LoadSetupJson clears the config.
            return File.Exists(_setupJsonPath) && File.GetLastWriteTimeUtc(_setupJsonPath) != _setupJsonMtime;
        }
        catch
        {
            return false;
        }
    }

    // Money display in the game's currency, shortened to K / M.
    static string MoneyText(JsonNode n)
    {
        if (n == null)
            return "";
        try
        {
            // Thresholds apply to the displayed value, e.g. 2,500,000 gives sym+"2.5M" and 1,234
            // gives sym+"1.2K". Because the check runs before rounding, 999,950 shows as "1000K".
            double value = Values.Disp(n.GetValue<double>());
            string sym = Values.Sym;
            if (value >= 1e6)
                return $"{sym}{value / 1e6:0.#}M";
            if (value >= 1000d)
                return $"{sym}{value / 1000d:0.#}K";
            return $"{sym}{value:0}";
        }
        catch
        {
            // A non-numeric node is shown as its JSON text.
            return n.ToString();
        }
    }

    // Hard floors, checked on save (never clamped).
    static bool SetupInRange(string key, double d, out string why)
    {
        why = null;
        // Keys without a range always pass, and both bounds are inclusive.
        if (!SETUP_RANGES.TryGetValue(key, out var range))
            return true;
        if (d >= range.Item1 && d <= range.Item2)
            return true;
        // A translated hint takes precedence over the built-in one in range.Item3.
        string hint = Tr.Has("setup.range." + key) ? Tr.T("setup.range." + key) : range.Item3;
        why = Tr.T("setup.range.needs", ("hint", hint));
        return false;
    }

    /// <summary>
    /// Falls back to 4 when the key is absent or not a number.
    /// </summary>
    static int SetupMaxActive =>
        _panelConfig is JsonElement cfg
        && cfg.TryGetProperty("max_active_profiles", out var max)
        && max.ValueKind == JsonValueKind.Number
            ? max.GetInt32()
            : 4;

    static string SetupSource(string section) =>
        _panelConfig is JsonElement cfg
        && cfg.TryGetProperty("source", out var source)
        && source.TryGetProperty(section, out var value)
            ? value.GetString()
            : null;

    static JsonObject SetupSectionNode(string section)
    {
        try
        {
            if (_panelConfig is JsonElement cfg
                && cfg.TryGetProperty(section, out var node)
                && node.ValueKind == JsonValueKind.Object)
            {
                // Returns a detached copy, so edits to it never change _panelConfig. A missing or
                // invalid section yields an empty object.
                return JsonNode.Parse(node.GetRawText()) as JsonObject ?? new JsonObject();
            }
        }
        catch (Exception e)
        {
            Log.LogWarning($"SETUP: config.{section} parse failed: {e.Message}");
        }
        return new JsonObject();
    }
}
