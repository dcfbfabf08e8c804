using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using System.Collections.Concurrent;
using System.IO;
using TorveRex.Core;
using SI.Bindable;
using SI.Core;
using SI.Input;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Object = UnityEngine.Object;

namespace FMDofProbe
{
    public partial class Plugin : BasePlugin
    {
        // One typing-mode tick: idle timeout, Escape, the panel key, mouse clicks (Ask button / tabs),
        // Enter (send or commit), editing keys, paste, then characters from the text event or the key map.
        private static void ChatTypingStep(Keyboard kb)
        {
            try
            {
                // The idle check runs before the frame guard and null check, so the keyboard is
                // released even when no keyboard device is present.
                if (Environment.TickCount64 - _chatTypingLastKeyMs > CHAT_TYPING_IDLE_MS)
                {
                    Log.LogInfo("CHATKB: typing-mode idle timeout (2 min since the last key) — releasing the keyboard back to FM");
                    StopChatTyping();
                    return;
                }
                if (kb == null) return;

                // frame mutex: only the first caller in a frame handles keys
                int frame = Time.frameCount;
                // Several callers may run this step in one frame; without the guard each keystroke
                // would be applied once per caller.
                if (frame == _chatLastKeyFrame) return;
                _chatLastKeyFrame = frame;

                // Any held key, not just a new press, keeps typing mode alive.
                if (kb.anyKey.isPressed) _chatTypingLastKeyMs = Environment.TickCount64;

                if (kb.escapeKey.wasPressedThisFrame)
                {
                    StopChatTyping();
                    return;
                }

                KeyControl panelKey = PanelKeyControl(kb);
                if (panelKey != null && panelKey.wasPressedThisFrame)
                {
                    // The commit callback and draft are captured before StopChatTyping, which may
                    // clear them; the commit runs after the gate is released so a throwing
                    // callback cannot leave FM input blocked.
                    Action<string> commit = _typingCommit;
                    string text = _chatDraft;
                    StopChatTyping();
                    if (commit != null)
                    {
                        try { commit(text); }
                        catch (Exception ex) { Log.LogWarning($"SETUP: commit error: {ex.Message}"); }
                    }
                    Log.LogInfo("CHATKB: panel key while typing — typing mode off, panel toggled");
                    TogglePanel();
                    return;
                }

                Mouse mouse = Mouse.current;
                if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame))
                {
                    // Ask only sends for the plain ask box (no commit callback) and only on a left
                    // click; a right click or an editor field falls through to commit and tab
                    // handling.
                    if (_typingCommit == null && AskButtonClicked())
                    {
                        Log.LogInfo("CHAT: Ask clicked while typing — sending");
                        SendChatQuestion();
                        return;
                    }
                    Action<string> commit = _typingCommit;
                    string text = _chatDraft;
                    // The tab is read before StopChatTyping rebuilds or hides anything, so the
                    // hit-test sees the layout the user clicked on.
                    string tab = TabUnderMouse();
                    StopChatTyping();
                    if (commit != null)
                    {
                        try { commit(text); }
                        catch (Exception ex) { Log.LogWarning($"SETUP: commit error: {ex.Message}"); }
                    }
                    // Switching tab resets the saved scroll so the new tab does not open at the
                    // old tab's offset.
                    if (tab != null && tab != _activeTab)
                    {
                        _activeTab = tab;
                        _panelScrollKeep = Vector2.zero;
                        _panelScrollRestoreTicks = 0;
                        Log.LogInfo($"CHATKB: tab {tab} clicked while typing — switched");
                    }
                    // The body is rebuilt even with no tab change, so the field leaves its typing
                    // look.
                    RebuildPanelBody();
                    return;
                }

                bool enter = kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame;
                bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;

                // Shift+Enter in an editor field (not the ask box) inserts a line break
                if (enter && _typingCommit != null && shift)
                {
                    if (_chatDraft.Length < _typingMax)
                    {
                        if (_chatCursor > _chatDraft.Length) _chatCursor = _chatDraft.Length;
                        _chatDraft = _chatDraft.Insert(_chatCursor, "\n");
                        _chatCursor++;
                        UpdateChatDraftDisplay();
                    }
                    return;
                }

