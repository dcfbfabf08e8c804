/*
 * Builds one long markdown-style text that casts the reader as the club's assistant manager, from
 * the stored save data and a philosophy file in configDir. Pack reads the "assistant" opposition
 * metadata, the squad pool and other stored metadata, then appends sections to one list of lines
 * in a fixed order: club and philosophy, our tactic and squad, standing and the next opponent,
 * suggested changes, last match, fixtures ahead, the dressing room and noticed items. A section is
 * skipped whenever its data is null or empty, so the output shrinks with what the save holds. Pack
 * sets the static _awayNow and calls LoadRecentDates before any section is built, so helpers
 * called later that read that state see this call's values. Two "<!-- cache -->" lines split the
 * text into three segments.
 */
using System.Text.Json;

namespace FMDofProbe.Pipeline;

public static partial class Assistant
{
    public static string Pack(Store store, string configDir)
    {
        var philosophyConfig = SaveConfig.LoadPhilosophy(store, Path.Combine(configDir, "philosophy.yml"));
        var opposition = store.GetMeta<SaveOpposition.Data>("assistant");
        // _awayNow is static and is overwritten on every call; it becomes null when no "assistant"
        // metadata is stored.
        _awayNow = opposition?.AwayNow;
        var squad = Pools.SquadPool(store).Players;
        LoadRecentDates(store);
        var gameDate = store.MaxGameDate();
        var me = Who(store);
        var club = store.GetMeta<string>("club_name") ?? "?";
        var lead = Preamble;
        // The Replace only changes lead if Preamble contains that exact sentence; otherwise the
        // generic preamble goes out unchanged.
        if (me is not null)
        {
            var who = $"You are {me.Name}, the club's Assistant Manager. Talk in first person as him; this is your conversation with the manager, not a tool's output.";
            if (me.Attrs is { Count: > 0 })
            {
                who += VoiceNotes(me);
            }

            lead = lead.Replace("You are the club's Assistant Manager.", who);
        }

        var lines = new List<string>
        {
            lead,
            $"**Club:** {club}",
            "",
            "You live inside this club's world. Never mention the game, its name, its ratings or its screens.",
            "",
        };
        (string Key, string Label)[] philosophySections =
        [
            ("identity", "Identity"),
            ("formations", "Formations"),
            ("playing_style", "Playing style"),
            ("key_role_demands", "Key role demands"),
            ("youth_pathway", "Youth pathway"),
            ("challenge_me_on", "Challenge me on"),
        ];
        var philosophy = new List<string>();
        foreach (var (key, label) in philosophySections)
        {
            // A missing key or a null value drops just that label, not the whole section.
            if (!philosophyConfig.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }

            // Lists are joined with ", ", so ["4-3-3", "4-2-3-1"] becomes "4-3-3, 4-2-3-1"; other
            // values are stringified and trimmed, and an empty result from either path is skipped
            // below.
            var text = value is List<string> list
                ? string.Join(", ", list)
                : value.ToString()!.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            philosophy.Add($"**{label}:** {text}");
            philosophy.Add("");
        }

        // The heading is written only when at least one label survived, so an empty or missing
        // config leaves no dangling heading.
        if (philosophy.Count > 0)
        {
            lines.Add("## How the club wants to play");
            lines.Add("");
            lines.AddRange(philosophy);
        }

        lines.Add("<!-- cache -->");
        var tactic = opposition?.Tactic;
        if (tactic is not null)
        {
            lines.Add("## Our tactic (as set in the save)");
            lines.Add("");
            lines.Add($"- {tactic.Name}: {tactic.Formation}, mentality {tactic.Mentality}, style {tactic.Style}");
            // An empty instruction list prints the explicit default text rather than a blank.
            lines.Add($"- Team instructions: {(tactic.TeamInstructions.Count > 0 ? string.Join("; ", tactic.TeamInstructions) : "none, everything at the default")}");
            lines.Add("");
            lines.Add("| Player | In possession | Out of possession | Instructions |");
            lines.Add("|---|---|---|---|");
            foreach (var p in tactic.Picks)
            {
                // A null instruction list on either phase counts as empty; in-possession
                // instructions come before out-of-possession ones.
                var instructions = (p.In.Instructions ?? []).Concat(p.Out.Instructions ?? []).ToList();
                lines.Add($"| {p.Name ?? "(nobody picked)"} | {p.In.Pos} {p.In.Role} | {p.Out.Pos} {p.Out.Role} | {(instructions.Count > 0 ? string.Join("; ", instructions) : "-")} |");
            }
            lines.Add("");
            // Only named picks are checked; a pick whose SquadName result has a non-null second
            // item is reported, printing both items of that tuple.
            var missing = tactic.Picks.Where(p => p.Name is not null).Select(p => SquadName(p.Name!, squad, gameDate)).Where(x => x.Item2 is not null).ToList();
            if (missing.Count > 0)
            {
                lines.Add($"Picked in the tactic but not available: {string.Join("; ", missing.Select(x => $"{x.Item1}, {x.Item2}"))}. The tactic screen still has them in the eleven, so say who you'd bring in.");
                lines.Add("");
            }
            if (tactic.Picks.Any(p => p.Name is null))
            {
                // Empty slots are named by their in-possession position.
                lines.Add($"The saved tactic has an empty slot at {string.Join(", ", tactic.Picks.Where(p => p.Name is null).Select(p => p.In.Pos))}. That is a gap on the team sheet, not a plan to play short: the manager fills it before kick-off, so say who you would put there, never talk as if we might play with ten men.");
                lines.Add("");
            }
        }

        if (squad.Count > 0)
        {
            var recent = store.GetMeta<List<object>>("recent_matches");
            if (recent is { Count: > 0 })
            {
                // The first and last entries are printed as the newest and oldest, so this text is
                // right only while the stored list is kept newest first; with 5 entries it reads
                // "our last 5 competitive matches".
                lines.Add($"\"Last 5\" is minutes in our last {recent.Count} competitive matches, newest first ({recent[0]} back to {recent[^1]}).");
                lines.Add("");
            }

            lines.Add("## Squad");
            lines.Add("");
            lines.Add("| Player | Age | Pos | Mins | Last 5 | Cards | Rating | Status |");
            lines.Add("|---|---|---|---|---|---|---|---|");
            // Players with no minutes value sort as 0, so they fall to the bottom.
            foreach (var r in squad.OrderByDescending(x => Num(x, "minutes") ?? 0))
            {
                // The card counts are truncated to whole numbers; the Cards cell shows for example
                // "2Y 0R" when either count is nonzero, and "-" otherwise.
                var yellows = (long)(Num(r, "yellows") ?? 0);
                var reds = (long)(Num(r, "reds") ?? 0);
                // A rating of 0 or a missing rating prints "-", other ratings are rounded to two
                // places by PyRound.F, and Status reads "available" when Unavailable returns null.
                lines.Add($"| {Str(r, "name")} | {(Num(r, "age") is double age ? F0(age) : "?")} | {Str(r, "position") ?? "?"} | {F0(Num(r, "minutes") ?? 0)} | {LastFive(r) ?? "-"} | {(yellows != 0 || reds != 0 ? $"{yellows}Y {reds}R" : "-")} | {(Num(r, "av_rating") is double rating and not 0 ? PyRound.F(rating, 2) : "-")} | {Unavailable(r, gameDate) ?? "available"} |");
            }
            lines.Add("");
            // Depth lines are built only when the squad is non-empty, and they are fenced as a
            // code block to keep their layout.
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

        lines.Add("<!-- cache -->");
        lines.Add($"**Game date:** {gameDate ?? "?"}");
        lines.Add("");
        var standing = store.GetMeta<Dictionary<string, object?>>("our_standing");
        // The standing section needs a numeric "pos"; every other count falls back to 0, and each
        // value is cast to a whole number.
        if (standing is not null && Num(standing, "pos") is { } pos)
        {
            lines.Add("## Where we stand");
            lines.Add("");
            lines.Add($"- {SaveFixtures.Ordinal((int)pos)} of {(long)(Num(standing, "of") ?? 0)}: P{(long)(Num(standing, "p") ?? 0)} W{(long)(Num(standing, "w") ?? 0)} " +
                $"D{(long)(Num(standing, "d") ?? 0)} L{(long)(Num(standing, "l") ?? 0)}, {(long)(Num(standing, "pts") ?? 0)} pts");
            // Our recent results sit inside the standing block, so without a standing they are
            // never shown even when stored.
            var results = store.GetMeta<List<Dictionary<string, object?>>>("our_results") ?? [];
            if (results.Count > 0)
            {
                lines.Add($"- Our last five, newest first: {string.Join(", ", results.Select(r => $"{Str(r, "result")} {(long)(Num(r, "gf") ?? 0)}-{(long)(Num(r, "ga") ?? 0)} {Str(r, "opponent")} ({Str(r, "venue")})"))}");
            }

            lines.Add("");
        }

        var next = opposition?.Next;
        if (next is not null)
        {
            lines.Add($"## Next match: {next.Opponent}, {VenueWord(next.Venue)}, {Pretty(next.Date)}{(next.Competition is null ? "" : $" ({next.Competition})")}");
            lines.Add("");
            // The null-forgiving operator holds because next came from opposition, so opposition is non-null
            // inside this block.
            if (!string.IsNullOrEmpty(opposition!.OpponentStanding))
            {
                lines.Add($"- They are {opposition.OpponentStanding} in their league.");
            }

            if (opposition.OpponentResults is { Count: > 0 } theirResults)
            {
                lines.Add($"- Their last five, newest first: {string.Join(", ", theirResults.Select(r => $"{Str(r, "result")} {(long)(Num(r, "gf") ?? 0)}-{(long)(Num(r, "ga") ?? 0)} {Str(r, "opponent")} ({Str(r, "venue")})"))}");
            }

            if (opposition.OpponentShape is { } shape)
            {
                lines.Add($"- How they are set up now: in possession {string.Join(" ", shape.In)}; out of possession {string.Join(" ", shape.Out)}.");
                if (shape.Squad is { Count: > 0 })
                {
                    lines.Add($"- Their picked squad, eleven first: {string.Join(", ", shape.Squad)}");
                }
            }

            // A null lineup list yields no lines; score and competition are left out when null,
            // and a red card is reported in place of a substitution when a player has both.
            foreach (var line in opposition.OpponentLineups ?? [])
            {
                lines.Add($"- {line.Date} {line.Home} v {line.Away}{(line.Score is null ? "" : $" {line.Score}")}{(line.Competition is null ? "" : $" ({line.Competition})")}, {line.Formation}: {string.Join(", ", line.Eleven.Select(p => $"{p.Name} {p.Pos}{(p.Red is not null ? $" sent off {p.Red}'" : p.Off is not null ? $" off {p.Off}'" : "")}"))}");
            }

            lines.Add("");
            // Season numbers come from the first lineup only, and only for players with at least
            // one appearance; with none the line is left out.
            if (opposition.OpponentLineups?.FirstOrDefault()?.Eleven is { Count: > 0 } theirEleven
                && theirEleven.Any(p => p.Apps is > 0))
            {
                lines.Add($"Their last eleven's season numbers (competitive): {string.Join("; ", theirEleven.Where(p => p.Apps is > 0).Select(p => $"{p.Name} {Numbers(p)}"))}.");
                lines.Add("");
            }

            var pitch = BuildPitch(opposition, squad, gameDate);
            // The block runs when either duels or lines are non-empty; pitch! holds because both
            // tests fail when pitch is null.
            if (pitch?.Duels is { Count: > 0 } || pitch?.Lines is { Count: > 0 })
            {
                lines.Add("The key match-ups on the manager's screen, if they line up as last time:");
                foreach (var duel in pitch!.Duels ?? [])
                    lines.Add($"- {duel.Text}");
                foreach (var line in pitch.Lines ?? [])
                    lines.Add($"- {line}");
                lines.Add("");
            }

            lines.Add("A player's name in the opposition lines is one of theirs, never ours. Weigh their shape against ours: where they have numbers we don't, who of ours is up against their best player, whether our roles suit the game.");
            lines.Add("");
        }

        // Selection runs even when there is no next match and gets opposition as it is, possibly
        // null; the section appears only if it returns changes.
        var changes = Selection(opposition, squad, gameDate);
        if (changes.Count > 0)
        {
            lines.Add("## Your suggested changes to the eleven (on the manager's screen)");
            lines.Add("");
            // A change renders like "- DM: X, reason; you'd bring in Y (reason)", with "nobody
            // picked" or "nobody obvious" standing in for a null out or in player.
            foreach (var change in changes)
                lines.Add($"- {change.Pos}: {(change.Out is null ? "nobody picked" : $"{change.Out}, {change.Why}")}{(change.In is null ? "; nobody obvious" : $"; you'd bring in {change.In} ({change.InWhy})")}");

            lines.Add("");
            lines.Add("That is your first thought from his season average and position. Argue for someone else if the pack gives you a better reason.");
            lines.Add("");
        }

        var lastMatch = opposition?.LastMatch;
        if (lastMatch is not null)
        {
            // Our squad's names are handed to BracketRating for both line-ups.
            var ourNames = new HashSet<string>(squad.Select(r => Str(r, "name")).Where(n => n is not null)!);
            lines.Add($"## Our last match: {lastMatch.Opponent} ({VenueWord(lastMatch.Venue)}), {Pretty(lastMatch.Date)}{(lastMatch.Competition is null ? "" : $", {lastMatch.Competition}")}, we {Result(lastMatch)} {lastMatch.For}-{lastMatch.Against}");
            lines.Add("");
            lines.Add($"- Ours ({lastMatch.OurFormation}), with each man's match rating where he had one: {string.Join(", ", lastMatch.Ours.Select(p => BracketRating(p, ourNames)))}");
            lines.Add($"- Theirs ({lastMatch.TheirFormation}): {string.Join(", ", lastMatch.Theirs.Select(p => BracketRating(p, ourNames)))}");
            lines.Add("");
        }

        var upcoming = opposition?.Upcoming;
        // A single upcoming fixture is not enough; the section needs at least two.
        if (upcoming is not null && upcoming.Count > 1)
        {
            lines.Add("## Fixtures ahead");
            lines.Add("");
            foreach (var match in upcoming)
                lines.Add($"- {Pretty(match.Date)}: {match.Opponent} ({VenueWord(match.Venue)}{(match.Competition is null ? "" : $", {match.Competition}")}{(match.Standing is null ? "" : $", {match.Standing}")})");

            lines.Add("");
            // Only the middle item of the Rotation tuple is used here.
            var (_, rotationLoad, _) = Rotation(opposition, squad, gameDate);
            if (rotationLoad.Count > 0)
            {
                lines.Add($"Carrying the most minutes in the last fortnight: {string.Join("; ", rotationLoad.Select(x => x.Text))}.");
                lines.Add("");
            }

            lines.Add("Think about the run of games when you talk rotation: who needs a rest before the next big one.");
            lines.Add("");
        }

        var bullets = new List<string>();
        // Promises are keyed by player name, keeping the first entry per name, so duplicate names
        // collapse to one.
        var promises = Promises(opposition, squad, gameDate).GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        // Players with the most mood flags come first, and ties are broken by minutes played.
        foreach (var r in squad.OrderByDescending(x => Flags(x, MoodFlags).Count).ThenByDescending(x => Num(x, "minutes") ?? 0))
        {
            var name = Str(r, "name");
            // Unnamed players and those out on loan never get a dressing-room line.
            if (name is null || SquadStatus(r) == "Out On Loan")
            {
                continue;
            }

            var parts = new List<string>();
            // A promise's status and summary take precedence over the plain squad status, so a
            // player never gets both.
            if (promises.TryGetValue(name, out var promise))
            {
                parts.Add($"status {promise.Status}, {promise.Summary}");
            }
            else if (SquadStatus(r) is { } status)
            {
                parts.Add($"status {status}");
            }

            foreach (var (label, detail) in Flags(r, MoodFlags))
            {
                // Each known mood label gets its own wording, with the detail's first letter
                // passed through Lower1; "Unhappy" with an empty detail prints just "unhappy", and
                // unknown labels print only the detail.
                parts.Add(label switch
                {
                    "Unhappy" => detail.Length > 0 ? $"unhappy: {Lower1(detail)}" : "unhappy",
                    "Asking To Leave" => detail.Length > 0 ? $"has asked to leave: {Lower1(detail)}" : "has asked to leave",
                    "Slight Concern" => detail.Length > 0 ? $"slight concern: {Lower1(detail)}" : "slight concern",
                    "Supporting team-mate" => Lower1(detail),
                    "Against team-mate" => $"at odds with the squad: {Lower1(detail)}",
                    _ => Lower1(detail),
                });
            }

            // Personality, contract and interest are added only after this check, so they alone
            // never produce a bullet for a player.
            if (parts.Count == 0)
            {
                continue;
            }

            if (Str(r, "personality") is { Length: > 0 } personality)
            {
                parts.Add($"personality {personality}");
            }

            if (Str(r, "contract_end") is { Length: > 0 } contract)
            {
                parts.Add($"contract to {Squad.PrettyDate(contract)}");
            }

            // Only the first "Wanted" flag's detail is used, and only when it is non-empty.
            if (Flags(r, ["Wanted"]).Select(f => f.Item2).FirstOrDefault() is { Length: > 0 } wanted)
            {
                parts.Add(Lower1(wanted));
            }

            bullets.Add($"- {name}: {string.Join("; ", parts)}");
        }

        if (bullets.Count > 0)
        {
            // If any player's save status holds a "moods" list, the moods are dated to the game
            // date; otherwise the date of the latest "channel" snapshot is used, and the heading
            // gets no date when that is null.
            var hasMoodFile = squad.Any(x => SaveStatus(x)?.GetValueOrDefault("moods") is List<object>);
            var moodDate = hasMoodFile
                ? gameDate
                : store.LatestSnapshotInfo("channel")?.Item1;
            lines.Add($"## The dressing room{(moodDate is null ? "" : hasMoodFile ? $" (as of {Pretty(moodDate)}, from the last save)" : $" (as of {Pretty(moodDate)}, the last time the squad screens were read)")}");
            lines.Add("");
            lines.Add("A player's status is the playing time he was promised; set it against the starts he has had in the matches he was fit for. A man who was injured is owed nothing for those games, so never tell the manager he's been left out when he was injured. Only say a player is upset about his minutes when his own lines say so. The rest is what is on his mind and who he is siding with.");
            lines.Add("");
            lines.AddRange(bullets);
            lines.Add("");
        }

        // Notes are printed in the order Notes returns them, each tagged with its kind in
        // brackets.
        var notes = Notes(opposition, squad, gameDate);
        if (notes.Count > 0)
        {
            lines.Add("## Things you have noticed");
            lines.Add("");
            lines.AddRange(notes.Select(n => $"- ({n.Kind}) {n.Text}"));
            lines.Add("");
            lines.Add("These are on the manager's screen too, most pressing first. Bring the relevant ones up yourself when they bear on his question.");
            lines.Add("");
        }

        // The lines are joined with "\n" only, and each section's trailing "" entry supplies its
        // blank separator line.
        return string.Join("\n", lines);
    }
}
