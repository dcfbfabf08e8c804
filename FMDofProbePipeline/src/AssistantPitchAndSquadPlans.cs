using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FMDofProbe.Pipeline;

public static partial class Assistant
{
    /// <summary>Our shape as pitch data: our eleven with this week's swaps, theirs from the lineup they
    /// last played with the key duels between the two sides numbered, each with the question to ask.
    /// </summary>
    public static PanelExport.Pitch BuildPitch(SaveOpposition.Data? data, List<Dictionary<string, object?>> squad, string gameDate)
    {
        var tactic = data?.Tactic;
        var next = data?.Next;
        // Without tactic picks there is nothing to draw, and callers get null.
        if (tactic == null || tactic.Picks == null || tactic.Picks.Count == 0) return null!;
        var byName = squad.Where(p => Str(p, "name") != null).GroupBy(p => Str(p, "name")!)
                          .ToDictionary(g => g.Key, g => g.First());
        var ours = tactic.Picks.Select(t => new PanelExport.PitchPlayer { Pos = t.In.Pos, Name = t.Name }).ToList();
        foreach (var c in Selection(data, squad, gameDate).Where(c => c.In != null))
        {
            // Match by Pos AND name, so the swap lands in the box of the role it was chosen for.
            var m = ours.FirstOrDefault(o => o.Pos == c.Pos && o.Name == c.Out);
            if (m != null) m.Suggest = Surname(c.In!);
        }
        var lineup = data!.OpponentLineups?.FirstOrDefault();
        var eleven = lineup?.Eleven ?? new List<SaveOpposition.PlayerLine>();
        var theirs = PlaceTheirs(eleven);
        // Stack whoever shares a box, so two defenders on L don't draw over each other.
        Spread(ours); Spread(theirs);
        // Stats by name — a formation can repeat a position (their R/L wing-backs vs anyone's LB/RB).
        var line = eleven.GroupBy(p => p.Name ?? "")
                         .ToDictionary(g => g.Key, g => g.First());
        var suggest = new List<string>();
        string? hole = null;
        // Who would actually play here, so the duels are between the men who will be on the pitch.
        var our = OurMen(data!, squad, gameDate, ours);
        // Duels need men on both sides; when there are none, the hand-pick pairs below are used
        // instead.
        var battles = our is { Count: > 0 } && theirs.Count > 0
            ? KeyBattles(our, theirs.Select(o => TheirMan(o, line)).Where(x => x != null).ToList()!, out hole, 3)
            : new List<Battle>();
        var danger = DangerMan(eleven);
        // The danger man is mentioned only if no duel already names him.
        if (danger != null && !battles.Any(b => b.Them == danger.Name))
            suggest.Add($"Their danger man: {danger.Name}, {Numbers(danger)}.");
        if (hole != null) suggest.Add("No soft spot in their side on current form; our best opening is " + hole + ".");
        // Number each duel on both boxes, so the eye can go from the text to the boxes it names.
        List<PanelExport.PitchDuel> duels;
        if (battles.Count > 0)
        {
            for (var i = 0; i < battles.Count; i++)
            {
                var b = battles[i];
                // A box that has a suggested swap shows the incoming surname, so the duel is
                // matched on that surname; otherwise it is matched on the full name.
                var om = ours.FirstOrDefault(o => (o.Suggest != null ? Surname(b.Us) == o.Suggest : o.Name == b.Us) && o.Pos == b.UsPos);
                if (om != null) om.Duel = i + 1;
                var th = theirs.FirstOrDefault(o => o.Name == b.Them);
                if (th != null) th.Duel = i + 1;
            }
            duels = battles.Select(b => new PanelExport.PitchDuel { Text = b.Text, Ask = b.Ask, Kind = b.Kind }).ToList();
        }
        else
            duels = Pairs(ours, theirs).Select(p => new PanelExport.PitchDuel
            {
                Text = $"{Surname(p.Item1.Name)} against {(line.TryGetValue(p.Item2.Name ?? "", out var pl) ? Rated(pl) : Surname(p.Item2.Name))}",
                Ask = $"Is {Surname(p.Item1.Name)} the right man to pick a plan out by hand?",
                Kind = "hand",
            }).ToList();
        // Midfield counts are compared only when their side is known, and equal counts add
        // nothing.
        if (theirs.Count > 0)
        {
            var ourMid = Middle(ours).Count;
            var theirMid = Middle(theirs).Count;
            if (theirMid > ourMid) suggest.Add($"In the middle it's their {Word(theirMid)} against our {Word(ourMid)}.");
            else if (ourMid > theirMid) suggest.Add($"We've got the extra man in the middle: our {Word(ourMid)} against their {Word(theirMid)}.");
        }
        var title = next != null
            ? string.Join(" · ", new[] { next.Opponent + " (" + VenueWord(next.Venue) + ")", Pretty(next.Date), next.Competition, data!.OpponentStanding }.Where(x => !string.IsNullOrEmpty(x)))
            : "Our shape";
        var sub = lineup != null
            ? $"Our {tactic.Formation} ({tactic.Name}) against the {lineup.Formation} they played {Pretty(lineup.Date)}"
            : $"Our {tactic.Formation} ({tactic.Name})";
        return new PanelExport.Pitch { Title = title, Sub = sub, Ours = ours, Theirs = theirs, Duels = duels, Lines = suggest };
    }

