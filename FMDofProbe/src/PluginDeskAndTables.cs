using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Unity.IL2CPP;
using FMDofProbe.Pipeline;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMDofProbe;

public partial class Plugin : BasePlugin
{
    // The desk's tag: solid colour is action, outline is information.
    private static Label Tag(string text, Color c, bool solid, float width = 76f)
    {
        Label t = new Label();
        t.text = text;
        IStyle st = t.style;
        ZeroBox(st);
        st.fontSize = 10f;
        st.unityFontStyleAndWeight = FontStyle.Bold;
        st.unityTextAlign = TextAnchor.MiddleCenter;
        st.width = width;
        st.flexShrink = 0f;
        st.paddingTop = 1f; st.paddingBottom = 1f;
        Rounded(st, 3f);
        if (solid) { st.backgroundColor = c; st.color = COL_INK; }
        else
        {
            st.color = c;
            // The outline uses the tag colour at 0.55 alpha so the border sits quieter than the
            // text.
            StyleColor bd = new Color(c.r, c.g, c.b, 0.55f);
            st.borderTopColor = bd; st.borderBottomColor = bd; st.borderLeftColor = bd; st.borderRightColor = bd;
            st.borderTopWidth = 1f; st.borderBottomWidth = 1f; st.borderLeftWidth = 1f; st.borderRightWidth = 1f;
        }
        // tags ignore picking so hover passes to the row.
        t.pickingMode = PickingMode.Ignore;
        return t;
    }

    private static Label DealTag(string move)
    {
        switch (move)
        {
            case "IN": return Tag(BadgeLabel(move), COL_SIGN, true);
            case "OUT": return Tag(BadgeLabel(move), COL_STRETCH, true);
            case "STAFF": return Tag(BadgeLabel(move), COL_DIM, false);
            // A null move still gets a tag, drawn with an empty label.
            default: return Tag(BadgeLabel(move ?? ""), COL_SCOUT, true);
        }
    }

    // the desk's own slip tags: colour is meaning. closers (BID/PLAN/WINDOW/TARGET)
    // solid; keepers (UNHAPPY) solid red; standing notes (NEWS/INJURY/SCOUT/REVIEW) outline.
    private static Label DeskTag(string tag)
    {
        switch (tag)
        {
            case "BID": return Tag(BadgeLabel(tag), COL_STRETCH, true);
            case "UNHAPPY": return Tag(BadgeLabel(tag), COL_RISK, true);
            case "INJURY": return Tag(BadgeLabel(tag), COL_RISK, false);
            case "TARGET": return Tag(BadgeLabel(tag), COL_SIGN, true);
            case "SCOUT": return Tag(BadgeLabel(tag), COL_SCOUT, false);
            case "PLAN": return Tag(BadgeLabel(tag), COL_INTERACT, true);
            case "WINDOW": return Tag(BadgeLabel(tag), COL_STRETCH, true);
            case "REVIEW": return Tag(BadgeLabel(tag), COL_SIGN, false);
            // A null tag reads as NEWS; any unknown tag keeps its own text with the outline style.
            default: return Tag(BadgeLabel(tag ?? "NEWS"), COL_STRETCH, false);
        }
    }

