using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FMDofProbe.Pipeline;

/// <summary>
/// Coaching-assistant payload, assembled from data already captured on disk.
/// </summary>
public static partial class Assistant
{
    // Path of a captured file inside the config directory.
    private static string ConfigPath(string configDir, string f)
    {
        return Path.Combine(configDir ?? "", f);
    }

    // Per-formation entry for one candidate: the candidate, whether the
    // slot is one of their families, and their minutes in that slot.
    private static (Dictionary<string, object> entry, bool fam, double minutes) CandidateSlotEntry(
        Dictionary<string, object> cand, string key)
    {
        Dictionary<string, object> pm;
        // A missing or non-dictionary value counts as no recorded minutes, giving zero.
        if (cand.TryGetValue("position_minutes", out object v) &&
            v is Dictionary<string, object> d)
            pm = d;
        else
            pm = new Dictionary<string, object>();
        // Several raw position keys can map to the same slot key, so all of them are summed; with
        // 300 and 120 minutes under two keys of one slot, minutes is 420. The invariant culture
        // keeps numeric strings like "90.5" parsing the same on every locale.
        double minutes = pm.Where(kv => SlotKey(kv.Key) == key)
            .Sum(kv => Convert.ToDouble(
                kv.Value, System.Globalization.CultureInfo.InvariantCulture));
        return (cand, Families(cand).Contains(key), minutes);
    }

    // One opposition player, with the same unavailability suffix as our squad list.
    private static (string, string) OppositionPlayer(
        SaveOpposition.PickInfo p, List<Dictionary<string, object>> squad,
        string gameDate)
    {
        string name = p.Name;
        var row = squad.FirstOrDefault(r => Str(r, "name") == p.Name);
        // Opponents missing from the captured squad get a null suffix rather than a lookup
        // failure.
        return row == null ? (name, null) : (name, Unavailable(row, gameDate));
    }

    // One of our players, verbatim from the captured match, marked
    // "no longer at the club" when they are not among the current names.
    private static string OurPlayerLine(
        SaveOpposition.PlayerLine p, SaveOpposition.MatchReport lm,
        System.Collections.Generic.HashSet<string> ourNames)
    {
        // Only players in our lineup get the departed note; the name match against current names
        // is exact.
        string replaced = lm.Ours.Contains(p) && !ourNames.Contains(p.Name)
            ? " (no longer at the club)" : "";
        // Only one minute note is shown, with coming on taking precedence over a red card, and a
        // red card over going off.
        string mins = p.On != null ? $" on {p.On}'"
            : p.Red != null ? $" sent off {p.Red}'"
            : p.Off != null ? $" off {p.Off}'" : "";
        string rating = p.MatchRating != null ? $" {PyRound.F(p.MatchRating.Value, 1)}" : "";
        return $"{p.Name} {p.Pos}{replaced}{mins}{rating}";
    }
}
