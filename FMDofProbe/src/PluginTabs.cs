using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UIElements;
using FMDofProbe.Pipeline;

namespace FMDofProbe;

// The panel's data and its three section tabs: panel.json read into the sections and the
// statics the panel draws from, then Overview, Squad and Targets drawn by their renderers.
public partial class Plugin : BasePlugin
{
    /// <summary>
    /// Reads panel.json (the core's pipeline writes it) when its write time has moved: the
    /// sections, the header (title, club, badge, the DoF), the save, the handover, the window
    /// plan and the depth slots. All of it is parsed
    /// first and swapped in whole, so a file that does not read keeps the last good panel. The
    /// stamp is taken before the parse, so a bad file is tried again only once it is rewritten.
    /// </summary>
    private static void ReadPanelJson()
    {
        try
        {
            var path = Path.Combine(ModDir, PanelFile);
            if (!File.Exists(path)) return;
            var mtime = File.GetLastWriteTimeUtc(path);
            if (mtime == _panelParsedMtime) return;
            _panelParsedMtime = mtime;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var top = new JsonDataHolder { Document = doc.RootElement };
            var root = top.Document;

            var sections = new List<PanelSection>();
            if (root.TryGetProperty("sections", out var ss))
                foreach (var s in ss.EnumerateArray())
                {
                    var sh = new JsonEntryHolder { Entries = s };
                    var section = new PanelSection { title = ReadOptionalString("title", ref sh), lines = JsonStrings(s, "lines") ?? new List<string>() };
                    if (s.TryGetProperty("entries", out var es))
                        foreach (var en in es.EnumerateArray())
                        {
                            var eh = new JsonEntryHolder { Entries = en };
                            string S(string k) => ReadOptionalString(k, ref eh);
                            section.entries.Add(new PanelEntry
                            {
                                badge = S("badge"), title = S("title"), sub = S("sub"), right = S("right"), big = S("big"),
                                label = S("label"), pic = S("pic"), attr = S("attr"), tone = S("tone"), market = S("market"),
                                id = S("id"), ask = S("ask"),
                                person = en.TryGetProperty("person", out var p) && p.ValueKind == JsonValueKind.True,
                                reasons = JsonStrings(en, "reasons"),
                                row = ParseRow(en),
                            });
                        }
                    sections.Add(section);
                }

            string dofName = null, dofUid = null, dofPic = "";
            if (root.TryGetProperty("dof", out var d))
            {
                var dh = new JsonEntryRef { Entries = d };
                dofName = ReadNullableString("name", ref dh);
                dofUid = ReadNullableString("uid", ref dh);
                dofPic = ReadNullableString("pic", ref dh) ?? "";
            }
            var handover = root.TryGetProperty("handover", out var h)
                ? new Handover.Event { From = ReadStringProperty(h, "from"), To = ReadStringProperty(h, "to") } : null;
            var window = root.TryGetProperty("window", out var w) && w.ValueKind == JsonValueKind.Object ? ParseWindow(w) : null;
            var depth = new List<DepthSlotUi>();
            if (root.TryGetProperty("depth", out var dp))
                foreach (var slot in dp.EnumerateArray())
                {
                    var dsh = new JsonEntryHolder { Entries = slot };
                    depth.Add(new DepthSlotUi
                    {
                        pos = ReadOptionalString("pos", ref dsh), level = ReadOptionalString("level", ref dsh), heir = ReadOptionalString("heir", ref dsh),
                        faded = slot.TryGetProperty("faded", out var f) && f.ValueKind == JsonValueKind.True,
                        slots = slot.TryGetProperty("slots", out var n) && n.TryGetInt32(out var k) ? k : 1,
                    });
                }

            // A file without a title keeps the panel's own.
            var title = ReadStringOrEmpty("title", ref top);
            if (title.Length > 0) _panelTitle = title;
            _panelClub = ReadStringOrEmpty("club", ref top);
            _panelBadgePath = ReadStringOrEmpty("badge", ref top);
            _panelScreensRead = ReadStringProperty(root, "screens_read");
            _deskSave = ReadStringProperty(root, "save");
            _dofName = dofName;
            _chipDofName = dofName;
            _dofUid = dofUid;
            _dofPicPath = dofPic;
            _handoverFrom = handover?.From;
            _handoverTo = handover?.To;
            _window = window;
            _depth = depth;
            _lastSections = sections;
            IndexNames();
            Log.LogInfo($"PANEL: {sections.Count} sections from {PanelFile}");
        }
        catch (Exception ex) { Log.LogWarning($"PANEL: {PanelFile} not read, the last panel stays: {ex.Message}"); }
    }

