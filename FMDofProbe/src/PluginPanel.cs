using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;

namespace FMDofProbe;

// The panel itself: its frame (header, tabs, body), the body's rebuild per tab, the Setup
// fields and writes, and the chat's ways in.
public partial class Plugin : BasePlugin
{
    // The mod's own folder under BepInEx's plugins: panel.json, setup.json, question.txt, …
    internal static string ModDir => Path.Combine(Paths.PluginPath, ModFolder);

    // The chat persona: the DoF the panel names, so a new DoF (a handover) starts a thread of his
    // own. Until panel.json names him, the role.
    private static string Persona => string.IsNullOrEmpty(_dofName) ? PersonRole : _dofName;

    /// <summary>
    /// Builds the panel once: the header with the minimise control, the tab strip (TAB_ORDER) and
    /// the scrolling body, then fills the body. False, with nothing kept, when the build fails.
    /// </summary>
    private static bool BuildPanel()
    {
        try
        {
            var panel = new VisualElement { name = "fmdof-panel" };
            var s = panel.style;
            s.flexDirection = FlexDirection.Column;
            s.backgroundColor = new StyleColor(COL_PANEL_BG);
            s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = new StyleColor(COL_PANEL_EDGE);
            s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
            Rounded(s, 8f);
            s.paddingTop = s.paddingBottom = 12f;
            s.paddingLeft = s.paddingRight = 18f;
            _panel = panel;
            // The place on screen is read now, whenever the heartbeat last read it.
            _panelPosCheckedTick = Core._tick - PANEL_KEY_RECHECK_TICKS;
            ReadPanelPos(log: true);

            _panelHeadRow = TableLine();
            _panelHeader = new Label();
            ZeroBox(_panelHeader.style);
            FmFont(_panelHeader, FmFontKind.Title);
            _panelHeader.style.color = new StyleColor(COL_ACCENT);
            _panelHeader.style.fontSize = 18f;
            _panelHeader.style.unityFontStyleAndWeight = FontStyle.Bold;
            _panelHeader.style.flexGrow = 1f;
            _panelHeadRow.Add(_panelHeader);
            var minimise = new Label { name = "fmdof-minimise", text = "\u2013" };
            ZeroBox(minimise.style);
            minimise.style.color = new StyleColor(COL_DIM);
            minimise.style.fontSize = 20f;
            minimise.style.paddingLeft = minimise.style.paddingRight = 8f;
            OnHover(minimise, () => minimise.style.color = new StyleColor(COL_TEXT), () => minimise.style.color = new StyleColor(COL_DIM));
            OnClick(minimise, MinimisePanel);
            _panelHeadRow.Add(minimise);
            panel.Add(_panelHeadRow);

            // The body scrolls; its content is a wrapping row (full-width cards, or two columns).
            var scroll = new ScrollView();
            scroll.style.flexGrow = 1f;
            _panelBodyWrap = scroll;
            _panelBody = new VisualElement();
            _panelBody.style.flexDirection = FlexDirection.Row;
            _panelBody.style.flexWrap = Wrap.Wrap;
            _panelBody.style.alignItems = Align.FlexStart;
            scroll.Add(_panelBody);
            // A scroll asked for before the new page is laid out (ChatScrollToEnd) lands once
            // layout has run: each geometry pass puts it back until the count runs out.
            HookEvent<GeometryChangedEvent>(_panelBody, () =>
            {
                if (_panelScrollRestoreTicks <= 0) return;
                _panelScrollRestoreTicks--;
                scroll.scrollOffset = _panelScrollKeep;
            }, _panelCallbacks);

            // Tab texts and the active tab's look are set by RebuildPanelBody, which also runs
            // after a tab is switched from the typing loop.
            _panelTabsBand = TableLine();
            _panelTabsBand.style.marginTop = 8f;
            _panelTabsBand.style.marginBottom = 10f;
            _panelTabsBand.style.borderBottomWidth = 1f;
            _panelTabsBand.style.borderBottomColor = new StyleColor(COL_CARD_EDGE);
            _panelTabLabels.Clear();
            foreach (var tab in TAB_ORDER)
            {
                var name = tab;
                var label = new Label();
                ZeroBox(label.style);
                label.style.fontSize = 14f;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
                label.style.paddingTop = 4f;
                label.style.paddingBottom = 6f;
                label.style.marginRight = 18f;
                label.style.borderBottomWidth = 2f;
                OnClick(label, () =>
                {
                    // A fresh page starts at the top.
                    if (_activeTab != name)
                    {
                        _activeTab = name;
                        _panelScrollKeep = Vector2.zero; _panelScrollRestoreTicks = 0;
                        scroll.scrollOffset = Vector2.zero;
                    }
                    RebuildPanelBody();
                });
                _panelTabLabels.Add((name, label));
                _panelTabsBand.Add(label);
            }
            panel.Add(_panelTabsBand);
            panel.Add(scroll);

            RebuildPanelBody();
            Log.LogInfo("PANEL: built");
            return true;
        }
        catch (Exception ex)
        {
            Log.LogWarning($"PANEL: build failed: {ex.Message}");
            _panel = null;
            _panelBody = null;
            return false;
        }
    }

