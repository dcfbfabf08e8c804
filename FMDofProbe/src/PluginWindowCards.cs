/*
 * Builds two kinds of panel card: one for each planned transfer-window item, and one summary card
 * for the shortlist. WindowItemBox draws a signing or sale item with its reason, person, note and
 * edit links; those links change the window's edit JSON through EditWindow callbacks.
 * BuildTargetsSummary reads the panel sections for shortlist targets and budget figures and adds
 * fee and wage caps from the setup policy. From these it picks a one-line conclusion, a breakdown
 * line and the target for an ask button. NameList and DominantReason phrase the name lists and the
 * shared fail reason used in that text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UIElements;
using Tr = FMDofProbe.Pipeline.Tr;

namespace FMDofProbe;

public partial class Plugin
{
    /// <summary>
    /// Several of these boxes sit side by side in one row, so each grows from a zero basis to take
    /// an equal share; gap is passed false for the first box. With editable false the card has no
    /// links and is read-only.
    /// </summary>
    private static VisualElement WindowItemBox(WindowItemUi it, bool gap = true, bool editable = true)
    {
        var card = new VisualElement();
        card.style.flexGrow = 1;
        card.style.flexBasis = 0;
        if (gap) card.style.marginLeft = 10; // beside, not stacked
        card.style.paddingLeft = 12; card.style.paddingRight = 12;
        card.style.paddingTop = 10; card.style.paddingBottom = 10;
        card.style.backgroundColor = new Color(1, 1, 1, 0.035f);
        card.style.borderLeftWidth = 3;
        // Status wins over kind: a done item gets the sign colour even when it is a sale, and only
        // unfinished items are coloured by kind.
        card.style.borderLeftColor = it.status == "done" ? COL_SIGN
            : it.kind == "sale" ? COL_STRETCH : COL_INTERACT;
        Rounded(card.style, 4f);
        var head = TableLine();
        head.style.justifyContent = Justify.SpaceBetween;
        // Sale cards get a fixed title, while every other kind is titled by the bucketed position
        // it fills.
        var title = new Label { text = it.kind == "sale" ? Tr.Up(Tr.T("wcard.sell")) : Tr.Up(Tr.T("wcard.sign_pos", ("pos", Tr.Bucket(it.pos)))) };
        ZeroBox(title.style); FmFont(title, FmFontKind.Title); title.style.fontSize = 15;
        title.style.color = it.kind == "sale" ? COL_STRETCH : COL_TEXT;
        head.Add(title);
        // The status lives in the corner as a tag.
        head.Add(StatusTag(it.status));
        card.Add(head);

        // Below: the reason.
        var body = new Label { text = it.why ?? "" };
        ZeroBox(body.style); body.style.color = COL_DIM;
        body.style.fontSize = 12; body.style.marginTop = 4;
        body.style.whiteSpace = WhiteSpace.Normal;
        card.Add(body);

        // THE PERSON: picture + name + club/fee.
        if (it.name != null)
        {
            var profile = TableLine();
            profile.style.marginTop = 8;
            // Without a uid, a null picture id is passed, and the picture is drawn from the name
            // alone.
            var pic = FmPicture(it.uid != null ? "person_" + it.uid : null, it.name, 30f, true);
            pic.style.marginRight = 8;
            profile.Add(pic);
            var text = new VisualElement();
            text.style.flexShrink = 1;
            var nameLine = TableLine();
            var nameLabel = new Label { text = it.name };
            ZeroBox(nameLabel.style); nameLabel.style.color = COL_TEXT;
            nameLabel.style.fontSize = 13;
            nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            nameLabel.style.marginRight = 8;
            nameLine.Add(nameLabel);
            if (it.tag != null)
            {
                nameLine.Add(Chip(it.tag));
            }
            text.Add(nameLine);
            // Empty parts are dropped so no stray separator shows: a club with no fee gives just
            // the club, and if both are empty no line is added.
            var sub = string.Join(" · ", new[] { it.club, it.fee }.Where(x => !string.IsNullOrEmpty(x)));
            if (sub.Length > 0)
            {
                var club = new Label { text = sub };
                ZeroBox(club.style); club.style.color = COL_DIM;
                club.style.fontSize = 11;
                text.Add(club);
            }
            profile.Add(text);
            card.Add(profile);
            // The outer check only rules out null, so an empty name still draws the row but is not
            // made live.
            if (!string.IsNullOrEmpty(it.name))
            {
                MakePersonRowLive(profile, nameLabel, it.name!);
            }
        }

        // The note, coloured by status.
        if (!string.IsNullOrEmpty(it.note))
        {
            var note = new Label { text = Cap(it.note) };
            ZeroBox(note.style);
            // A done note uses the sign colour; a note on a card with no person uses the stretch
            // colour, since nobody fills that slot yet.
            note.style.color = it.status == "done" ? COL_SIGN
                : it.name == null ? COL_STRETCH : COL_DIM;
            note.style.fontSize = 12;
            note.style.marginTop = 8;
            note.style.whiteSpace = WhiteSpace.Normal;
            card.Add(note);
        }

        // THE LINKS: skip to another option, or remove.
        if (editable)
        {
            var links = TableLine();
            links.style.marginTop = 10;
            // The position is copied out so the edit lambdas below key on this card's slot when
            // they run later.
            string p = it.pos;
            if (it.kind == "priority")
            {
                if (it.options > 1)
                    links.Add(EditLink(Tr.T("wcard.other_target"), () => EditWindow(e =>
                    {
                        // target_skip counts, per position, how many options to pass over; a
                        // missing entry counts as zero, so the first click stores 1.
                        var ts = (JsonObject)e["target_skip"];
                        ts[p] = (ts[p]?.GetValue<int>() ?? 0) + 1;
                    })));
                links.Add(EditLink(Tr.T("wcard.remove"), () => EditWindow(e =>
                {
                    // Removing undoes a manual add if there is one; otherwise it records the slot
                    // as removed once, with no duplicates. Any skip count for the slot is cleared
                    // either way.
                    if (ArrHas(e, "added", p)) ArrRemove(e, "added", p);
                    else if (!ArrHas(e, "removed", p)) ((JsonArray)e["removed"]).Add(p);
                    ((JsonObject)e["target_skip"]).Remove(p);
                })));
            }
            else
            {
                if (it.options > 1)
                    links.Add(EditLink(Tr.T("wcard.someone_else"), () => EditWindow(e =>
                    {
                        // Sales keep one shared skip counter rather than one per position.
                        e["sale_skip"] = (e["sale_skip"]?.GetValue<int>() ?? 0) + 1;
                    })));
                // Removing a sale just switches the sale off; the skip count is left as it is.
                links.Add(EditLink(Tr.T("wcard.remove"), () => EditWindow(e => e["sale_off"] = true)));
            }
            card.Add(links);
        }
        return card;
    }

    private static VisualElement BuildTargetsSummary(List<PanelSection> all)
    {
        // Any exception while building makes the summary return null, so the panel shows no
        // summary at all.
        try
        {
        var budget = new BudgetStatsBuilder();
        // A null section list yields no card.
        if (all == null) return null;
        // ---- Gather: the shortlist's targets and the stated budget figures. ----
        var targets = new List<SummaryTarget>();
        // A target is kept only if its section title starts with Shortlist and it has a badge, a
        // target row and a title. Names waiting in _pendingDrops are skipped so that just-dropped
        // players vanish at once.
        foreach (var s in all.Where(s => s.title != null && s.title.StartsWith("Shortlist")))
            foreach (var e in s.entries)
                if (!string.IsNullOrEmpty(e.badge) && e.row?.kind == "target" && e.title != null && !_pendingDrops.Contains(e.title))
                    targets.Add(new SummaryTarget
                    {
                        Name = e.title, Profile = DisplayTitle(s.title), Badge = e.badge,
                        Score = e.row.score ?? 0, Fee = e.row.fee,
                        FeeValue = ParseMoney(e.row.fee),
                        Why = e.reasons != null && e.reasons.Count > 0 ? e.reasons[0] : null,
                    });
        // These come from stat entries anywhere in the panel; if several match, the last one wins.
        budget.left = null; string leftVal = null, whenVal = null, whenLabel = null;
        foreach (var s in all)
            foreach (var e in s.entries)
            {
                if (e.big == null || e.label == null) continue;
                // An entry's id decides its meaning. The label prefixes are only a fallback for
                // entries with no id.
                if (e.id == "transfer_budget" || (e.id == null && e.label.StartsWith("transfer budget remaining")))
                { leftVal = e.big; budget.left = ParseMoney(e.big); }
                else if (e.id == "window_until" || (e.id == null && e.label.Contains("window opens")))
                { whenVal = e.big; whenLabel = Tr.T("summary.to_window"); }
                else if (e.id == "window" || (e.id == null && e.label.Contains("window open, closes")))
                { whenVal = e.big; whenLabel = Tr.T("summary.left_in_window"); }
            }
        // If the setup cannot be loaded, pol stays null and the fee and wage ceilings are simply
        // left unset.
        JsonObject pol = null; try { LoadSetupJson(); pol = SetupSectionNode("policy"); } catch { }
        string feeVal = pol?["max_fee"] != null ? MoneyText(pol["max_fee"]) : null;
        string wageVal = pol?["max_wage"] != null ? MoneyText(pol["max_wage"]) : null;
        // Only the SIGN list is sorted by score, so signs[0] below is the best-scoring one.
        var signs = targets.Where(t => t.Badge == "SIGN").OrderByDescending(t => t.Score).ToList();
        var stretch = targets.Where(t => t.Badge == "STRETCH").ToList();
        var scouts = targets.Where(t => t.Badge == "SCOUT FIRST").ToList();
        var rejects = targets.Where(t => t.Badge == "REJECT").ToList();
        var signables = signs.Where(budget.FitsBudget).ToList();

        // Row 1: one conclusion.
        string conclusion;
        // The first matching case decides the text. The order is: no targets, affordable signings,
        // unaffordable signings, scout-first, stretch-only, then nobody.
        if (targets.Count == 0)
            conclusion = Tr.T("summary.none");
        else if (signables.Count == 1)
            conclusion = Tr.T("summary.single", ("name", signables[0].Name));
        else if (signables.Count > 1)
            conclusion = Tr.T("summary.many", ("n", signables.Count),
                ("names", NameList(signables.Select(t => t.Name).ToList())));
        else if (signs.Count > 0)
        {
            var best = signs[0];
            // When fee and budget are both known, the shortfall is fee minus money left: a fee of
            // 30 with 20 left reports 10 short. If either is unknown, a plain cannot-afford line
            // is shown.
            conclusion = best.FeeValue != null && budget.left != null
                ? Tr.T("summary.short", ("name", best.Name), ("amount", MoneyShort(best.FeeValue.Value - budget.left.Value)))
                : Tr.T("summary.cant_afford", ("name", best.Name));
        }
        else if (scouts.Count > 0)
            conclusion = Tr.N("summary.scouts", scouts.Count);
        else if (stretch.Count > 0)
            conclusion = Tr.T("summary.stretch_only");
        else
            conclusion = Tr.T("summary.nobody_fits");

        // The target the ask button is about.
        SummaryTarget committed = signables.FirstOrDefault() ?? signs.FirstOrDefault();
        // With no SIGN targets, the button falls back to the highest-scoring non-rejected target,
        // then to the highest-scoring target of any kind. It is null only when there are no
        // targets, and then no button is built.
        if (committed == null)
        {
            committed = targets.Where(t => t.Badge != "REJECT").OrderByDescending(t => t.Score).FirstOrDefault()
                ?? targets.OrderByDescending(t => t.Score).FirstOrDefault();
        }

        // Row 2: how the shortlist breaks down.
        string vetting;
        if (targets.Count == 0)
            vetting = Tr.T("summary.empty_sub");
        else
        {
            var bits = new List<string>();
            if (signs.Count > 0) bits.Add(Tr.N("summary.part.sign", signs.Count));
            if (stretch.Count > 0) bits.Add(Tr.N("summary.part.stretch", stretch.Count));
            if (scouts.Count > 0) bits.Add(Tr.N("summary.part.scout", scouts.Count));
            if (rejects.Count > 0) bits.Add(Tr.N("summary.part.reject", rejects.Count));
            // The three text keys differ by how many targets failed for the shared reason. No
            // shared reason gives the plain line, and all targets rejected gives the all-fail
            // wording; otherwise a majority of rejects share it.
            var dom = DominantReason(rejects);
            var key = dom == null ? "summary.sub"
                : rejects.Count == targets.Count ? "summary.sub_all_fail" : "summary.sub_most";
            vetting = Tr.T(key, ("n", targets.Count), ("parts", NameList(bits)), ("why", dom));
        }

        VisualElement card = new VisualElement();
        card.name = "fmdof-targets-summary";
        StyleCard(card);
        var st = card.style;
        st.flexDirection = FlexDirection.Row;
        st.alignItems = Align.Center;
        st.flexWrap = Wrap.Wrap;
        st.paddingLeft = st.paddingRight = 14;
        st.paddingTop = st.paddingBottom = 10;
        Rounded(st, 4f);
        var ctop = new VisualElement();
        ctop.style.flexGrow = 1;
        ctop.style.flexShrink = 1;
        // The minimum width makes the stats block wrap onto its own line in narrow panels instead
        // of squeezing the text.
        ctop.style.minWidth = 260;
        ctop.style.marginRight = 16;
        var conclusionLabel = new Label { text = conclusion };
        ZeroBox(conclusionLabel.style); conclusionLabel.style.color = COL_TEXT;
        conclusionLabel.style.fontSize = 16;
        conclusionLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        conclusionLabel.style.whiteSpace = WhiteSpace.Normal;
        ctop.Add(conclusionLabel);
        var vettingLabel = new Label { text = vetting };
        ZeroBox(vettingLabel.style); vettingLabel.style.color = COL_DIM;
        vettingLabel.style.fontSize = 12; vettingLabel.style.marginTop = 3;
        vettingLabel.style.whiteSpace = WhiteSpace.Normal;
        ctop.Add(vettingLabel);
        card.Add(ctop);
        // The builder keeps this container and adds the stat blocks to it. The order of the calls
        // below sets the order of the stats on screen.
        budget.stats = new VisualElement();
        var sx = budget.stats.style;
        sx.flexDirection = FlexDirection.Row;
        sx.flexShrink = 0;
        budget.AddBigStat(leftVal, Tr.T("summary.left_to_spend"));
        budget.AddBigStat(feeVal, Tr.T("summary.fee_ceiling"));
        budget.AddBigStat(wageVal, Tr.T("summary.wage_ceiling_pw"));
        budget.AddBigStat(whenVal, whenLabel);
        card.Add(budget.stats);
        if (committed != null)
        {
            var btn = new Label { text = Tr.T("summary.ask_about", ("name", committed.Name)) };
            ZeroBox(btn.style);
            btn.style.marginLeft = 20;
            btn.style.paddingLeft = 12; btn.style.paddingRight = 12;
            btn.style.paddingTop = 6; btn.style.paddingBottom = 6;
            btn.style.color = COL_TEXT;
            btn.style.fontSize = 12;
            btn.style.unityFontStyleAndWeight = FontStyle.Bold;
            var edge = new Color(1, 1, 1, 0.22f);
            btn.style.borderTopColor = btn.style.borderBottomColor = btn.style.borderLeftColor = btn.style.borderRightColor = edge;
            btn.style.borderTopWidth = btn.style.borderBottomWidth = btn.style.borderLeftWidth = btn.style.borderRightWidth = 1;
            Rounded(btn.style, 3f);
            // The question is fixed when the card is built, so a click always asks about this
            // target even if the panel has since changed.
            var question = committed.Badge == "SIGN"
                ? Tr.T("summary.ask.sign", ("name", committed.Name))
                : Tr.T("summary.ask.other", ("name", committed.Name));
            // The hover colour goes back to fully transparent, leaving only the border showing.
            OnHover(btn, () => btn.style.backgroundColor = COL_HOVER,
                () => btn.style.backgroundColor = new Color(0, 0, 0, 0));
            OnRowClick(btn, () => AskFromPanel(question));
            card.Add(btn);
        }
        return card;
        }
        catch (Exception ex) { Log.LogWarning($"PANEL: targets summary failed: {ex.Message}"); return null; } // degrade to none
    }

    private static string NameList(List<string> xs)
    {
        // With no names this returns an empty string, and one name is returned as it is. Two or
        // three names are joined, with the last set apart. Past three, only the first three are
        // named and the rest are counted: five names give three plus a count of 2.
        if (xs.Count == 0) return "";
        if (xs.Count == 1) return xs[0];
        var sep = Tr.T("list.sep");
        if (xs.Count > 3) return Tr.N("list.more", xs.Count - 3,
            ("list", string.Join(sep, xs.Take(3))));
        return Tr.T("list.and", ("list", string.Join(sep, xs.Take(xs.Count - 1))),
            ("last", xs[xs.Count - 1]));
    }

    // The one fail reason that more than half of the rejected targets share.
    private static string DominantReason(List<SummaryTarget> rejects)
    {
        // A single reject cannot make a pattern, so at least two are needed.
        if (rejects.Count < 2) return null;
        // Rejects whose reason maps to null are left out of the grouping. They still count toward
        // the total that the majority test uses below.
        var g = rejects.Select(r => GetSummaryReason(r.Why)).Where(k => k != null).GroupBy(k => k).OrderByDescending(g => g.Count()).FirstOrDefault();
        // The test is a strict majority of all rejects: with 5 rejects, 3 sharing a reason pass
        // since 6 > 5, while 2 of 4 fail since 4 is not above 4.
        return g != null && g.Count() * 2 > rejects.Count ? g.Key : null;
    }
}
