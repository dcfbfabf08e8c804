using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using TorveRex;
using SI.Bindable;
using SI.Input;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem.Controls;
using System.Text.Json;
using UnityEngine.InputSystem;

namespace FMDofProbe
{
    [BepInPlugin("com.fmdof.probe", "The Director", "0.68.2")]
    [BepInDependency("app.torverex.core")]
    public partial class Plugin : BasePlugin
    {
        /// <summary>
        /// This text also appears as the pill's label.
        /// </summary>
        internal const string PersonRole = "Director of Football";
        /// <summary>
        /// This is the name passed to Core.PanelOpening when this panel opens.
        /// </summary>
        internal const string ModName = "director";
        internal const string ModFolder = "FMDofProbe";
        internal const string PanelFile = "panel.json";   // the DoF's own section overrides (merge wins)
        internal const int PillOrder = 0;
        internal const string DefaultPanelKey = "f7";      // override via panel_key.txt
        const string PANEL_DEFAULT_KEY = "f7";
        const int PANEL_POLL_TICKS = 60;
        const double CHAT_POLL_SECONDS = 2.0;   // answer.json watch (chat thread)

        static System.Threading.Thread _chatThread;     // ChatPollThread's slot
        static bool _chatOffLogged;                     // log the chat watch going off, once

        internal static BepInEx.Logging.ManualLogSource Log;
        static VisualElement _panel;
        static VisualElement _panelBody;
        static bool _panelVisible;

        // Minimise-to-pill lifecycle.
        static bool _panelMinimised;     // panel hidden, pill showing
        static VisualElement _pill;
        static int _panelReattaches;     // screen navigation detaches the panel — we re-add it
        static string _panelJsonPath;    // DoF's optional section overrides
        static DateTime _panelJsonMtime;
        const int PANEL_TOGGLE_DEBOUNCE_TICKS = 30;

        // Panel key is rebindable via panel_key.txt (one key name, e.g. "f6" or "f12").
        static string _panelKeyName = DefaultPanelKey;
        const int PANEL_KEY_RECHECK_TICKS = 600;   // re-read the binding ~every 10s

        static VisualElement _panelBodyWrap;
        static Label _panelHeader;
        static VisualElement _panelHeadRow;
        static string _panelBadgePath;
        static string _dofPicPath;
        static string _panelClub;
        static string _dofName;
        static string _dofRole;
        static string _panelBrief;

        static VisualElement _chatDock;            // persistent bottom dock: transcript + draft + send
        static VisualElement _panelTabsBand;       // panel-level tab strip: one row above every tab
        static List<PanelSection> _lastSections;   // last parsed sections
        const string CHAT_SECTION = "Ask the DoF"; // a special section: live model chat, not guide text
        static Label _chatInput;                   // draft display (typing/paste listener attaches to the panel)
        static string _answerJsonPath;             // the chat thread's answer file — polled by the panel
        static DateTime _answerJsonMtime;
        static bool _chatAwaitingAnswer;           // a question is waiting for its answer
        static bool _chatKeyLogged;                // one-shot keyboard-state diagnostic

        const string SETUP_TAB = "Setup";
        static Vector2 _panelScrollKeep;
        static int _panelScrollRestoreTicks;
        const string OFF_TABLE = "Off the table";
        static bool _offTableFoldInit;
        static VisualElement _tooltip;
        const int MAX_TEXTURES = 200;
        static int _texWarnings;
        static bool _renderDropRows;
        static bool _renderRestoreRows;
        static bool _fontAdopted;
        static int _fontAdoptAttempts;
        const int FONT_ADOPT_MAX_ATTEMPTS = 120;
        static string _panelScreensRead;
        static DateTime _panelParsedMtime;
        static List<PanelSection> _panelParsed;
        static string _panelParsedSubtitle;
        static StyleBackground _managerFace;
        static bool _managerFaceSet;
        static bool _managerFaceLogged;
        static string[] _knownNames;
        static Dictionary<string, string> _knownSurnames;
        static List<PanelSection> _knownFrom;