    // A JSON list of strings, or null when the key holds no list.
    private static List<string> JsonStrings(JsonElement el, string key) =>
        el.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(x => x.GetString()).ToList() : null;

    // The window plan as its cards draw it; the planner's English sentences in the panel's language.
    private static WindowUi ParseWindow(JsonElement w)
    {
        var wh = new JsonEntryHolder { Entries = w };
        var win = new WindowUi
        {
            id = ReadOptionalString("id", ref wh), name = ReadOptionalString("name", ref wh),
            budget = Display.PlanBudget(ReadOptionalString("budget", ref wh)),
            grade = Display.Grade(ReadOptionalString("grade", ref wh)),
            // The edits so far travel as JSON text; EditWindow adds to them.
            edits = w.TryGetProperty("edits", out var e) && e.ValueKind == JsonValueKind.Object ? e.GetRawText() : null,
            dropped = (JsonStrings(w, "dropped") ?? new List<string>()).Select(Display.PlanDropped).ToList(),
        };
        if (w.TryGetProperty("items", out var items))
            foreach (var it in items.EnumerateArray())
            {
                var ih = new JsonEntryHolder { Entries = it };
                string S(string k) => ReadOptionalString(k, ref ih);
                var kind = S("kind");
                win.items.Add(new WindowItemUi
                {
                    kind = kind, pos = S("pos"), why = kind == "sale" ? Display.SaleWhy(S("why")) : Display.PlanWhy(S("why")),
                    name = S("name"), uid = S("uid"), club = S("club"), tag = S("tag"), fee = S("fee"),
                    status = S("status"), note = Display.PlanNote(S("note")),
                    options = it.TryGetProperty("options", out var o) && o.TryGetInt32(out var n) ? n : 0,
                });
            }
        return win;
    }

    /// <summary>
    /// Overview and Squad: their Layouts sections in SectionOrderer's order, the first group in
    /// the left column and the second in the right. Targets: the summary banner and the window
    /// plan over every section no layout claims, in the file's order.
    /// </summary>
    private static void BuildSectionTab()
    {
        var hasLayout = Layouts.TryGetValue(_activeTab, out var groups);
        var claimed = Layouts.Values.Select(g => new SectionOrderer { Groups = g }).ToList();
        var orderer = new SectionOrderer { Groups = hasLayout ? groups : (new string[0], new string[0]) };
        var ranked = (_lastSections ?? new List<PanelSection>())
            .Select(orderer.CreateRankedSection)
            .Where(r => hasLayout ? r.Item2 < 1000 : claimed.All(o => o.GetSectionRank(r.Item1) == 1000))
            .OrderBy(r => r.Item2).ThenBy(r => r.Item3)
            .ToList();
        if (_lastSections == null || (hasLayout && ranked.Count == 0))
        {
            AddPanelLine(_panelBody, Tr.T("panel.no_data"), true);
            return;
        }
        if (!hasLayout)
        {
            var summary = BuildTargetsSummary(_lastSections);
            if (summary != null) AddFullWidth(summary);
            if (_window != null) AddFullWidth(WindowCard(_window));
        }
        // "Off the table" starts folded, once; after that its title folds and opens it, as any
        // section's does.
        if (!_offTableFoldInit) { _offTableFoldInit = true; _foldedSections.Add(OFF_TABLE); }
        var left = new VisualElement();
        var right = new VisualElement();
        foreach (var col in new[] { left, right })
        {
            col.style.flexGrow = 1f;
            col.style.flexBasis = 0f;
            col.style.minWidth = 0f;
        }
        if (hasLayout) { left.style.marginRight = 12f; _panelBody.Add(left); _panelBody.Add(right); }
        else AddFullWidth(left);
        foreach (var (section, rank, _) in ranked)
            (hasLayout && rank >= 100 ? right : left).Add(SectionCard(section));
    }