    /// <summary>Who's in, with a reason — each pick who can't play, and the bench man that fits his slot.</summary>
    public static List<Change> Selection(SaveOpposition.Data? data, List<Dictionary<string, object?>> squad, string gameDate)
    {
        var changes = new List<Change>();
        var picks = data?.Tactic?.Picks;
        if (picks == null) return changes;
        var byName = squad.Where(p => Str(p, "name") != null).GroupBy(p => Str(p, "name")!)
                          .ToDictionary(g => g.Key, g => g.First());
        // Seeded with every named pick, so a starter is never offered as a replacement for another
        // starter.
        var taken = new HashSet<string>(picks.Where(p => p.Name != null).Select(p => p.Name!));
        foreach (var pick in picks)
        {
            // An unnamed pick always gets a replacement; a named pick absent from the squad list
            // counts as available and is skipped.
            string? why = pick.Name == null ? "nobody picked"
                : byName.TryGetValue(pick.Name, out var held) ? Unavailable(held, gameDate) : null;
            if (why == null) continue;
            var slot = SlotKey(pick.In.Pos);
            // A bench man only if he plays there or has at least ninety minutes there. Within that:
            // current form first, a small edge for playing there, then minutes there.
            var sub = squad.Where(c => Str(c, "name") is string q && !taken.Contains(q) && Unavailable(c, gameDate) == null &&
                                       SquadStatus(c) != "Out On Loan")
                           .Select(c => (c, has: PlaysAt(c, slot), was: MinutesAt(c, slot)))
                           .Where(x => x.has || x.was >= 90)
                           .OrderByDescending(x => ((Num(x.c, "apps") is var ap && ap >= 3 ? Num(x.c, "av_rating") ?? 6.4 : 6.4)
                                                   + (x.has ? 0.2 : 0) + Math.Min(x.was, 900) / 9000))
                           .Select(x => x.c).FirstOrDefault();
            string? inWhy = null;
            if (sub != null)
            {
                // Marking him taken before the next pick stops one bench man filling two slots.
                taken.Add(Str(sub, "name")!);
                inWhy = Num(sub, "apps") is var ap && ap >= 3 && Num(sub, "av_rating") is double avr && avr > 0
                    ? PyRound.F(avr, 2) + " average in " + F0((double)Num(sub, "apps")!) + " games"
                    : "short of games but he plays there";
            }
            changes.Add(new Change { Pos = pick.In.Pos, Out = pick.Name, Why = why, In = sub != null ? Str(sub, "name") : null, InWhy = inWhy });
        }
        return changes;
    }