    private static void RenderDeskRows(VisualElement parent, List<PanelEntry> entries)
    {
        int i = 0;
        foreach (PanelEntry en in entries)
        {
            try
            {
                PanelRow r = en.row ?? new PanelRow();
                VisualElement rowWrap = new VisualElement();
                // Every second row gets a faint stripe; the counter advances even when a row
                // throws, so stripes follow list position.
                if (i++ % 2 == 1) rowWrap.style.backgroundColor = new Color(1f, 1f, 1f, 0.035f);
                Rounded(rowWrap.style, 4f);
                VisualElement line = TableLine();
                line.style.paddingTop = 5f; line.style.paddingBottom = 5f;
                line.style.paddingLeft = 2f; line.style.paddingRight = 6f;
                Rounded(line.style, 4f);
                // A row without uid still gets a hidden picture so its tag and title line up with
                // the rows that have one.
                VisualElement pic = FmPicture(r.uid != null ? ("person_" + r.uid) : null, en.title, TOPBAR_FACE, round: true);
                pic.style.marginRight = 10f;
                if (r.uid == null) pic.style.visibility = Visibility.Hidden;
                line.Add(pic);
                Label rowTag = DeskTag(en.badge);
                rowTag.style.marginRight = 12f;
                line.Add(rowTag);
                Label tl = new Label();
                tl.text = en.title ?? "";
                ZeroBox(tl.style); tl.style.color = COL_TEXT; tl.style.fontSize = 13f;
                tl.style.flexGrow = 1f; tl.style.flexShrink = 1f;
                tl.style.whiteSpace = WhiteSpace.Normal; tl.pickingMode = PickingMode.Ignore;
                line.Add(tl);
                Label why = Cell(r.why, 96f, COL_DIM, TextAnchor.MiddleRight, 11f);
                why.pickingMode = PickingMode.Ignore;
                line.Add(why);
                // the ask affordance: the log's logic, one click from the row.
                Label ask = Tag("ask", COL_INTERACT, true, 44f);
                ask.style.color = Color.white;
                ask.style.marginLeft = 6f; ask.style.visibility = Visibility.Hidden;
                line.Add(ask);
                string? askQuestion = en.ask;
                OnHover(line, () => { line.style.backgroundColor = COL_HOVER;
                    ask.style.visibility = Visibility.Visible; },
                    () => { line.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
                    ask.style.visibility = Visibility.Hidden; });
                // A row with no ask question still shows the hover ask tag but gets no click
                // handler.
                if (!string.IsNullOrEmpty(askQuestion))
                    OnRowClick(line, () => AskFromPanel(askQuestion!));
                rowWrap.Add(line);
                parent.Add(rowWrap);
            }
            catch (Exception ex) { Log!.LogWarning($"PANEL desk row error: {ex.Message}"); }
        }
    }

    // ---- the desk table -----------------------------------------------------
    // Columns: portrait | desk tag | title | why | ask.

    // Rating colours are the desk's: Outstanding/Excellent the sign colour,
    // Very Good a lifted sign, Good the page text, Competent/Reasonable muted,
    // anything below the stretch colour.
    private static Color RatingColour(string? word)
    {
        switch (word)
        {
            case "Outstanding":
            case "Excellent": return COL_SIGN;
            // Very Good reuses the sign colour at 0.75 alpha rather than a new hue.
            case "Very Good": return new Color(COL_SIGN.r, COL_SIGN.g, COL_SIGN.b, 0.75f);
            case "Good": return COL_TEXT;
            case "Competent":
            case "Reasonable": return COL_DIM;
            default: return COL_STRETCH;
        }
    }

    // Tooltip lines for the recent-five chart.
    private static List<string> Last5Tips => new List<string> { Tr.T("tip.last5.what"), Tr.T("tip.last5.read") };
    private static PanelRow? ParseRow(JsonElement en)
    {
        // A missing or non-object row yields null; field readers return null for absent keys or
        // wrong types, so a string number or fractional age comes back null.
        if (!en.TryGetProperty("row", out JsonElement r) || r.ValueKind != JsonValueKind.Object) return null;
        string? S(string k) => r.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int? I(string k) => r.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : (int?)null;
        return new PanelRow
        {
            kind = S("kind"), uid = S("uid"), club = S("club"), clubUid = S("club_uid"), fee = S("fee"), wage = S("wage"), why = S("why"),
            reports = I("reports"),
            idle = r.TryGetProperty("idle", out JsonElement id) && id.ValueKind == JsonValueKind.True,
            ratings = r.TryGetProperty("ratings", out JsonElement rs) && rs.ValueKind == JsonValueKind.Array
                ? rs.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : null,
            age = I("age"),
            score = I("score"),
            expires = S("expires"),
            expiresSoon = r.TryGetProperty("expires_soon", out JsonElement es) && es.ValueKind == JsonValueKind.True,
            last5 = r.TryGetProperty("last5", out JsonElement l5) && l5.ValueKind == JsonValueKind.Array
                ? l5.EnumerateArray().Select(x => x.TryGetInt32(out int n) ? n : 0).ToList() : null,
            notes = r.TryGetProperty("notes", out JsonElement nt) && nt.ValueKind == JsonValueKind.Array
                ? nt.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : null,
        };
    }