    /// <summary>
    /// Redraws the body for the active tab: the first-run interview while it is on (the chat
    /// aside), else Setup, the chat, or the tab's panel.json sections.
    /// </summary>
    private static void RebuildPanelBody()
    {
        if (_panel == null || _panelBody == null) return;
        try
        {
            HideTooltip();
            _panelBody.Clear();
            // The chat dock sits under the body on the chat tab only; BuildChatCard puts it back.
            try { _chatDock?.RemoveFromHierarchy(); } catch { }
            if (_panelHeader != null) _panelHeader.text = _panelTitle;
            foreach (var (tab, label) in _panelTabLabels)
            {
                var on = tab == _activeTab;
                label.text = Tr.T(tab == CHAT_SECTION ? CHAT_TAB_KEY : "tab." + tab.ToLowerInvariant());
                label.style.color = new StyleColor(on ? COL_TEXT : COL_DIM);
                label.style.borderBottomColor = new StyleColor(on ? COL_BRAND : new Color(0f, 0f, 0f, 0f));
            }

            // The interview takes the page, large; on the Setup tab it is a card above the Setup
            // cards. A step under way (4 and 5 included) keeps it up until it is closed; a save
            // that wants the interview starts it at the first question.
            var onSetup = _activeTab == SETUP_TAB;
            if (_activeTab != CHAT_SECTION && _interviewStep < 0 && InterviewPending()) _interviewStep = 0;
            if (_activeTab != CHAT_SECTION && _interviewStep >= 0
                && BuildInterview(!onSetup) && !onSetup)
                return;
            if (onSetup) { BuildSetupTab(); return; }
            if (_activeTab == CHAT_SECTION) { BuildChatCard(); return; }

            BuildSectionTab();
        }
        catch (Exception ex) { Log.LogWarning($"PANEL: body rebuild failed: {ex.Message}"); }
    }

    /// <summary>
    /// A number as typed into a Setup field: "25", "0.6", "-3", "1,500", or money as the panel
    /// shows it: "£25M", "€900K", "2.5B" (a currency symbol before it, K, M or B after it). The
    /// value stays in the display currency; the caller converts money back.
    /// </summary>
    private static bool SetupParseNumber(string text, out double value)
    {
        value = 0d;
        var t = (text ?? "").Replace(",", "").Replace(" ", "").Trim();
        int start = 0;
        while (start < t.Length && !char.IsDigit(t[start]) && t[start] != '-' && t[start] != '.') start++;
        t = t.Substring(start);
        double scale = 1d;
        if (t.Length > 0)
            switch (char.ToUpperInvariant(t[t.Length - 1]))
            {
                case 'K': scale = 1e3; break;
                case 'M': scale = 1e6; break;
                case 'B': scale = 1e9; break;
            }
        if (scale != 1d) t = t.Substring(0, t.Length - 1);
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
        value *= scale;
        return true;
    }

    // One Setup value: its label on the left, the value in a box on the right.
    private static void SetupField(VisualElement card, string id, string label, string value, Action<string> commit)
    {
        var row = SetupRow(card);
        var name = new Label { text = label };
        try
        {
            name.style.color = new StyleColor(COL_DIM);
            name.style.fontSize = 13f;
            name.style.minWidth = 230f;
            name.style.maxWidth = 230f;
            name.style.whiteSpace = WhiteSpace.Normal;
        }
        catch { }
        row.Add(name);
        row.Add(SetupValueBox(id, value, commit));
        card.Add(row);
    }