    /// <summary>How each player with a promised status has been used over our recent matches, counting only
    /// the games he was available for; those short of what their status promises come first.</summary>
    public static List<Promise> Promises(SaveOpposition.Data? data, List<Dictionary<string, object?>> squad, string gameDate)
    {
        var list = new List<Promise>();
        var dates = data?.RecentDates;
        if (dates == null || dates.Count == 0 || data!.RecentMinutes == null) return list;
        foreach (var p in squad)
        {
            string? name = Str(p, "name");
            string? status = SquadStatus(p);
            if (name == null || status == null || status == "Out On Loan") continue;
            bool prospect = status == "Breakthrough Prospect" || status == "Future Prospect";
            if (!Expect.ContainsKey(status) && status != "Impact Sub" && !prospect) continue;
            string? uid = Uid(p);
            // With no minutes row he is treated as absent from every date (-1 each), so each date
            // becomes injured, away or missing rather than an unused appearance.
            var mins = uid != null && data.RecentMinutes.TryGetValue(uid, out var m) ? m : dates.Select(_ => -1L).ToList();
            var started = uid != null && data.RecentStarts != null && data.RecentStarts.TryGetValue(uid, out var s) ? s : dates.Select(_ => false).ToList();
            var awayCol = uid != null && data.RecentAway != null && data.RecentAway.TryGetValue(uid, out var away) ? away : null;
            var reasons = new string[dates.Count];
            // A zero- or negative-minute date on which he was injured reads "injured" first; a
            // negative minute value otherwise means he wasn't in the data for that match, split
            // into away with his country or plain missing.
            for (int i = 0; i < dates.Count; i++)
                reasons[i] = mins[i] <= 0 && InjuredOn(p, dates[i], gameDate) ? "injured"
                           : mins[i] < 0 && awayCol != null && i < awayCol.Count && awayCol[i] ? "away" : mins[i] < 0 ? "missing" : null!;
            // Fewer than three missing games in a row is just not being picked — count him as available for them.
            for (int i = 0; i < dates.Count;)
            {
                if (reasons[i] != "missing") { i++; continue; }
                int j = i; while (j < dates.Count && reasons[j] == "missing") j++;
                if (j - i < 3) for (int k = i; k < j; k++) reasons[k] = null!;
                i = j;
            }
            int fit = 0, starts = 0, games = 0;
            for (int i = 0; i < dates.Count; i++)
                if (reasons[i] == null)
                {
                    fit++;
                    if (started[i]) starts++;
                    if (mins[i] > 0) games++;
                }
            int hurt = reasons.Count(r => r == "injured"), abroad = reasons.Count(r => r == "away"), gone = reasons.Count(r => r == "missing");
            var pr = new Promise { Name = name, Status = status, Starts = starts, Apps = games, Fit = fit,
                                   Injured = dates.Count - fit, Matches = dates.Count };
            // Starters are short when starts fall more than one below the rounded expectation; a
            // Squad Player is judged on games played with no slack. E.g. exp 0.5 over 7 fit games
            // rounds 3.5 up to 4, so 2 starts is short and 3 is not.
            if (Expect.TryGetValue(status, out var exp))
                pr.Short = fit >= 3 && (status == "Squad Player"
                    ? games < Math.Round(exp * fit, MidpointRounding.AwayFromZero)
                    : starts < Math.Round(exp * fit, MidpointRounding.AwayFromZero) - 1);
            else // Impact Sub's figure is how many he gets on.
                pr.Short = status == "Impact Sub" ? (fit >= 3 && games < Math.Round(0.4 * fit, MidpointRounding.AwayFromZero))
                                                  : (fit >= 5 && games == 0); // a prospect: nothing at all
            var gaps = new List<string>();
            if (hurt > 0) gaps.Add($"injured for {hurt}");
            if (abroad > 0) gaps.Add($"away with his country for {abroad}");
            if (gone > 0) gaps.Add($"out of the squad for {gone} with no reason I can see");
            var window = pr.Injured == 0 ? $"of our last {dates.Count}" : $"of the {fit} he was available for";
            pr.Summary = fit == 0 ? $"not available for any of our last {dates.Count} ({string.Join(", ", gaps)}), so nothing's owed yet"
                : ((status == "Squad Player" || status == "Impact Sub" || prospect ? $"played in {games} {window}" : $"started {starts} {window}"))
                  + (gaps.Count > 0 ? "; " + string.Join(", ", gaps) : "");
            pr.Text = $"{name} ({status.ToLowerInvariant()}): {pr.Summary}";
            pr.Ask = pr.Short ? "Is " + Surname(name) + " going to kick up a fuss about his minutes?" : null;
            list.Add(pr);
        }
        // Short first, then the highest expectation first by sorting on its negative; statuses
        // outside Expect sort as 0, after every positive expectation.
        return list.OrderByDescending(x => x.Short).ThenBy(x => Expect.TryGetValue(x.Status, out var e) ? -e : 0).ThenBy(x => x.Name).ToList();
    }