    // A portrait drawn by the game's image control from a picture key. Round
    // hosts show the person's initials beneath and clip the photo to a circle.
    // Failures are counted, not fatal.
    private static VisualElement FmPicture(string? key, string? name, float size, bool round)
    {
        VisualElement host = new VisualElement();
        IStyle s = host.style;
        s.width = size; s.height = size; s.flexShrink = 0f;
        s.overflow = Overflow.Hidden; s.alignItems = Align.Center; s.justifyContent = Justify.Center;
        host.pickingMode = PickingMode.Ignore;
        if (round)
        {
            // A radius of half the size turns the square host into a circle, and overflow hidden
            // clips the photo to it.
            Rounded(s, size / 2f);
            s.backgroundColor = new Color(COL_INTERACT.r, COL_INTERACT.g, COL_INTERACT.b, 0.3f);
            // initials sit under the photo so an unsampled key stays a circle of
            // the person's letters rather than a hole in the table.
            Label initials = new Label { text = Initials(name) };
            initials.style.color = COL_DIM;
            // Initials scale with the host; a 32-pixel face gives about 12-point letters.
            initials.style.fontSize = size * 0.38f;
            initials.style.unityFontStyleAndWeight = FontStyle.Bold;
            StyleLength none = 0f;
            initials.style.marginLeft = none; initials.style.marginRight = none;
            initials.style.marginTop = none; initials.style.marginBottom = none;
            initials.style.paddingLeft = none; initials.style.paddingRight = none;
            initials.style.paddingTop = none; initials.style.paddingBottom = none;
            initials.pickingMode = PickingMode.Ignore;
            host.Add(initials);
        }
        if (!string.IsNullOrEmpty(key))
        {
            // people known to render only in new-game form go straight to it.
            if (key!.StartsWith("person_", StringComparison.Ordinal) && _newgenUids.Contains(key.Substring(7)))
                key = "newgen_" + key.Substring(7);
            try
            {
                // the photo is an image element filling the host; the host
                // stays the laid-out thing (circle clips it).
                SI.UI.Image img = new SI.UI.Image();
                UnityEngine.UIElements.VisualElement iv = img;
                iv.style.position = Position.Absolute;
                StyleLength inset = 0f;
                iv.style.left = inset; iv.style.top = inset; iv.style.right = inset; iv.style.bottom = inset;
                iv.pickingMode = PickingMode.Ignore;
                host.Add(iv);
                img.SetImage(key, null);
                // checked once due; a missing round face hides only the photo,
                // any other missing picture hides its host.
                lock (_picChecks) _picChecks.Add((img, DateTime.UtcNow.AddSeconds(3), round ? null : host, key));
            }
            catch (Exception ex)
            {
                // The counter is checked before it increments, so at most five failures are logged
                // in total; later ones are silent but the host is still returned.
                if (_texWarnings++ < 5) Log!.LogWarning($"PANEL: FM picture '{key}' failed: {ex.Message}");
            }
        }
        return host;
    }

