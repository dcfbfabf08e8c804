using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using FMDofProbe.Pipeline;
using TorveRex.SI.UI;

namespace FMDofProbe
{
    // The Director of Football panel for TorveRex.
    // Pill sits in Core's right tray (order 0).
    [BepInPlugin("com.fmdof.probe", "The Director", "0.72.0")]
    [BepInDependency("app.torverex.core", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin : BasePlugin
    {
        /// <summary>
        /// This is the name passed to Core.PanelOpening when this panel opens.
        /// </summary>
        internal const string ModName = "director";
        internal const string ModFolder = "FMDofProbe";
        internal const string PanelFile = "panel.json";   // the DoF's own section overrides (merge wins)
        internal const string DefaultPanelKey = "f7";      // override via panel_key.txt

        const int PANEL_POLL_TICKS = 60;

        const double CHAT_POLL_SECONDS = 2.0;   // answer.json watch (chat thread)
        /// <summary>
        /// This text also appears as the pill's label.
        /// </summary>
        internal const string PersonRole = "Director of Football";
        internal const int PillOrder = 0;

        // ---- chat poller (its own thread, 2s) ----

        static Thread _chatThread;                      // ChatPollThread's slot
        static bool _chatOffLogged;                     // log the chat watch going off, once
        internal static ManualLogSource Log;

        // Entry point: BepInEx calls this once. The static Log is set first, since every
        // path logs through it.
        public override void Load()
        {
            Log = base.Log;
            TorveRex.Health.LoaderHealth.Start(Log);
            AddComponent<DirectorTicker>();
            _chatThread = new Thread(ChatPollThread) { IsBackground = true, Name = "fmdof-chat" };
            _chatThread.Start();
        }

        // The chat poller: every CHAT_POLL_SECONDS, a question waiting in question.txt goes to the
        // responder on this thread (it blocks while the model answers). The answer lands in the
        // thread file, which the heartbeat watches. Without a config folder or a chat.yml there is
        // no route, and the question waits.
        private static void ChatPollThread()
        {
            while (true)
            {
                // Counted from the start of the last check, so a slow answer is not followed by a
                // full extra wait.
                var wait = _chatLastCheck.AddSeconds(CHAT_POLL_SECONDS) - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                _chatLastCheck = DateTime.UtcNow;
                try
                {
                    var yml = ChatYmlPath;
                    var off = yml == null ? "no config folder (the in-process pipeline is off)"
                        : !File.Exists(yml) ? "no route in config/chat.yml" : null;
                    if (off != null)
                    {
                        if (!_chatOffLogged) { _chatOffLogged = true; Log.LogInfo($"CHAT: watch off: {off}; questions wait in question.txt"); }
                        continue;
                    }
                    if (_chatOffLogged) { _chatOffLogged = false; Log.LogInfo("CHAT: watch on again: config/chat.yml names a route"); }
                    var qf = Path.Combine(ModDir, "question.txt");
                    var question = File.Exists(qf) ? File.ReadAllText(qf).Trim() : "";
                    if (question.Length == 0) continue;
                    Log.LogInfo($"CHAT: answering ({question.Length} chars)");
                    var error = Responder.Answer(ModDir, Core.LiveConfigDir, Core.PluginDir, Core.LiveCurrentDbPath(), Persona, question);
                    if (error == null) Log.LogInfo("CHAT: answered");
                    else Log.LogWarning($"CHAT: not answered: {error}");
                }
                catch (Exception ex) { Log.LogWarning($"CHAT poll error: {ex.Message}"); }
            }
        }

        // The per-frame driver. ChatTypingStep handles the panel key itself (without
        // stamping the debounce), so it and CheckPanelHotkey never run in the same frame.
        private class DirectorTicker : MonoBehaviour
        {
            public DirectorTicker(IntPtr ptr) : base(ptr) { }

            private void Update()
            {
                var kb = Keyboard.current;
                if (_chatTyping) ChatTypingStep(kb); else CheckPanelHotkey(kb);
                PicturePoll();
                // The heartbeat and the slower file polls run every PANEL_POLL_TICKS ticks.
                if (Core._tick % PANEL_POLL_TICKS == 0) { PanelPoll(); InterviewPoll(); ReadVerdicts(); ProfileChipPoll(); }
            }
        }

        /// <summary>
        /// Runs per frame; any exception is logged and swallowed so input handling keeps going.
        /// </summary>
        private static void CheckPanelHotkey(Keyboard kb)
        {
            try
            {
                // With no keyboard present, there is nothing to check.
                if (kb == null) return;
                var k = PanelKeyControl(kb);
                // wasPressedThisFrame fires only on the press itself, so holding the key does not
                // repeat the toggle.
                if (k == null || !k.wasPressedThisFrame) return;
                // Presses less than 30 ticks after the last toggle are dropped, so one press
                // cannot open and close the panel in quick succession.
                if (Core._tick - _panelLastToggleTick < PANEL_TOGGLE_DEBOUNCE_TICKS) return;
                _panelLastToggleTick = Core._tick;
                TogglePanel();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"PANEL hotkey error: {ex.Message}");
            }
        }

        // The panel key defaults to F7, but any supported F-key can be bound by writing
        // its name into panel_key.txt in the mod folder — a bad or absent file just leaves
        // the default. Re-reads on a slow tick so editing the file takes effect without
        // a restart.
        // Re-read panel_key.txt every 600 ticks (~10s at 60 FPS) and cache the result.
        private static KeyControl PanelKeyControl(Keyboard kb)
        {
            if (Core._tick - _panelKeyCheckedTick >= PANEL_KEY_RECHECK_TICKS)
            {
                // Stamped before the read, so a failing read is retried only after another 600
                // ticks, not every frame.
                _panelKeyCheckedTick = Core._tick;
                string desired = PANEL_DEFAULT_KEY;
                try
                {
                    var p = Path.Combine(ModDir, "panel_key.txt");
                    if (File.Exists(p))
                    {
                        // Trimming and lowercasing let "F6" or "f6\n" match the switch cases in
                        // KeyFor. An empty or whitespace-only file keeps the default.
                        var body = File.ReadAllText(p).Trim().ToLowerInvariant();
                        if (body.Length > 0) desired = body;
                    }
                }
                catch { /* unreadable -> default */ }
                // The log line is written only when the key actually changes, not on every
                // recheck.
                if (desired != _panelKeyName)
                {
                    _panelKeyName = desired;
                    Log.LogInfo($"PANEL: toggle key = {_panelKeyName.ToUpperInvariant()} (panel_key.txt overrides, f1..f12)");
                }
            }
            // An unknown or unsupported name in panel_key.txt falls back to the default key, so
            // the toggle never goes dead; KeyFor returns null for it.
            // _panelKeyName keeps whatever text the file held. A name KeyFor cannot map is looked
            // up again on every call and falls back to the default key each time.
            return KeyFor(kb, _panelKeyName) ?? KeyFor(kb, PANEL_DEFAULT_KEY);
        }

        // Map a panel-key name to its InputSystem key control.
        /// <summary>
        /// Only these names map to keys; anything else, including "f10" and "f11", yields null, and
        /// the caller then uses the default.
        /// </summary>
        private static KeyControl KeyFor(Keyboard kb, string name)
        {
            switch (name)
            {
                case "f1": return kb.f1Key;
                case "f2": return kb.f2Key;
                case "f3": return kb.f3Key;
                case "f4": return kb.f4Key;
                case "f5": return kb.f5Key;
                case "f6": return kb.f6Key;
                case "f7": return kb.f7Key;
                case "f8": return kb.f8Key;
                case "f9": return kb.f9Key;
                case "f12": return kb.f12Key;
                default:    return null;   // unsupported -> caller falls back to default
            }
        }

        // ================================================================
        //  Panel
        // ================================================================

        private static VisualElement _panel;
        private static VisualElement _panelBody;
        private static bool _panelVisible;

        // Minimise-to-pill lifecycle.
        private static bool _panelMinimised;               // pill while true
        private static VisualElement _pill;                // our pill (right tray)
        static int _panelReattaches;     // screen navigation detaches the panel — we re-add it
        /// <summary>
        /// At 60 FPS, 30 ticks is about 0.5s; at other frame rates the time changes with the tick
        /// rate.
        /// </summary>
        private const int PANEL_TOGGLE_DEBOUNCE_TICKS = 30;  // ~0.5s at 60 FPS

        static string _panelJsonPath;    // DoF's optional section overrides
        private static DateTime _panelJsonMtime = DateTime.MinValue;

        // Fixed default F7; panel_key.txt (f1..f12) overrides it.
        private const string PANEL_DEFAULT_KEY = "f7";
        /// <summary>
        /// At 60 FPS, 600 ticks is about 10s between reads of panel_key.txt.
        /// </summary>
        private const int PANEL_KEY_RECHECK_TICKS = 600;   // ~10s at 60 FPS
        // Panel key is rebindable via panel_key.txt (one key name, e.g. "f6" or "f12").
        private static string _panelKeyName = PANEL_DEFAULT_KEY;

        private static VisualElement _panelBodyWrap;
        private static Label _panelHeader;
        private static VisualElement _panelHeadRow;

        private static string _panelBadgePath = "";
        private static string _dofPicPath = "";
        private static string _panelClub = "";
        static string _dofName;
        private static string _dofRole = "";
        private static string _panelBrief = "";

        private static string _dofUid = "";

        static VisualElement _chatDock;            // persistent bottom dock: transcript + draft + send
        const string CHAT_SECTION = "Ask the DoF"; // a special section: live model chat, not guide text
        private const string CHAT_TAB_KEY = "tab.ask_dof";
        static Label _chatInput;                   // draft display (typing/paste listener attaches to the panel)
        static string _answerJsonPath;             // the chat thread's answer file — polled by the panel
        private static DateTime _answerJsonMtime = DateTime.MinValue;
        static bool _chatAwaitingAnswer;           // a question is waiting for its answer
        static bool _chatKeyLogged;                // one-shot keyboard-state diagnostic
        // The screen-dim behind the panel: one full-screen flat bar of near-black,
        // added under the panel whenever it is shown. It ignores picking.
        private static VisualElement _backdrop;        // full-screen dim veil behind the panel
        private static int _trVersion = -1;
        static VisualElement _panelTabsBand;       // panel-level tab strip: one row above every tab
        static List<PanelSection> _lastSections;   // last parsed sections
        private const string SETUP_TAB = "Setup";
        private static Vector2 _panelScrollKeep;
        private static int _panelScrollRestoreTicks;

        private const string OFF_TABLE = "Off the table";
        private static bool _offTableFoldInit;
        private static VisualElement _tooltip;

        private static int _texWarnings;
        private const int MAX_TEXTURES = 200;

        // ---- panel screen renderer ----
        private static bool _renderDropRows;
        private static bool _renderRestoreRows;

        private static Texture2D _brandMarkTex;
        private static bool _brandMarkTried;
        /// <summary>
        /// 120 attempts at 60 FPS is about 2s.
        /// </summary>
        private const int FONT_ADOPT_MAX_ATTEMPTS = 120;  // ~2s at 60 FPS
        private static bool _fontAdopted = false;
        private static int _fontAdoptAttempts = 0;

        private static FontDefinition _cjkFont;
        /// <summary>
        /// An empty string means the CJK font has not been resolved yet.
        /// </summary>
        private static string _cjkFontLang = "";      // "" = unresolved, "zh"/"ja"/"ko"
        private static DateTime _cjkScanAt = DateTime.MinValue;
        private static bool _cjkFontsLogged;

        // ---- panel content ----
        private static string _panelScreensRead;
        private static DateTime _panelParsedMtime;
        private static List<PanelSection> _panelParsed;
        private static string _panelParsedSubtitle;
        private static StyleBackground _managerFace;
        private static bool _managerFaceSet;
        private static bool _managerFaceLogged;
        private static string[] _knownNames;
        private static Dictionary<string, string> _knownSurnames;
        private static List<PanelSection> _knownFrom;

        // ---- chat typing ----
        /// <summary>
        /// 120000 ms is two minutes.
        /// </summary>
        private const long CHAT_TYPING_IDLE_MS = 120000L;
        private const int CHAT_MAX_DRAFT = 300;
        private static bool _chatTyping;
        private static long _chatTypingLastKeyMs;
        private static SI.Input.InputRequestKey _chatBlockKey;
        private static bool _chatInputBlocked;
        private static (KeyControl, char, char)[] _chatKeyMap;
        private static Keyboard _chatKeyMapKb;
        private static Keyboard _textEventKb;
        private static int _textEventGen;
        private static bool _textEventMode;
        private static bool _textEventSeen;
        private static bool _imeWasComposing;
        private static bool _imeSeen;
        private static int _textEventMissed;
        private static int _chatCursor;
        private static int _chatBsHeld;
        private static int _chatDelHeld;
        private static int _chatLeftHeld;
        private static int _chatRightHeld;
        private static Label _typingLabel;
        private static Action<string> _typingCommit;
        private static Action _typingCancel;
        private static string _typingFieldId;
        private static string _chatDraftStash;
        private const int FIELD_MAX_DRAFT = 1200;
        private static Label _chatAskBtn;
        private static string _chatParsedPath;
        private static DateTime _chatParsedMtime;
        static List<(string role, string text, string agent)> _chatParsed;   // role, text, responding agent alias
        private static bool _chatParsedPending;
        private static bool _chatNudgeRecheck;
        private const int ChatShown = 40;
        private static bool _chatShowAll;
        private static bool _chatArchiveArmed;

        private static void TogglePanel()
        {
            // Every branch ends chat typing first, whichever way the panel goes.
            if (_chatTyping) StopChatTyping();
            // When minimised, the toggle key dismisses the pill outright rather than restoring the
            // panel; only clicking the pill restores it.
            if (_panelMinimised)
            {
                // F7 while minimised: dismiss entirely.
                try { _pill?.RemoveFromHierarchy(); }
                catch { }
                _panelMinimised = false;
                _panelVisible = false;
                Log.LogInfo("PANEL: hidden from the pill (F7)");
                return;
            }
            if (_panelVisible)
            {
                // The panel is only detached, never discarded, so the next show reuses it without
                // a rebuild.
                try { _panel?.RemoveFromHierarchy(); }
                catch { }
                try { _backdrop?.RemoveFromHierarchy(); }
                catch { }
                _panelVisible = false;
                Log.LogInfo("PANEL: hidden (F8)");
            }
            else
            {
                var root = Core.FindMainRoot();
                if (root == null)
                {
                    Log.LogWarning("PANEL: no PanelManager-container root found — is a save loaded?");
                    return;
                }
                // The panel is built once and then reused; if the build fails, nothing is attached
                // and the state stays hidden.
                if (_panel == null && !BuildPanel())
                    return;
                // Core is told the panel is opening before the panel is attached.
                // Single panel guard — demote any other live panel first.
                Core.PanelOpening(ModName);
                try { Core._runner?.RequestCommit("panel", false); }
                catch { }
                try
                {
                    // The backdrop is added before the panel so it sits underneath it in draw
                    // order and dims only what lies behind the panel.
                    var backdrop = GetBackdrop();
                    if (backdrop != null)
                        root.Add(backdrop);
                    root.Add(_panel);
                    // Set only after both adds succeed; if an add throws, the panel stays marked
                    // hidden.
                    _panelVisible = true;
                    AdoptFmFont(root);
                    Log.LogInfo($"PANEL: attached to '{root.name}' ({root.childCount} children)");
                }
                catch (Exception ex)
                {
                    Log.LogError($"PANEL: attach failed: {ex.Message}");
                }
            }
        }

        // Full-screen dim veil behind the panel.
        private static VisualElement GetBackdrop()
        {
            // Built once and cached; a failed build leaves it null, and callers then attach the
            // panel without a veil.
            if (_backdrop != null)
                return _backdrop;
            try
            {
                // PickingMode.Ignore lets clicks pass through the veil, so it dims without taking
                // input.
                var veil = new VisualElement { name = "fmdof-backdrop", pickingMode = PickingMode.Ignore };
                var s = veil.style;
                s.position = new StyleEnum<Position>(Position.Absolute);
                // Zero insets on an absolutely positioned element stretch it over the whole
                // parent.
                var zero = new StyleLength(0f);
                s.top = zero;
                s.left = zero;
                s.right = zero;
                s.bottom = zero;
                s.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.66f));
                _backdrop = veil;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"PANEL: backdrop build failed: {ex.Message}");
            }
            return _backdrop;
        }

        // Minimise: dismiss the panel to the pill only.
        internal static void MinimisePanel()
        {
            // No-op unless the panel is showing, so a minimise from another path cannot create a
            // pill for a panel that was never opened.
            if (!_panelVisible || _panel == null) return;
            if (_chatTyping) StopChatTyping();
            // The tooltip is hidden so it does not stay on screen after the panel is removed.
            try { HideTooltip(); } catch { }
            try { _panel.RemoveFromHierarchy(); }
            catch { }
            try { _backdrop?.RemoveFromHierarchy(); }
            catch { }
            _panelVisible = false;
            // Set before PillPoll, which attaches the pill straight away instead of waiting for
            // the next poll.
            _panelMinimised = true;
            PillPoll();  // attach the pill promptly after minimise
            Log.LogInfo("PANEL: minimised to the pill");
        }

        // Restore: reattach the existing panel under the root (no rebuild).
        private static void RestorePanel()
        {
            var root = Core.FindMainRoot();
            // With no root or no built panel, the minimised flag is cleared so the state goes back
            // to plain hidden.
            if (root == null || _panel == null)
            {
                _panelMinimised = false;
                return;
            }
            // The pill is removed first so the pill and the panel are never shown together.
            try { _pill?.RemoveFromHierarchy(); }
            catch { }
            _panelMinimised = false;
            Core.PanelOpening(ModName);
            try
            {
                var backdrop = GetBackdrop();
                if (backdrop != null)
                    root.Add(backdrop);
                root.Add(_panel);
                _panelVisible = true;
                Log.LogInfo("PANEL: restored from the pill");
            }
            catch (Exception ex)
            {
                Log.LogError($"PANEL: restore failed: {ex.Message}");
            }
        }

        // While minimised: keep the pill built and handed to the shared pill tray.
        private static void PillPoll()
        {
            // While the top-bar chip is attached, the pill stays off.
            try
            {
                // The top-bar chip takes priority: while it is attached to a panel, the pill is
                // removed and not shown.
                if (_topChip != null && _topChip.panel != null) { _pill?.RemoveFromHierarchy(); return; }
            }
            catch { }
            try
            {
                ReadPanelPos(false);
                var pill = GetPill();
                if (pill == null)
                    return;
                // This is called on every poll while minimised. GetPill returns the cached
                // element, so the tray receives the same pill each time.
                Core.ShowPill(pill, PillOrder);
            }
            catch (Exception ex)
            {
                Log.LogWarning($"PANEL: pill poll failed: {ex.Message}");
            }
        }

        // Pill = {club badge} {role} {brand mark}. Left-click restores the panel;
        // our own flat dark style.
        private static VisualElement GetPill()
        {
            // Cached after the first build; a failed build stores null, and the next poll tries
            // again.
            if (_pill != null)
                return _pill;
            try
            {
                var pill = new VisualElement { name = "torverex-pill-director" };
                var s = pill.style;
                s.marginLeft = 8;
                s.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
                s.alignItems = new StyleEnum<Align>(Align.Center);
                var surface = COL_RAISED;
                s.backgroundColor = new StyleColor(surface);
                var edge = new StyleColor(new Color(1f, 1f, 1f, 0.22f));
                s.borderTopColor = edge;
                s.borderBottomColor = edge;
                s.borderLeftColor = edge;
                s.borderRightColor = edge;
                var eb = new StyleFloat(1f);
                s.borderTopWidth = eb;
                s.borderBottomWidth = eb;
                s.borderLeftWidth = eb;
                s.borderRightWidth = eb;
                s.paddingTop = 4;
                s.paddingBottom = 4;
                s.paddingLeft = 6;
                s.paddingRight = 10;

                Rounded(s, 13f);

                // The badge is added only when its texture loads, so a missing badge image leaves
                // just the role text and the brand mark.
                // Because the pill is built once, a badge that fails to load at this moment stays
                // absent for the pill's lifetime.
                if (LoadTexture(_panelBadgePath) != null)
                    pill.Add(Avatar(_panelBadgePath, _panelClub, 18f, false));
                var nameLabel = new Label { name = "fmdof-pill-text", text = PersonRole };
                nameLabel.style.color = new StyleColor(Color.white);
                nameLabel.style.fontSize = new StyleLength(12f);
                nameLabel.style.marginLeft = 6;
                nameLabel.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
                var nz = new StyleLength(0);
                nameLabel.style.marginTop = nz;
                nameLabel.style.marginBottom = nz;
                nameLabel.style.paddingTop = nz;
                nameLabel.style.paddingBottom = nz;
                nameLabel.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
                pill.Add(nameLabel);
                var pillBrand = BrandMark(12f);
                if (pillBrand != null) { pillBrand.style.marginLeft = 8; pill.Add(pillBrand); }

                // The hover colours are captured once here; hovering switches between the raised
                // surface and a lighter grey.
                var normal = new StyleColor(surface);
                var lit = new StyleColor(Hex(0x2C2C2C, 1f));
                OnHover(pill, () => pill.style.backgroundColor = lit, () => pill.style.backgroundColor = normal);
                OnRowClick(pill, () => RestorePanel());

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
        private static void ApplyPillGeometry()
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

        // ---- top bar chip ----
        private const string TOPBAR_HOST = "NonDiageticMenu";
        private const float TOPBAR_FACE = 26f;   // width of the manager face, px
        private static VisualElement _topChip;
        private static Label _topChipName;
        private static Label _topChipInitials;
        private static SI.UI.Image _topChipFace;
        private static string _topChipShownName;
        private static string _topChipShownUid;
        private static int _topChipInserts;
        private static bool _topChipWarned;
        private static DateTime _deskMtime;
        private static string _chipDofName;
        private static string _chipDofUid;
        private static string _deskSave;
        private static int _deskSeq;
        private static int _deskSeen;
        private static int _deskToasted;
        private const string DESK_SEEN_FILE = "desk_seen.txt";
        private static string _firstRunToastedFor;
        private static Label _topChipBadge;
        private static VisualElement _deskToast;
        private static DateTime _deskToastUntil;
        private const double TOAST_SECONDS = 9.0;
        private const int TOAST_LINES = 3;

        private const string VERDICTS_FILE = "verdicts.json";
        private static DateTime _verdictsMtime = DateTime.MinValue;

        private static VisualElement _profileChip;
        private static string _profileChipFor;

        private static string _interviewAwaitTemplate;
        private static JsonObject _interviewPhilosophy;
        private static bool _interviewDismissed;
        private const string INTERVIEW_FILE = "interview_done.txt";

        private static bool _interviewPending;
        private static DateTime _interviewPendingAt;
        private static DateTime _interviewWaitUntil;
        private static DateTime _interviewSetupMtime;
        private static WindowUi _window;
        private static bool _windowAdding;
        internal static string _handoverFrom;
        internal static string _handoverTo;
        private static DateTime _chatYmlMtime;
        private static string _chatYmlProvider;

        private static string _chatRouteNudge;

        // ---- Setup tab ----
        private static JsonElement? _panelConfig;
        private static string _setupJsonPath;
        private static DateTime _setupJsonMtime;
        static string _setupNotice;
        private static string _setupResetArmed = "";
        private static string _setupTemplateArmed = "";
        private static bool _setupShowAllProfiles;
        private static List<Templates.Entry> _setupTemplates;
        private static DateTime _setupTemplatesRead = DateTime.MinValue;
        private static bool _probeHoverLogged;

        private static string _setupOpen;
        private static bool _setupOpenChosen;

        private static bool _cliFound;
        private static bool _cliFoundPending;
        private static DateTime _cliFoundAt;
        private static volatile bool _hostedDirty;
        private static bool _cliWaiting;
        private static bool _cliMissLogged;
        private static volatile bool _hostedChecking;
        private static Hosted.Quota _hostedLast;
        private static string _hostedLastCode;
        private static DateTime _hostedCheckedAt;

        private static string _routeChoice;
        private static bool _setupNoticeRoute;
        private static string _apiKeyError;

        private static string _openAiBase;
        private static string _openAiModel;
        private static string _openAiKey;
        private static string _openAiError;

        private static string _setupLastJson;
        private static DateTime _setupLastWrite = DateTime.MinValue;
        private static bool _setupNoticeClearOnReload;

        // ---- pitch context ----
        private static List<PitchSpot> _pitchOurs;
        private static List<PitchSpot> _pitchTheirs;

        private static List<(string kept, string lost, string tail)> _pitchDuels = new List<(string, string, string)>();

        private static List<string> _pitchLines;
        private static string _pitchTitle;
        private static string _pitchSub;

        private const float PITCH_H = 540f;

        private static List<DepthSlotUi> _depth;
        private const float DEPTH_H = 760f;
        private const float TableDropCol = 52f;
    }
}