    // One section: a row of stat cards when every entry is a figure; else a card with its title
    // (a click folds it), its lines, and its entries as its table, the desk's rows or plain lines.
    private static VisualElement SectionCard(PanelSection section)
    {
        var title = section.title ?? "";
        if (section.entries.Count > 0 && section.entries.All(e => e.big != null)) return StatCards(section);
        var card = new VisualElement();
        StyleCard(card);
        var folded = _foldedSections.Contains(title);
        var head = AddPanelTitle(card, folded ? $"{DisplayTitle(title)} ({section.entries.Count})" : DisplayTitle(title));
        OnClick(head, () =>
        {
            if (!_foldedSections.Remove(title)) _foldedSections.Add(title);
            RebuildPanelBody();
        });
        if (folded) return card;
        foreach (var line in section.lines) AddPanelLine(card, line, true);
        if (title == "Recruitment team") AddTable(card, section.entries, StaffCols, StaffHeads, StaffCells);
        else if (title == "Squad") AddTable(card, section.entries, SquadCols, SquadHeads, SquadCells);
        else if (title == "Deals in progress") AddTable(card, section.entries, DealCols, DealHeads, DealCells);
        else if (title.StartsWith("Shortlist") || title == OFF_TABLE) AddTable(card, section.entries, TableCols, TableHeads, TargetCells);
        else if (title == "Recommendations") RenderDeskRows(card, section.entries);
        else
            foreach (var e in section.entries)
            {
                var line = AddPanelLine(card, string.Join(" · ", new[] { e.badge != null ? BadgeLabel(e.badge) : null, e.title, e.big, e.label, e.sub, e.right }
                    .Where(x => !string.IsNullOrEmpty(x))), true);
                if (!string.IsNullOrEmpty(e.ask)) OnRowClick(line, () => AskFromPanel(e.ask));
            }
        return card;
    }

    /// <summary>
    /// A table: the heads over its columns (width 0 is the name, which takes what is left), then a
    /// line an entry: the portrait, the name and the cells the table's own function gives. A line
    /// with an ask asks it; a person's line without one asks about him.
    /// </summary>
    private static void AddTable(VisualElement card, List<PanelEntry> entries, float[] cols, string[] heads, Func<PanelEntry, PanelRow, VisualElement[]> cells)
    {
        Label Grow(Label l) { l.style.width = new StyleLength(StyleKeyword.Auto); l.style.flexGrow = 1f; l.style.flexShrink = 1f; return l; }
        var head = TableLine();
        for (int i = 0; i < cols.Length; i++)
        {
            var h = Cell(Tr.Title(heads[i]), cols[i], COL_DIM, i == 1 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, 11f);
            head.Add(cols[i] == 0f ? Grow(h) : h);
        }
        card.Add(head);
        foreach (var e in entries)
        {
            var r = e.row ?? new PanelRow();
            var line = TableLine();
            line.style.paddingTop = line.style.paddingBottom = 3f;
            var pic = FmPicture(r.uid != null ? "person_" + r.uid : null, e.title, TOPBAR_FACE, round: true);
            pic.style.marginRight = cols[0] - TOPBAR_FACE;
            if (r.uid == null) pic.style.visibility = Visibility.Hidden;
            line.Add(pic);
            var name = Grow(Cell(e.title, 0f, COL_TEXT, TextAnchor.MiddleLeft, 13f));
            line.Add(name);
            foreach (var cell in cells(e, r)) line.Add(cell);
            if (!string.IsNullOrEmpty(e.ask)) OnRowClick(line, () => AskFromPanel(e.ask));
            else if (e.person && !string.IsNullOrEmpty(e.title)) MakePersonRowLive(line, name, e.title);
            card.Add(line);
        }
    }