                if (enter)
                {
                    Action<string> commit = _typingCommit;
                    string text = _chatDraft;
                    StopChatTyping();
                    if (commit != null)
                    {
                        try { commit(text); }
                        catch (Exception ex) { Log.LogWarning($"SETUP: commit error: {ex.Message}"); }
                    }
                    else
                    {
                        SendChatQuestion();
                    }
                    return;
                }

                bool changed = false;
                // The cursor is clamped first because the draft may have been shortened elsewhere
                // since the last tick; Remove and Insert would throw on an index past the end.
                if (_chatCursor > _chatDraft.Length) _chatCursor = _chatDraft.Length;

                // Each editing key uses its own held flag, so holding two keys auto-repeats both
                // independently.
                if (RepeatFire(kb.backspaceKey.isPressed, ref _chatBsHeld) && _chatCursor > 0)
                {
                    _chatDraft = _chatDraft.Remove(_chatCursor - 1, 1);
                    _chatCursor--;
                    changed = true;
                }
                if (RepeatFire(kb.deleteKey.isPressed, ref _chatDelHeld) && _chatCursor < _chatDraft.Length)
                {
                    _chatDraft = _chatDraft.Remove(_chatCursor, 1);
                    changed = true;
                }
                if (RepeatFire(kb.leftArrowKey.isPressed, ref _chatLeftHeld) && _chatCursor > 0)
                {
                    _chatCursor--;
                    changed = true;
                }
                if (RepeatFire(kb.rightArrowKey.isPressed, ref _chatRightHeld) && _chatCursor < _chatDraft.Length)
                {
                    _chatCursor++;
                    changed = true;
                }
                if (kb.homeKey.wasPressedThisFrame)
                {
                    _chatCursor = 0;
                    changed = true;
                }
                if (kb.endKey.wasPressedThisFrame)
                {
                    _chatCursor = _chatDraft.Length;
                    changed = true;
                }

                // Command keys count as Ctrl so paste works on macOS; while any modifier is down
                // no typed characters are inserted, which keeps Ctrl+V from adding a 'v'.
                bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed
                    || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;

                if (ctrl && kb.vKey.wasPressedThisFrame)
                {
                    string paste = null;
                    try { paste = GUIUtility.systemCopyBuffer; } catch { }
                    if (!string.IsNullOrEmpty(paste))
                    {
                        // Line breaks become spaces so a pasted block stays on one line; the paste
                        // is cut to the remaining room, e.g. max 500 with 490 used keeps the first
                        // 10 characters.
                        paste = paste.Replace("\r", " ").Replace("\n", " ").Trim();
                        int room = _typingMax - _chatDraft.Length;
                        if (room > 0)
                        {
                            if (paste.Length > room) paste = paste.Substring(0, room);
                            _chatDraft = _chatDraft.Insert(_chatCursor, paste);
                            _chatCursor += paste.Length;
                            changed = true;
                            Log.LogInfo($"CHATKB: pasted {paste.Length} chars");
                        }
                    }
                }

                // characters delivered by the host text event (filled on another thread)
                string pending = null;
                // The text event fills _pendingText on another thread, so reading and clearing
                // must share the lock or characters could be lost between ToString and Clear.
                lock (_pendingLock)
                {
                    if (_pendingText.Length > 0)
                    {
                        pending = _pendingText.ToString();
                        _pendingText.Clear();
                    }
                }

                // The first batch from the text event after the key map has been typing is
                // dropped, because those same keys were already inserted by the key map this
                // frame; from then on the text event is the only character source.
                if (pending != null && !ctrl && !_textEventMode)
                {
                    _textEventMode = true;
                    _textEventSeen = true;
                    _textEventMissed = 0;
                    pending = null;
                    Log.LogInfo("CHATKB: the text event delivers after the fallback — the key map stands down");
                }