    // A long Setup value (the philosophy's): its label, the hint under it, then the value box at
    // full width.
    private static void SetupFieldStacked(VisualElement card, string id, string label, string value, string hint, Action<string> commit)
    {
        var head = new Label { text = label };
        try
        {
            head.style.color = new StyleColor(COL_TEXT);
            head.style.fontSize = 13f;
            head.style.unityFontStyleAndWeight = FontStyle.Bold;
            head.style.marginTop = 8f;
        }
        catch { }
        card.Add(head);
        if (!string.IsNullOrEmpty(hint)) AddPanelLine(card, hint, true);
        var box = SetupValueBox(id, value, commit);
        try { box.style.minHeight = 40f; box.style.marginBottom = 4f; } catch { }
        card.Add(box);
    }

    /// <summary>
    /// The clickable value of a Setup field. A click opens the shared edit box on it (Enter or a
    /// click elsewhere commits, Esc cancels); the end of any edit shows the stored value again
    /// until the commit's rebuild. A rebuild during the edit hands it to the new box, by id.
    /// </summary>
    private static Label SetupValueBox(string id, string value, Action<string> commit)
    {
        var shown = value ?? "";
        var box = new Label { name = id, text = shown };
        try
        {
            box.style.color = new StyleColor(COL_TEXT);
            box.style.fontSize = 13f;
            box.style.backgroundColor = new StyleColor(COL_PANEL_BG);
            Rounded(box.style, 3f);
            box.style.paddingLeft = box.style.paddingRight = 6f;
            box.style.paddingTop = box.style.paddingBottom = 2f;
            box.style.minHeight = 20f;
            box.style.flexGrow = 1f;
            box.style.flexShrink = 1f;
            box.style.minWidth = 0f;
            box.style.whiteSpace = WhiteSpace.Normal;
        }
        catch { }
        OnClick(box, () => StartFieldTyping(id, box, value, commit, () => box.text = shown));
        if (_chatTyping && _typingFieldId == id)
        {
            _typingLabel = box;
            _typingCancel = () => box.text = shown;
            SetChatFieldBorder(true);
            UpdateChatDraftDisplay();
        }
        return box;
    }

    /// <summary>
    /// Sends one setup section to the pipeline (Core.LiveSetConfig) and says so in the notice,
    /// which clears once the pipeline's reloaded setup arrives; what names the change.
    /// </summary>
    private static void SetupWrite(string section, JsonObject node, string what)
    {
        var json = node.ToJsonString();
        _setupNoticeRoute = false;
        if (Core.LiveSetConfig(section, json))
        {
            _setupLastJson = json;
            _setupLastWrite = DateTime.UtcNow;
            _setupNotice = Tr.T("setup.saved", ("what", what));
            _setupNoticeClearOnReload = true;
            Log.LogInfo($"SETUP: {section} -> pipeline ({what})");
        }
        else _setupNotice = Tr.T("setup.not_saved", ("what", what));
        RebuildPanelBody();
    }

    // The heartbeat saw panel.json or setup.json change: panel.json is read again (when it was
    // the one; a new save is asked about the interview at once), and a notice waiting for that
    // reload goes.
    private static void SetupOnPanelReloaded()
    {
        var save = _deskSave;
        ReadPanelJson();
        if (_deskSave != save) _interviewPendingAt = DateTime.MinValue;
        if (!_setupNoticeClearOnReload) return;
        _setupNoticeClearOnReload = false;
        _setupNotice = null;
    }

