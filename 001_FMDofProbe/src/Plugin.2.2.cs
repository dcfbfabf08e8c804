using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    private static string ChatOpeningLine()
    {
        // A handover message takes priority over everything else, and the predecessor is named
        // only when known.
        if (!string.IsNullOrEmpty(_handoverTo))
            return string.IsNullOrEmpty(_handoverFrom)
                ? _handoverTo + " here, your new Director of Football. Give me a day with the squad and I will tell you what I think."
                : _handoverTo + " here. I have taken over from " + _handoverFrom +
                  ". Give me a day with the squad and I will tell you what I think.";
        if (_dofName is null)
            return "Ask your Director of Football anything about the squad, targets or budget.";
        // Name what is actually loaded, so the card never offers a question it cannot answer.
        var sections = _lastSections;
        // Without a Squad section there is nothing to talk about yet, so the card asks for a save.
        if (sections is null || !sections.Any(x => x.title == "Squad"))
            return "Save the game first and I'll have something to say.";
        var parts = new List<string>();
        // "?" counts as an unknown club, the same as empty.
        parts.Add(string.IsNullOrEmpty(_panelClub) || _panelClub == "?" ? "the squad" : _panelClub + "'s squad");
        var shortlists = sections.Count(x => x.title?.StartsWith("Shortlist — ") == true && x.entries.Count > 0);
        if (shortlists > 0)
            parts.Add(shortlists == 1 ? "the shortlist" : $"the {shortlists} shortlists");
        var cash = sections.FirstOrDefault(x => x.title == "Finances")?.entries
            .FirstOrDefault(e => e.label?.StartsWith("transfer budget") == true)?.big;
        if (cash is not null) parts.Add("where the " + cash + " should go");
        // There are at most three parts: squad, shortlists and budget, joined with "or".
        var list = parts.Count == 1 ? parts[0]
                 : parts.Count == 2 ? parts[0] + " or " + parts[1]
                 : parts[0] + ", " + parts[1] + ", or " + parts[2];
        return "Ask me about " + list + ".";
    }

    private static void BuildChatCard()
    {
        if (_panelBody is null) return;
        try
        {
            var card = new VisualElement();
            StyleCard(card);
            try
            {
                card.style.width = new StyleLength(new Length(100f, LengthUnit.Percent));
                card.style.paddingTop = 10f;
                card.style.paddingBottom = 4f;
            }
            catch { }

            var thread = LoadChatThread(out var awaiting);
            if (thread is not null)
            {
                int start = 0;
                // Only the last ChatShown messages are shown until the reader asks for all.
                // Example: with 30 messages and ChatShown at 20, start is 10 and the link offers
                // 10 earlier messages.
                if (!_chatShowAll && thread.Count > ChatShown)
                {
                    start = thread.Count - ChatShown;
                    var earlier = ChatAction($"{start} earlier messages. Click to show them.",
                        () => { _chatShowAll = true; RebuildPanelBody(); });
                    try { earlier.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
                          earlier.style.marginBottom = 10f; } catch { }
                    card.Add(earlier);
                }
                string? lastDay = null;
                for (int i = start; i < thread.Count; i++)
                {
                    var (from, text, at) = thread[i];
                    // A date rule goes in only when the day changes; messages with no date keep
                    // the current day.
                    if (at is not null && at != lastDay) { AddChatDateRule(card, at); lastDay = at; }
                    AddChatBubble(card, from, text);
                }
            }
            if (awaiting || _chatAwaitingAnswer)
            {
                var thinkRow = new VisualElement();
                try
                {
                    thinkRow.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
                    thinkRow.style.justifyContent = new StyleEnum<Justify>(Justify.FlexEnd);
                    thinkRow.style.alignItems = new StyleEnum<Align>(Align.Center);
                    var thinkLabel = new Label { text = "Thinking it over." };
                    thinkLabel.style.color = new StyleColor(COL_DIM);
                    thinkLabel.style.fontSize = new StyleLength(13f);
                    thinkLabel.style.marginRight = 6f;
                    thinkRow.Add(thinkLabel);
                    thinkRow.Add(Avatar(_dofPicPath, _dofName ?? PersonRole, 26f, true));
                }
                catch { }
                card.Add(thinkRow);
                // Asynchronous replies: show the queued question so the reader knows what is being answered
                try
                {
                    var qpath = Path.Combine(ModDir, "question.txt");
                    if (File.Exists(qpath))
                    {
                        var q = File.ReadAllText(qpath).Trim();
                        if (q.Length > 0)
                            AddPanelLine(card, "Next, once he has answered: " + (q.Length > 120 ? q[..117] + "…" : q), true);
                    }
                }
                catch { }
            }
            else if (thread is null || thread.Count == 0)
            {
                // The opening line shows only when nothing is pending and the thread is empty or
                // missing.
                AddChatBubble(card, "dof", ChatOpeningLine());
            }

            // Sticky chat dock at the bottom of the card: "New conversation" + the ask row.
            // Rebuilt in place (same ref).
            VisualElement dock;
            // The dock is created once and kept in _chatDock. Each rebuild clears it and refills
            // the same element, so anything that already holds the reference stays valid.
            dock = _chatDock ??= new VisualElement { name = "fmdof-chat-dock" };
            dock.Clear();
            try
            {
                dock.style.flexShrink = 0f;
                dock.style.paddingTop = 8f;
                dock.style.borderTopWidth = 1f;
                dock.style.borderTopColor = new StyleColor(COL_CARD_EDGE);
            }
            catch { }
            var inputRow = new VisualElement();
            try { inputRow.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row); }
            catch { }
            // Reuse the original edit-box Label
            if (_chatInput is null) { if (!BuildChatInput()) AddPanelLine(dock, "(chat input unavailable: write question.txt in the plugin folder instead)", true); }
            if (_chatInput is not null)
            {
                // The input Label lives across rebuilds and may still sit in the previous row;
                // detaching it first lets it be moved into the new row.
                try { _chatInput.RemoveFromHierarchy(); } catch { }
                inputRow.Add(_chatInput);
                var askBtn = new Label { text = " Ask " };
                _chatAskBtn = askBtn;
                try
                {
                    askBtn.style.color = new StyleColor(Color.white);
                    askBtn.style.fontSize = 13f;
                    askBtn.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
                    askBtn.style.backgroundColor = new StyleColor(COL_INTERACT);
                    Rounded(askBtn.style, 4);
                    askBtn.style.marginLeft = 6f;
                    askBtn.style.paddingLeft = 9f; askBtn.style.paddingRight = 9f;
                    askBtn.style.paddingTop = 7f; askBtn.style.paddingBottom = 7f;
                }
                catch { }
                try
                {
                    Action<ClickEvent> _ac = _ => SendChatQuestion();
                    var _del = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(_ac);
                    // The managed delegate and its converted form are both kept in
                    // _panelCallbacks, so they stay referenced for as long as the unmanaged UI can
                    // call them.
                    _panelCallbacks.Add(_ac); _panelCallbacks.Add(_del);
                    askBtn.RegisterCallback(_del);
                }
                catch (Exception ex) { Log.LogWarning($"CHAT: Ask callback failed ({ex.Message})"); }
                inputRow.Add(askBtn);
                dock.Add(inputRow);
                var actionRow = new VisualElement();
                try
                {
                    actionRow.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
                    actionRow.style.justifyContent = new StyleEnum<Justify>(Justify.SpaceBetween);
                }
                catch { }
                var quotaNote = HostedQuotaLine();
                AddPanelLine(actionRow, _chatTyping
                    ? "Typing. Enter sends, Esc gives the keyboard back to FM."
                    : quotaNote is not null ? quotaNote + ". Enter sends."
                                            : "Enter sends. FM shortcuts pause while you type.", true);
                // The archive action is hidden while typing and when the thread is empty. The
                // first click only arms it and rebuilds; only a click on the armed label archives.
                if (thread is not null && thread.Count > 0 && !_chatTyping)
                {
                    // Arm, don't destroy: the first click arms it, a second click while the label says so
                    // archives the conversation.
                    var newConv = ChatAction(_chatArchiveArmed ? "Click again to archive this conversation and start a new one." : "New conversation",
                        () => { if (_chatArchiveArmed) ArchiveChatThread(false); else { _chatArchiveArmed = true; RebuildPanelBody(); } });
                    try { newConv.style.color = new StyleColor(_chatArchiveArmed ? COL_STRETCH : COL_DIM); }
                    catch { }
                    actionRow.Add(newConv);
                }
                dock.Add(actionRow);
            }
            // Re-add the dock even when no input row was built this rebuild.
            try { dock.RemoveFromHierarchy(); } catch { }
            _panel?.Add(dock);
            _panelBody.Add(card);
        }
        catch (Exception ex) { Log.LogWarning($"CHAT card build error: {ex.Message}"); }
    }

    private static bool BuildChatInput()
    {
        try
        {
            var box = new Label();
            try
            {
                box.style.flexGrow = 1f;
                box.style.fontSize = 13f;
                box.style.minHeight = 32f;
                box.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
                box.style.backgroundColor = new StyleColor(new Color(0.06f, 0.045f, 0.09f, 1f));
                Rounded(box.style, 4);
                box.style.paddingLeft = 4f; box.style.paddingTop = 2f; box.style.paddingBottom = 2f;
                box.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            }
            catch { }

            // Click = start typing mode
            try
            {
                Action<ClickEvent> _ac = _ => StartChatTyping();
                var _del = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(_ac);
                // Held in _chatCallbacks, separately from the panel list, because the input box
                // outlives panel rebuilds.
                _chatCallbacks.Add(_ac); _chatCallbacks.Add(_del);
                box.RegisterCallback(_del);
            }
            catch (Exception ex) { Log.LogWarning($"CHAT: click callback failed ({ex.Message})"); }

            _chatInput = box;
            UpdateChatDraftDisplay();
            Log.LogInfo("CHAT: input box built (click = typing mode)");
            return true;
        }
        catch (Exception ex)
        {
            Log.LogWarning($"CHAT: input box creation failed: {ex.Message}");
            _chatInput = null;
            return false;
        }
    }

    // ---- Editable squad/contact fields: click -> edit in the shared edit box (Enter saves, Esc cancels) ----

    /// <summary>Start editing any field through the shared edit box. While _typingCommit is non-null the box
    /// types into `current`, `commit(text)` saves it and `cancel()` drops it (max 1200 chars).</summary>
    private static void StartFieldTyping(string fieldId, Label label, string? current,
        Action<string> commit, Action cancel)
    {
        try
        {
            // A second field while one is active must commit the first rather than clobber its stash
            if (_chatTyping && _typingCommit is not null)
            {
                var taken = _typingCommit;
                var text = _chatDraft;
                StopChatTyping();
                try { taken(text); } catch (Exception ex) { Log.LogWarning($"SETUP: commit error: {ex.Message}"); }
            }
            else if (_chatTyping) StopChatTyping();
            // The chat draft is stashed and the field value takes its place; StopChatTyping puts
            // the stash back, so editing a field never loses an unsent question.
            _chatDraftStash = _chatDraft;
            _chatDraft = current ?? "";
            _typingLabel = label;
            _typingCommit = commit;
            _typingCancel = cancel;
            _typingFieldId = fieldId;
            // Field edits use FIELD_MAX_DRAFT; StopChatTyping and StartChatTyping reset the limit
            // to CHAT_MAX_DRAFT.
            _typingMax = FIELD_MAX_DRAFT;
            _chatTyping = true;
            // The cursor starts at the end of the text; the held counters are zeroed so a key
            // already down does not auto-repeat into the new edit.
            _chatCursor = _chatDraft.Length;
            _chatLeftHeld = _chatRightHeld = _chatDelHeld = _chatBsHeld = 0;
            _chatTypingLastKeyMs = Environment.TickCount64;
            _chatLastKeyFrame = Time.frameCount;
            BlockFmInput(true);
            TextEventsOn();
            SetChatFieldBorder(true);
            UpdateChatDraftDisplay();
            Log.LogInfo($"SETUP: editing {fieldId} (Enter saves, Esc cancels)");
        }
        catch (Exception ex) { Log.LogWarning($"SETUP edit start error: {ex.Message}"); }
    }

    // ---- Chat likeness: text events ----
    private static void TextEventsOn()
    {
        lock (_pendingLock) _pendingText.Clear();
        _textEventMissed = 0;
        try
        {
            var kb = Keyboard.current;
            // No generation bump and no hook here, so the key-map path is used until a later call
            // finds a keyboard.
            if (kb is null) { _textEventMode = false; return; }              // transient: next allowed key retries
            if (_textEventKb == kb) return;                                  // same device: keep the hook
            bool rewire = false;
            try
            {
                // Two managed wrappers can point at the same unmanaged keyboard. Comparing Pointer
                // rather than references stops a second handler being added to a device that
                // already has one, which would type every character twice.
                rewire = _textEventKb is not null &&
                    ((Il2CppObjectBase)_textEventKb).Pointer == ((Il2CppObjectBase)kb).Pointer;   // unmanaged Il2CppObject wrappers
            }
            catch { }
            if (rewire) { _textEventKb = kb; return; }                       // same device, new wrapper: hook is still wired
            bool switched = _textEventKb is not null;                        // an earlier keyboard had the hook
            var gen = ++_textEventGen;
            kb.onTextInput += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<char>>(new Action<char>(c => OnTextInput(gen, c)));
            _textEventKb = kb;
            _textEventMode = true;
            _textEventSeen = false;
            Log.LogInfo(switched
                ? $"CHATKB: text event rewired to a new keyboard device (generation {gen}; the earlier handler no longer types)"
                : "CHATKB: text event wired (layout-aware characters; the key map is the fallback)");
        }
        catch (Exception ex)
        {
            _textEventMode = false;
            Log.LogWarning($"CHATKB: text event not available ({ex.Message}) — UK key map in use");
        }
    }
    /// <summary>
    /// Runs on the keyboard's text-input callback. Each hook captures the generation current when
    /// it was wired; TextEventsOn bumps _textEventGen before adding a new hook, so a handler left
    /// on an earlier keyboard device stays attached but returns here without typing.
    /// </summary>
    private static void OnTextInput(int gen, char c)
    {
        // Ignore events from handlers of an older generation, and skip control characters: Backspace, Delete
        // and Enter are handled as keys, so letting them through would double-edit the draft.
        if (!_chatTyping || gen != _textEventGen) return;
        // 0x7F is DEL. Anything below space or equal to DEL is dropped because those edits already
        // arrive as key presses.
        if (c < 0x20 || c == 0x7F) return;
        // Characters are only queued here under _pendingLock; TextEventsOn clears the same buffer
        // under the lock, so leftover text from a previous session is never applied to a new
        // draft.
        lock (_pendingLock) _pendingText.Append(c);
    }

    /// <summary>
    /// Key repeat counted in frames. Example: with PANEL_TOGGLE_DEBOUNCE_TICKS at 10, a held key
    /// fires on frame 1, then on frames 12, 15, 18 and so on; releasing resets the count to 0.
    /// </summary>
    private static bool RepeatFire(bool pressed, ref int held)
    {
        if (!pressed) { held = 0; return false; }
        held++;
        return held == 1 || (held > PANEL_TOGGLE_DEBOUNCE_TICKS && held % 3 == 0);
    }
    private static void StartChatTyping()
    {
        try
        {
            // Clicking the chat box while it is already typing toggles typing off. A click during
            // a field edit instead ends that edit, which runs its cancel, and then starts chat
            // typing.
            if (_chatTyping && _typingCommit is null) { StopChatTyping(); return; }   // a click while typing in the chat box ends it
            if (_chatTyping) StopChatTyping();
            _typingLabel = _chatInput;
            _typingCommit = null; _typingCancel = null; _typingFieldId = null;
            _typingMax = CHAT_MAX_DRAFT;
            _chatTyping = true;
            _chatCursor = _chatDraft?.Length ?? 0;
            _chatLeftHeld = _chatRightHeld = _chatDelHeld = _chatBsHeld = 0;
            _chatTypingLastKeyMs = Environment.TickCount64;
            _chatLastKeyFrame = Time.frameCount;
            BlockFmInput(true);
            TextEventsOn();
            SetChatFieldBorder(true);
            UpdateChatDraftDisplay();
            Log.LogInfo("CHATKB: typing mode ON — keys go to the chat box (Enter sends, Esc cancels)"
                + (_chatInputBlocked ? "" : " — FM shortcut gate FAILED, game may still react to keys"));
        }
        catch (Exception ex) { Log.LogWarning($"CHATKB start error: {ex.Message}"); }
    }
    private static void StopChatTyping()
    {
        if (!_chatTyping) return;
        _chatTyping = false;
        BlockFmInput(false);
        SetChatFieldBorder(false);
        var onCancel = _typingCancel;
        // Only a field edit, or a target other than the chat box, restores the stash. Ending plain
        // chat typing keeps the draft exactly as typed.
        if (_typingCommit is not null || (object?)_typingLabel != _chatInput)
        {
            _chatDraft = _chatDraftStash ?? "";
            _chatCursor = _chatDraft.Length;
            _chatDraftStash = null;
            _typingCommit = null; _typingCancel = null; _typingFieldId = null;
            _typingLabel = _chatInput;
            _typingMax = CHAT_MAX_DRAFT;
        }
        UpdateChatDraftDisplay();
        Log.LogInfo("CHATKB: typing mode OFF");
        // The cancel callback is captured before the fields are cleared and runs last, after the
        // UI is back in chat state, so an exception in it cannot leave typing half-stopped.
        try { onCancel?.Invoke(); } catch (Exception ex) { Log.LogWarning($"SETUP: cancel error: {ex.Message}"); }
    }
    private static void UpdateChatDraftDisplay()
    {
        try
        {
            // While typing, draw into the field being edited; if that label is gone, fall back to
            // the chat box.
            var target = _chatTyping ? _typingLabel : _chatInput;   // mid field-edit draws into the field box
            if (target is null) target = _chatInput;
            var box = target; if (box is null) return;
            bool empty = string.IsNullOrEmpty(_chatDraft);
            // Clamp the cursor before Insert, which throws if the index is past the end, for
            // example after the draft is replaced by a shorter one.
            if (_chatCursor > (_chatDraft?.Length ?? 0)) _chatCursor = _chatDraft?.Length ?? 0;
            if (_chatTyping)
            {
                box.text = (_chatDraft ?? "").Insert(_chatCursor, "▌");
                box.style.color = new StyleColor(COL_TEXT);
            }
            else
            {
                box.text = empty ? "Click to type…" : _chatDraft;
                box.style.color = new StyleColor(empty ? COL_DIM : COL_TEXT);
            }
        }
        catch { }
    }
}