        /// <summary>
        /// 120000 ms is two minutes.
        /// </summary>
        const long CHAT_TYPING_IDLE_MS = 120000L;
        const int CHAT_MAX_DRAFT = 300;
        static bool _chatTyping;
        static long _chatTypingLastKeyMs;
        static InputRequestKey _chatBlockKey;
        static bool _chatInputBlocked;
        static (KeyControl, char, char)[] _chatKeyMap;
        static Keyboard _chatKeyMapKb;
        static Keyboard _textEventKb;
        static int _textEventGen;
        static bool _textEventMode;
        static bool _textEventSeen;
        static int _textEventMissed;
        static int _chatCursor;
        static int _chatBsHeld;
        static int _chatDelHeld;
        static int _chatLeftHeld;
        static int _chatRightHeld;
        static Label _typingLabel;
        static Action<string> _typingCommit;
        static Action _typingCancel;
        static string _typingFieldId;
        static string _chatDraftStash;
        const int FIELD_MAX_DRAFT = 1200;
        static Label _chatAskBtn;

        static string _chatParsedPath;
        static DateTime _chatParsedMtime;
        static List<(string role, string text, string agent)> _chatParsed;   // role, text, responding agent alias
        static bool _chatParsedPending;
        const int ChatShown = 40;
        static bool _chatShowAll;
        static bool _chatArchiveArmed;
        internal static string _handoverFrom;
        internal static string _handoverTo;
        static DateTime _chatYmlMtime;
        static string _chatYmlProvider;
        static string _chatRouteNudge;

        static JsonElement? _panelConfig;
        static string _setupJsonPath;
        static DateTime _setupJsonMtime;
        static string _setupNotice;
        static string _setupResetArmed;
        static string _setupTemplateArmed;
        static bool _setupShowAllProfiles;
        static List<Pipeline.Templates.Entry> _setupTemplates;
        static DateTime _setupTemplatesRead;
        static bool _probeHoverLogged;
        static volatile bool _hostedDirty;
        static volatile bool _hostedChecking;
        static Pipeline.Hosted.Quota _hostedLast;
        static string _hostedLastCode;
        static DateTime _hostedCheckedAt;
        static string _routeChoice;
        static bool _setupNoticeRoute;
        static string _apiKeyError;
        static string _openAiBase;
        static string _openAiModel;
        static string _openAiKey;
        static string _openAiError;
        static string _setupLastJson;
        static DateTime _setupLastWrite;
        static bool _setupNoticeClearOnReload;

        static List<PitchSpot> _pitchOurs;
        static List<PitchSpot> _pitchTheirs;
        static List<(string, string, string)> _pitchDuels;
        static List<string> _pitchLines;
        static string _pitchTitle;
        static string _pitchSub;
        const float PITCH_H = 540f;

        static void CheckPanelHotkey(Keyboard kb)
        {
            try
            {
                // With no keyboard present, there is nothing to check.
                if (kb == null) return;
                var key = PanelKeyControl(kb);
                // wasPressedThisFrame fires only on the press itself, so holding the key does not
                // repeat the toggle.
                if (key == null || !key.wasPressedThisFrame) return;
                // A second press within 30 ticks of the last toggle is ignored, so one press can't
                // flip the panel twice.
                if (Core._tick - _panelLastToggleTick < PANEL_TOGGLE_DEBOUNCE_TICKS) return;
                _panelLastToggleTick = Core._tick;
                TogglePanel();
            }
            catch (Exception ex) { Log.LogWarning($"PANEL hotkey error: {ex.Message}"); }
        }

        // The panel key defaults to F7, but any supported F-key can be bound by writing
        // its name into panel_key.txt in the mod folder — a bad or absent file just leaves
        // the default. Re-reads on a slow tick so editing the file takes effect without
        // a restart.
        static KeyControl PanelKeyControl(Keyboard kb)
        {
            if (Core._tick - _panelKeyCheckedTick >= PANEL_KEY_RECHECK_TICKS)
            {
                _panelKeyCheckedTick = Core._tick;
                string want = DefaultPanelKey;
                try
                {
                    var f = Path.Combine(ModDir, "panel_key.txt");
                    if (File.Exists(f))
                    {
                        // Trimming and lowercasing let "F6" or "f6\n" match the switch cases in
                        // KeyFor. An empty or whitespace-only file keeps the default.
                        string t = File.ReadAllText(f).Trim().ToLowerInvariant();
                        if (t.Length > 0) want = t;
                    }
                }
                catch { /* unreadable -> default */ }
                // The key is logged only when the binding actually changes, so an unchanged file
                // stays quiet on each recheck.
                if (want != _panelKeyName)
                {
                    _panelKeyName = want;
                    Log.LogInfo($"PANEL: toggle key = {_panelKeyName.ToUpperInvariant()} (panel_key.txt overrides, f1..f12)");
                }
            }
            // _panelKeyName keeps whatever text the file held. A name KeyFor cannot map is looked
            // up again on every call and falls back to the default key each time.
            return KeyFor(kb, _panelKeyName) ?? KeyFor(kb, DefaultPanelKey);
        }

