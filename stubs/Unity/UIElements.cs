// Plain stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not the real thing: a live element
// tree (parents, children, the panel of the tree an element is attached to), inline styles that keep
// every value set, resolvedStyle read back from them, and callbacks with trickle-down and bubbling.
// There is no layout or rendering: layout and worldBound are whatever the host sets. A host presses
// an element with Click() and hovers it with PointerEnter()/PointerLeave().

using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    // ---------------------------------------------------------------- style values

    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    public enum LengthUnit { Pixel, Percent }

    /// <summary>The keyword of a style value; a value whose keyword is Null is "not set".</summary>
    internal interface IStyleKeyword { StyleKeyword keyword { get; } }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        // Auto and None travel inside a Length so that StyleLength needs no keyword constructor:
        // new StyleLength(0) would be ambiguous between float and an enum.
        internal StyleKeyword kw;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; kw = StyleKeyword.Undefined; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Auto() => new Length { kw = StyleKeyword.Auto };
        public static Length None() => new Length { kw = StyleKeyword.None };
        public bool IsAuto() => kw == StyleKeyword.Auto;
        public bool IsNone() => kw == StyleKeyword.None;

        public static implicit operator Length(float value) => new Length(value);
        public static implicit operator Length(StyleKeyword keyword) => new Length { kw = keyword };

        public override string ToString() => kw != StyleKeyword.Undefined ? kw.ToString().ToLowerInvariant() : unit == LengthUnit.Percent ? $"{value}%" : $"{value}px";
    }

    public struct StyleLength : IStyleKeyword
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { keyword = v.kw; v.kw = StyleKeyword.Undefined; value = keyword == StyleKeyword.Undefined ? v : default; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };

        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleFloat : IStyleKeyword
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat { keyword = k };

        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleColor : IStyleKeyword
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor { keyword = k };

        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleEnum<T> : IStyleKeyword where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T> { keyword = k };

        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct Background
    {
        public Texture2D texture { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct StyleBackground : IStyleKeyword
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground { keyword = k };
    }

    public struct StyleFont : IStyleKeyword
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont { keyword = k };
    }

    public struct FontDefinition
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }

        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    public struct StyleFontDefinition : IStyleKeyword
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(Font v) : this(FontDefinition.FromFont(v)) { }

        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition { keyword = k };
    }

    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum OverflowClipBox { PaddingBox, ContentBox }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TextOverflowPosition { End, Start, Middle }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp }

    /// <summary>An element's inline style. Unset properties read back with keyword Null.</summary>
    public interface IStyle
    {
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleLength top { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<OverflowClipBox> unityOverflowClipBox { get; set; }
        StyleLength unityParagraphSpacing { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
        StyleLength wordSpacing { get; set; }
    }

    /// <summary>Stores each property set; setting a value with keyword Null clears it.</summary>
    internal sealed class InlineStyle : IStyle
    {
        readonly Dictionary<string, object> _set = new();

        internal bool IsSet(string property) => _set.ContainsKey(property);

        T Get<T>(T unset, [CallerMemberName] string p = null) => _set.TryGetValue(p, out var v) ? (T)v : unset;

        void Put<T>(T value, [CallerMemberName] string p = null) where T : IStyleKeyword
        {
            if (value.keyword == StyleKeyword.Null) _set.Remove(p);
            else _set[p] = value;
        }

        const StyleKeyword Unset = StyleKeyword.Null;

        public StyleEnum<Align> alignContent { get => Get<StyleEnum<Align>>(Unset); set => Put(value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(Unset); set => Put(value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(Unset); set => Put(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(Unset); set => Put(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleLength bottom { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleColor color { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(Unset); set => Put(value); }
        public StyleLength flexBasis { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(Unset); set => Put(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(Unset); set => Put(value); }
        public StyleLength fontSize { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength height { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(Unset); set => Put(value); }
        public StyleLength left { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength letterSpacing { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength marginRight { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength marginTop { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength maxHeight { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength maxWidth { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength minHeight { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength minWidth { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(Unset); set => Put(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(Unset); set => Put(value); }
        public StyleLength right { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(Unset); set => Put(value); }
        public StyleLength top { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => Get<StyleEnum<ScaleMode>>(Unset); set => Put(value); }
        public StyleFont unityFont { get => Get<StyleFont>(Unset); set => Put(value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(Unset); set => Put(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(Unset); set => Put(value); }
        public StyleEnum<OverflowClipBox> unityOverflowClipBox { get => Get<StyleEnum<OverflowClipBox>>(Unset); set => Put(value); }
        public StyleLength unityParagraphSpacing { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(Unset); set => Put(value); }
        public StyleColor unityTextOutlineColor { get => Get<StyleColor>(Unset); set => Put(value); }
        public StyleFloat unityTextOutlineWidth { get => Get<StyleFloat>(Unset); set => Put(value); }
        public StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get => Get<StyleEnum<TextOverflowPosition>>(Unset); set => Put(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(Unset); set => Put(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(Unset); set => Put(value); }
        public StyleLength width { get => Get<StyleLength>(Unset); set => Put(value); }
        public StyleLength wordSpacing { get => Get<StyleLength>(Unset); set => Put(value); }
    }

    /// <summary>
    /// The computed style, read from the inline style. Inherited properties (colour, font, text,
    /// visibility) come from the parent when the element does not set them; sizes come from layout.
    /// </summary>
    public interface IResolvedStyle
    {
        Color backgroundColor { get; }
        Color color { get; }
        DisplayStyle display { get; }
        float fontSize { get; }
        float height { get; }
        float opacity { get; }
        Font unityFont { get; }
        FontDefinition unityFontDefinition { get; }
        FontStyle unityFontStyleAndWeight { get; }
        TextAnchor unityTextAlign { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        float width { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement _el;

        internal ResolvedStyle(VisualElement el) => _el = el;

        InlineStyle Own => (InlineStyle)_el.style;
        IResolvedStyle Parent => _el.parent?.resolvedStyle;

        // Inherited: the element's own value, else the parent's, else Unity's default.
        T Inherit<T>(string property, Func<IStyle, T> own, Func<IResolvedStyle, T> up, T initial) =>
            Own.IsSet(property) ? own(Own) : Parent is { } p ? up(p) : initial;

        public Color backgroundColor => Own.IsSet(nameof(IStyle.backgroundColor)) ? Own.backgroundColor.value : Color.clear;
        public Color color => Inherit(nameof(color), s => s.color.value, p => p.color, Color.black);
        public DisplayStyle display => Own.IsSet(nameof(display)) ? Own.display.value : DisplayStyle.Flex;
        public float fontSize => Inherit(nameof(fontSize), s => s.fontSize.value.value, p => p.fontSize, 12f);
        public float height => _el.layout.height;
        public float opacity => Own.IsSet(nameof(opacity)) ? Own.opacity.value : 1f;
        public Font unityFont => Inherit(nameof(unityFont), s => s.unityFont.value, p => p.unityFont, null);
        public FontDefinition unityFontDefinition => Inherit(nameof(unityFontDefinition), s => s.unityFontDefinition.value, p => p.unityFontDefinition, default);
        public FontStyle unityFontStyleAndWeight => Inherit(nameof(unityFontStyleAndWeight), s => s.unityFontStyleAndWeight.value, p => p.unityFontStyleAndWeight, FontStyle.Normal);
        public TextAnchor unityTextAlign => Inherit(nameof(unityTextAlign), s => s.unityTextAlign.value, p => p.unityTextAlign, TextAnchor.UpperLeft);
        public Visibility visibility => Inherit(nameof(visibility), s => s.visibility.value, p => p.visibility, Visibility.Visible);
        public WhiteSpace whiteSpace => Inherit(nameof(whiteSpace), s => s.whiteSpace.value, p => p.whiteSpace, WhiteSpace.Normal);
        public float width => _el.layout.width;
    }

    // ---------------------------------------------------------------- events

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
        public VisualElement currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public abstract bool bubbles { get; }
        public abstract bool tricklesDown { get; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() => isPropagationStopped = isImmediatePropagationStopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    /// <summary>Trickles down and bubbles up, as in Unity.</summary>
    public class ClickEvent : EventBase<ClickEvent>
    {
        public override bool bubbles => true;
        public override bool tricklesDown => true;
    }

    /// <summary>Sent to the hovered element only (trickles down, does not bubble), as in Unity.</summary>
    public class PointerEnterEvent : EventBase<PointerEnterEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => true;
    }

    public class PointerLeaveEvent : EventBase<PointerLeaveEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => true;
    }

    /// <summary>Never sent: there is no layout pass.</summary>
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
    }

    // ---------------------------------------------------------------- panel and elements

    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    /// <summary>A screen: its visualTree is the top of a tree, and every element under it reports this panel.</summary>
    public sealed class RuntimePanel : IPanel
    {
        public RuntimePanel()
        {
            visualTree = new VisualElement { name = "rootVisualContainer", layout = new Rect(0, 0, Screen.width, Screen.height) };
            visualTree.ownerPanel = this;
        }

        public VisualElement visualTree { get; }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen space (origin bottom-left) to panel space (origin top-left); no panel scaling.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) =>
            new Vector2(screenPosition.x, Screen.height - screenPosition.y);
    }

    public class VisualElement : Il2CppObjectBase
    {
        readonly List<VisualElement> _children = new();
        readonly List<(Type type, TrickleDown phase, Action<EventBase> call)> _callbacks = new();
        internal IPanel ownerPanel;

        public VisualElement()
        {
            style = new InlineStyle();
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; }
        public IResolvedStyle resolvedStyle { get; }

        /// <summary>No layout engine: the host sets these where a test needs geometry.</summary>
        public Rect layout { get; set; }
        public Rect worldBound { get; set; }

        public VisualElement parent { get; private set; }

        /// <summary>The panel of the tree this element is attached to; null when detached.</summary>
        public IPanel panel
        {
            get
            {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top.ownerPanel;
            }
        }

        public int childCount => _children.Count;
        public VisualElement ElementAt(int index) => _children[index];
        public int IndexOf(VisualElement element) => _children.IndexOf(element);
        /// <summary>
        /// Returns a copy of the child list, so the caller may add or remove children while looping
        /// over it; Unity hands back the live list instead.
        /// </summary>
        public IEnumerable<VisualElement> Children() => _children.ToList();

        public void Add(VisualElement child) => Insert(_children.Count, child);

        /// <summary>Moves the child here from wherever it was.</summary>
        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            for (var p = this; p != null; p = p.parent)
                if (p == child) throw new InvalidOperationException("An element can't be added under itself.");
            if (child.parent == this && IndexOf(child) < index) index--;
            child.parent?._children.Remove(child);
            if (index < 0 || index > _children.Count) throw new ArgumentOutOfRangeException(nameof(index));
            _children.Insert(index, child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (child == null || child.parent != this) throw new ArgumentException("Not a child of this element.");
            _children.Remove(child);
            child.parent = null;
        }

        public void Clear()
        {
            foreach (var c in _children) c.parent = null;
            _children.Clear();
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        public void BringToFront()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            _callbacks.Add((typeof(TEventType), useTrickleDown, e => callback((TEventType)e)));
        }

        /// <summary>
        /// Delivers an event the way Unity does: trickle-down callbacks from the top of the tree to
        /// the parent, every callback on the target, then (for bubbling events) the parents' own
        /// callbacks back up to the top. StopPropagation ends it.
        /// </summary>
        public void SendEvent(EventBase evt)
        {
            // Delivers at once, even when the element is not attached to a panel. Unity sends the
            // event through the element's panel, so there a detached element receives nothing.
            evt.target = this;
            var path = new List<VisualElement>();
            for (var p = parent; p != null; p = p.parent) path.Add(p);
            if (evt.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) path[i].Deliver(evt, PropagationPhase.TrickleDown);
            if (!evt.isPropagationStopped) Deliver(evt, PropagationPhase.AtTarget);
            if (evt.bubbles)
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++) path[i].Deliver(evt, PropagationPhase.BubbleUp);
        }

        void Deliver(EventBase evt, PropagationPhase phase)
        {
            evt.currentTarget = this;
            evt.propagationPhase = phase;
            foreach (var (type, when, call) in _callbacks.ToList())
            {
                if (type != evt.GetType()) continue;
                if (phase == PropagationPhase.TrickleDown && when != TrickleDown.TrickleDown) continue;
                if (phase == PropagationPhase.BubbleUp && when == TrickleDown.TrickleDown) continue;
                call(evt);
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        // Host side: what a pointer would do to this element.
        public void Click() => SendEvent(new ClickEvent());
        public void PointerEnter() => SendEvent(new PointerEnterEvent());
        public void PointerLeave() => SendEvent(new PointerLeaveEvent());
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }

    public class ScrollView : VisualElement
    {
        /// <summary>
        /// Stores any offset as given. Unity's scrollers clamp the offset to the scrollable range.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
    }
}
