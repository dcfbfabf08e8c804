/*
 * Turns the save's tactic, squad rows and fixture lists into match-preparation material. It builds
 * a pitch panel with both line-ups, suggested replacements, numbered duels and talking points. It
 * also lists replacements for unavailable starters, builds a table of players whose games fall
 * short of their squad status, and gives a rotation view of upcoming fixtures and heavily used
 * players. Squad rows are string-keyed dictionaries read through Str, Num and similar helpers, and
 * players are matched across sources by name or by uid. BuildPitch calls Selection, so the pitch
 * marks the same replacements that Selection reports. Promises and Rotation read the per-player
 * minute lists by the same index as RecentDates.
 */
namespace FMDofProbe.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public static partial class Assistant
    {
        /// <summary>
        /// Returns null when there is no tactic or it has no picks. Otherwise it enriches each pick
        /// from the squad, places and spreads both sides, numbers the key battles on both sides and
        /// adds short talking lines plus a title and subtitle.
        /// </summary>
        public static PanelExport.Pitch BuildPitch(
            SaveOpposition.Data data,
            List<Dictionary<string, object?>> squad,
            string gameDate)
        {
            // A null data gives a null us and the early return, so the later uses of data below
            // cannot hit a null data.
            SaveOpposition.TacticInfo? us = data?.Tactic;
            SaveOpposition.FixtureInfo? next = data?.Next;
            if (us == null || us.Picks == null || us.Picks.Count == 0)
            {
                return null;
            }

            // Rows without a name are dropped and duplicate names keep their first row, so each
            // pick name resolves to at most one row.
            Dictionary<string, Dictionary<string, object?>> rowByName = squad
                .Where(p => Str(p, "name") != null)
                .GroupBy(p => Str(p, "name"))
                .ToDictionary(g => g.Key, g => g.First());

            List<PanelExport.PitchPlayer> ours = us.Picks.Select(p =>
            {
                Dictionary<string, object?> row = null;
                if (p.Name != null)
                {
                    rowByName.TryGetValue(p.Name, out row);
                }
                // Squad-derived fields stay null when the pick's name has no row, so the panel can
                // tell "no data" from zero. Rating and App fall back to 0 only when a row exists
                // but the value is missing.
                return new PanelExport.PitchPlayer
                {
                    Pos = p.In.Pos,
                    GL = p.In.GL,
                    X = p.In.X,
                    ShadowOf = p.In.ShadowOf,
                    BaseX = p.Base != null ? (double?)p.Base.X : null,
                    BaseY = p.Base != null ? (double?)p.Base.Y : null,
                    BasePos = p.Base != null ? p.Base.Pos : null,
                    Name = p.Name,
                    Number = row != null && Str(row, "kit_number") != null ? "#" + Str(row, "kit_number") : null,
                    Rating = row != null ? (double?)(Num(row, "rating") ?? 0.0) : null,
                    Role = p.Role,
                    Reason = Unavailable(row, gameDate),
                    App = row != null ? (int?)((int)(Num(row, "apps") ?? 0)) : null,
                    Avg = row != null ? (double?)Num(row, "av_rating") : null,
                    Foot = row != null ? Str(row, "preferred_foot") : null,
                    Perso = row != null ? Personality(row) : null,
                    Sig = Signatures((double?)p.In.X, row, us.Picks.IndexOf(p) + 1, p.In.Pos, p.Role),
                };
            }).ToList();

            // Each man who can't play is marked with the replacement Selection finds for him.
            foreach (Change c in Selection(data, squad, gameDate))
            {
                // A change with no replacement found leaves the starter without a Suggest.
                if (c.In == null)
                {
                    continue;
                }
                // Matching on both slot and name keeps a player listed in two slots from being
                // marked in the wrong one.
                PanelExport.PitchPlayer left = ours.FirstOrDefault(o => o.Pos == c.Pos && o.Name == c.Out);
                if (left != null)
                {
                    left.Suggest = Surname(c.In);
                }
            }

            // Only the first opponent line-up is used; with none, their side is built from an
            // empty list.
            SaveOpposition.Lineup theirs = data.OpponentLineups?.FirstOrDefault();
            List<SaveOpposition.PlayerLine> eleven = theirs?.Eleven ?? new List<SaveOpposition.PlayerLine>();
            List<PanelExport.PitchPlayer> rivals = PlaceTheirs(eleven);

            // Both teams' marks are spread apart before anything is drawn from them.
            Spread(ours);
            Spread(rivals);

            // Null names are grouped under the empty key and duplicates keep the first line, so
            // the lookups below never throw.
            Dictionary<string, SaveOpposition.PlayerLine> line = eleven
                .GroupBy(p => p.Name ?? "")
                .ToDictionary(g => g.Key, g => g.First());

            List<string> lines = new List<string>();
            string across = null;
            List<Man> men = OurMen(data, squad, gameDate, ours);
            // Battles are only sought when both sides have players. Otherwise the list is empty,
            // across stays null and the fallback pairing below is used. Rivals that TheirMan
            // returns as null are left out.
            List<Battle> battles = men != null && men.Count > 0 && rivals.Count > 0
                ? KeyBattles(men, rivals.Select(x => TheirMan(x, line.GetValueOrDefault(x.Name))).Where(x => x != null).ToList(), out across, 3)
                : new List<Battle>();

            var danger = DangerMan(eleven);
            // The danger-man line is skipped when he already features in a battle, so he is not
            // mentioned twice.
            if (danger != null && !battles.Any(b => b.Them == danger.Name))
            {
                lines.Add("Their danger man: " + danger.Name + ", " + Numbers(danger) + ".");
            }

            if (across != null)
            {
                lines.Add("No soft spot in their side on current form; our best opening is " + across + ".");
            }

            if (battles.Count > 0)
            {
                for (int i = 0; i < battles.Count; i++)
                {
                    Battle b = battles[i];
                    // When a starter has a suggested replacement, the battle's name is compared by
                    // surname to that suggestion, because the battle can be about the incoming
                    // man. The slot must also match.
                    PanelExport.PitchPlayer mine = ours.FirstOrDefault(o => (o.Suggest != null ? Surname(b.Us) == o.Suggest : o.Name == b.Us) && o.Pos == b.UsPos);
                    if (mine != null)
                    {
                        // Duel numbers start at 1 in battle order, and the same number goes on
                        // both players so the panel can link the pair.
                        mine.Duel = i + 1;
                    }
                    PanelExport.PitchPlayer them = rivals.FirstOrDefault(o => o.Name == b.Them);
                    if (them != null)
                    {
                        them.Duel = i + 1;
                    }
                }
            }

            // Pair them off and ask whether our man can cope with the opponent.
            List<PanelExport.PitchDuel> pairs = battles.Count > 0
                ? battles.Select(b => new PanelExport.PitchDuel { Text = b.Text, Ask = b.Ask, Kind = b.Kind }).ToList()
                : Pairs(ours, rivals).Select(p => new PanelExport.PitchDuel
                {
                    Text = p.Us.Name + " (our " + p.Us.Pos + ") against " + p.Them.Name + " (their " + p.Them.Pos + "). Ours: " + Surname(p.Us.Name) + ", theirs: " + Rated(line.GetValueOrDefault(p.Them.Name)) + ".",
                    Ask = "Can " + Surname(p.Us.Name) + " take care of " + Surname(p.Them.Name) + "?",
                    Kind = p.Them.Pos
                }).ToList();

            // Midfield counts are only compared against a real opposing line-up; equal counts add
            // no line.
            if (rivals.Count > 0)
            {
                int mids = Middle(ours).Count;
                int theirMids = Middle(rivals).Count;
                if (theirMids > mids)
                {
                    lines.Add("In the middle it's their " + Word(theirMids) + " against our " + Word(mids) + ".");
                }
                else if (mids > theirMids)
                {
                    lines.Add("We've got the extra man in the middle: our " + Word(mids) + " against their " + Word(theirMids) + ".");
                }
            }

            // Null or empty parts are dropped before joining, so a missing date, competition or
            // standing leaves no stray separator. Without a next fixture the title is "Our shape".
            string title = next != null
                ? string.Join(" · ", new[] { next.Opponent + " (" + VenueWord(next.Venue) + ")", Pretty(next.Date), next.Competition, data.OpponentStanding }.Where(x => !string.IsNullOrEmpty(x)))
                : "Our shape";
            // The opponent's shape comes from the line-up used above, with the date it was played.
            string sub = theirs != null
                ? "Our " + us.Formation + " (" + us.Name + ") against the " + theirs.Formation + " they played " + Pretty(theirs.Date)
                : "Our " + us.Formation + " (" + us.Name + ")";

            return new PanelExport.Pitch
            {
                Title = title,
                Sub = sub,
                Ours = ours,
                Theirs = rivals,
                Duels = pairs,
                Lines = lines,
            };
        }

        /// <summary>
        /// Builds a change for every pick that is either empty or ruled out by Unavailable. A pick
        /// whose name has no squad row gets no change. A change is still added when no replacement
        /// is found; its In is then null.
        /// </summary>
        public static List<Change> Selection(SaveOpposition.Data data, List<Dictionary<string, object?>> squad, string gameDate)
        {
            List<Change> changes = new List<Change>();
            List<SaveOpposition.PickInfo> picks = data?.Tactic?.Picks;
            if (picks == null)
            {
                return changes;
            }

            Dictionary<string, Dictionary<string, object?>> rowByName = squad
                .Where(p => Str(p, "name") != null)
                .GroupBy(p => Str(p, "name"))
                .ToDictionary(g => g.Key, g => g.First());

            // Seeded with every picked name, so no other starter is offered as a replacement. Each
            // chosen replacement is added as well, so nobody fills two slots; earlier picks get
            // first choice.
            HashSet<string> taken = new HashSet<string>(picks.Where(p => p.Name != null).Select(p => p.Name));

            foreach (SaveOpposition.PickInfo pick in picks)
            {
                Dictionary<string, object?> current = pick.Name != null && rowByName.TryGetValue(pick.Name, out Dictionary<string, object?> found) ? found : null;
                string why = pick.Name == null ? "nobody picked" : (current != null ? Unavailable(current, gameDate) : null);

                if (why != null)
                {
                    string key = SlotKey(pick.In.Pos);
                    // Candidates must be named, unpicked, available and not on loan, and must
                    // either suit the slot or have a Start value of at least 90. Each is scored as
                    // form, plus 0.2 if he suits the slot, plus up to 0.1 for Start capped at 900.
                    // Form is his average rating after three or more apps, else 6.4. Example: 7.0
                    // over 10 apps, suits the slot, Start 450, gives 7.0 + 0.2 + 0.05 = 7.25.
                    Dictionary<string, object?> best = squad
                        .Where(c => { string n = Str(c, "name"); return n != null && !taken.Contains(n) && Unavailable(c, gameDate) == null && SquadStatus(c) != "Out On Loan"; })
                        .Select(c => new { c, e = Entails(key, c), f = (Num(c, "apps") ?? 0) >= 3 ? (Num(c, "av_rating") ?? 6.4) : 6.4, m = Start(c) })
                        .Where(x => x.e || x.m >= 90)
                        .OrderByDescending(x => x.f + (x.e ? 0.2 : 0.0) + Math.Min(x.m, 900) / 9000.0)
                        .Select(x => x.c)
                        .FirstOrDefault();

                    string inWhy = null;
                    if (best != null)
                    {
                        taken.Add(Str(best, "name"));
                        // The reason quotes his average only when he has three or more apps and a
                        // positive average.
                        inWhy = (Num(best, "apps") ?? 0) >= 3 && (Num(best, "av_rating") ?? 0) > 0
                            ? PyRound.F(Num(best, "av_rating") ?? 0, 2) + " average in " + F0(Num(best, "apps") ?? 0) + " games"
                            : "short of games but he plays there";
                    }

                    changes.Add(new Change
                    {
                        Pos = pick.In.Pos,
                        Out = pick.Name,
                        Why = why,
                        In = best != null ? Str(best, "name") : null,
                        InWhy = inWhy,
                    });
                }
            }

            return changes;
        }

        /// <summary>
        /// Returns an empty table without recent dates or minutes. Only players with a known status
        /// other than on loan are considered, and only if the status is in Expect, is Impact Sub,
        /// or is one of the two prospect statuses. Each player is judged only on the dates he was
        /// available for.
        /// </summary>
        public static List<Promise> Promises(SaveOpposition.Data data, List<Dictionary<string, object?>> squad, string gameDate)
        {
            List<Promise> table = new List<Promise>();
            List<string> dates = data?.RecentDates;
            if (dates == null || dates.Count == 0 || data.RecentMinutes == null)
            {
                return table;
            }

            foreach (Dictionary<string, object?> player in squad)
            {
                string name = Str(player, "name");
                string status = SquadStatus(player);
                if (name == null || status == null || status == "Out On Loan")
                {
                    continue;
                }
                bool promised = status == "Breakthrough Prospect" || status == "Future Prospect";
                if (!Expect.ContainsKey(status) && status != "Impact Sub" && !promised)
                {
                    continue;
                }

                string uid = Uid(player);
                // With no uid or no minutes entry, every date reads as -1 minutes and no start, so
                // every date counts as missing unless he was injured.
                List<long> minutes = uid != null && data.RecentMinutes.TryGetValue(uid, out List<long> foundMinutes) ? foundMinutes : Enumerable.Repeat(-1L, dates.Count).ToList();
                List<bool> started = uid != null && data.RecentStarts != null && data.RecentStarts.TryGetValue(uid, out List<bool> foundStarts) ? foundStarts : Enumerable.Repeat(false, dates.Count).ToList();
                List<bool> away = uid != null && data.RecentAway != null && data.RecentAway.TryGetValue(uid, out List<bool> foundAway) ? foundAway : null;

                string[] absent = new string[dates.Count];
                for (int i = 0; i < dates.Count; i++)
                {
                    // Injury is checked first and also covers zero minutes. International duty and
                    // plain absence are only considered when there is no minutes record for that
                    // date (-1).
                    absent[i] = minutes[i] <= 0 && InjuredOn(player, dates[i], gameDate) ? "injured"
                        : minutes[i] < 0 && away != null && i < away.Count && away[i] ? "away"
                        : minutes[i] < 0 ? "missing" : null;
                }
                // Runs of fewer than three missing dates are cleared and count as available.
                // Example: missing, missing, played clears both; three in a row stay missing.
                for (int i = 0; i < dates.Count; )
                {
                    if (absent[i] != "missing") { i++; continue; }
                    int j = i;
                    for (; j < dates.Count && absent[j] == "missing"; j++) { }
                    if (j - i < 3)
                    {
                        for (int k = i; k < j; k++) { absent[k] = null; }
                    }
                    i = j;
                }

                // Only dates left without a marker count as available; starts and appearances are
                // counted on those dates alone.
                int fit = 0, starts = 0, played = 0;
                for (int i = 0; i < dates.Count; i++)
                {
                    if (absent[i] == null)
                    {
                        fit++;
                        if (started[i]) { starts++; }
                        if (minutes[i] > 0) { played++; }
                    }
                }
                int injured = absent.Count(x => x == "injured");
                int abroad = absent.Count(x => x == "away");
                int missing = absent.Count(x => x == "missing");

                // Injured holds every unavailable date, including international duty and long
                // unexplained absences, not only injuries.
                Promise p = new Promise
                {
                    Name = name,
                    Status = status,
                    Starts = starts,
                    Apps = played,
                    Fit = fit,
                    Injured = dates.Count - fit,
                    Matches = dates.Count,
                };

                // How many games "enough" is depends on who he is, and an impact sub is
                // promised an appearance rather than a start.
                if (Expect.TryGetValue(status, out double want))
                {
                    // Fewer than three available dates never counts as short. Example: want 0.5
                    // over 6 available dates rounds to 3, so a non-Squad Player is short below 2
                    // starts; the minus one gives a game of slack. A Squad Player is judged on
                    // appearances against 3, with no slack.
                    p.Short = fit >= 3 && (status == "Squad Player"
                        ? played < Math.Round(want * fit, MidpointRounding.AwayFromZero)
                        : starts < Math.Round(want * fit, MidpointRounding.AwayFromZero) - 1);
                }
                else if (status == "Impact Sub")
                {
                    // Example: 5 available dates gives 0.4 × 5 = 2, so fewer than 2 appearances is
                    // short; 4 dates gives 1.6, which rounds to 2.
                    p.Short = fit >= 3 && played < Math.Round(0.4 * fit, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // A prospect is not owed games by number; he is owed SOME. One game of
                    // ours is enough for nothing to be owed.
                    p.Short = fit >= 5 && played == 0;
                }

                List<string> kept = new List<string>();
                if (injured > 0) { kept.Add("injured for " + injured); }
                if (abroad > 0) { kept.Add("away with his country for " + abroad); }
                if (missing > 0) { kept.Add("out of the squad for " + missing + " with no reason I can see"); }

                // Says "of our last N" when he missed nothing, otherwise counts against the dates
                // he was available for.
                string said = p.Injured == 0 ? "of our last " + dates.Count : "of the " + fit + " he was available for";
                p.Summary = fit == 0
                    ? "not available for any of our last " + dates.Count + " (" + string.Join(", ", kept) + "), so nothing's owed yet"
                    : (promised || status == "Squad Player" || status == "Impact Sub"
                        ? "played in " + played + " " + said
                        : "started " + starts + " " + said)
                      + (kept.Count > 0 ? "; " + string.Join(", ", kept) : "");
                p.Text = name + " (" + status.ToLowerInvariant() + "): " + p.Summary;
                // Only players judged short get a question.
                p.Ask = p.Short ? "Is " + Surname(name) + " going to kick up a fuss about his minutes?" : null;
                table.Add(p);
            }

            // Short players come first. Then come higher Expect values, which are negated for
            // ascending order; statuses missing from Expect sort with 0. Ties are broken by name.
            return table.OrderByDescending(x => x.Short).ThenBy(x => Expect.TryGetValue(x.Status, out double en) ? -en : 0).ThenBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Reads the leading digits of a standing, e.g. "14th" gives 14; a standing with no leading
        /// digit gives null.
        /// </summary>
        private static int? LeaguePos(string? standing) =>
            standing != null && System.Text.RegularExpressions.Regex.Match(standing, @"^\d+")?.Success == true
                ? int.Parse(System.Text.RegularExpressions.Regex.Match(standing, @"^\d+").Value, CultureInfo.InvariantCulture)
                : null;

        /// <summary>
        /// Compares our goals with theirs from the match report's point of view.
        /// </summary>
        private static string Result(SaveOpposition.MatchReport m) =>
            m.For > m.Against ? "won" : m.For < m.Against ? "lost" : "drew";

        /// <summary>
        /// Returns text lines for the next fixtures, up to five heavily used available players, and
        /// the fixture suggested for resting them. That fixture is null when the schedule is not
        /// congested.
        /// </summary>
        public static (List<string> Lines, List<Load> Loads, SaveOpposition.FixtureInfo Skip) Rotation(SaveOpposition.Data data, List<Dictionary<string, object?>> squad, string gameDate)
        {
            List<string> upcoming = new List<string>();
            List<Load> loads = new List<Load>();

            // Keeps fixtures from 0 to 21 days ahead, taking the first four in list order; a date
            // DaysBetween cannot read is dropped.
            List<SaveOpposition.FixtureInfo> next = (data?.Upcoming ?? new List<SaveOpposition.FixtureInfo>())
                .Where(f => DaysBetween(gameDate, f.Date) is int d && d >= 0 && d <= 21)
                .Take(4).ToList();
            string back = gameDate;
            foreach (SaveOpposition.FixtureInfo f in next)
            {
                int? gap = DaysBetween(back, f.Date);
                // The first fixture is described relative to the game date. Each later one gives
                // the gap from the previous fixture, or nothing when the gap cannot be worked out.
                string when = back == gameDate ? When(gameDate, f.Date) : (gap is int g ? Word(g) + " day" + (g == 1 ? "" : "s") + " later" : "");
                upcoming.Add($"{Pretty(f.Date)}: {f.Opponent} ({VenueWord(f.Venue)}{(f.Competition != null ? ", " + f.Competition : "")}{(f.Standing != null ? ", " + f.Standing : "")}), {when}");
                back = f.Date;
            }
            // Only three games inside ten days make a rest worth planning; he is rested
            // against the lowest-placed side after the next game.
            List<SaveOpposition.FixtureInfo> week = next.Where(f => DaysBetween(gameDate, f.Date) is int dw && dw <= 10).ToList();
            // The first fixture is excluded. The highest league number is the lowest-placed side,
            // and a missing standing counts as 0, so it is chosen only if nothing else has a
            // position. Ties keep the earliest fixture because the ordering is stable.
            SaveOpposition.FixtureInfo skip = week.Count >= 3
                ? week.Skip(1).OrderByDescending(f => LeaguePos(f.Standing) ?? 0).First()
                : null;

            List<string> played = data?.RecentDates ?? new List<string>();
            if (data?.RecentMinutes != null)
            {
                foreach (Dictionary<string, object?> player in squad)
                {
                    string name = Str(player, "name");
                    string uid = Uid(player);
                    if (name == null || uid == null || Unavailable(player, gameDate) != null || !data.RecentMinutes.TryGetValue(uid, out List<long> minutes))
                    {
                        continue;
                    }
                    long total = 0;
                    for (int i = 0; i < played.Count; i++)
                    {
                        // Adds only positive minutes from games at most 14 days before the game
                        // date. Minutes are read by the same index as the played dates.
                        if (DaysBetween(played[i], gameDate) is int age && age <= 14 && minutes[i] > 0)
                        {
                            total += minutes[i];
                        }
                    }
                    double a = Num(player, "age") ?? 0;
                    // The threshold is 360 minutes, or 270 for players aged 31 or more. Example: a
                    // 33-year-old with 300 minutes is listed, a 25-year-old is not. A missing age
                    // reads as 0.
                    if (total >= 360 || (a >= 31 && total >= 270))
                    {
                        string say = name + ": " + total + " minutes in the last fortnight" + (a >= 31 ? ", at " + F0(a) : "");
                        if (skip != null) { say += ". I'd rest him against " + skip.Opponent; }
                        loads.Add(new Load { Name = name, Minutes = total, Text = say, Ask = skip != null ? "Should I rest " + Surname(name) + " against " + skip.Opponent + "?" : "Does " + Surname(name) + " need a rest?" });
                    }
                }
            }

            // The five players with the most minutes are kept, most first.
            return (upcoming, loads.OrderByDescending(x => x.Minutes).Take(5).ToList(), skip);
        }

        /// <summary>
        /// The surname plus the match rating to one decimal place, or the surname alone when there
        /// is no rating.
        /// </summary>
        private static string Rated(SaveOpposition.PlayerLine p) =>
            p.MatchRating is double r ? Surname(p.Name) + " " + PyRound.F(r, 1) : Surname(p.Name);
    }
}