                // Pending text is dropped while a modifier is held and is also dropped, not
                // queued, when the draft is full.
                if (pending != null && !ctrl)
                {
                    _textEventSeen = true;
                    _textEventMissed = 0;
                    int room = _typingMax - _chatDraft.Length;
                    if (room > 0)
                    {
                        if (pending.Length > room) pending = pending.Substring(0, room);
                        _chatDraft = _chatDraft.Insert(_chatCursor, pending);
                        _chatCursor += pending.Length;
                        changed = true;
                    }
                    if (!_chatKeyLogged)
                    {
                        _chatKeyLogged = true;
                        Log.LogInfo("CHATKB: first character captured — the text event works");
                    }
                }

                foreach (var (key, plain, shifted) in ChatKeyMap(kb))
                {
                    // With Ctrl held none of the mapped keys insert, matching the text-event rule
                    // above.
                    if (ctrl) break;
                    if (!key.wasPressedThisFrame || _chatDraft.Length >= _typingMax) continue;
                    if (_textEventMode)
                    {
                        // In text-event mode a key press is skipped if the event delivered
                        // anything this frame or has ever delivered; only three consecutive
                        // presses with no event character switch back to the key map.
                        if (pending != null || _textEventSeen) continue;
                        // The third press that trips the fallback is itself inserted below, so one
                        // character survives while the first two are lost.
                        if (++_textEventMissed < 3) continue;
                        _textEventMode = false;
                        Log.LogWarning("CHATKB: no character behind three key presses — falling back to the UK key map");
                    }
                    _chatDraft = _chatDraft.Insert(_chatCursor, (shift ? shifted : plain).ToString());
                    _chatCursor++;
                    changed = true;
                    if (!_chatKeyLogged)
                    {
                        _chatKeyLogged = true;
                        Log.LogInfo("CHATKB: first keystroke captured — direct polling works");
                    }
                }

