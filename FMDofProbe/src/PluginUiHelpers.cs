using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;

namespace FMDofProbe;

// The panel's small UI helpers: colours, boxes, cards, lines, pictures, fonts and event hooks,
// and the few text helpers the cards share.
public partial class Plugin : BasePlugin
{
    /// <summary>
    /// 0xRRGGBB and an alpha, e.g. Hex(0xC8F03C, 1f) is the brand lime. Used by the palette's
    /// static initialisers, so it must not read any other static.
    /// </summary>
    private static Color Hex(int rgb, float alpha) =>
        new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);

    // No margins and no padding: a label's defaults would otherwise push every row apart.
    private static void ZeroBox(IStyle s)
    {
        StyleLength none = 0f;
        s.marginLeft = none; s.marginRight = none; s.marginTop = none; s.marginBottom = none;
        s.paddingLeft = none; s.paddingRight = none; s.paddingTop = none; s.paddingBottom = none;
    }

    // The same radius on all four corners; half the size makes a circle.
    private static void Rounded(IStyle s, float radius)
    {
        StyleLength r = radius;
        s.borderTopLeftRadius = r; s.borderTopRightRadius = r;
        s.borderBottomLeftRadius = r; s.borderBottomRightRadius = r;
    }

    // The card look: raised surface, quiet edge, rounded, padded. The width is the caller's.
    private static void StyleCard(VisualElement card)
    {
        var s = card.style;
        s.backgroundColor = new StyleColor(COL_CARD_BG);
        s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = new StyleColor(COL_CARD_EDGE);
        s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
        Rounded(s, 6f);
        s.paddingTop = s.paddingBottom = 12f;
        s.paddingLeft = s.paddingRight = 14f;
        s.marginBottom = 12f;
    }

    private static Label AddPanelTitle(VisualElement card, string title)
    {
        var label = new Label { text = title };
        ZeroBox(label.style);
        FmFont(label, FmFontKind.Title);
        label.style.color = new StyleColor(COL_ACCENT);
        label.style.fontSize = 15f;
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        label.style.marginBottom = 8f;
        label.style.whiteSpace = WhiteSpace.Normal;
        card.Add(label);
        return label;
    }

    // A dim line of text; callers recolour it for notices. Without wrap it stays on one line.
    private static Label AddPanelLine(VisualElement parent, string text, bool wrap = false)
    {
        var label = new Label { text = text };
        ZeroBox(label.style);
        label.style.color = new StyleColor(COL_DIM);
        label.style.fontSize = 13f;
        label.style.marginBottom = 4f;
        label.style.whiteSpace = wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap;
        parent.Add(label);
        return label;
    }

    // The body lays its children out in a wrapping row; this one takes a row of its own.
    private static void AddFullWidth(VisualElement el)
    {
        el.style.width = new Length(100f, LengthUnit.Percent);
        _panelBody.Add(el);
    }

    /// <summary>
    /// The mark beside the pill's text: brand.png from the mod folder, read once, else a dot in
    /// the brand colour.
    /// </summary>
    private static VisualElement BrandMark(float size)
    {
        if (!_brandMarkTried)
        {
            _brandMarkTried = true;
            _brandMarkTex = LoadTexture(Path.Combine(ModDir, "brand.png"));
        }
        var mark = new VisualElement { pickingMode = PickingMode.Ignore };
        var s = mark.style;
        s.width = size; s.height = size; s.flexShrink = 0f;
        if (_brandMarkTex != null) s.backgroundImage = new StyleBackground(_brandMarkTex);
        else { s.backgroundColor = new StyleColor(COL_BRAND); Rounded(s, size / 2f); }
        return mark;
    }

    // "Ana María Ruiz" gives "AR", "Ruiz" gives "R", null or blank gives "".
    private static string Initials(string name)
    {
        var parts = (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var first = char.ToUpperInvariant(parts[0][0]).ToString();
        return parts.Length == 1 ? first : first + char.ToUpperInvariant(parts[parts.Length - 1][0]);
    }

    // A small outlined tag beside a name, as wide as its word, in the tier's tone when it names one.
    private static Label Chip(string tag)
    {
        var chip = Tag(BadgeLabel(tag), VerdictColour(tag), false);
        chip.style.width = new StyleLength(StyleKeyword.Auto);
        chip.style.paddingLeft = chip.style.paddingRight = 6f;
        return chip;
    }

    /// <summary>
    /// A badge word as shown: "SCOUT FIRST" looks up badge.scout_first, and a badge with no
    /// translation shows as it is. Null gives "".
    /// </summary>
    private static string BadgeLabel(string tag)
    {
        var key = "badge." + (tag ?? "").ToLowerInvariant().Replace(' ', '_');
        return Tr.Has(key) ? Tr.T(key) : tag ?? "";
    }

    /// <summary>
    /// A picture file in a box of the given size, round or square; with no picture, the name's
    /// initials on a muted disc, as FmPicture draws them.
    /// </summary>
    private static VisualElement Avatar(string picPath, string name, float size, bool round)
    {
        var host = new VisualElement { pickingMode = PickingMode.Ignore };
        var s = host.style;
        s.width = size; s.height = size; s.flexShrink = 0f;
        s.alignItems = Align.Center; s.justifyContent = Justify.Center;
        if (round) Rounded(s, size / 2f);
        var tex = LoadTexture(picPath);
        if (tex != null)
        {
            s.backgroundImage = new StyleBackground(tex);
            return host;
        }
        s.backgroundColor = new StyleColor(new Color(COL_INTERACT.r, COL_INTERACT.g, COL_INTERACT.b, 0.3f));
        var initials = new Label { text = Initials(name), pickingMode = PickingMode.Ignore };
        ZeroBox(initials.style);
        initials.style.color = new StyleColor(COL_DIM);
        initials.style.fontSize = size * 0.38f;
        initials.style.unityFontStyleAndWeight = FontStyle.Bold;
        host.Add(initials);
        return host;
    }

    /// <summary>
    /// A picture file as a texture, or null when there is no file or it does not decode. Kept by
    /// path, up to MAX_TEXTURES; only the first five failures are logged.
    /// </summary>
    private static Texture2D LoadTexture(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (_texCache.TryGetValue(path, out var cached)) return cached;
        try
        {
            // A missing file is not remembered, so a picture that appears later still loads.
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(File.ReadAllBytes(path))) tex = null;
            if (_texCache.Count < MAX_TEXTURES) _texCache[path] = tex;
            return tex;
        }
        catch (Exception ex)
        {
            if (_texWarnings++ < 5) Log.LogWarning($"PANEL: picture '{Path.GetFileName(path)}' failed: {ex.Message}");
            return null;
        }
    }

    // FM's own face for this kind of text, once AdoptFmFont has found it; else FM's body face,
    // else Unity's default stays.
    private static void FmFont(TextElement el, FmFontKind kind)
    {
        try
        {
            if (_fmFonts.TryGetValue(kind, out var font) || _fmFonts.TryGetValue(FmFontKind.Body, out font))
                el.style.unityFontDefinition = new StyleFontDefinition(font);
        }
        catch { }
    }

    // FM's body face on something we put into FM's own pages (the profile chip), so it reads like
    // the page around it.
    private static void FmFontOn(VisualElement root)
    {
        try
        {
            if (_fmFonts.TryGetValue(FmFontKind.Body, out var font))
                root.style.unityFontDefinition = new StyleFontDefinition(font);
        }
        catch { }
    }

    /// <summary>
    /// Takes FM's typefaces off the text already on screen under root and gives the panel FM's
    /// body face (it inherits down to every label). Font asset names sort them: "Condensed", a
    /// bold or title face, else the body. Tried on each show and heartbeat until the body face
    /// turns up, at most FONT_ADOPT_MAX_ATTEMPTS times.
    /// </summary>
    private static void AdoptFmFont(VisualElement root)
    {
        if (_fontAdopted || root == null || _fontAdoptAttempts >= FONT_ADOPT_MAX_ATTEMPTS) return;
        _fontAdoptAttempts++;
        void Scan(VisualElement el, int depth)
        {
            // Our own elements (all named fmdof-…) carry no FM face.
            if (el == null || depth > 60 || (el.name ?? "").StartsWith("fmdof-", StringComparison.Ordinal)) return;
            try
            {
                var text = el.TryCast<TextElement>();
                if (text != null)
                {
                    var font = text.resolvedStyle.unityFontDefinition;
                    var asset = font.fontAsset;
                    if (asset != null)
                    {
                        var n = asset.name ?? "";
                        var kind = n.Contains("Condensed") ? FmFontKind.Condensed
                            : n.Contains("Bold") || n.Contains("Title") ? FmFontKind.Title : FmFontKind.Body;
                        if (!_fmFonts.ContainsKey(kind)) _fmFonts[kind] = font;
                    }
                }
            }
            catch { }
            for (int i = 0; i < el.childCount; i++) Scan(el.ElementAt(i), depth + 1);
        }
        try
        {
            Scan(root, 0);
            if (_panel == null || !_fmFonts.TryGetValue(FmFontKind.Body, out var body))
            {
                if (_fontAdoptAttempts == FONT_ADOPT_MAX_ATTEMPTS) Log.LogInfo("PANEL: no FM font found; the panel keeps Unity's");
                return;
            }
            _panel.style.unityFontDefinition = new StyleFontDefinition(body);
            _fontAdopted = true;
            Log.LogInfo($"PANEL: FM font adopted ({_fmFonts.Count} faces)");
        }
        catch (Exception ex) { Log.LogWarning($"PANEL: font adopt failed: {ex.Message}"); }
    }

    // A click. A control inside a clickable row takes the click for itself: the stamp makes the
    // row's OnRowClick stand aside as the event bubbles up to it.
    private static void OnClick(VisualElement el, Action act)
    {
        HookEvent<ClickEvent>(el, () =>
        {
            _rowClickSuppressUntil = DateTime.UtcNow.AddMilliseconds(250);
            act();
        }, _panelCallbacks);
    }

    private static void OnHover(VisualElement el, Action enter, Action leave)
    {
        HookEvent<PointerEnterEvent>(el, enter, _panelCallbacks);
        HookEvent<PointerLeaveEvent>(el, leave, _panelCallbacks);
    }

    // A click on a whole row, unless a control inside it has just taken the click (OnClick).
    private static void OnRowClick(VisualElement el, Action act)
    {
        HookEvent<ClickEvent>(el, () =>
        {
            if (DateTime.UtcNow < _rowClickSuppressUntil) return;
            act();
        }, _panelCallbacks);
    }

    /// <summary>
    /// One UI event handler through the IL2CPP bridge. The managed delegate and its converted
    /// callback both go into keepAlive, so neither is collected while the element holds it; a
    /// handler that throws is logged rather than passed back to the game's event loop.
    /// </summary>
    private static void HookEvent<TEvent>(VisualElement el, Action handler, List<object> keepAlive)
        where TEvent : EventBase<TEvent>, new()
    {
        try
        {
            Action<TEvent> managed = _ =>
            {
                try { handler(); }
                catch (Exception ex) { Log.LogWarning($"PANEL: {typeof(TEvent).Name} handler failed: {ex.Message}"); }
            };
            var callback = DelegateSupport.ConvertDelegate<EventCallback<TEvent>>(managed);
            keepAlive.Add(managed);
            keepAlive.Add(callback);
            el.RegisterCallback<TEvent>(callback, TrickleDown.NoTrickleDown);
        }
        catch (Exception ex) { Log.LogWarning($"PANEL: {typeof(TEvent).Name} callback failed: {ex.Message}"); }
    }

    // The first element named so under root, root included, depth first; null when none is.
    private static VisualElement FindByName(VisualElement root, string name)
    {
        if (root == null) return null;
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            var hit = FindByName(root.ElementAt(i), name);
            if (hit != null) return hit;
        }
        return null;
    }

    private static void HideTooltip()
    {
        try { _tooltip?.RemoveFromHierarchy(); } catch { }
    }

    // The tip lines of something in the panel, in a raised box just under it; one tip at a time.
    private static void ShowTooltip(VisualElement anchor, List<string> lines)
    {
        HideTooltip();
        if (_panel == null) return;
        var tip = new VisualElement { name = "fmdof-tooltip", pickingMode = PickingMode.Ignore };
        var s = tip.style;
        s.position = Position.Absolute;
        s.left = anchor.worldBound.x - _panel.worldBound.x;
        s.top = anchor.worldBound.yMax - _panel.worldBound.y + 4f;
        s.maxWidth = 320f;
        s.backgroundColor = new StyleColor(COL_RAISED);
        s.paddingTop = s.paddingBottom = 6f;
        s.paddingLeft = s.paddingRight = 8f;
        Rounded(s, 4f);
        foreach (var line in lines) AddPanelLine(tip, line, true);
        _panel.Add(tip);
        _tooltip = tip;
    }

    // The chip leaves the profile page, and its callbacks go with it; the next poll decides
    // whether a page still wants one.
    private static void HideProfileChip()
    {
        try { _profileChip?.RemoveFromHierarchy(); } catch { }
        _profileChip = null;
        _profileChipFor = null;
        _profileChipCallbacks.Clear();
    }

    // A person in a card: the name underlines on hover, and a click asks the DoF about him.
    private static void MakePersonRowLive(VisualElement row, Label nameLabel, string name)
    {
        OnHover(row, () => nameLabel.text = "<u>" + name + "</u>", () => nameLabel.text = name);
        OnRowClick(row, () => AskFromPanel(Tr.T("summary.ask.other", ("name", name))));
    }

    /// <summary>
    /// A section title as shown: its title.&lt;slug&gt; translation (English when there is none);
    /// in "Shortlist — Ball-playing CB" the part after the dash is a profile, in FM's words.
    /// </summary>
    private static string DisplayTitle(string sectionTitle)
    {
        if (string.IsNullOrEmpty(sectionTitle)) return sectionTitle;
        int dash = sectionTitle.IndexOf(" — ", StringComparison.Ordinal);
        return dash > 0
            ? Tr.Title(sectionTitle.Substring(0, dash)) + " — " + Tr.Fm(sectionTitle.Substring(dash + 3))
            : Tr.Title(sectionTitle);
    }

    // A money figure as the panel prints it ("£22.0M"), in the display currency, so sums and
    // differences print back with the panel's own symbol. Null when it is no money text.
    private static double? ParseMoney(string text) =>
        Values.ParseMoney(text) is { } money ? Values.Disp(money.gbp) : null;

    // A number from setup.json as typed back: 900, 0.6, 1000000000. Null gives "", and a value
    // that is not a number shows its JSON text.
    private static string NumText(JsonNode n)
    {
        if (n == null) return "";
        try { return n.GetValue<double>().ToString(CultureInfo.InvariantCulture); }
        catch { return n.ToString(); }
    }

    // Whole numbers are written as integers (the pipeline reads ages, minutes and counts as
    // such), anything else as a decimal.
    private static JsonNode NumNode(double v) =>
        v == Math.Floor(v) && Math.Abs(v) < 1e15 ? JsonValue.Create((long)v) : JsonValue.Create(v);

    /// <summary>
    /// The known names the chat underlines: every person entry of the last sections, and each
    /// one's surname (the first full name to claim a surname keeps it). Rebuilt only when the
    /// sections change.
    /// </summary>
    private static void IndexNames()
    {
        var sections = _lastSections;
        if (ReferenceEquals(sections, _knownFrom) && _knownNames != null) return;
        _knownFrom = sections;
        var names = new List<string>();
        var surnames = new Dictionary<string, string>(StringComparer.Ordinal);
        if (sections != null)
            foreach (var e in sections.SelectMany(s => s.entries))
            {
                if (!e.person || string.IsNullOrWhiteSpace(e.title) || names.Contains(e.title)) continue;
                names.Add(e.title);
                var parts = e.title.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) surnames.TryAdd(parts[parts.Length - 1], e.title);
            }
        _knownSurnames = surnames;
        _knownNames = names.ToArray();
    }

    // Whether text[index, index + length) stands as a word: no letter or digit touches it on
    // either side.
    private static bool WordAt(string text, int index, int length) =>
        (index == 0 || !char.IsLetterOrDigit(text[index - 1]))
        && (index + length >= text.Length || !char.IsLetterOrDigit(text[index + length]));
}