        // Map a panel-key name to its InputSystem key control.
        static KeyControl KeyFor(Keyboard kb, string name)
        {
            // Only the names listed here map to a key. Any other text, including an unlisted
            // F-key, gives null.
            switch (name)
            {
                case "f1":  return kb.f1Key;
                case "f2":  return kb.f2Key;
                case "f3":  return kb.f3Key;
                case "f4":  return kb.f4Key;
                case "f5":  return kb.f5Key;
                case "f6":  return kb.f6Key;
                case "f7":  return kb.f7Key;
                case "f8":  return kb.f8Key;
                case "f9":  return kb.f9Key;
                case "f12": return kb.f12Key;
                default:    return null;   // unsupported -> caller falls back to default
            }
        }

        // The screen-dim behind the panel: one full-screen flat bar of near-black,
        // added under the panel whenever it is shown. It ignores picking.
        static VisualElement _backdrop;

        static VisualElement GetBackdrop()
        {
            // The backdrop is built once and cached. If a build fails, it returns null and callers
            // show the panel without a dim; the next call tries again.
            if (_backdrop != null) return _backdrop;
            try
            {
                // Ignoring picking lets clicks on the dimmed area reach whatever lies beneath
                // instead of being swallowed.
                var bd = new VisualElement { name = "fmdof-backdrop", pickingMode = PickingMode.Ignore };
                var s = bd.style;
                s.position = new StyleEnum<Position>(Position.Absolute);
                // Zero insets on an absolutely positioned element stretch it over the whole
                // parent.
                var zero = new StyleLength(0f);
                s.top = zero; s.left = zero; s.right = zero; s.bottom = zero;
                s.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.66f));
                _backdrop = bd;
            }
            catch (Exception ex) { Log.LogWarning($"PANEL: backdrop build failed: {ex.Message}"); }
            return _backdrop;
        }

        static void TogglePanel()
        {
            // Every branch ends chat typing first, whichever way the panel goes.
            if (_chatTyping) StopChatTyping();
            // A press while minimised hides everything, pill included. It does not bring the panel
            // back; only a click on the pill restores it.
            if (_panelMinimised)
            {
                try { _pill?.RemoveFromHierarchy(); } catch { }
                _panelMinimised = false;
                _panelVisible = false;
                Log.LogInfo("PANEL: hidden from the pill (F7)");
                return;
            }
            if (_panelVisible)
            {
                // The panel is only detached, never discarded, so the next show reuses it without
                // a rebuild.
                try { _panel?.RemoveFromHierarchy(); } catch { }
                try { _backdrop?.RemoveFromHierarchy(); } catch { }
                _panelVisible = false;
                Log.LogInfo("PANEL: hidden (F8)");
                return;
            }

            var parent = Core.FindMainRoot();
            if (parent == null)
            {
                Log.LogWarning("PANEL: no PanelManager-container root found — is a save loaded?");
                return;
            }

            // The panel is built lazily on first show. A failed build aborts this show, and the
            // next press tries again.
            if (_panel == null) if (!BuildPanel()) return;

            // Single panel guard — demote any other live panel first.
            Core.PanelOpening(ModName);
            try { Core._runner?.RequestCommit("panel", false); } catch { }
            try
            {
                var backdrop = GetBackdrop();
                // The backdrop is added before the panel, so the panel sits later in child order
                // and draws above it.
                if (backdrop != null) parent.Add(backdrop);
                parent.Add(_panel);
                _panelVisible = true;
                AdoptFmFont(parent);
                Log.LogInfo($"PANEL: attached to '{parent.name}' ({parent.childCount} children)");
            }
            catch (Exception ex) { Log.LogError($"PANEL: attach failed: {ex.Message}"); }
        }

        internal static void MinimisePanel()
        {
            // This only acts on a visible, built panel; otherwise it does nothing.
            if (!_panelVisible || _panel == null) return;
            if (_chatTyping) StopChatTyping();
            // The tooltip is hidden so it does not stay on screen after the panel is removed.
            try { HideTooltip(); } catch { }
            try { _panel.RemoveFromHierarchy(); } catch { }
            try { _backdrop?.RemoveFromHierarchy(); } catch { }
            _panelVisible = false;
            _panelMinimised = true;
            // The pill is shown right away rather than waiting for the next poll.
            PillPoll();
            Log.LogInfo("PANEL: minimised to the pill");
        }

        static void RestorePanel()
        {
            var parent = Core.FindMainRoot();
            // With no root or no panel, the state drops to hidden, with both flags false.
            if (parent == null || _panel == null) { _panelMinimised = false; return; }
            try { _pill?.RemoveFromHierarchy(); } catch { }
            _panelMinimised = false;
            Core.PanelOpening(ModName);
            try
            {
                var backdrop = GetBackdrop();
                if (backdrop != null) parent.Add(backdrop);
                parent.Add(_panel);
                _panelVisible = true;
                Log.LogInfo("PANEL: restored from the pill");
            }
            catch (Exception ex) { Log.LogError($"PANEL: restore failed: {ex.Message}"); }
        }

        // While minimised: keep the pill built and handed to the shared pill tray.
        static void PillPoll()
        {
            try
            {
                ReadPanelPos(log: false);
                var pill = GetPill();
                if (pill == null) return;
                // This is called on every poll while minimised. GetPill returns the cached
                // element, so the tray receives the same pill each time.
                Core.ShowPill(pill, PillOrder);
            }
            catch (Exception ex) { Log.LogWarning($"PANEL: pill poll failed: {ex.Message}"); }
        }

        // The minimised pill: club badge (when it loads) plus the role, in the brand
        // colour, lighter on hover; a click restores the panel. Built once.
        static VisualElement GetPill()
        {
            // The pill is built once. If a build fails, _pill stays null and the next poll
            // retries.
            if (_pill != null) return _pill;
            try
            {
                var pill = new VisualElement { name = "torverex-pill-director" };
                var s = pill.style;
                s.marginLeft = new StyleLength(8f);
                s.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
                s.alignItems = new StyleEnum<Align>(Align.Center);
                // The alpha is forced to 1, so the pill is opaque whatever COL_BRAND's alpha is.
                var baseCol = new Color(COL_BRAND.r, COL_BRAND.g, COL_BRAND.b, 1f);
                s.backgroundColor = new StyleColor(baseCol);
                var edge = new StyleColor(new Color(1f, 1f, 1f, 0.35f));
                s.borderTopColor = edge; s.borderBottomColor = edge; s.borderLeftColor = edge; s.borderRightColor = edge;
                var edgeWidth = new StyleFloat(1f);
                s.borderTopWidth = edgeWidth; s.borderBottomWidth = edgeWidth; s.borderLeftWidth = edgeWidth; s.borderRightWidth = edgeWidth;
                s.paddingTop = new StyleLength(4f);
                s.paddingBottom = new StyleLength(4f);
                s.paddingLeft = new StyleLength(6f);
                s.paddingRight = new StyleLength(10f);
                Rounded(s, 13f);
                // Because the pill is built once, a badge that fails to load at this moment stays
                // absent for the pill's lifetime.
                if (LoadTexture(_panelBadgePath) != null)
                    pill.Add(Avatar(_panelBadgePath, _panelClub, 18f, false));

                var text = new Label { name = "fmdof-pill-text" };
                text.text = PersonRole;
                text.style.color = new StyleColor(Color.white);
                text.style.fontSize = new StyleLength(12f);
                text.style.marginLeft = new StyleLength(6f);
                text.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
                var none = new StyleLength(0f);
                text.style.marginTop = none; text.style.marginBottom = none;
                text.style.paddingTop = none; text.style.paddingBottom = none;
                text.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
                pill.Add(text);

                var normal = new StyleColor(baseCol);
                // The hover shade lightens the brand colour by 0.08 red and 0.12 green and blue,
                // capped at 1. For example, (0.10, 0.30, 0.50) becomes (0.18, 0.42, 0.62).
                var lit = new StyleColor(new Color(Math.Min(1f, COL_BRAND.r + 0.08f), Math.Min(1f, COL_BRAND.g + 0.12f), Math.Min(1f, COL_BRAND.b + 0.12f), 1f));
                OnHover(pill, () => pill.style.backgroundColor = lit, () => pill.style.backgroundColor = normal);
                OnRowClick(pill, RestorePanel);
                _pill = pill;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"PANEL: pill build failed: {ex.Message}");
                _pill = null;
            }
            return _pill;
        }

        // Hand the pill tray the latest right/bottom/top.
        static void ApplyPillGeometry()
        {
            Core.SetPillTrayPlace(_pillRight, _pillBottom, _pillTop);
        }

        // Heartbeat: re-attach after a detach, keep the panel topmost, and reload
        // panel.json, the Setup files and the chat answer when they change.
        static void PanelPoll()
        {
            // While minimised, only the pill is maintained; none of the reloads below run.
            if (_panelMinimised) { PillPoll(); return; }
            if (!_panelVisible || _panel == null) return;
            try
            {
                ReadPanelPos(log: false);
                // Font adoption is retried on every poll until it succeeds.
                if (!_fontAdopted) { var r0 = Core.FindMainRoot(); if (r0 != null) AdoptFmFont(r0); }
                // A null panel property means the element is no longer attached to any UI panel.
                if (_panel.panel == null)
                {
                    // Navigation rebuilds the screen and drops our panel — re-add it so it
                    // really lives on the current page.
                    var root = Core.FindMainRoot();
                    if (root == null) return;
                    var backdrop = GetBackdrop();
                    // The backdrop is detached and re-added before the panel, so it lands directly
                    // beneath the panel, not wherever it was left.
                    if (backdrop != null) { try { backdrop.RemoveFromHierarchy(); } catch { } root.Add(backdrop); }
                    root.Add(_panel);
                    _panelReattaches++;
                    // This throttles the log: the first 20 reattaches are logged, then only every
                    // 50th (50, 100, 150 and so on).
                    if (_panelReattaches <= 20 || _panelReattaches % 50 == 0)
                        Log.LogInfo($"PANEL: reattached after detach #{_panelReattaches} (screen navigation)");
                }
                else
                {
                    // Other widgets can attach on top of us — keep the panel topmost so
                    // the tabs stay clickable.
                    var par = _panel.parent;
                    // The panel is reordered only when it is not already the last child.
                    if (par != null && par.IndexOf(_panel) != par.childCount - 1)
                    {
                        // The backdrop goes to the front first and the panel second. The final
                        // order is backdrop, then panel on top.
                        try { _backdrop?.BringToFront(); } catch { }   // backdrop under panel
                        _panel.BringToFront();
                    }
                }
                // The path is resolved once and then reused.
                if (_panelJsonPath == null) _panelJsonPath = Path.Combine(ModDir, PanelFile);
                if (File.Exists(_panelJsonPath))
                {
                    var mtime = File.GetLastWriteTimeUtc(_panelJsonPath);
                    // The stored mtime starts at default, so the first poll that finds the file
                    // always loads it. A deleted file is simply skipped, and the old mtime is
                    // kept.
                    if (mtime != _panelJsonMtime)
                    {
                        _panelJsonMtime = mtime;
                        // Setup state is refreshed before the body is rebuilt, so the rebuild
                        // draws from the reloaded values.
                        SetupOnPanelReloaded();
                        RebuildPanelBody();
                        Log.LogInfo("PANEL: panel.json (re)loaded");
                    }
                }
                // The Setup tab reads its own files rather than panel.json — pick up
                // an edit without a restart.
                if (_activeTab == SETUP_TAB && SetupJsonChanged())
                {
                    SetupOnPanelReloaded();
                    RebuildPanelBody();
                }
                // A hosted quota arrived after the tab was drawn — redraw once.
                if (_hostedDirty) { _hostedDirty = false; RebuildPanelBody(); }
                // The conversation this folder points at changed — follow it.
                var wantPath = ChatThreadPath();
                // When the thread path changes, the stored mtime is reset to default. An existing
                // file at the new path then counts as changed and loads in this same poll, and a
                // question still waiting on the old thread stops waiting.
                if (wantPath != _answerJsonPath)
                {
                    _answerJsonPath = wantPath;
                    _answerJsonMtime = default;
                    _chatAwaitingAnswer = false;
                    RebuildPanelBody();
                    Log.LogInfo($"CHAT: thread is {Path.GetFileName(wantPath)}");
                }
                // Answers land in a file; when it changes, redraw and scroll to the end.
                if (File.Exists(_answerJsonPath))
                {
                    var mtime = File.GetLastWriteTimeUtc(_answerJsonPath);
                    if (mtime != _answerJsonMtime)
                    {
                        _answerJsonMtime = mtime;
                        _chatAwaitingAnswer = false;
                        RebuildPanelBody();
                        ChatScrollToEnd();
                        Log.LogInfo("CHAT: answer.json (re)loaded");
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning($"PANEL poll error: {ex.Message}"); }
        }
    }
}