                if (changed) UpdateChatDraftDisplay();
            }
            catch (Exception ex)
            {
                // Any failure ends typing mode so FM's shortcuts are never left blocked by a
                // broken step.
                Log.LogWarning($"CHATKB step error: {ex.Message} — releasing the keyboard");
                StopChatTyping();
            }
        }

        // Gates FM's own shortcuts while typing: exclusive input plus an input block keyed to the panel.
        private static void BlockFmInput(bool on)
        {
            try
            {
                InputManager manager = ManualSingleton<InputManager>.Instance;
                if (manager == null)
                {
                    if (on) Log.LogWarning("CHATKB: InputManager.Instance is null — FM shortcuts NOT gated");
                    // With no InputManager the flag stays false, so a later release does not try
                    // to unblock.
                    _chatInputBlocked = false;
                    return;
                }
                if (on)
                {
                    try { manager.IsExclusiveInputActive = true; }
                    catch (Exception ex) { Log.LogWarning($"CHATKB: set IsExclusiveInputActive failed: {ex.Message}"); }
                    try
                    {
                        // The block key is created once and reused so UnblockInput receives the
                        // same key that BlockInput was given.
                        if (_chatBlockKey is null) _chatBlockKey = new InputRequestKey(_panel, "fmdof-chat");
                        manager.BlockInput(_chatBlockKey);
                    }
                    catch (Exception ex) { Log.LogWarning($"CHATKB: BlockInput failed: {ex.Message}"); }
                    // The flag is set even if either call above threw, so the release path always
                    // runs.
                    _chatInputBlocked = true;
                    try { Log.LogInfo($"CHATKB: FM input gate ON (InputBlocked={manager.InputBlocked}, exclusive={manager.IsExclusiveInputActive})"); }
                    catch { }
                    return;
                }
                // Each release step is attempted separately, so one failing call does not skip the
                // other.
                try { manager.IsExclusiveInputActive = false; } catch { }
                try
                {
                    if (!(_chatBlockKey is null)) manager.UnblockInput(_chatBlockKey);
                }
                catch { }
                _chatInputBlocked = false;
                try { Log.LogInfo($"CHATKB: FM input gate OFF (InputBlocked={manager.InputBlocked})"); }
                catch { }
            }
            catch (Exception ex)
            {
                _chatInputBlocked = false;
                Log.LogWarning($"CHATKB: input gate {(on ? "on" : "off")} failed: {ex.Message}");
            }
        }

        // Gold 2px border on the box taking keys while typing; none otherwise.
        private static void SetChatFieldBorder(bool typing)
        {
            try
            {
                // The editor field taking keys wins over the ask box; with neither present nothing
                // is styled.
                Label target = _typingLabel ?? _chatInput;
                if (target == null) return;
                // A fully transparent colour and zero width remove the border instead of falling
                // back to a stylesheet value.
                Color colour = typing ? COL_INTERACT : new Color(0f, 0f, 0f, 0f);
                StyleColor borderColour = new StyleColor(colour);
                target.style.borderTopColor = borderColour;
                target.style.borderBottomColor = borderColour;
                target.style.borderLeftColor = borderColour;
                target.style.borderRightColor = borderColour;
                StyleFloat borderWidth = new StyleFloat(typing ? 2f : 0f);
                target.style.borderTopWidth = borderWidth;
                target.style.borderBottomWidth = borderWidth;
                target.style.borderLeftWidth = borderWidth;
                target.style.borderRightWidth = borderWidth;
            }
            catch { }
        }

        // UK layout: key, plain character, shifted character. Rebuilt only when the keyboard device changes.
        private static ValueTuple<KeyControl, char, char>[] ChatKeyMap(Keyboard kb)
        {
            // The cache is tied to the device instance; a reconnected or different keyboard gets a
            // fresh map because KeyControls belong to one device.
            if (_chatKeyMap != null && _chatKeyMapKb == kb) return _chatKeyMap;
            _chatKeyMapKb = kb;
            _chatKeyMap = new ValueTuple<KeyControl, char, char>[]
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
                (kb.numpadPlusKey, '+', '+')
            };
            return _chatKeyMap;
        }

        private static bool AskButtonClicked()
        {
            try
            {
                Mouse mouse = Mouse.current;
                if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return false;
                return MouseOver(_chatAskBtn);
            }
            catch { return false; }
        }

        // Hit-test in panel space; falls back to a flipped-Y screen position if the conversion throws.
        private static bool MouseOver(VisualElement el)
        {
            try
            {
                Mouse mouse = Mouse.current;
                if (mouse == null || el == null || el.panel == null) return false;
                Vector2 screenPos = mouse.position.ReadValue();
                Vector2 panelPos;
                try { panelPos = RuntimePanelUtils.ScreenToPanel(el.panel, screenPos); }
                catch { panelPos = new Vector2(screenPos.x, Screen.height - screenPos.y); }
                return el.worldBound.Contains(panelPos);
            }
            catch { return false; }
        }

        private static string TabUnderMouse()
        {
            foreach (var (tab, label) in _panelTabLabels)
                if (MouseOver(label)) return tab;
            return null;
        }

        // The question is appended to question.txt in the mod folder.
        private static void SendChatQuestion()
        {
            try
            {
                if (_chatTyping) StopChatTyping();
                // Only trimmed text is sent; an empty or whitespace draft is kept and nothing is
                // written.
                string question = _chatDraft?.Trim();
                if (string.IsNullOrEmpty(question))
                {
                    Log.LogInfo("CHAT: empty question — click the box and type (or edit question.txt by hand)");
                    return;
                }
                string path = Path.Combine(ModDir, "question.txt");
                // Questions after the first are separated by a blank line so several unread
                // questions stay apart in the file.
                if (File.Exists(path)) File.AppendAllText(path, "\n\n" + question);
                else File.WriteAllText(path, question);
                // The draft is cleared only after the write succeeds; if the file write throws,
                // the text is kept for another try.
                _chatDraft = "";
                _chatCursor = 0;
                UpdateChatDraftDisplay();
                _chatAwaitingAnswer = true;
                Log.LogInfo($"CHAT: question sent ({question.Length} chars) → question.txt");
                RebuildPanelBody();
                ChatScrollToEnd();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"CHAT send failed: {ex.Message}");
            }
        }
    } // class Plugin
}
