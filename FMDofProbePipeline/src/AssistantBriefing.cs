/*
 * Builds one Markdown briefing string for a speaker cast as the club's assistant manager, from
 * metadata saved in the store plus an optional philosophy file. Pack first assigns class-level
 * state (_awayNow, squad, gameDate, and later Report and ourNames), then calls helpers such as
 * Who, BuildPitch, Selection, Rotation, Promises and Notes, so those assignments come before the
 * helper calls. Each section is added only when its data exists, and the lines are joined at the
 * end. Two "<!-- cache -->" markers split the output into three parts: the persona and philosophy,
 * then the tactic and squad, then everything from the game date on.
 */
using System.Text.Json;

namespace FMDofProbe.Pipeline;

/// <summary>
/// The assistant manager's briefing, from the most recent save of the game: the club's
/// philosophy, our tactic and squad, where we stand, the next opponent, our last match,
/// the fixtures ahead and the dressing room.
/// </summary>
public static partial class Assistant
{
    /// <summary>Builds the briefing document.</summary>
    public static string Pack(Store store, string configDir)
    {
        // Returns a key-to-value map; values are read below with TryGetValue, so a missing file or
        // key just drops that section.
        var philosophy = SaveConfig.LoadPhilosophy(store, Path.Combine(configDir, "philosophy.yml"));
        var opposition = store.GetMeta<SaveOpposition.Data>("assistant");
        // Kept in class-level state rather than a local, and set here before any helper call
        // further down.
        _awayNow = opposition?.AwayNow;
        // The squad list is stored on the class and is also passed explicitly to the later
        // helpers.
        squad = Pools.SquadPool(store).Players;
        LoadRecentDates(store);
        // May be null; the game-date line then prints "?" and Unavailable and the helpers receive
        // null.
        gameDate = store.MaxGameDate();
        var me = Who(store);
        var club = store.GetMeta<string>("club_name") ?? "?";
        // The persona is swapped in by exact text replacement, so if Preamble lacks that sentence
        // word for word the named persona is silently left out.
        var premise = Preamble;
        if (me != null)
        {
            var persona = $"You are {me.Name}, the club's Assistant Manager. Talk in first person as him; this is your conversation with the manager, not a tool's output.";
            // Voice notes are appended only when the assistant has at least one attribute.
            if (me.Attrs != null && me.Attrs.Count > 0) persona += VoiceNotes(me);
            premise = premise.Replace("You are the club's Assistant Manager.", persona);
        }

        var lines = new List<string>
        {
            premise,
            $"**Club:** {club}",
            "",
            "You live inside this club's world. Never mention the game, its name, its ratings or its screens.",
            "",
        };

        /* The club's identity: what it wants to look like and how to work with it (from the
         * optional philosophy.yml). */
        var sections = new (string key, string label)[]
        {
            ("identity", "Identity"), ("formations", "Formations"), ("playing_style", "Playing style"),
            ("key_role_demands", "Key role demands"), ("youth_pathway", "Youth pathway"), ("challenge_me_on", "Challenge me on"),
        };
        var philParts = new List<string>();
        foreach (var (key, label) in sections)
            if (philosophy.TryGetValue(key, out var v) && v != null)
            {
                // Lists are joined with commas and anything else is stringified and trimmed, so
                // formations ["4-3-3", "4-2-3-1"] becomes "**Formations:** 4-3-3, 4-2-3-1", while
                // a whitespace-only value trims to empty and is skipped.
                var s = v is List<string> list ? string.Join(", ", list) : v.ToString()!.Trim();
                if (s.Length > 0) { philParts.Add($"**{label}:** {s}"); philParts.Add(""); }
            }
        // The heading appears only if at least one philosophy section produced text.
        if (philParts.Count > 0) { lines.Add("## How the club wants to play"); lines.Add(""); lines.AddRange(philParts); }

        lines.Add("<!-- cache -->");

        var tactic = opposition?.Tactic;
        if (tactic != null)
        {
            lines.Add("## Our tactic (as set in the save)");
            lines.Add("");
            lines.Add($"- {tactic.Name}: {tactic.Formation}, mentality {tactic.Mentality}, style {tactic.Style}");
            // An empty instruction list is spelled out rather than left blank, so the reader knows
            // the defaults apply.
            lines.Add($"- Team instructions: {(tactic.TeamInstructions.Count > 0 ? string.Join("; ", tactic.TeamInstructions) : "none, everything at the default")}");
            lines.Add("");
            lines.Add("| Player | In possession | Out of possession | Instructions |");
            lines.Add("|---|---|---|---|");
            foreach (var pk in tactic.Picks)
            {
                // In- and out-of-possession instructions are merged into one cell, and a null list
                // on either side counts as empty.
                var instr = (pk.In.Instructions ?? new List<string>()).Concat(pk.Out.Instructions ?? new List<string>()).ToList();
                lines.Add($"| {pk.Name ?? "(nobody picked)"} | {pk.In.Pos} {pk.In.Role} | {pk.Out.Pos} {pk.Out.Role} | {(instr.Count > 0 ? string.Join("; ", instr) : "-")} |");
            }
            lines.Add("");

            // Only named picks are checked; BuildPickLabel's second item is non-null when the
            // player is not available, and that text is shown after his label.
            var ghosts = tactic.Picks.Where(p => p.Name != null).Select(BuildPickLabel).Where(x => x.Item2 != null).ToList();
            if (ghosts.Count > 0)
            {
                lines.Add($"Picked in the tactic but not available: {string.Join("; ", ghosts.Select(x => $"{x.Item1}, {x.Item2}"))}. " +
                          "The tactic screen still has them in the eleven, so say who you'd bring in.");
                lines.Add("");
            }
            if (tactic.Picks.Any(p => p.Name == null))
            {
                // Empty slots are listed by their in-possession position, and the wording keeps
                // the reply from treating a blank as a ten-man plan.
                lines.Add($"The saved tactic has an empty slot at {string.Join(", ", tactic.Picks.Where(p => p.Name == null).Select(p => p.In.Pos))}. That is a gap on the team sheet, not a plan to play short: the manager fills it before kick-off, so say who you would put there, never talk as if we might play with ten men.");
                lines.Add("");
            }
        }

        // The recent-span note, squad table and depth section all depend on having at least one
        // squad row.
        if (squad.Count > 0)
        {
            /* The span behind the figures below: how many matches they cover, so
             * "Last 5" is read as what it is. */
            if (store.GetMeta<List<object>>("recent_matches") is { Count: > 0 } recent)
            {
                // The pattern guarantees at least one entry, so recent[^1] is safe; with five
                // entries this reads "our last 5", then recent[0] back to recent[4].
                lines.Add($"\"Last 5\" is minutes in our last {recent.Count} competitive matches, newest first ({recent[0]} back to {recent[^1]}).");
                lines.Add("");
            }

            lines.Add("## Squad");
            lines.Add("");
            lines.Add("| Player | Age | Pos | Mins | Last 5 | Cards | Rating | Status |");
            lines.Add("|---|---|---|---|---|---|---|---|");
            // Sorted by season minutes, highest first; a player with no minutes value sorts as 0.
            foreach (var p in squad.OrderByDescending(x => Num(x, "minutes") ?? 0))
            {
                var yel = (long)(Num(p, "yellows") ?? 0);
                var red = (long)(Num(p, "reds") ?? 0);
                // Cards show as "1Y 0R" only when either count is non-zero; a rating of 0 or none
                // shows "-", others are rounded to two places; a null from Unavailable means
                // "available".
                lines.Add($"| {Str(p, "name")} | {(Num(p, "age") is { } age ? F0(age) : "?")} | {Str(p, "position") ?? "?"} | {F0(Num(p, "minutes") ?? 0)} | {LastFive(p) ?? "-"} " +
                          $"| {(yel != 0 || red != 0 ? $"{yel}Y {red}R" : "-")} | {(Num(p, "av_rating") is { } r && r != 0 ? PyRound.F(r, 2) : "-")} | {Unavailable(p, gameDate) ?? "available"} |");
            }

            lines.Add("");

            // Depth lines come from analysing the same squad at the current game date; an empty
            // result leaves out the heading and code block.
            var gaps = Brief.GapLines(Squad.AnalyseGaps(squad, gameDate));
            if (gaps.Count > 0)
            {
                lines.Add("## Depth by position");
                lines.Add("");
                lines.Add("```");
                lines.AddRange(gaps);
                lines.Add("```");
                lines.Add("");
            }
        }

        // Second marker: everything after it depends on the game date and the latest fixtures.
        lines.Add("<!-- cache -->");
        lines.Add($"**Game date:** {gameDate ?? "?"}");
        lines.Add("");

        // The section needs both a standing record and a numeric position; any other missing count
        // prints as 0, e.g. pos 3, of 20 gives "3rd of 20".
        if (store.GetMeta<Dictionary<string, object>>("our_standing") is { } standing && Num(standing, "pos") is { } pos)
        {
            lines.Add("## Where we stand");
            lines.Add("");
            lines.Add($"- {SaveFixtures.Ordinal((int)pos)} of {(long)(Num(standing, "of") ?? 0)}: P{(long)(Num(standing, "p") ?? 0)} W{(long)(Num(standing, "w") ?? 0)} " +
                      $"D{(long)(Num(standing, "d") ?? 0)} L{(long)(Num(standing, "l") ?? 0)}, {(long)(Num(standing, "pts") ?? 0)} pts");
            // A missing results entry becomes an empty list, so only the standings line is
            // printed.
            var results = store.GetMeta<List<Dictionary<string, object>>>("our_results") ?? new();
            if (results.Count > 0) lines.Add($"- Our last five, newest first: {string.Join(", ", results.Select(r => $"{Str(r, "result")} {(long)(Num(r, "gf") ?? 0)}-{(long)(Num(r, "ga") ?? 0)} {Str(r, "opponent")} ({Str(r, "venue")})"))}");
            lines.Add("");
        }

        var next = opposition?.Next;
        if (next != null)
        {
            lines.Add($"## Next match: {next.Opponent}, {VenueWord(next.Venue)}, {Pretty(next.Date)}" +
                      (next.Competition != null ? $" ({next.Competition})" : ""));
            lines.Add("");
            // The null-forgiving operator holds because next was read from opposition, which
            // therefore is not null here.
            if (!string.IsNullOrEmpty(opposition!.OpponentStanding)) lines.Add($"- They are {opposition.OpponentStanding} in their league.");
            if (opposition.OpponentResults is { Count: > 0 } tr) lines.Add($"- Their last five, newest first: {string.Join(", ", tr.Select(r => $"{Str(r, "result")} {(long)(Num(r, "gf") ?? 0)}-{(long)(Num(r, "ga") ?? 0)} {Str(r, "opponent")} ({Str(r, "venue")})"))}");
            if (opposition.OpponentShape is { } os)
            {
                /* Their shape right now. */
                lines.Add($"- How they are set up now: in possession {string.Join(" ", os.In)}; out of possession {string.Join(" ", os.Out)}.");
                if (os.Squad is { Count: > 0 }) lines.Add($"- Their picked squad, eleven first: {string.Join(", ", os.Squad)}");
            }

            // A red card takes precedence over a substitution, so a player sent off at 67 reads
            // "sent off 67'" even if he also has an off minute.
            foreach (var m in opposition.OpponentLineups ?? new List<SaveOpposition.Lineup>())
                lines.Add($"- {m.Date} {m.Home} v {m.Away}{(m.Score != null ? $" {m.Score}" : "")}{(m.Competition != null ? $" ({m.Competition})" : "")}, {m.Formation}: " + 
                          $"{string.Join(", ", m.Eleven.Select(p => $"{p.Name} {p.Pos}{(p.Red != null ? $" sent off {p.Red}'" : p.Off != null ? $" off {p.Off}'" : "")}"))}");
            lines.Add("");

            /* Their last eleven's season numbers: what their best performers have been doing
             * lately. */
            if (opposition.OpponentLineups?.FirstOrDefault()?.Eleven is { } theirEleven && theirEleven.Count > 0 &&
                theirEleven.Any(p => p.Apps > 0))
            {
                // Only players with at least one appearance are listed, taken from the first
                // lineup in the list.
                lines.Add("Their last eleven's season numbers (competitive): " +
                    string.Join("; ", theirEleven.Where(p => p.Apps > 0).Select(p => $"{p.Name} {Numbers(p)}")) + ".");
                lines.Add("");
            }

            /* Player on player against our squad as it stands. */
            var pitch = BuildPitch(opposition, squad, gameDate);
            // When pitch is null both patterns fail and the block is skipped, so pitch can be
            // dereferenced inside; either list alone is enough to print the block.
            if (pitch?.Duels is { Count: > 0 } || pitch?.Lines is { Count: > 0 })
            {
                lines.Add("The key match-ups on the manager's screen, if they line up as last time:");
                foreach (var d in pitch.Duels ?? new List<PanelExport.PitchDuel>()) lines.Add($"- {d.Text}");
                foreach (var l in pitch.Lines ?? new List<string>()) lines.Add($"- {l}");
                lines.Add("");
            }
            // Added whenever a next match exists, even if no match-ups were found.
            lines.Add("A player's name in the opposition lines is one of theirs, never ours. Weigh their shape against ours: where they have numbers we don't, who of ours is up against their best player, whether our roles suit the game.");
            lines.Add("");
        }

        // Runs whether or not a next match was found; an empty result leaves out the section.
        var changes = Selection(opposition, squad, gameDate);
        if (changes.Count > 0)
        {
            /* Your first thought, for the manager. */
            lines.Add("## Your suggested changes to the eleven (on the manager's screen)");
            lines.Add("");
            // A null Out prints "nobody picked" and a null In prints "nobody obvious", so each row
            // still reads as a sentence.
            foreach (var c in changes)
                lines.Add($"- {c.Pos}: {(c.Out == null ? "nobody picked" : $"{c.Out}, {c.Why}")}" +
                          $"{(c.In == null ? "; nobody obvious" : $"; you'd bring in {c.In} ({c.InWhy})")}");
            lines.Add("");
            lines.Add("That is your first thought from his season average and position. Argue for someone else if the pack gives you a better reason.");
            lines.Add("");
        }

        /* Match reports from each side, with each man's match rating where he had one. */
        Report = opposition?.LastMatch;
        // ourNames is rebuilt on every call from the current squad, skipping rows with no name,
        // and is set before the Format calls below.
        if (Report != null)
        {
            ourNames = new HashSet<string>(squad.Select(r => Str(r, "name")).Where(n => n != null)!);
            lines.Add($"## Our last match: {Report.Opponent} ({VenueWord(Report.Venue)}), {Pretty(Report.Date)}" +
                      (Report.Competition != null ? $", {Report.Competition}" : "") + $", we {Result(Report)} {Report.For}-{Report.Against}");
            lines.Add("");
            lines.Add($"- Ours ({Report.OurFormation}), with each man's match rating where he had one: {string.Join(", ", Report.Ours.Select(Format))}");
            lines.Add($"- Theirs ({Report.TheirFormation}): {string.Join(", ", Report.Theirs.Select(Format))}");
            lines.Add("");
        }

        var upcoming = opposition?.Upcoming;
        // The section needs at least two upcoming fixtures; with one or none it is left out,
        // including the minutes-load line.
        if (upcoming is { Count: > 1 })
        {
            lines.Add("## Fixtures ahead");
            lines.Add("");
            foreach (var f in upcoming)
                lines.Add($"- {Pretty(f.Date)}: {f.Opponent} ({VenueWord(f.Venue)}" +
                          $"{(f.Competition != null ? $", {f.Competition}" : "")}{(f.Standing != null ? $", {f.Standing}" : "")})");
            lines.Add("");
            /* Who has been carrying the most minutes lately. */
            var (_, loads, _) = Rotation(opposition, squad, gameDate);
            // Only the loads part of Rotation's result is used here.
            if (loads.Count > 0)
            {
                lines.Add($"Carrying the most minutes in the last fortnight: {string.Join("; ", loads.Select(x => x.Text))}.");
                lines.Add("");
            }
            lines.Add("Think about the run of games when you talk rotation: who needs a rest before the next big one.");
            lines.Add("");
        }

        /* What each man has been promised, and what is on his mind. */
        var bullets = new List<string>();
        // Grouping by name keeps only the first promise for a player who appears more than once,
        // so ToDictionary cannot throw on duplicate keys.
        var promises = Promises(opposition, squad, gameDate).GroupBy(x => x.Name)
            .ToDictionary(g => g.Key, g => g.First());
        // Players with the most mood flags come first, ties broken by season minutes, so the most
        // troubled regulars lead the list.
        foreach (var r in squad.OrderByDescending(x => Flags(x, MoodFlags).Count)
                     .ThenByDescending(x => Num(x, "minutes") ?? 0))
        {
            var name = Str(r, "name");
            // Nameless rows and players out on loan are left out of the dressing room.
            if (name == null || SquadStatus(r) == "Out On Loan") continue;
            var bits = new List<string>();
            // A recorded promise replaces the bare squad status; the status alone is used only
            // when there is no promise.
            if (promises.TryGetValue(name, out var p)) bits.Add($"status {p.Status}, {p.Summary}");
            else if (SquadStatus(r) is { } status) bits.Add($"status {status}");
            foreach (var (label, text) in Flags(r, MoodFlags))
                bits.Add(label switch
                {
                    "Unhappy" => text.Length > 0 ? $"unhappy: {Lower1(text)}" : "unhappy",
                    "Asking To Leave" => text.Length > 0 ? $"has asked to leave: {Lower1(text)}" : "has asked to leave",
                    "Slight Concern" => text.Length > 0 ? $"slight concern: {Lower1(text)}" : "slight concern",
                    "Supporting team-mate" => Lower1(text),
                    "Against team-mate" => $"at odds with the squad: {Lower1(text)}",
                    _ => Lower1(text),
                });
            // A player with no status and no mood flags is dropped; personality, contract and
            // interest are only added to players already listed.
            if (bits.Count == 0) continue;
            if (Str(r, "personality") is { Length: > 0 } per) bits.Add($"personality {per}");
            if (Str(r, "contract_end") is { Length: > 0 } ce) bits.Add($"contract to {Squad.PrettyDate(ce)}");
            // Only the first "Wanted" flag with non-empty text is used.
            if (Flags(r, new[] { "Wanted" }).Select(f => f.Item2).FirstOrDefault() is { Length: > 0 } wanted)
                bits.Add(Lower1(wanted));
            bullets.Add($"- {name}: {string.Join("; ", bits)}");
        }

        if (bullets.Count > 0)
        {
            /* The mood flags date from the last save when it carried them, otherwise from
             * the newest squad snapshot. */
            var fromSave = squad.Any(r => SaveStatus(r)?.GetValueOrDefault("moods") is List<object>);
            // If any player's save status carries a moods list, the date is the save's game date;
            // otherwise it is the newest "channel" snapshot's date, and if that is null the
            // heading has no date.
            var last = fromSave ? gameDate : store.LatestSnapshotInfo("channel")?.Item1;
            lines.Add($"## The dressing room{(last != null ? (fromSave ? $" (as of {Pretty(last)}, from the last save)" : $" (as of {Pretty(last)}, the last time the squad screens were read)") : "")}");
            lines.Add("");
            lines.Add("A player's status is the playing time he was promised; set it against the starts he has had in the matches he was fit for. A man who was injured is owed nothing for those games, so never tell the manager he's been left out when he was injured. Only say a player is upset about his minutes when his own lines say so. The rest is what is on his mind and who he is siding with.");
            lines.Add("");
            lines.AddRange(bullets);
            lines.Add("");
        }

        /* What has been noticed. */
        var notes = Notes(opposition, squad, gameDate);
        // Notes are printed in the order Notes returns them, each tagged with its kind.
        if (notes.Count > 0)
        {
            lines.Add("## Things you have noticed");
            lines.Add("");
            lines.AddRange(notes.Select(n => $"- ({n.Kind}) {n.Text}"));
            lines.Add("");
            lines.Add("These are on the manager's screen too, most pressing first. Bring the relevant ones up yourself when they bear on his question.");
            lines.Add("");
        }

        // Most sections end with an empty entry, so the text usually ends with a newline.
        return string.Join("\n", lines);
    }
}
