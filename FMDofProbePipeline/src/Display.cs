/*
 * Turns the planner's English sentences into the current locale's wording by matching each
 * sentence against a table of anchored regex shapes, each tied to one locale key, and passing the
 * named captures to Tr.T as arguments. Map returns the English text when no shape matches, while
 * MapPlan returns null so that PlanWhy, SaleWhy, PlanNote and Grade can pick their own fallback.
 * Capture names that are "date" or "until" are routed through Date, and in MapPlan the f_, b_ and
 * w_ prefixes pick a formatter. Within each table the first matching row wins, so row order
 * decides between overlapping shapes. When Tr.Lang is "en", each public entry point returns its
 * input, except ChatError, which still wraps it, and PosWord, which has no language check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FMDofProbe.Pipeline;

/// <summary>
/// Display translation for the data the planner computes.
///
/// The planner writes its sentences in English. Those are SENTENCES, not single
/// words, so the locale files cannot hold them as whole keys. Instead each known
/// sentence SHAPE gets one regex -> one locale key, and the captured pieces pass
/// through unchanged (a formatted amount, a player name). Anything that matches
/// no shape comes back as the original English: an unknown sentence is visibly
/// English, which is diagnosable, and never blank.
/// </summary>
public static class Display
{
    /// <summary>
    /// Anchors every pattern with ^ and $, so a row matches only a whole sentence and never a
    /// fragment of a longer one.
    /// </summary>
    private static (Regex Re, string Key)[] P(params (string Rx, string Key)[] xs) =>
        xs.Select(x => (new Regex("^" + x.Rx + "$", RegexOptions.Compiled), x.Key)).ToArray();

    // --- Dates: "28 Jun 2027" ------------------------------------------------

    private static readonly Regex EnDate = new(
        @"^(\d{1,2}) (Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) (\d{4})$", RegexOptions.Compiled);
    /// <summary>
    /// A month's index here plus one gives its two-digit month number, so "Jun" at index 5 becomes
    /// 06.
    /// </summary>
    private static readonly string[] Months = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun",
                                                      "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    /// <summary>Renders an English "6 Dec 2026" date through PanelExport.DisplayDate,
    /// which owns the format.</summary>
    public static string Date(string en)
    {
        // Null passes through, and in English the text is left as the planner wrote it.
        if (Tr.Lang == "en" || en == null) return en;
        // Trimmed before matching. For "28 Jun 2027" the groups are 28, Jun and 2027, which become
        // "2027-06-28" for DisplayDate. The regex allows only names from Months, so IndexOf never
        // returns -1. Unmatched input comes back untouched.
        var m = EnDate.Match(en.Trim());
        return m.Success
            ? PanelExport.DisplayDate($"{m.Groups[3].Value}-{Array.IndexOf(Months, m.Groups[2].Value) + 1:00}-{int.Parse(m.Groups[1].Value):00}")
            : en;
    }

    /// <summary>
    /// Tries the rows in order and translates with the first one that matches.
    /// </summary>
    private static string Map((Regex Re, string Key)[] table, string en)
    {
        // Null or empty input is returned as is, so an empty reason is never looked up as a key.
        if (Tr.Lang == "en" || string.IsNullOrEmpty(en)) return en;
        foreach (var (re, key) in table)
        {
            var m = re.Match(en);
            if (!m.Success) continue;
            // GetGroupNames also lists numbered groups such as "0" for the whole match. Only the
            // named groups become locale arguments, and "date" or "until" captures are reformatted
            // through Date first.
            var args = re.GetGroupNames()
                .Where(g => !int.TryParse(g, out _))
                .Select(g => (g, (object)(g == "date" || g == "until" ? Date(m.Groups[g].Value) : m.Groups[g].Value)))
                .ToArray();
            // Each argument is passed as a (name, value) pair, so the locale string refers to
            // captures by group name, for example {max}.
            return Tr.T(key, args);
        }

        return en; // unknown shape: English, diagnosable, never blank
    }

    // --- Verdict reasons -----------------------------------------------------

    private static readonly (Regex Re, string Key)[] Reasons = P(
        ( @"age (?<age>\d+) is over the signing cap \((?<max>\d+)\)", "reason.age_cap"),
        ( @"age (?<age>\d+) is above the preferred cap \((?<max>\d+)\)", "reason.age_pref"),
        ( @"development window: ~1 year of growth left \(peaks ~(?<peak>\d+) for his position\)", "reason.dev_one"),
        ( @"development window: ~(?<n>\d+) years of growth left \(peaks ~(?<peak>\d+) for his position\)", "reason.dev"),
        ( @"at peak \(~(?<peak>\d+) for his position\), what you see is what you get", "reason.at_peak"),
        ( @"past his positional peak \(~(?<peak>\d+) for his position\), declining asset, little resale upside", "reason.past_peak"),
        ( @"somewhere between (?<lo>\S+) and (?<hi>\S+) by my reckoning, not a valuation", "reason.band"),
        ( @"about (?<v>\S+) by my reckoning, not a valuation", "reason.about"),
        ( @"over the fee ceiling (?<max>\S+) on my estimate", "reason.fee_est"),
        ( @"well beyond the fee ceiling (?<max>\S+) even on my estimate", "reason.fee_far"),
        ( @"value (?<v>\S+) exceeds the fee ceiling (?<max>\S+)", "reason.fee"),
        ( @"SURPLUS BARGAIN: asking (?<a>\S+) vs value (?<v>\S+) \((?<pct>[^)]+)\)", "reason.surplus"),
        ( @"transfer listed, likely available below value", "reason.listed"),
        ( @"on loan at (?<club>.+?) until (?<until>.+?), not available until the loan ends", "reason.loan_at_until"),
        ( @"on loan at (?<club>.+?), not available until the loan ends", "reason.loan_at"),
        ( @"on loan elsewhere until (?<until>.+?), not available until the loan ends", "reason.loan_until"),
        ( @"on loan elsewhere, not available until the loan ends", "reason.loan"),
        ( @"wage (?<w>\S+) p/w breaks the ceiling (?<max>\S+) p/w", "reason.wage_cap"),
        ( @"wage (?<w>\S+) p/w is over (?<pct>\d+)% of the current top earner's", "reason.wage_struct"),
        ( @"role score (?<s>\d+) is below the bar \((?<bar>\d+)\)", "reason.score"),
        ( @"contract ends (?<date>.+?), bargain window", "reason.bargain"),
        ( @"no valuation on file, the fee cannot be judged yet", "reason.no_value"),
        ( @"confidence (?<c>\S+) below (?<min>\S+)", "reason.confidence")
    );

    /// <summary>The discipline sentence carries plural card counts, so it is
    /// handled here, ahead of the literal table.</summary>
    private static readonly Regex Discipline = new(
        @"^discipline: (?<y>\d+) yellows?(?:, (?<r>\d+) reds?)?(?: in (?<g>\d+) games)?$", RegexOptions.Compiled);

    /// <summary>
    /// The discipline sentence is tried before the Reasons table because its card counts need
    /// separate wording.
    /// </summary>
    public static string Reason(string en)
    {
        if (Tr.Lang != "en" && en != null)
        {
            // Matches "discipline: 3 yellows, 1 red in 12 games", giving y=3, r=1 and g=12. The
            // red and games parts are optional.
            var m = Discipline.Match(en);
            if (m.Success)
            {
                // For y=3 and r=1, cards is Tr.N("squad.yellows", 3), then the "list.sep"
                // separator, then Tr.N("squad.reds", 1). With no red card, only the yellows part
                // is used.
                var cards = Tr.N("squad.yellows", long.Parse(m.Groups["y"].Value))
                            + (m.Groups["r"].Success ? Tr.T("list.sep") + Tr.N("squad.reds", long.Parse(m.Groups["r"].Value)) : "");
                // The games count decides between two keys, so a sentence without "in N games"
                // uses reason.discipline.
                return m.Groups["g"].Success
                    ? Tr.T("reason.discipline_games", ("cards", cards), ("g", m.Groups["g"].Value))
                    : Tr.T("reason.discipline", ("cards", cards));
            }
        }

        // Also the English path, where Map hands the text back unchanged.
        return Map(Reasons, en);
    }

    /// <summary>
    /// Order matters: "On loan at (?&lt;club&gt;.+)" would also match "On loan at X until Y" and
    /// swallow the date into club, so the until rows come first.
    /// </summary>
    private static readonly (Regex Re, string Key)[] Shorts = P(
        ( @"Age (?<age>\d+), max (?<max>\d+)", "short.age_cap"),
        ( @"Age (?<age>\d+), preferred (?<max>\d+)", "short.age_pref"),
        ( @"~1 year to his peak", "short.dev_one"),
        ( @"~(?<n>\d+) years to his peak", "short.dev"),
        ( @"At his peak", "short.at_peak"),
        ( @"Past his peak", "short.past_peak"),
        ( @"Fee (?<v>\S+), ceiling (?<max>\S+)", "short.fee"),
        ( @"Fee likely over (?<max>\S+) ceiling", "short.fee_est"),
        ( @"Fee far over (?<max>\S+) ceiling", "short.fee_far"),
        ( @"Wage (?<w>\S+), ceiling (?<max>\S+)", "short.wage_cap"),
        ( @"Wage (?<w>\S+), over (?<pct>\d+)% of our top earner", "short.wage_struct"),
        ( @"On loan at (?<club>.+?) until (?<until>.+)", "short.loan_at_until"),
        ( @"On loan at (?<club>.+)", "short.loan_at"),
        ( @"On loan until (?<until>.+)", "short.loan_until"),
        ( @"On loan", "short.loan"),
        ( @"Score (?<s>\d+), bar (?<bar>\d+)", "short.score"),
        ( @"Contract ends (?<date>.+)", "short.contract"),
        ( @"Too little known yet", "short.confidence"),
        ( @"Clears every rule", "short.clears")
    );

    /// <summary>
    /// Unknown short labels stay in English through Map.
    /// </summary>
    public static string Short(string en) => Map(Shorts, en);

    /// <summary>
    /// These shapes begin in lower case, and PlanWhy relies on that when it retries a capitalised
    /// sentence.
    /// </summary>
    private static readonly (Regex Re, string Key)[] Flags = P(
        ( @"NO cover in the squad", "flag.no_cover"),
        ( @"nobody accomplished here, cover only", "flag.cover_only"),
        ( @"only (?<name>.+) covers this role", "flag.only"),
        ( @"(?<name>.+) carries (?<pct>\d+)% of the minutes", "flag.carries"),
        ( @"(?<name>.+)'s contract ends (?<date>.+)", "flag.contract"),
        ( @"(?<name>.+) is past his peak", "flag.past_peak")
    );

    /// <summary>
    /// Also called by PlanWhy, which treats a result equal to its input as "no match".
    /// </summary>
    public static string Flag(string en) => Map(Flags, en);

    // --- Chat failures -------------------------------------------------------

    private static readonly (Regex Re, string Key)[] ChatErrors = P(
        ( @"Claude Code was not found on this machine\. The Claude desktop app is not enough: install the command-line Claude Code from claude\.com/code, then (?<steps>.+) \(or set claude_path in config/chat\.yml\)", "err.cli_missing"),
        ( @"Claude Code is installed but not logged in\. To fix it: (?<steps>.+)\. The Claude desktop app's login does not count\. Then ask again, no restart needed\. \[ran (?<exe>.+)\]", "err.cli_login"),
        ( @"hosted mode needs `token:` in config/chat\.yml \(link your Patreon in the panel\)", "err.no_token"),
        ( @"api mode needs `api_key:` in config/chat\.yml or ANTHROPIC_API_KEY", "err.no_key"),
        ( @"openai mode needs `openai_base_url:` in config/chat\.yml \(Setup tab, Talking to him\)", "err.no_base"),
        ( @"openai mode needs `openai_model:` in config/chat\.yml \(Setup tab, Talking to him\)", "err.no_model"),
        ( @"the model declined to answer that one", "err.declined"),
        ( @"(?<who>.+?) is busy \(HTTP (?<status>\d+)\), try again in a minute: (?<detail>.*)", "err.busy"),
        ( @"claude -p did not answer within (?<s>\d+)s", "err.cli_timeout")
    );

    /// <summary>Wraps the error sentence, translated where its shape is known.</summary>
    public static string ChatError(string en) =>
        Tr.T("chat.error", ("error", Tr.Lang == "en" ? en : Map(ChatErrors, en)));

    // --- Templates' fee/wage notes -------------------------------------------

    private static readonly Regex FeeNote = new(
        @"^(?<share>half|all|a quarter of|(?<pct>\d+)% of) this season's (?<money>\S+) budget$", RegexOptions.Compiled);
    /// <summary>
    /// The holder is either the literal "our top earner's", which sets the top group, or a lazy
    /// name followed by "'s" or a bare apostrophe. For "25% of X's 40K p/w" this gives pct=25,
    /// name=X and money=40K.
    /// </summary>
    private static readonly Regex WageNote = new(
        @"^(?<share>half|all|a quarter of|(?<pct>\d+)% of) (?:(?<top>our top earner's)|(?<name>.+?)'s?) (?<money>\S+) p/w$", RegexOptions.Compiled);

    /// <summary>
    /// The pct group succeeds only for the numeric form. The word forms map to half or all, and "a
    /// quarter of" falls to quarter, so the key suffix is one of four values.
    /// </summary>
    private static string ShareKey(Match m) =>
        m.Groups["pct"].Success ? "pct" : m.Groups["share"].Value switch
        {
            "half" => "half",
            "all" => "all",
            _ => "quarter",
        };

    /// <summary>
    /// Tries two fixed sentences, then the fee shape, then the wage shape, and otherwise returns
    /// the English text.
    /// </summary>
    public static string TemplateNote(string en)
    {
        if (Tr.Lang == "en" || string.IsNullOrEmpty(en)) return en;

        // The placeholder sentences are compared exactly, before any regex runs.
        if (en == "the template's default: no budget read yet") return Tr.T("tpl.no_budget");
        if (en == "the template's default: no wages read yet") return Tr.T("tpl.no_wages");

        // "a quarter of this season's 20M budget" picks tpl.fee.quarter. pct is then an empty
        // string, which the key's text can ignore.
        var fee = FeeNote.Match(en);
        if (fee.Success)
            return Tr.T("tpl.fee." + ShareKey(fee), ("pct", fee.Groups["pct"].Value), ("money", fee.Groups["money"].Value));

        var wage = WageNote.Match(en);
        if (wage.Success)
        {
            // A named holder uses tpl.wage.* with a name argument, and the top-earner form uses
            // tpl.wage_top.* without one.
            if (!wage.Groups["top"].Success)
                return Tr.T("tpl.wage." + ShareKey(wage), ("pct", wage.Groups["pct"].Value),
                    ("name", wage.Groups["name"].Value), ("money", wage.Groups["money"].Value));
            return Tr.T("tpl.wage_top." + ShareKey(wage), ("pct", wage.Groups["pct"].Value), ("money", wage.Groups["money"].Value));
        }

        return en;
    }

    // --- Planner: plan steps, sale reasons, notes, grades, budget line -------
    //
    // Unlike Map, MapPlan returns null for an unknown shape so each caller
    // decides its own fallback.

    private static readonly Dictionary<string, string> PosWords = new()
    {
        ["goalkeeper"] = "GK",
        ["right-back"] = "RB",
        ["centre-back"] = "CB",
        ["left-back"] = "LB",
        ["defensive midfielder"] = "DM",
        ["central midfielder"] = "CM",
        ["attacking midfielder"] = "AM",
        ["right winger"] = "RW",
        ["left winger"] = "LW",
        ["striker"] = "ST",
    };

    /// <summary>
    /// "centre-back" maps to CB and then to the key plan.pos.cb. A word not in the dictionary, and
    /// null, come back unchanged. There is no language check, so the key is looked up in English
    /// too.
    /// </summary>
    public static string PosWord(string en)
    {
        if (en == null || !PosWords.TryGetValue(en, out var code)) return en;
        return Tr.T("plan.pos." + code.ToLowerInvariant());
    }

    /// <summary>
    /// Upper-cases only the first character, using the current locale's culture.
    /// </summary>
    private static string Cap(string s) =>
        string.IsNullOrEmpty(s) ? s : s.Substring(0, 1).ToUpper(Tr.Culture) + s.Substring(1);

    /// <summary>
    /// Group-name prefixes choose how a capture is rendered, and the prefix is dropped from the
    /// argument name. f_ goes through Tr.Fm, b_ through Bucket and w_ through PosWord. So
    /// "w_pos" capturing "striker" reaches the locale string as "pos" holding the translated ST
    /// word. Returns null rather than English so each caller picks its own fallback.
    /// </summary>
    private static string MapPlan((Regex Re, string Key)[] table, string en)
    {
        // Only this early return produces non-null for English or empty input, so null means a
        // non-English sentence that matched no row.
        if (Tr.Lang == "en" || string.IsNullOrEmpty(en)) return en;
        foreach (var (re, key) in table)
        {
            var m = re.Match(en);
            if (!m.Success) continue;
            var args = re.GetGroupNames()
                .Where(g => !int.TryParse(g, out _))
                .Select(g =>
                {
                    var v = m.Groups[g].Value;
                    // f_ captures are replaced by Tr.Fm's result, so "f_profile" reaches the
                    // locale string as "profile".
                    if (g.StartsWith("f_")) return (g.Substring(2), (object)Tr.Fm(v));
                    // For example, b_pos capturing "CB" in "X signed for CB" reaches the key as
                    // "pos" holding Tr.Bucket("CB"). Unprefixed "date" still goes through Date.
                    var (name, value) = g.StartsWith("b_") ? (g.Substring(2), Tr.Bucket(v))
                        : g.StartsWith("w_") ? (g.Substring(2), PosWord(v))
                        : (g, g == "date" ? Date(v) : v);
                    return (name, (object)value);
                })
                .ToArray();
            return Tr.T(key, args);
        }
        // Returning null rather than the input lets callers chain ?? or try other tables.
        return null;
    }

    /// <summary>
    /// "12M to spend, plus what X raises. Fee ceiling 8M." gives money=12M, name=X and fee=8M. "The
    /// budget isn't read yet." matches with none of the three groups.
    /// </summary>
    private static readonly Regex Budget = new(
        @"^(?:(?<money>\S+) to spend|The budget isn't read yet)(?:, plus what (?<name>.+?) raises)?(?:\. Fee ceiling (?<fee>\S+)\.|\.)$", RegexOptions.Compiled);
    /// <summary>
    /// The lazy pos stops at the first ". ", and why excludes the final full stop. For "You've
    /// dropped the striker. Your call." this gives pos=striker and why="Your call".
    /// </summary>
    private static readonly Regex Dropped = new(
        @"^You've dropped the (?<pos>.+?)\. (?<why>.+)\.$", RegexOptions.Compiled);
    /// <summary>
    /// The f_ prefix sends the profile capture through Tr.Fm and drops it from the argument name.
    /// </summary>
    private static readonly (Regex Re, string Key)[] PlanWhys = P(
        ( @"Your call", "plan.why.yours"),
        ( @"Worth strengthening", "plan.why.worth"),
        ( @"The best (?<f_profile>.+) on our shortlists clears every rule", "plan.why.best")
    );
    /// <summary>
    /// The optional capital lets the same row match both the first clause of a joined list and a
    /// clause that was already in lower case.
    /// </summary>
    private static readonly (Regex Re, string Key)[] SaleWhys = P(
        ( @"[Hh]is contract ends (?<date>.+)", "plan.sale.contract"),
        ( @"(?<club>.+) have bid", "plan.sale.bid"),
        ( @"(?<club>.+) want him", "plan.sale.want"),
        ( @"[Bb]arely playing", "plan.sale.barely")
    );
    /// <summary>
    /// "sold to X for 5M" hits the fee row before the plain "sold to" row. If the rows were
    /// swapped, the club capture would take "X for 5M".
    /// </summary>
    private static readonly (Regex Re, string Key)[] PlanNotes = P(
        ( @"signed (?<name>.+)", "plan.note.signed"),
        ( @"(?<name>.+) signed for (?<b_pos>[A-Z]{2})", "plan.note.signed_for"),
        ( @"our bid is in", "plan.note.bid_in"),
        ( @"loaned to (?<club>.+?) for (?<fee>\S+)", "plan.note.loaned_fee"),
        ( @"loaned to (?<club>.+)", "plan.note.loaned"),
        ( @"sold to (?<club>.+?) for (?<fee>\S+)", "plan.note.sold_fee"),
        ( @"sold to (?<club>.+)", "plan.note.sold"),
        ( @"Nobody on the shortlists clears the rules for it yet: point a scout at it\.", "plan.note.no_target"),
        ( @"None of our profiles looks for a (?<w_pos>.+): switch one on in Setup, or point a scout at it\.", "plan.note.no_profile")
    );
    /// <summary>
    /// The grade rows are whole sentences, with only the counts captured.
    /// </summary>
    private static readonly (Regex Re, string Key)[] Grades = P(
        ( @"We didn't agree a plan for this window, so there's nothing to grade\. Agree one before the next\.", "plan.grade.none"),
        ( @"Everything we agreed, done\.", "plan.grade.a"),
        ( @"(?<done>\d+) of (?<n>\d+) done\. A good window\.", "plan.grade.b"),
        ( @"(?<done>\d+) of (?<n>\d+) done\. We left work on the table\.", "plan.grade.c"),
        ( @"None of what we agreed got done\. We go again in the next one\.", "plan.grade.d")
    );

    /// <summary>A plan step's reason: its own shapes first, then a squad flag,
    /// tried again with a lowercase first letter.</summary>
    public static string PlanWhy(string en)
    {
        // Empty input returns here, so the Substring calls below never see an empty string.
        if (Tr.Lang == "en" || string.IsNullOrEmpty(en)) return en;
        var mapped = MapPlan(PlanWhys, en);
        if (mapped != null) return mapped;
        var flag = Flag(en);
        // Flag returns its input when nothing matched. So "Only X covers this role" fails once,
        // then matches flag.only as "only X covers this role".
        if (flag == en) flag = Flag(en.Substring(0, 1).ToLowerInvariant() + en.Substring(1));
        // Capitalises both translated flags and a sentence that matched nothing, which is then
        // back to its capital first letter.
        return Cap(flag);
    }

    public static string SaleWhy(string en)
    {
        if (Tr.Lang == "en" || string.IsNullOrEmpty(en)) return en;
        // Each ", "-separated clause is translated on its own, and unmatched clauses stay as
        // written. For "His contract ends 6 Dec 2026, barely playing" both clauses map, and the
        // joined result is then capitalised.
        return Cap(string.Join(", ", en.Split(", ").Select(p => MapPlan(SaleWhys, p) ?? p)));
    }

    /// <summary>
    /// Unknown notes fall back to English through ??.
    /// </summary>
    public static string PlanNote(string en) =>
        Tr.Lang == "en" ? en : MapPlan(PlanNotes, en) ?? en;

    public static string Grade(string en) =>
        Tr.Lang == "en" ? en : MapPlan(Grades, en) ?? en;

    /// <summary>
    /// Builds the result from up to three locale pieces, in the same order as the English sentence.
    /// </summary>
    public static string PlanBudget(string en)
    {
        if (Tr.Lang == "en" || en == null) return en;
        var m = Budget.Match(en);
        if (!m.Success) return en;
        var text = m.Groups["money"].Success
            ? Tr.T("plan.budget.money", ("money", m.Groups["money"].Value))
            : Tr.T("plan.budget.none");
        if (m.Groups["name"].Success)
            text += Tr.T("plan.budget.sale", ("name", m.Groups["name"].Value));
        // Without a fee ceiling the sentence closes with a literal full stop instead of a locale
        // key.
        return text + (m.Groups["fee"].Success ? Tr.T("plan.budget.fee", ("fee", m.Groups["fee"].Value)) : ".");
    }

    /// <summary>
    /// Both parts reuse other translators, PosWord for the position word and PlanWhy for the
    /// reason, so those keys must exist for this to read fully translated.
    /// </summary>
    public static string PlanDropped(string en)
    {
        if (Tr.Lang == "en" || en == null) return en;
        var m = Dropped.Match(en);
        if (!m.Success) return en;
        return Tr.T("plan.dropped",
            ("pos", PosWord(m.Groups["pos"].Value)), ("why", PlanWhy(m.Groups["why"].Value)));
    }
}