    /// <summary>League position from the number a standing starts with; null when it has none.</summary>
    private static int? LeaguePos(string? standing)
    {
        // Only leading digits count, so a standing such as "3rd" gives 3 and one starting with
        // text gives null.
        if (standing == null || Regex.Match(standing, @"^\d+") is not { Success: true } m) return null;
        return int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The next three weeks of fixtures, the players who have carried the most minutes in the last
    /// fortnight, and the fixture to rest them against when the games come thick and fast.</summary>
    public static (List<string> lines, List<Load> loads, SaveOpposition.FixtureInfo? resting) Rotation(SaveOpposition.Data? data, List<Dictionary<string, object?>> squad, string gameDate)
    {
        var lines = new List<string>();
        var loads = new List<Load>();
        var upcoming = (data?.Upcoming ?? new List<SaveOpposition.FixtureInfo>())
            .Where(f => DaysBetween(gameDate, f.Date) is var n && n >= 0 && n <= 21).Take(4).ToList();
        var at = gameDate;
        foreach (var f in upcoming)
        {
            var d = DaysBetween(at, f.Date);
            var when = at == gameDate ? When(gameDate, f.Date)
                     : (d is { } n ? Word(n) + " day" + (n == 1 ? "" : "s") + " later" : "");
            lines.Add($"{Pretty(f.Date)}: {f.Opponent} ({VenueWord(f.Venue)}{(f.Competition != null ? ", " + f.Competition : "")}" +
                      (f.Standing != null ? ", " + f.Standing : "") + "), " + when);
            at = f.Date;
        }
        // Three games within ten days: after the next one, the lowest-placed opponent is the one to rest men against.
        var resting = upcoming.Where(f => DaysBetween(gameDate, f.Date) is { } n && n <= 10).ToList() is { Count: >= 3 } week
            ? week.Skip(1).OrderByDescending(f => LeaguePos(f.Standing) ?? 0).First() : null;
        var dates = data?.RecentDates ?? new List<string>();
        if (data?.RecentMinutes != null)
            foreach (var p in squad)
            {
                var name = Str(p, "name");
                var uid = Uid(p);
                if (name == null || uid == null || Unavailable(p, gameDate) != null || !data.RecentMinutes.TryGetValue(uid, out var mins)) continue;
                long fortnight = 0;
                for (int i = 0; i < dates.Count; i++)
                    if (DaysBetween(dates[i], gameDate) is var n && n <= 14 && mins[i] > 0) fortnight += mins[i];
                var age = Num(p, "age") ?? 0;
                // Thresholds are 360 minutes, or 270 for players aged 31 or over; a missing age
                // counts as 0.
                if (fortnight >= 360 || (age >= 31 && fortnight >= 270))
                {
                    var sentence = $"{name}: {fortnight} minutes in the last fortnight{(age >= 31 ? ", at " + F0(age) : "")}";
                    if (resting != null) sentence += ". I'd rest him against " + resting.Opponent;
                    loads.Add(new Load { Name = name, Minutes = fortnight, Text = sentence,
                        Ask = resting == null ? "Does " + Surname(name) + " need a rest?" : $"Should I rest {Surname(name)} against {resting.Opponent}?" });
                }
            }
        // Only the five heaviest loads are returned.
        return (lines, loads.OrderByDescending(x => x.Minutes).Take(5).ToList(), resting);
    }

    private static string Result(SaveOpposition.MatchReport m)
        => m.For > m.Against ? "won" : m.For < m.Against ? "lost" : "drew";

    private static string Rated(SaveOpposition.PlayerLine p)
        => p.MatchRating is double r ? Surname(p.Name) + " " + PyRound.F(r, 1) : Surname(p.Name);
}
