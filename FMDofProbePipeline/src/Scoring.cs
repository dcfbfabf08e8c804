using System.Text.RegularExpressions;

namespace FMDofProbe.Pipeline;

/// <summary>Shortlist scoring: the profiles a player is scored against, and position codes.</summary>
public static class Scoring
{
    /// <summary>One scouting profile of profiles.yml (see Config.LoadProfiles).</summary>
    public sealed class Profile
    {
        public string Name;
        public string? Label, Position;
        public double MinMinutes;
        public double? MaxAge;
        public Dictionary<string, double> Metrics = new(StringComparer.Ordinal);   // stat -> weight
        public List<string> LowerIsBetter = new();
        public bool Active = true;
    }

    /// <summary>One position group and its sides: "D (RC)", "AM [L]", "D/WB (R)", or a bare code.</summary>
    private static readonly Regex Part = new(@"^(?<g>[A-Z/]+)\s*(?:[(\[](?<s>[RLC]*)[)\]])?", RegexOptions.Compiled);

    /// <summary>
    /// FM position text as position codes: "D (RC), DM, M (C)" gives DR, DC, DM, MC, and the
    /// profile form "D[RL]" gives DR, DL. GK, DM and ST take no side; a bare code ("AMC") stays as
    /// it is. Null gives nothing.
    /// </summary>
    public static IEnumerable<string> PositionTokens(string? position)
    {
        if (string.IsNullOrEmpty(position)) yield break;
        foreach (var part in position.ToUpperInvariant().Split(','))
        {
            var m = Part.Match(part.Trim());
            if (!m.Success) continue;
            var sides = m.Groups["s"].Value;
            foreach (var g in m.Groups["g"].Value.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if (sides.Length == 0 || g is "GK" or "DM" or "ST") yield return g;
                else foreach (var s in sides) yield return g + s;
        }
    }
}
