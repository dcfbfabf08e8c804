using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using SI.UI;
using SI.UI.Public;
using SI.UIControls;
using SI.Bindable;
using SI.Input;
using SI.Core;
using UnityEngine.InputSystem;
using System.Text.Json;
using FMDofProbe.Pipeline;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    /// <summary>Known names found in the text, in order of first appearance. A name must
    /// be at a word boundary on BOTH sides, so a name inside a longer word doesn't light up.</summary>
    private static List<string> NamesIn(string text)
    {
        var hits = new List<(int pos, string name)>();
        try
        {
            // The index is built before it is read, so the null check after this covers a build
            // that yielded nothing.
            IndexNames();
            if (string.IsNullOrEmpty(text) || _knownNames == null) return new List<string>();
            foreach (var n in _knownNames)
            {
                var i = text.IndexOf(n, StringComparison.Ordinal);
                while (i >= 0 && !WordAt(text, i, n.Length)) i = text.IndexOf(n, i + 1, StringComparison.Ordinal);
                if (i >= 0 && !hits.Any(f => f.name == n))
                    hits.Add((i, n));
            }
            // Surnames on their own count as the full name they belong to.
            foreach (var kv in _knownSurnames)
            {
                // A full name already found on its own is not added again through its surname, so
                // each name appears once.
                if (hits.Any(f => f.name == kv.Value)) continue;
                var i = text.IndexOf(kv.Key, StringComparison.Ordinal);
                while (i >= 0 && !WordAt(text, i, kv.Key.Length)) i = text.IndexOf(kv.Key, i + 1, StringComparison.Ordinal);
                // A surname hit is recorded at the surname's position, so ordering is by where the
                // person is first named either way.
                if (i >= 0) hits.Add((i, kv.Value));
            }
        }
        catch { }
        // Order is by first position in the text, not by index order.
        return hits.OrderBy(f => f.pos).Select(f => f.name).ToList();
    }

    /// <summary>Underline every occurrence of the given names in `text`, and of a full
    /// name's surname alone when that surname maps back to the same name.</summary>
    private static string TintNames(string text, List<string> names)
    {
        // Text that already carries Rich Text tags is left as it is.
        if (text.IndexOf('<') >= 0) return text;
        var targets = new List<string>();
        foreach (var n in names)
        {
            targets.Add(n);
            // Lines often carry the surname alone - the index only holds full names.
            var parts = n.Split(' ');
            // Only a surname that maps back to this exact full name is added, so a surname shared
            // with another indexed name points to only one of them.
            if (parts.Length >= 2 && _knownSurnames != null
                && _knownSurnames.TryGetValue(parts[parts.Length - 1], out var owner)
                && owner == n)
                targets.Add(parts[parts.Length - 1]);
        }
        var b = new System.Text.StringBuilder(text);
        // Longer names go first so that a full name is wrapped before its own surname, and the
        // surname pass then finds that occurrence inside the tag and leaves it alone.
        foreach (var name in targets.OrderByDescending(t => t.Length)) // longest first
        {
            var s = b.ToString();
            var i = 0;
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                var at = s.IndexOf(name, i, StringComparison.Ordinal);
                if (at < 0) { sb.Append(s, i, s.Length - i); break; }
                // skip occurrences already inside an earlier tag (e.g. the part of a
                // longer name this pass already wrapped).
                var inTag = at >= 3 && s.LastIndexOf("<u>", at, StringComparison.Ordinal) > s.LastIndexOf("</u>", at, StringComparison.Ordinal);
                if (!inTag && WordAt(s, at, name.Length))
                {
                    sb.Append(s, i, at - i);
                    sb.Append("<u>").Append(name).Append("</u>");
                }
                else sb.Append(s, i, at + name.Length - i);
                // The search resumes after the match whether or not it was wrapped, so each pass
                // ends. A name that is an empty string would never advance here.
                i = at + name.Length;
            }
            // Each name's pass reads the output of the one before, which is what lets the
            // inside-a-tag check see earlier wraps.
            b = sb;
        }
        return b.ToString();
    }

    private static string ChatOpeningLine()
    {
        // A handover message takes priority over everything else, and the predecessor is named
        // only when known.
        if (!string.IsNullOrEmpty(_handoverTo))
            return string.IsNullOrEmpty(_handoverFrom)
                ? Tr.T("chat.open.handover_new", ("name", _handoverTo))
                : Tr.T("chat.open.handover_from", ("name", _handoverTo), ("from", _handoverFrom));
        if (_dofName == null) return Tr.T("chat.open.dof_intro");
        // Name what is actually loaded, so the card never offers a question it cannot answer.
        var sections = _lastSections;
        // Without a "Squad" section nothing has been read from the save yet, so the Director asks
        // for a save first.
        if (sections == null || !sections.Any(x => x.title == "Squad")) return Tr.T("chat.open.save_first");
        // The opening line mentions the squad, any filled shortlists and the transfer budget.
        var notices = new List<string>();
        // "?" counts as an unknown club, the same as empty.
        if (!string.IsNullOrEmpty(_panelClub) && _panelClub != "?") notices.Add(Tr.T("chat.open.club_squad", ("club", _panelClub)));
        else notices.Add(Tr.T("chat.open.the_squad"));

        var shortlists = sections.Count(x => x.title != null && x.title.StartsWith("Shortlist — ")
                                    && x.entries.Count > 0);
        if (shortlists > 0) notices.Add(Tr.N("chat.open.shortlists", shortlists));
        var budget = sections.FirstOrDefault(x => x.title == "Finances")
            ?.entries.FirstOrDefault(e => e.id == "transfer_budget"
                                          || (e.id == null && e.label != null
                                              && e.label.StartsWith("transfer budget")))?.big;
        if (budget != null) notices.Add(Tr.T("chat.open.budget", ("budget", budget)));

        // At most three notices exist: the squad, shortlists and budget. So the default arm always
        // has three and never indexes past the list.
        return notices.Count switch
        {
            1 => Tr.T("chat.open.ask1", ("a", notices[0])),
            2 => Tr.T("chat.open.ask2", ("a", notices[0]), ("b", notices[1])),
            _ => Tr.T("chat.open.ask3", ("a", notices[0]), ("b", notices[1]), ("c", notices[2])),
        };
    }

    /// <summary>Builds the chat view: a card with the thread (older messages collapsed
    /// behind a show-earlier action) and a dock with the draft box, the Ask button and
    /// a help line.</summary>
    private static void BuildChatCard()
    {
        if (_panelBody == null) return;
        try
        {
            var card = new VisualElement();
            StyleCard(card);
            try { card.style.width = new StyleLength(new Length(100f, LengthUnit.Percent)); card.style.paddingTop = new StyleLength(10f); card.style.paddingBottom = 4f; } catch { }
            var thread = LoadChatThread(out var thinking);
            if (thread != null)
            {
                // Only the last ChatShown messages unless the player asked for all.
                var hide = 0;
                // For example, with 30 messages and ChatShown at 20, hide is 10, and messages 10
                // to 29 are drawn.
                if (!_chatShowAll && thread.Count > ChatShown)
                {
                    hide = thread.Count - ChatShown;
                    var more = ChatAction(Tr.N("chat.earlier", hide), () =>
                    {
                        _chatShowAll = true;
                        RebuildPanelBody();
                    });
                    // Centred and spaced from the thread below.
                    try { more.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter); more.style.marginBottom = new StyleLength(10f); } catch { }
                    card.Add(more);
                }

                // A date rule goes in only when the day changes; messages with no date keep
                // the current day.
                string lastDay = null;
                for (var ci = hide; ci < thread.Count; ci++)
                {
                    var (who, text, day) = thread[ci];
                    if (day != null && day != lastDay) { AddChatDateRule(card, day); lastDay = day; }
                    AddChatBubble(card, who, text);
                }
            }
            // A queued question on disk is shown only while an answer is pending. The opening line
            // appears only when there is neither a thread nor a pending answer.
            if (thinking || _chatAwaitingAnswer)
            {
                // Thinking indicator: a pill next to the Director's avatar.
                var think = new VisualElement();
                try
                {
                    think.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
                    think.style.justifyContent = new StyleEnum<Justify>(Justify.FlexEnd);
                    think.style.alignItems = new StyleEnum<Align>(Align.Center);
                    var pill = new Label { text = Tr.T("chat.thinking") };
                    pill.style.color = new StyleColor(COL_DIM);
                    pill.style.fontSize = new StyleLength(13f);
                    pill.style.marginRight = new StyleLength(6f);
                    think.Add(pill);
                    think.Add(Avatar(_dofPicPath, _dofName ?? PersonRole, TOPBAR_FACE, true));
                }
                catch { }
                card.Add(think);
                // Asynchronous replies: show the queued question so the reader knows what is being answered
                try
                {
                    var qf = Path.Combine(ModDir, "question.txt");
                    if (File.Exists(qf))
                    {
                        var q = File.ReadAllText(qf).Trim();
                        if (q.Length > 0)
                            AddPanelLine(card, Tr.T("chat.queued", ("question", q.Length > 120 ? q.Substring(0, 117) + "…" : q)), true);
                    }
                }
                catch { }
            }
            else if (thread is null or { Count: 0 })
            {
                // No saved thread yet: an opening line from the Director herself.
                AddChatBubble(card, "dof", ChatOpeningLine());
            }

            // Bottom dock: the input row and a help/quota line.
            // The dock is created once and kept in _chatDock. Each rebuild clears it and refills
            // the same element, so anything that already holds the reference stays valid.
            var dock = _chatDock ?? (_chatDock = new VisualElement { name = "fmdof-chat-dock" });
            dock.Clear();
            try
            {
                dock.style.flexShrink = 0f; dock.style.paddingTop = 8f;
                dock.style.borderTopWidth = 1f; dock.style.borderTopColor = new StyleColor(COL_CARD_EDGE);
            }
            catch { }
            var inputRow = new VisualElement();
            try { inputRow.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row); } catch { }
            // The input box is built once and reused. A failed build leaves a notice in place of
            // the box.
            if (_chatInput == null && !BuildChatInput())
                AddPanelLine(dock, Tr.T("chat.no_input"), true);
            if (_chatInput != null)
            {
                // The reused box may still sit in the previous row, so it is detached before being
                // added to the new one.
                try { _chatInput.RemoveFromHierarchy(); } catch { }
                inputRow.Add(_chatInput);
                var ask = new Label { text = " " + Tr.T("chat.ask_button") + " " };
                _chatAskBtn = ask;
                try
                {
                    ask.style.color = new StyleColor(Color.white);
                    ask.style.fontSize = new StyleLength(13f);
                    ask.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
                    ask.style.backgroundColor = new StyleColor(COL_INTERACT);
                    Rounded(ask.style, 4f);
                    ask.style.marginLeft = new StyleLength(6f);
                    ask.style.paddingLeft = 9f; ask.style.paddingRight = 9f;
                    ask.style.paddingTop = 7f; ask.style.paddingBottom = 7f;
                }
                catch { }
                try
                {
                    Action<ClickEvent> askClick = _ => SendChatQuestion();
                    var ec = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(askClick);
                    // Both the managed delegate and its converted wrapper are kept, so neither is
                    // collected while the callback stays registered.
                    _panelCallbacks.Add(askClick); _panelCallbacks.Add(ec);
                    ask.RegisterCallback<ClickEvent>(ec);
                }
                catch (Exception e) { Log.LogWarning($"CHAT: Ask callback failed ({e.Message})"); }
                inputRow.Add(ask);
                dock.Add(inputRow);

                var helpRow = new VisualElement();
                try
                {
                    helpRow.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
                    helpRow.style.justifyContent = new StyleEnum<Justify>(Justify.SpaceBetween);
                }
                catch { }
                var quota = HostedQuotaLine();
                AddPanelLine(helpRow, _chatTyping ? Tr.T("chat.help.typing")
                    : quota != null ? Tr.T("chat.help.quota", ("quota", quota))
                    : Tr.T("chat.help.idle"), true);
                // The archive action is hidden while typing and when the thread is empty. The
                // first click only arms it and rebuilds; only a click on the armed label archives.
                if (thread != null && thread.Count > 0 && !_chatTyping)
                {
                    // Archiving takes two clicks: the first only arms it and redraws, and the
                    // second archives.
                    var clear = ChatAction(_chatArchiveArmed ? Tr.T("chat.archive_confirm") : Tr.T("chat.new_conversation"), () =>
                    {
                        if (_chatArchiveArmed) ArchiveChatThread(false);
                        else { _chatArchiveArmed = true; RebuildPanelBody(); }
                    });
                    // Dim until armed.
                    try { clear.style.color = new StyleColor(_chatArchiveArmed ? COL_STRETCH : COL_DIM); } catch { }
                    helpRow.Add(clear);
                }
                dock.Add(helpRow);
            }
            // Re-add the dock even when no input row was built this rebuild.
            // Detached first so that a rebuild never adds the dock to the panel twice.
            try { dock.RemoveFromHierarchy(); } catch { }
            _panel?.Add(dock);

            _panelBody.Add(card);
        }
        catch (Exception e) { Log.LogWarning($"CHAT card build error: {e.Message}"); }
    }

    /// <summary>The question box on the panel: a label that starts typing mode when
    /// clicked. Returns false if the element could not be built - the input must
    /// never be a dead-end.</summary>
    private static bool BuildChatInput()
    {
        try
        {
            var box = new Label();
            try
            {
                box.style.flexGrow = 1f; box.style.fontSize = 13f;
                box.style.minHeight = 32f;
                box.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
                box.style.backgroundColor = new StyleColor(COL_PANEL_BG);
                Rounded(box.style, 4f);
                box.style.paddingLeft = 4f; box.style.paddingTop = 2f; box.style.paddingBottom = 2f;
                box.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            }
            catch { }
            // Click = start typing mode
            try
            {
                Action<ClickEvent> click = _ => StartChatTyping();
                var ec = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(click);
                // Kept in _chatCallbacks rather than _panelCallbacks, because the box outlives
                // each panel rebuild.
                _chatCallbacks.Add(click); _chatCallbacks.Add(ec);
                box.RegisterCallback<ClickEvent>(ec);
            }
            catch (Exception e) { Log.LogWarning($"CHAT: click callback failed ({e.Message})"); }
            _chatInput = box;
            UpdateChatDraftDisplay();
            Log.LogInfo("CHAT: input box built (click = typing mode)");
            return true;
        }
        catch (Exception e) { Log.LogWarning($"CHAT: input box creation failed: {e.Message}"); _chatInput = null; return false; }
    }

    /// <summary>Whether the game's input manager has pending input-block requests.</summary>
    private static bool InputBlockedNow(InputManager im)
    {
        // If the field can't be read, this reports "not blocked" rather than failing.
        try { var r = im.m_inputBlockRequests; return r != null && r.Count > 0; }
        catch { return false; }
    }

    // ---- Editable squad/contact fields: click -> edit in the shared edit box (Enter saves, Esc cancels) ----

    /// <summary>Put a field into typing mode.
    /// `current` is shown and edited as-is; Enter commits, Escape cancels.</summary>
    private static void StartFieldTyping(string fieldId, Label label, string current, Action<string> commit, Action cancel)
    {
        try
        {
            // A field already being edited is committed first; the chat draft is stashed.
            if (_chatTyping && _typingCommit != null)
            {
                var open = _typingCommit; var was = _chatDraft;
                StopChatTyping();
                try { open(was); } catch (Exception e) { Log.LogWarning($"SETUP: commit error: {e.Message}"); }
            }
            else if (_chatTyping) StopChatTyping();
            // The chat draft is stashed so it can come back after the field edit, and the field
            // starts with its own value.
            _chatDraftStash = _chatDraft;
            _chatDraft = current ?? "";
            _typingLabel = label; _typingCommit = commit; _typingCancel = cancel; _typingFieldId = fieldId;
            // Field edits use FIELD_MAX_DRAFT; StopChatTyping and StartChatTyping reset the limit
            // to CHAT_MAX_DRAFT.
            _typingMax = FIELD_MAX_DRAFT; _chatTyping = true;
            // Cursor at the end, and all held-key counters reset, so no key repeat carries over
            // from the earlier session.
            _chatCursor = _chatDraft.Length; _chatRightHeld = _chatLeftHeld = _chatDelHeld = _chatBsHeld = 0;
            _chatTypingLastKeyMs = Environment.TickCount64; _chatLastKeyFrame = Time.frameCount;
            // Game input is blocked so that typed keys don't also trigger game shortcuts.
            BlockFmInput(true);
            TextEventsOn();
            ImeOn(true);
            SetChatFieldBorder(true);
            UpdateChatDraftDisplay();
            Log.LogInfo($"SETUP: editing {fieldId} (Enter saves, Esc cancels)");
        }
        catch (Exception e) { Log.LogWarning($"SETUP edit start error: {e.Message}"); }
    }

    // ---- Chat likeness: text events ----
    /// <summary>Hook the keyboard's text events (characters and input-method composition)
    /// for typing mode. A new keyboard device is wired with a new generation, so the
    /// earlier handler no longer types.</summary>
    private static void TextEventsOn()
    {
        // Text queued from an earlier session is dropped so it can't appear in the new field.
        lock (_pendingLock) _pendingText.Clear();
        _textEventMissed = 0;
        try
        {
            var kb = Keyboard.current;
            // No generation bump and no hook here, so the key-map path is used until a later call
            // finds a keyboard.
            if (kb == null) { _textEventMode = false; return; }
            // A handler is hooked only once per device. A wrapper for the same native keyboard is
            // treated as the same device, so characters don't arrive twice.
            if (ReferenceEquals(_textEventKb, kb)) return;
            // Two managed wrappers can point at the same unmanaged keyboard. Comparing Pointer
            // rather than references stops a second handler being added to a device that
            // already has one, which would type every character twice.
            var same = false;
            try { same = _textEventKb != null && _textEventKb.Pointer == kb.Pointer; } catch { }
            if (same) { _textEventKb = kb; return; }
            var rewired = _textEventKb != null;
            // The handler captures this generation. A handler left on an old device can then be
            // told apart from the current one, since handlers are never unhooked.
            var gen = ++_textEventGen;
            kb.onTextInput += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<char>>(
                new Action<char>(c => OnTextInput(gen, c)));
            try
            {
                kb.onIMECompositionChange += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<UnityEngine.InputSystem.LowLevel.IMECompositionString>>(
                    new Action<UnityEngine.InputSystem.LowLevel.IMECompositionString>(s => OnImeComposition(gen, s)));
            }
            catch (Exception e) { Log.LogWarning($"CHATKB: input method composition not available ({e.Message})"); }
            _textEventKb = kb;
            _textEventMode = true;
            _textEventSeen = false;
            Log.LogInfo(rewired
                ? $"CHATKB: text event rewired to a new keyboard device (generation {gen}; the earlier handler no longer types)"
                : "CHATKB: text event wired (layout-aware characters; the key map is the fallback)");
        }
        catch (Exception e)
        {
            // Without text events, typing falls back to the key map.
            _textEventMode = false;
            Log.LogWarning($"CHATKB: text event not available ({e.Message}) — UK key map in use");
        }
    }
}