    // Staff: his reports, then ability, potential and adapting / data in the desk's rating colours.
    private static VisualElement[] StaffCells(PanelEntry e, PanelRow r)
    {
        Label Rating(int i)
        {
            var word = r.ratings != null && i < r.ratings.Count ? r.ratings[i] : null;
            return Cell(Tr.Fm(word), StaffCols[3 + i], RatingColour(word));
        }
        return new VisualElement[] { Cell(r.reports?.ToString(), StaffCols[2], COL_TEXT), Rating(0), Rating(1), Rating(2) };
    }

    // Squad: age, the last five games as bars (their tips on hover), contract (red when it ends
    // soon), value and wage.
    private static VisualElement[] SquadCells(PanelEntry e, PanelRow r)
    {
        var bars = Last5Bars(r.last5, SquadCols[3]);
        bars.name = "fmdof-last5";
        OnHover(bars, () => ShowTooltip(bars, Last5Tips), HideTooltip);
        return new VisualElement[]
        {
            Cell(r.age?.ToString(), SquadCols[2], COL_TEXT), bars,
            Cell(Display.Date(r.expires), SquadCols[4], r.expiresSoon ? COL_RISK : COL_TEXT),
            Cell(e.market, SquadCols[5], COL_TEXT), Cell(r.wage, SquadCols[6], COL_TEXT),
        };
    }

    // Deals: the move's tag (in, out, staff) and the fee.
    private static VisualElement[] DealCells(PanelEntry e, PanelRow r)
    {
        var move = DealTag(e.badge);
        move.style.marginLeft = move.style.marginRight = (DealCols[2] - 76f) / 2f;
        return new VisualElement[] { move, Cell(r.fee ?? e.right, DealCols[3], COL_TEXT) };
    }

    // Targets: age, the verdict in its tier's colour, score, fee and wage.
    private static VisualElement[] TargetCells(PanelEntry e, PanelRow r)
    {
        var verdict = Tag(BadgeLabel(e.badge), VerdictColour(e.badge), true, TableCols[3] - 8f);
        verdict.style.marginLeft = verdict.style.marginRight = 4f;
        return new VisualElement[]
        {
            Cell(r.age?.ToString(), TableCols[2], COL_TEXT), verdict, Cell(r.score?.ToString(), TableCols[4], COL_TEXT),
            Cell(r.fee, TableCols[5], COL_TEXT), Cell(r.wage, TableCols[6], COL_TEXT),
        };
    }

    // A section of figures as a row of stat cards: the transfer budget first, then the window,
    // then the rest in the file's order; each card its figure, its caption and its sub / right pair.
    private static VisualElement StatCards(PanelSection section)
    {
        var tiles = section.entries;
        var context = new PanelContext { tiles = tiles, row = TableLine() };
        context.row.style.alignItems = Align.Stretch;
        var budget = FindTile(id => id == "transfer_budget", l => l.StartsWith("transfer budget remaining"), ref context);
        var window = FindTile(id => id == "window" || id == "window_until", l => l.Contains("window open"), ref context);
        var order = new[] { budget, window }.Where(t => t != null).Concat(tiles.Where(t => t != budget && t != window)).ToList();
        foreach (var tile in order)
            AddStatCard(tile.title ?? DisplayTitle(section.title), tile, null, new List<(string, string)> { (tile.sub, tile.right) }, null, ref context);
        return context.row;
    }

    // The window plan: its title, the planner's budget line, grade and what was dropped, then one
    // decision card an item, side by side, each with its edit links.
    private static VisualElement WindowCard(WindowUi win)
    {
        var card = new VisualElement();
        StyleCard(card);
        AddPanelTitle(card, Tr.T("wcard.title", ("window", WindowWord(win.name ?? ""))));
        foreach (var line in new[] { win.budget, win.grade }.Concat(win.dropped).Where(l => !string.IsNullOrEmpty(l)))
            AddPanelLine(card, line, true);
        var items = TableLine();
        items.style.alignItems = Align.Stretch;
        items.style.marginTop = 6f;
        for (int i = 0; i < win.items.Count; i++) items.Add(WindowItemBox(win.items[i], gap: i > 0));
        card.Add(items);
        return card;
    }
}
