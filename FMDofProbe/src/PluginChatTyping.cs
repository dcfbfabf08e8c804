using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using SI;
using SI.Bindable;
using SI.Core;
using SI.Input;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;

#pragma warning restore CA1416

#pragma warning disable CA1416

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    /// <summary>Both text delivery paths land here: <paramref name="c"/> in the pending buffer
    /// (drained by the poll), or, on a <paramref name="gen"/> mismatch (a path that outlived a
    /// StartChatTyping), dropped.</summary>

    private static void OnTextInput(int gen, char c)
    {
        // Both checks are needed: a character that arrives after typing ended, or from a text path
        // that outlived a later StartChatTyping, is dropped here and never reaches the draft.
        if (!_chatTyping || gen != _textEventGen) return;
        // Control characters and DEL are dropped because Enter, Backspace and Delete are handled
        // by the poll in ChatTypingStep; letting them through would type them a second time as raw
        // characters.
        if (c < ' ' || c == '\u007f' /* DEL */) return;
        // The buffer is shared with ChatTypingStep, which drains it under the same lock, so an
        // append can never fall between its read and its clear.
        // Characters are only queued here under _pendingLock; TextEventsOn clears the same buffer
        // under the lock, so leftover text from a previous session is never applied to a new
        // draft.
        lock (_pendingLock)
        {
            _pendingText.Append(c);
        }
    }

    /// <summary>IME composition change. The string is the CURRENT composition in full; the empty
    /// string is the end-of-composition reset, not a negative signal.</summary>

    private static void OnImeComposition(int gen, UnityEngine.InputSystem.LowLevel.IMECompositionString s)
    {
        if (gen != _textEventGen) return;
        var t = "";
        try { t = s.ToString() ?? ""; } catch { }
        // The composition is only kept while typing. Outside typing mode it is always reset to
        // empty, so a stale composition cannot hold keys or show at the caret the next time typing
        // starts.
        _imeComposition = _chatTyping ? t : "";
        if (_imeComposition.Length > 0 && !_imeSeen)
        {
            _imeSeen = true;
            Log.LogInfo("CHATKB: the input method is composing (its text shows at the cursor)");
        }
    }

    /// <summary>IME on or off for the editor, pointed at the field: Keyboard.SetIMECursorPosition
    /// places the candidate window at the bottom-left of the typing label.</summary>

    private static void ImeOn(bool on)
    {
        // Both directions reset the composition state, so turning the input method on or off never
        // leaves a composition from an earlier session standing at the caret.
        _imeComposition = "";
        _imeWasComposing = false;
        try
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            kb.SetIMEEnabled(on);
            if (!on || _typingLabel == null || _typingLabel.panel == null) return;
            var wb = _typingLabel.worldBound;
            float layoutHeight = _typingLabel.panel.visualTree.layout.height;
            // This scales UI layout units to device pixels. For example, with a layout height of
            // 540 on a 1080-pixel screen, k is 2, so a label at xMin 100 puts the candidate window
            // at x 200. When the layout has no height yet, k falls back to 1.
            float k = layoutHeight > 0 ? Screen.height / layoutHeight : 1f;     // UI layout -> device px
            kb.SetIMECursorPosition(new Vector2(wb.xMin * k, wb.yMax * k));
        }
        catch (Exception ex)
        {
            Log.LogWarning($"CHATKB: input method {(on ? "on" : "off")} failed: {ex.Message}");
        }
    }

    /// <summary>The shared key-repeat discipline of typing mode: fires on the first frame of a
    /// press, then, once held past the debounce, on every third poll frame. Returns whether to
    /// fire this frame.</summary>
    private static bool RepeatFire(bool pressed, ref int held)
    {
        if (!pressed) { held = 0; return false; }
        held++;
        // The first frame of a press always fires. While the key is held past
        // PANEL_TOGGLE_DEBOUNCE_TICKS, it fires only on counts that are multiples of 3. Releasing
        // the key resets the count to 0, so the next press fires at once.
        return held == 1 || (held > PANEL_TOGGLE_DEBOUNCE_TICKS && held % 3 == 0);
    }

    /// <summary>Put the keyboard into typing-mode for the chat box. From here Update polls the
    /// keys into the draft instead of letting FM's shortcuts act on them.</summary>
    private static void StartChatTyping()
    {
        try
        {
            // A click on the chat box while already typing into it ends typing.
            if (_chatTyping && _typingCommit == null) { StopChatTyping(); return; }
            // Stopping first restores the parked chat draft and fires the old field's cancel
            // callback before this field takes over the shared typing state.
            if (_chatTyping) StopChatTyping();   // switching fields: end + restore first
            _typingLabel = _chatInput;
            _typingCommit = null; _typingCancel = null; _typingFieldId = null;
            _typingMax = CHAT_MAX_DRAFT;
            _chatTyping = true;
            _chatCursor = _chatDraft?.Length ?? 0;
            _chatBsHeld = _chatDelHeld = _chatLeftHeld = _chatRightHeld = 0;
            // The idle timer starts now, so the two-minute release counts from entering typing
            // mode even if no key is ever pressed.
            _chatTypingLastKeyMs = Environment.TickCount64;
            // The frame that opened typing is not polled again.
            _chatLastKeyFrame = Time.frameCount;
            // Block FM's InputManager so its shortcuts do not fire while the chat box is in typing-mode.
            BlockFmInput(true);
            TextEventsOn();
            ImeOn(true);
            SetChatFieldBorder(true);
            UpdateChatDraftDisplay();
            Log.LogInfo("CHATKB: typing mode ON — keys go to the chat box (Enter sends, Esc cancels)" + (_chatInputBlocked ? "" : " — FM shortcut gate FAILED, game may still react to keys"));
        }
        catch (Exception ex)
        {
            Log.LogWarning($"CHATKB start error: {ex.Message}");
        }
    }

    /// <summary>Leave typing-mode: releases the input method and FM's keyboard, restores the
    /// chat-click invitation and fires the field's cancel callback, if any.</summary>
    private static void StopChatTyping()
    {
        if (!_chatTyping) return;
        _chatTyping = false;
        ImeOn(false);
        BlockFmInput(false);
        SetChatFieldBorder(false);
        // The cancel callback is read before the field state is cleared below. It is invoked last,
        // after typing state is fully restored, so a callback that reopens typing starts from a
        // consistent state.
        var cancel = _typingCancel;
        // Only a field edit, or a target other than the chat box, restores the stash. Ending plain
        // chat typing keeps the draft exactly as typed.
        // A setup-panel field was open: restore the parked chat draft, drop the field's callbacks
        // and give the chat box back its full 300-char budget.
        if (_typingCommit != null || _typingLabel != _chatInput)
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
        try { cancel?.Invoke(); } catch (Exception ex) { Log.LogWarning($"SETUP: cancel error: {ex.Message}"); }
    }

    /// <summary>The box holds what the pupil is typing (with the caret) or, idle, the
    /// click-to-type invitation.</summary>
    private static void UpdateChatDraftDisplay()
    {
        try
        {
            // Draw to whatever label typing is working on (a setup panel field, or the chat box).
            var target = (_chatTyping ? _typingLabel : null) ?? _chatInput;
            if (target == null) return;
            var empty = string.IsNullOrEmpty(_chatDraft);
            // The cursor is clamped here because the draft can be swapped or shortened elsewhere,
            // and string.Insert throws when the index is past the end.
            if (_chatCursor > (_chatDraft?.Length ?? 0)) _chatCursor = _chatDraft?.Length ?? 0;
            // A caret, with the input method's composition standing at it while characters are
            // being composed.
            if (_chatTyping)
            {
                // A composition in progress is shown in front of the caret, at the cursor
                // position, without being part of the draft itself.
                target.text = (_chatDraft ?? "").Insert(_chatCursor, _imeComposition + "|");
                target.style.color = new StyleColor(COL_TEXT);
            }
            else
            {
                target.text = empty ? FMDofProbe.Pipeline.Tr.T("chat.click_to_type") : _chatDraft;
                target.style.color = new StyleColor(empty ? COL_DIM : COL_TEXT);
            }
        }
        catch { }
    }

    // One typing-mode tick: idle timeout, Escape, the panel key, mouse clicks (Ask button / tabs),
    // Enter (send or commit), editing keys, paste, then characters from the text event or the key map.
    /// <summary>One frame of typing mode, driven from Update: idle release / Escape / panel key /
    /// clicks / Enter commit or send / edit keys / paste / character keys.</summary>
    private static void ChatTypingStep(UnityEngine.InputSystem.Keyboard kb)
    {
        try
        {
            // Idle release: two minutes without a key gives the keyboard back to the game.
            // The idle check runs before the frame guard and null check, so the keyboard is
            // released even when no keyboard device is present.
            if (Environment.TickCount64 - _chatTypingLastKeyMs > CHAT_TYPING_IDLE_MS)
            {
                Log.LogInfo("CHATKB: typing-mode idle timeout (2 min since the last key) — releasing the keyboard back to FM");
                StopChatTyping();
                return;
            }
            if (kb == null) return;                       // no keyboard this frame: wait, idle timer keeps counting
            // One pass per frame.
            // frame mutex: only the first caller in a frame handles keys
            // Several callers may run this step in one frame; without the guard each keystroke
            // would be applied once per caller.
            { int f = Time.frameCount; if (f == _chatLastKeyFrame) return; _chatLastKeyFrame = f; }
            // Any held key, not just a new press, keeps typing mode alive.
            if (kb.anyKey.isPressed) _chatTypingLastKeyMs = Environment.TickCount64;

            // An IME composition in flight owns the keys; the frame after it ends is held too.
            { var comp = _imeComposition.Length > 0; var hold = comp || _imeWasComposing; _imeWasComposing = comp;
              // The frame after a composition ends is also skipped, so the key that finished the
              // composition, such as Enter, is not acted on here as a command.
              if (hold) { UpdateChatDraftDisplay(); return; }
            }

            if (kb.escapeKey.wasPressedThisFrame) { StopChatTyping(); return; }

            // A panel key commits a pending field edit, ends typing-mode and toggles the panel.
            var panelKey = PanelKeyControl(kb);
            if (panelKey != null && panelKey.wasPressedThisFrame)
            {
                // The commit callback and the draft are read before StopChatTyping. That call
                // clears _typingCommit and overwrites _chatDraft with the parked chat draft, so
                // reading them afterwards would commit the wrong text.
                var onCommit = _typingCommit;
                var draft = _chatDraft;
                StopChatTyping();
                if (onCommit != null) try { onCommit(draft); } catch (Exception ex) { Log.LogWarning($"SETUP: commit error: {ex.Message}"); }
                Log.LogInfo("CHATKB: panel key while typing — typing mode off, panel toggled");
                TogglePanel();
                return;
            }

            // A mouse click while typing ends typing-mode (committing a pending field edit); a
            // click on the Ask button sends the chat question instead.
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)
                {
                    // The Ask button only sends while the chat box itself is the active field; in
                    // a setup field, any click commits the edit instead.
                    // Ask only sends for the plain ask box (no commit callback) and only on a left
                    // click; a right click or an editor field falls through to commit and tab
                    // handling.
                    if (_typingCommit == null && AskButtonClicked())
                    {
                        Log.LogInfo("CHAT: Ask clicked while typing — sending");
                        SendChatQuestion();
                        return;
                    }
                    var onCommit = _typingCommit;
                    var draft = _chatDraft;
                    // The tab under the mouse is read before typing stops, while the panel is
                    // still in the state the click was made against.
                    var clickedTab = TabUnderMouse();
                    StopChatTyping();
                    if (onCommit != null) try { onCommit(draft); } catch (Exception ex) { Log.LogWarning($"SETUP: commit error: {ex.Message}"); }
                    // A tab click also switches the panel page.
                    if (clickedTab != null && clickedTab != _activeTab)
                    {
                        _activeTab = clickedTab;
                        // A fresh page starts at the top.
                        _panelScrollKeep = Vector2.zero; _panelScrollRestoreTicks = 0;
                        Log.LogInfo($"CHATKB: tab {clickedTab} clicked while typing — switched");
                    }
                    // The body is rebuilt whether or not the tab changed, so the committed value
                    // or the restored chat box shows at once.
                    RebuildPanelBody();
                    return;
                }
            }

            // Enter commits a setup-field edit, otherwise sends the chat question.
            var enter = kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame;
            if (enter && _typingCommit != null)
            {
                // Shift+Enter in a setup field is a newline.
                if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)
                {
                    // A newline is only inserted when there is room under _typingMax; when the
                    // field is full, Shift+Enter does nothing and still never commits.
                    if (_chatDraft.Length < _typingMax)
                    {
                        if (_chatCursor > _chatDraft.Length) _chatCursor = _chatDraft.Length;
                        _chatDraft = _chatDraft.Insert(_chatCursor, "\n");
                        _chatCursor++;
                        UpdateChatDraftDisplay();
                    }
                    return;
                }
            }
            if (enter)
            {
                var onCommit = _typingCommit;
                var draft = _chatDraft;
                StopChatTyping();
                // A setup-field commit returns here, so Enter in a field never also sends the chat
                // question.
                if (onCommit != null) { try { onCommit(draft); } catch (Exception ex) { Log.LogWarning($"SETUP: commit error: {ex.Message}"); } return; }
                SendChatQuestion();
                return;
            }

            var shiftHeld = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            var render = false;
            // The cursor is clamped again because the draft may have changed since the last
            // display update, and every edit below indexes with it.
            if (_chatCursor > _chatDraft.Length) _chatCursor = _chatDraft.Length;
            // Each editing key uses its own held flag, so holding two keys auto-repeats both
            // independently.
            // Edit keys, repeating while held. The caret rides the display:
            // UpdateChatDraftDisplay inserts it at _chatCursor.
            if (RepeatFire(kb.backspaceKey.isPressed, ref _chatBsHeld) && _chatCursor > 0)
            {
                _chatDraft = _chatDraft.Remove(_chatCursor - 1, 1);
                _chatCursor--;
                render = true;
            }
            if (RepeatFire(kb.deleteKey.isPressed, ref _chatDelHeld) && _chatCursor < _chatDraft.Length)
            {
                _chatDraft = _chatDraft.Remove(_chatCursor, 1);
                render = true;
            }
            if (RepeatFire(kb.leftArrowKey.isPressed, ref _chatLeftHeld) && _chatCursor > 0)
            {
                _chatCursor--;
                render = true;
            }
            if (RepeatFire(kb.rightArrowKey.isPressed, ref _chatRightHeld) && _chatCursor < _chatDraft.Length)
            {
                _chatCursor++;
                render = true;
            }
            if (kb.homeKey.wasPressedThisFrame) { _chatCursor = 0; render = true; }
            if (kb.endKey.wasPressedThisFrame) { _chatCursor = _chatDraft.Length; render = true; }
            // Command keys count as Ctrl so paste works on macOS; while any modifier is down
            // no typed characters are inserted, which keeps Ctrl+V from adding a 'v'.
            var ctrlHeld = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed ||
                           kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
            // Paste: the clipboard text goes in at the caret, newlines become spaces, clipped to
            // what fits.
            if (ctrlHeld && kb.vKey.wasPressedThisFrame)
            {
                string paste = null;
                try { paste = GUIUtility.systemCopyBuffer; } catch { }
                if (!string.IsNullOrEmpty(paste))
                {
                    // Newlines become spaces, so a pasted block stays on one line; the result is
                    // trimmed before room is measured.
                    paste = paste.Replace("\r", " ").Replace("\n", " ").Trim();
                    // When the draft is already at _typingMax, room is zero or less and the paste
                    // is dropped entirely rather than clipped.
                    var room = _typingMax - _chatDraft.Length;
                    if (room > 0)
                    {
                        if (paste.Length > room) paste = paste.Substring(0, room);
                        _chatDraft = _chatDraft.Insert(_chatCursor, paste);
                        _chatCursor += paste.Length;
                        render = true;
                        Log.LogInfo($"CHATKB: pasted {paste.Length} chars");
                    }
                }
            }

            // Character input: the text events when they deliver, the polled UK key map as the
            // fallback.
            // characters delivered by the host text event (filled on another thread)
            string eventText = null;
            // The text event fills _pendingText on another thread, so reading and clearing
            // must share the lock or characters could be lost between ToString and Clear.
            lock (_pendingLock)
            {
                if (_pendingText.Length > 0) { eventText = _pendingText.ToString(); _pendingText.Clear(); }
            }
            // The first delivery from the text path, while the key map is still active, is
            // discarded. The same press was already typed from the key map this frame, and keeping
            // it would double the character.
            if (eventText != null && !ctrlHeld && !_textEventMode)
            {
                _textEventMode = true; _textEventSeen = true; _textEventMissed = 0;
                eventText = null;      // the triggering press was already typed from the key map
                Log.LogInfo("CHATKB: the text event delivers after the fallback — the key map stands down");
            }
            // Pending text is dropped while a modifier is held and is also dropped, not
            // queued, when the draft is full.
            if (eventText != null && !ctrlHeld)
            {
                _textEventSeen = true; _textEventMissed = 0;
                var room = _typingMax - _chatDraft.Length;
                if (room > 0)
                {
                    // The pending characters are clipped to what fits; any overflow beyond
                    // _typingMax is lost.
                    if (eventText.Length > room) eventText = eventText.Substring(0, room);
                    _chatDraft = _chatDraft.Insert(_chatCursor, eventText);
                    _chatCursor += eventText.Length;
                    render = true;
                }
                if (!_chatKeyLogged)
                {
                    _chatKeyLogged = true;
                    Log.LogInfo("CHATKB: first character captured — the text event works");
                }
            }
            foreach (var (key, ch, shiftedCh) in ChatKeyMap(kb))
            {
                // With Ctrl or Command held, no key-map character is typed at all, so a chord such
                // as Ctrl+V never leaves a stray letter in the draft.
                if (ctrlHeld) break;   // a chord is a command, never a character: drop the whole pass
                if (key.wasPressedThisFrame && _chatDraft.Length < _typingMax)
                {
                    if (_textEventMode)
                    {
                        // In event mode the key map types nothing; only three presses with no
                        // character behind them fall back to it.
                        if (eventText != null || _textEventSeen || _imeSeen) continue;
                        // _textEventMissed counts only presses made while no character came
                        // through; it is reset whenever the text path delivers, so the fallback
                        // needs three misses with no delivery in between.
                        if (++_textEventMissed < 3) continue;
                        // The third press that trips the fallback is itself inserted below, so one
                        // character survives while the first two are lost.
                        _textEventMode = false;
                        Log.LogWarning("CHATKB: no character behind three key presses — falling back to the UK key map");
                    }
                    // Each key press adds exactly one character, picked by Shift alone; the caret
                    // moves past it.
                    _chatDraft = _chatDraft.Insert(_chatCursor, (shiftHeld ? shiftedCh : ch).ToString());
                    _chatCursor++;
                    render = true;
                    if (!_chatKeyLogged)
                    {
                        _chatKeyLogged = true;
                        Log.LogInfo("CHATKB: first keystroke captured — direct polling works");
                    }
                }
            }

            if (render) UpdateChatDraftDisplay();
        }
        catch (Exception ex)
        {
            Log.LogWarning($"CHATKB step error: {ex.Message} — releasing the keyboard");
            // Any error in a step ends typing, so the game's keyboard is never left blocked by a
            // failing frame.
            StopChatTyping();
        }
    }

    /// <summary>The input gate: sets FM's InputManager exclusive-input flag and installs (or
    /// removes) a blocker key, so FM's shortcuts stay quiet while typing. Each engine call is
    /// guarded on its own, so one failing still leaves the other in place.</summary>
    private static void BlockFmInput(bool on)
    {
        InputManager im = null;
        try
        {
            im = ManualSingleton<InputManager>.Instance;
            // Without an InputManager there is nothing to gate; the flag stays false, which
            // StartChatTyping reports in its log line.
            if (im == null) { if (on) Log.LogWarning("CHATKB: InputManager.Instance is null — FM shortcuts NOT gated"); _chatInputBlocked = false; return; }
            if (on)
            {
                try { im.IsExclusiveInputActive = true; } catch (Exception ex) { Log.LogWarning($"CHATKB: set IsExclusiveInputActive failed: {ex.Message}"); }
                // The blocker key is created once and reused, so UnblockInput on release removes
                // the same key that BlockInput installed.
                try { _chatBlockKey ??= new InputRequestKey(_panel, "fmdof-chat"); im.BlockInput(_chatBlockKey); } catch (Exception ex) { Log.LogWarning($"CHATKB: BlockInput failed: {ex.Message}"); }
                // The flag is set even if one of the two calls above failed; each of them logs its
                // own failure.
                _chatInputBlocked = true;
                try { Log.LogInfo($"CHATKB: FM input gate ON (InputBlocked={InputBlockedNow(im)}, exclusive={im.IsExclusiveInputActive})"); } catch { }
            }
            else
            {
                // Release failures are swallowed, so StopChatTyping always goes on to restore the
                // field.
                // Each release step is attempted separately, so one failing call does not skip the
                // other.
                try { im.IsExclusiveInputActive = false; } catch { }
                try { if (_chatBlockKey != null) im.UnblockInput(_chatBlockKey); } catch { }
                _chatInputBlocked = false;
                try { Log.LogInfo($"CHATKB: FM input gate OFF (InputBlocked={InputBlockedNow(im)})"); } catch { }
            }
        }
        catch (Exception ex)
        {
            _chatInputBlocked = false;
            Log.LogWarning($"CHATKB: input gate {(on ? "on" : "off")} failed: {ex.Message}");
        }
    }

    /// <summary>Swap the border of whatever chat field is currently taking keys
    /// (the <see cref="_typingLabel"/> when set, else the chat box) between a
    /// dim "typing-mode armed" hint and the invisible rest state. Visual cue only.</summary>
    private static void SetChatFieldBorder(bool typing)
    {
        try
        {
            // The editor field taking keys wins over the ask box; with neither present nothing
            // is styled.
            var target = _typingLabel ?? _chatInput;
            if (target == null) return;
            // The rest state is a fully transparent colour together with zero width, so an idle
            // field shows no border.
            var c = typing ? COL_DIM : new Color(0f, 0f, 0f, 0f);
            var sc = new StyleColor(c);
            target.style.borderTopColor = sc;
            target.style.borderBottomColor = sc;
            target.style.borderLeftColor = sc;
            target.style.borderRightColor = sc;
            // The 2-unit width applies only while typing.
            var w = new StyleFloat(typing ? 2f : 0f);
            target.style.borderTopWidth = w;
            target.style.borderBottomWidth = w;
            target.style.borderLeftWidth = w;
            target.style.borderRightWidth = w;
        }
        catch { }
    }
}
