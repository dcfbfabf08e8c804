namespace FMDofProbe.Pipeline;

/// <summary>
/// Where in its career a player is, by position. With no <c>peak_age</c> entries the window is off
/// and <see cref="Window"/> returns null.
/// </summary>
public sealed class Development
{
    public readonly Dictionary<string, double> PeakAge = new(StringComparer.Ordinal);
    public double DefaultPeak = 26.0;
    public double DeclineGrace = 1.0;
    public bool IsEmpty => PeakAge.Count == 0;

    /// <summary>The (peak age, years to peak, phase) for a player in this position; null if the window is off.</summary>
    public (double Peak, double YearsToPeak, string Phase)? Window(double? age, string? position)
    {
        // An unknown age or an empty peak_age table disables the window rather than guessing.
        if (IsEmpty || age == null) return null;
        var peak = DefaultPeak;
        var ps = Scoring.PositionTokens(position).Where(t => PeakAge.ContainsKey(t)).Select(t => PeakAge[t]).ToList();
        // When several position tokens have peaks, the latest one wins. For example, if one token
        // peaks at 24 and another at 29, the peak is 29.
        if (ps.Count > 0) peak = ps.Max();
        var over = peak - age.Value;
        // With peak 27 and grace 1, age 26 or less is developing, ages between 26 and 28 are peak,
        // and anything over 28 is declining.
        var phase = over >= 1.0 ? "developing" : over >= -DeclineGrace ? "peak" : "declining";
        return (peak, over, phase);
    }
}