    /// <summary>
    /// The panel's place and the pill tray's, from panel_pos.txt in the mod folder: lines such as
    /// "top 90", "right -1", "width 97", "height -1", "bottom 24", "pill_right 24",
    /// "pill_bottom 12", "pill_top -1" (pixels; width and height in percent; -1 leaves that side
    /// to the layout: a panel without a right edge is centred, one without a height runs down to
    /// bottom). Re-read every 600 ticks, like panel_key.txt; without the file the defaults hold.
    /// </summary>
    private static void ReadPanelPos(bool log)
    {
        if (Core._tick - _panelPosCheckedTick < PANEL_KEY_RECHECK_TICKS) return;
        _panelPosCheckedTick = Core._tick;
        try
        {
            var p = Path.Combine(ModDir, "panel_pos.txt");
            if (File.Exists(p))
                foreach (var line in File.ReadAllLines(p))
                {
                    var kv = line.Split(new[] { ' ', '=', ':', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (kv.Length != 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) continue;
                    switch (kv[0].ToLowerInvariant())
                    {
                        case "top": _panelTop = v; break;
                        case "right": _panelRight = v; break;
                        case "width": _panelWidthPct = v; break;
                        case "height": _panelHeightPct = v; break;
                        case "bottom": _panelBottom = v; break;
                        case "pill_right": _pillRight = v; break;
                        case "pill_bottom": _pillBottom = v; break;
                        case "pill_top": _pillTop = v; break;
                    }
                }
        }
        catch (Exception ex) { Log.LogWarning($"PANEL: panel_pos.txt not read: {ex.Message}"); }
        if (log)
            Log.LogInfo($"PANEL: place top {_panelTop}, right {_panelRight}, width {_panelWidthPct}%, height {_panelHeightPct}%, bottom {_panelBottom} (panel_pos.txt overrides)");
        ApplyPillGeometry();
        if (_panel == null) return;
        var s = _panel.style;
        var auto = new StyleLength(StyleKeyword.Auto);
        s.position = Position.Absolute;
        s.top = _panelTop;
        s.width = new Length(_panelWidthPct, LengthUnit.Percent);
        if (_panelRight >= 0f) { s.right = _panelRight; s.left = auto; }
        else { s.left = new Length((100f - _panelWidthPct) / 2f, LengthUnit.Percent); s.right = auto; }
        if (_panelHeightPct > 0f) { s.height = new Length(_panelHeightPct, LengthUnit.Percent); s.bottom = auto; }
        else { s.bottom = _panelBottom; s.height = auto; }
    }

    // One message of the thread: the DoF's on the left in the raised tone, known names
    // underlined; the manager's on the right in the interactive tone.
    private static void AddChatBubble(VisualElement card, string who, string text)
    {
        var dof = who == "dof";
        var bubble = new Label { text = dof ? TintNames(text ?? "", NamesIn(text)) : text ?? "" };
        var s = bubble.style;
        ZeroBox(s);
        s.color = new StyleColor(COL_TEXT);
        s.fontSize = 14f;
        s.whiteSpace = WhiteSpace.Normal;
        s.maxWidth = new Length(80f, LengthUnit.Percent);
        s.paddingLeft = s.paddingRight = 12f;
        s.paddingTop = s.paddingBottom = 8f;
        s.marginBottom = 8f;
        s.alignSelf = dof ? Align.FlexStart : Align.FlexEnd;
        s.backgroundColor = new StyleColor(dof ? COL_RAISED : COL_INTERACT);
        Rounded(s, 10f);
        card.Add(bubble);
    }

    // The body to its end (the newest message). Layout of a fresh rebuild comes later, so the
    // geometry callback (BuildPanel) puts it there again for the next two passes.
    private static void ChatScrollToEnd()
    {
        _panelScrollKeep = new Vector2(0f, float.MaxValue);
        _panelScrollRestoreTicks = 2;
        try { var sv = _panelBodyWrap?.TryCast<ScrollView>(); if (sv != null) sv.scrollOffset = _panelScrollKeep; } catch { }
    }

    // A question from elsewhere in the panel: to the chat tab, sent through the chat box's own
    // send. A draft the manager had in the box stays there.
    private static void AskFromPanel(string question)
    {
        if (_chatTyping) StopChatTyping();
        var draft = _chatDraft ?? "";
        _activeTab = CHAT_SECTION;
        _chatDraft = question;
        SendChatQuestion();
        _chatDraft = draft;
        _chatCursor = draft.Length;
        UpdateChatDraftDisplay();
    }

    // "Talk to <surname>" on the approach card: the interview from its first question.
    private static void InterviewRestart()
    {
        Array.Clear(_interviewAnswers, 0, _interviewAnswers.Length);
        _interviewStep = 0;
        _interviewPendingAt = DateTime.MinValue;
        RebuildPanelBody();
    }
}
