using System.Collections.Generic;
using System.Linq;

namespace FMDofProbe.Pipeline;

/// <summary>
/// The assistant layer: a short voice note before kick-off, and the voice notes that tell the
/// coach how to talk, built from the staff attributes the save assigns to him.
/// </summary>
public static partial class Assistant
{
    /// <summary>
    /// The short spoken note: opponent, venue, timing and standing, recent formations, injuries
    /// and one dressing room note. Null if there is no next fixture.
    /// </summary>
    public static string? BriefLine(SaveOpposition.Data? data, string? gameDate,
        List<Dictionary<string, object?>> squad)
    {
        var next = data?.Next;
        if (next is null) return null;     // nothing to say without a next fixture

        var parts = new List<string>();

        // The save's own game date wins over the caller's; the same preference decides injury
        // status below.
        var when = When(data!.GameDate ?? gameDate, next.Date);
        var opener = $"{next.Opponent} {VenueWord(next.Venue)} {when}";
        if (!string.IsNullOrEmpty(data!.OpponentStanding))
            opener += $", {data.OpponentStanding} in their league";
        parts.Add(opener + ".");

        // How they've lined up recently
        var lu = data.OpponentLineups;
        if (lu is { Count: > 0 })
        {
            // A single lineup never reads as "each of their last 1"; with two or more differing
            // formations, only the most recent (index 0) is spoken.
            if (lu.Count > 1 && lu.All(l => l.Formation == lu[0].Formation))
                parts.Add($"They've gone {lu[0].Formation} in each of their last {lu.Count}.");
            else
                parts.Add($"They went {lu[0].Formation} last time out.");
        }

        // A player counts as injured only when Unavailable returns a non-empty reason starting
        // with "injured"; other reasons such as suspension are left out of the count.
        var injured = squad.Where(p => Unavailable(p, data.GameDate ?? gameDate) is { Length: > 0 } why
                                       && why.StartsWith("injured")).ToList();
        if (injured.Count == 1) parts.Add("One of ours is injured.");
        else if (injured.Count > 1) parts.Add($"{injured.Count} of ours are injured.");

        // One line on the room they walk into, if there's anything to raise
        var note = Notes(data!, squad, gameDate).FirstOrDefault(n => n.Kind == "dressing room" && !(n.Weight < 85));
        if (note is not null) parts.Add(note.Text);

        return string.Join(" ", parts);
    }

    /// <summary>
    /// The attributes that are boosting or hurting this team, written out in the words the model
    /// should hold in mind, in the order of the voice rules — a 6 or below is a handicap and a
    /// 15+ is what distinguishes this man.
    /// </summary>
    static string VoiceNotes(StaffRow me)
    {
        var attrs = me.Attrs ?? new Dictionary<string, StaffAttr?>();
        var text = $" Your own staff attributes, as the club rates them: " +
                   $"{string.Join(", ", attrs.Select(kv => kv.Key + " " + (string.IsNullOrEmpty(kv.Value?.rating) ? "?" : kv.Value.rating)))}.";
        if (!string.IsNullOrEmpty(me.Personality))
            text += $" Your personality is {me.Personality}.";

        var flags = new List<string>();
        foreach (var (attr, low, high) in VoiceRules)
        {
            // Attributes that are missing, null or carry no integer value are skipped rather than
            // treated as weak.
            if (!attrs.TryGetValue(attr, out var a) || a?.value is not int n) continue;
            // The two bands cannot overlap, so an attribute gives at most one flag; values from 7
            // to just under Strong add nothing.
            if (n <= 6 && low is not null) flags.Add($"{attr} is {a.rating}: {low}");
            else if (n >= Strong && high is not null) flags.Add($"{attr} is {a.rating}: {high}");
        }
        if (flags.Count > 0)
            text += "\n\nThese are not decoration. They decide how you talk:\n" +
                    string.Join("\n", flags.Select(n => $"- {n}")) +
                    "\nNever mention an attribute rating out loud; just behave like the man they describe.";
        return text;
    }
}
