// Plain stand-in for Unity's Input System (UnityEngine.InputSystem), not the real thing: a keyboard
// and a mouse whose state the host sets for each frame. Press()/Release() a control before the frame,
// EndFrame() after it (clears the this-frame flags); SendText/SendIMEComposition raise the text events.

using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        /// <summary>
        /// In Unity these are read-only properties worked out from the device state. Here the host
        /// can assign them directly, and doing so skips the up-or-down checks in Press and Release.
        /// </summary>
        public virtual bool isPressed { get; set; }
        /// <summary>
        /// Unity resets the this-frame flags on the next input update. Here nothing resets them
        /// over time: they stay true until EndFrame runs.
        /// </summary>
        public virtual bool wasPressedThisFrame { get; set; }
        public virtual bool wasReleasedThisFrame { get; set; }

        /// <summary>Host side: the control goes down (wasPressedThisFrame only if it was up).</summary>
        public void Press() { if (!isPressed) wasPressedThisFrame = true; isPressed = true; }

        public void Release() { if (isPressed) wasReleasedThisFrame = true; isPressed = false; }

        internal void EndFrame() { wasPressedThisFrame = false; wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name) => this.name = name;

        /// <summary>The key's name as in its property, without "Key": "f7", "enter", "leftShift", "a".</summary>
        public string name { get; }
    }

    /// <summary>Down while any key of its keyboard is down.</summary>
    public class AnyKeyControl : ButtonControl
    {
        readonly Keyboard _kb;

        internal AnyKeyControl(Keyboard kb) => _kb = kb;

        /// <summary>
        /// The setters throw away any value, so assigning a flag on anyKey does nothing. Unity's
        /// AnyKeyControl has no setters at all.
        /// </summary>
        public override bool isPressed { get => _kb.allKeys.Any(k => k.isPressed); set { } }
        public override bool wasPressedThisFrame { get => _kb.allKeys.Any(k => k.wasPressedThisFrame); set { } }
        public override bool wasReleasedThisFrame { get => _kb.allKeys.Any(k => k.wasReleasedThisFrame); set { } }
    }

    public class Vector2Control
    {
        /// <summary>Host side: the value for this frame.</summary>
        public Vector2 value { get; set; }

        /// <summary>
        /// Returns whatever the host last set; no device ever updates it.
        /// </summary>
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>The input method's current composition.</summary>
    public struct IMECompositionString
    {
        readonly string _text;

        public IMECompositionString(string text) => _text = text ?? "";

        public int Count => (_text ?? "").Length;

        public override string ToString() => _text ?? "";
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard : Il2CppObjectBase
    {
        public Keyboard()
        {
            anyKey = new AnyKeyControl(this);
            // allKeys is filled only from the KeyControl properties declared below. anyKey is left
            // out because its type is AnyKeyControl. Keys that Unity's Keyboard has, such as
            // capsLockKey or insertKey, are absent, so FindKey gives null for them.
            allKeys = GetType().GetProperties().Where(p => p.PropertyType == typeof(KeyControl))
                .Select(p => (KeyControl)p.GetValue(this)).ToList();
        }

        /// <summary>Null means no keyboard; the host sets it.</summary>
        public static Keyboard current { get; set; }

        public event Il2CppSystem.Action<char> onTextInput;
        public event Il2CppSystem.Action<IMECompositionString> onIMECompositionChange;

        /// <summary>What the plug-in last asked of the input method.</summary>
        public bool imeEnabled { get; private set; }
        public Vector2 imeCursorPosition { get; private set; }

        /// <summary>
        /// Unity passes these calls on to the platform's input method. Here they only record the
        /// values, for the host to read back.
        /// </summary>
        public void SetIMEEnabled(bool enabled) => imeEnabled = enabled;
        public void SetIMECursorPosition(Vector2 position) => imeCursorPosition = position;

        public AnyKeyControl anyKey { get; }
        public IReadOnlyList<KeyControl> allKeys { get; }

        public KeyControl f1Key { get; } = new("f1"); public KeyControl f2Key { get; } = new("f2"); public KeyControl f3Key { get; } = new("f3"); public KeyControl f4Key { get; } = new("f4"); public KeyControl f5Key { get; } = new("f5"); public KeyControl f6Key { get; } = new("f6");
        public KeyControl f7Key { get; } = new("f7"); public KeyControl f8Key { get; } = new("f8"); public KeyControl f9Key { get; } = new("f9"); public KeyControl f10Key { get; } = new("f10"); public KeyControl f11Key { get; } = new("f11"); public KeyControl f12Key { get; } = new("f12");
        public KeyControl aKey { get; } = new("a"); public KeyControl bKey { get; } = new("b"); public KeyControl cKey { get; } = new("c"); public KeyControl dKey { get; } = new("d"); public KeyControl eKey { get; } = new("e"); public KeyControl fKey { get; } = new("f");
        public KeyControl gKey { get; } = new("g"); public KeyControl hKey { get; } = new("h"); public KeyControl iKey { get; } = new("i"); public KeyControl jKey { get; } = new("j"); public KeyControl kKey { get; } = new("k"); public KeyControl lKey { get; } = new("l");
        public KeyControl mKey { get; } = new("m"); public KeyControl nKey { get; } = new("n"); public KeyControl oKey { get; } = new("o"); public KeyControl pKey { get; } = new("p"); public KeyControl qKey { get; } = new("q"); public KeyControl rKey { get; } = new("r");
        public KeyControl sKey { get; } = new("s"); public KeyControl tKey { get; } = new("t"); public KeyControl uKey { get; } = new("u"); public KeyControl vKey { get; } = new("v"); public KeyControl wKey { get; } = new("w"); public KeyControl xKey { get; } = new("x");
        public KeyControl yKey { get; } = new("y"); public KeyControl zKey { get; } = new("z"); public KeyControl digit0Key { get; } = new("digit0"); public KeyControl digit1Key { get; } = new("digit1"); public KeyControl digit2Key { get; } = new("digit2"); public KeyControl digit3Key { get; } = new("digit3");
        public KeyControl digit4Key { get; } = new("digit4"); public KeyControl digit5Key { get; } = new("digit5"); public KeyControl digit6Key { get; } = new("digit6"); public KeyControl digit7Key { get; } = new("digit7"); public KeyControl digit8Key { get; } = new("digit8"); public KeyControl digit9Key { get; } = new("digit9");
        public KeyControl spaceKey { get; } = new("space"); public KeyControl commaKey { get; } = new("comma"); public KeyControl periodKey { get; } = new("period"); public KeyControl slashKey { get; } = new("slash"); public KeyControl minusKey { get; } = new("minus"); public KeyControl quoteKey { get; } = new("quote");
        public KeyControl semicolonKey { get; } = new("semicolon"); public KeyControl leftBracketKey { get; } = new("leftBracket"); public KeyControl rightBracketKey { get; } = new("rightBracket"); public KeyControl backslashKey { get; } = new("backslash"); public KeyControl equalsKey { get; } = new("equals"); public KeyControl backquoteKey { get; } = new("backquote");
        public KeyControl numpad0Key { get; } = new("numpad0"); public KeyControl numpad1Key { get; } = new("numpad1"); public KeyControl numpad2Key { get; } = new("numpad2"); public KeyControl numpad3Key { get; } = new("numpad3"); public KeyControl numpad4Key { get; } = new("numpad4"); public KeyControl numpad5Key { get; } = new("numpad5");
        public KeyControl numpad6Key { get; } = new("numpad6"); public KeyControl numpad7Key { get; } = new("numpad7"); public KeyControl numpad8Key { get; } = new("numpad8"); public KeyControl numpad9Key { get; } = new("numpad9"); public KeyControl numpadPeriodKey { get; } = new("numpadPeriod"); public KeyControl numpadMinusKey { get; } = new("numpadMinus");
        public KeyControl numpadPlusKey { get; } = new("numpadPlus"); public KeyControl numpadEnterKey { get; } = new("numpadEnter"); public KeyControl escapeKey { get; } = new("escape"); public KeyControl enterKey { get; } = new("enter"); public KeyControl tabKey { get; } = new("tab"); public KeyControl leftShiftKey { get; } = new("leftShift");
        public KeyControl rightShiftKey { get; } = new("rightShift"); public KeyControl backspaceKey { get; } = new("backspace"); public KeyControl deleteKey { get; } = new("delete"); public KeyControl leftArrowKey { get; } = new("leftArrow"); public KeyControl rightArrowKey { get; } = new("rightArrow"); public KeyControl upArrowKey { get; } = new("upArrow");
        public KeyControl downArrowKey { get; } = new("downArrow"); public KeyControl homeKey { get; } = new("home"); public KeyControl endKey { get; } = new("end"); public KeyControl pageUpKey { get; } = new("pageUp"); public KeyControl pageDownKey { get; } = new("pageDown"); public KeyControl leftCtrlKey { get; } = new("leftCtrl");
        public KeyControl rightCtrlKey { get; } = new("rightCtrl"); public KeyControl leftAltKey { get; } = new("leftAlt"); public KeyControl rightAltKey { get; } = new("rightAlt"); public KeyControl leftCommandKey { get; } = new("leftCommand"); public KeyControl rightCommandKey { get; } = new("rightCommand");

        /// <summary>Host side: the key by its name ("f7", "enter", "a", "digit1"), or null.</summary>
        public KeyControl FindKey(string name) =>
            allKeys.FirstOrDefault(k => string.Equals(k.name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Host side: one text event per character, as typing them would raise.</summary>
        public void SendText(string text) { foreach (var c in text ?? "") onTextInput?.Invoke(c); }

        /// <summary>Host side: the input method's composition changed to text ("" ends it).</summary>
        public void SendIMEComposition(string text) => onIMECompositionChange?.Invoke(new IMECompositionString(text));

        /// <summary>Host side, after the frame: clears every key's this-frame flags (held keys stay down).</summary>
        public void EndFrame() { foreach (var k in allKeys) k.EndFrame(); }
    }

    public class Mouse : Il2CppObjectBase
    {
        /// <summary>Null means no mouse; the host sets it.</summary>
        public static Mouse current { get; set; }

        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
        public ButtonControl middleButton { get; } = new();

        /// <summary>Screen position, origin bottom-left.</summary>
        public Vector2Control position { get; } = new();

        /// <summary>Host side, after the frame: clears the buttons' this-frame flags.</summary>
        public void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); middleButton.EndFrame(); }
    }
}