    // Due picture checks. A picture without a real texture (none, tiny, or the
    // UnityWhite placeholder) is reloaded in new-game form when it was a person
    // photo, and hidden otherwise. A new-game face that renders marks its uid so
    // later pictures of that person load it directly.
    private static void PicturePoll()
    {
        List<(SI.UI.Image img, DateTime due, VisualElement? frame, string? key)> due;
        lock (_picChecks)
        {
            // An empty queue returns before the clock is read, so the idle poll costs only the
            // lock.
            if (_picChecks.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            // Due entries are copied out and removed under the lock, and SetImage and styling run
            // after it is released; the retry takes the lock again on its own.
            due = _picChecks.Where(x => x.due <= now).ToList();
            _picChecks.RemoveAll(x => x.due <= now);
        }
        foreach (var (img, _, frame, key) in due)
            try
            {
                // An image detached from any panel has been torn down with its row, so there is
                // nothing left to test or hide; it is dropped rather than requeued.
                if (((UnityEngine.UIElements.VisualElement)img).panel == null) continue;
                UnityEngine.Texture t = ((UnityEngine.UIElements.Image)img).image;
                // A texture counts as real only above 16 pixels each way and not named as the
                // UnityWhite placeholder; a 16x16 texture therefore fails and triggers the retry.
                bool has = t != null && t.width > 16 && t.height > 16
                    && (t.name ?? "").IndexOf("UnityWhite", StringComparison.Ordinal) < 0;
                // Only a rendered newgen_ key records its uid, so a person photo that works in its
                // own form never joins the direct-to-newgen set.
                if (has) { if (key != null && key.StartsWith("newgen_", StringComparison.Ordinal)) _newgenUids.Add(key.Substring(7)); continue; }
                if (key != null && key.StartsWith("person_", StringComparison.Ordinal))
                {
                    // Substring(7) strips the seven characters of "person_", so "person_123" is
                    // retried as "newgen_123" and checked again three seconds later.
                    string ng = "newgen_" + key.Substring(7);
                    img.SetImage(ng, null);
                    // The retry key starts with newgen_, so a second failure falls through to
                    // hiding rather than looping back here.
                    lock (_picChecks) _picChecks.Add((img, DateTime.UtcNow.AddSeconds(3), frame, ng));
                }
                else (frame ?? (VisualElement)img).style.display = DisplayStyle.None;
            }
            catch { }
    }

    // A fixed-width table cell: no wrapping, ellipsis on overflow, no margins
    // and four pixels of horizontal padding.
    private static Label Cell(string text, float width, Color colour, TextAnchor align = TextAnchor.MiddleRight, float size = 12f)
    {
        Label l = new Label();
        l.text = text ?? "";
        IStyle s = l.style;
        s.color = colour;
        s.fontSize = size;
        s.width = width;
        s.flexShrink = 0f;
        s.unityTextAlign = align;
        s.whiteSpace = WhiteSpace.NoWrap;
        s.overflow = Overflow.Hidden;
        s.textOverflow = TextOverflow.Ellipsis;
        StyleLength none = 0f;
        s.marginLeft = none; s.marginRight = none; s.marginTop = none; s.marginBottom = none;
        s.paddingLeft = 4f; s.paddingRight = 4f;
        return l;
    }

    // The real table-cell pattern: an unstyled VisualElement is a div that stacks
    // its children down. Every row must be a row element of its own.
    private static VisualElement TableLine()
    {
        return new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                alignItems = Align.Center,
            }
        };
    }

    // The recent five as a bar chart. Lit bars are games played, a zero is a
    // stub — the absence is the information. Right-aligned in the cell, oldest left.
    private static VisualElement Last5Bars(List<int>? mins, float width)
    {
        VisualElement box = TableLine();
        box.style.width = width; box.style.flexShrink = 0f; box.style.height = 18f;
        box.style.alignItems = Align.FlexEnd; box.style.justifyContent = Justify.FlexEnd;
        box.style.paddingRight = 4f;
        // A null list still returns a sized, empty box so the column keeps its width.
        if (mins == null) return box;
        // Only the last five values are drawn, in list order, so extra history is ignored and a
        // shorter list draws fewer bars against the right edge.
        foreach (int m in mins.TakeLast(5))
        {
            VisualElement bar = new VisualElement();
            // A played game grows from 4 to 18 pixels in step with minutes up to 90, so 45 minutes
            // gives 4 + 14 × 0.5 = 11; anything beyond 90 is capped at 18, and zero or negative
            // stays a 2-pixel stub.
            float h = m <= 0 ? 2f : 4f + 14f * Math.Min(1f, m / 90f);
            bar.style.width = 6f; bar.style.height = h;
            bar.style.marginLeft = 2f;
            bar.style.backgroundColor = m <= 0 ? COL_CARD_EDGE
                : new Color(COL_TEXT.r, COL_TEXT.g, COL_TEXT.b, m >= 60 ? 0.8f : 0.45f);
            Rounded(bar.style, 1f);
            box.Add(bar);
        }
        return box;
    }
}
