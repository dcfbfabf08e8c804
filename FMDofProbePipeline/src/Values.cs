using System.Globalization;
using System.Text.RegularExpressions;

namespace FMDofProbe.Pipeline;

/// <summary>
/// Money and dates as the game prints them. Amounts are kept in pounds; the save's own currency
/// is only for display, through <see cref="Sym"/> and <see cref="Rate"/>.
/// </summary>
public static class Values
{
    /// <summary>The save's currency symbol as the game prints it.</summary>
    public static string Sym = "£";

    /// <summary>Display units per pound: a shown amount is the stored one times Rate.</summary>
    public static double Rate = 1;

    public static double Disp(double gbp) => gbp * Rate;

    /// <summary>
    /// One amount: a minus that does not follow another amount, the symbol, the digits ("1,250,000",
    /// "1.5") and a K/M/B multiplier. "£1M-£2M" is therefore a range, not one and minus two.
    /// </summary>
    private static readonly Regex Amount = new(
        @"(?<neg>(?<![KMB\d])-)?[^\d\s-]*(?<n>\d+(?:,\d+)*(?:\.\d+)?)(?<u>[KMB])?", RegexOptions.Compiled);

    /// <summary>
    /// "£1.5M", "€900K", "£25K p/w" or a range "£1M - £2M" as pounds: the middle of the range and
    /// its ends (one amount is its own ends). Null when the text holds no amount ("Unknown").
    /// </summary>
    public static (double gbp, double min, double max)? ParseMoney(string? text)
    {
        if (text == null) return null;
        var ms = Amount.Matches(text);
        if (ms.Count == 0) return null;
        var min = Gbp(ms[0]);
        // Only a dash between the first two amounts makes a range; any other second figure
        // ("… plus 25% of the next sale") is not part of the price.
        var max = ms.Count > 1 && text[(ms[0].Index + ms[0].Length)..ms[1].Index].Trim() == "-" ? Gbp(ms[1]) : min;
        return ((min + max) / 2, min, max);
    }

    private static double Gbp(Match m)
    {
        // A comma before exactly three digits groups thousands; any other comma is a decimal
        // point ("1,5M").
        var n = double.Parse(Regex.Replace(m.Groups["n"].Value, @",(?=\d{3}(?!\d))", "").Replace(',', '.'),
            CultureInfo.InvariantCulture);
        n *= m.Groups["u"].Value switch { "K" => 1e3, "M" => 1e6, "B" => 1e9, _ => 1 };
        return (m.Groups["neg"].Success ? -n : n) / Rate;
    }

    private static readonly Regex ShortDate = new(@"^(\d{1,2})[/.-](\d{1,2})[/.-](\d{4})$", RegexOptions.Compiled);

    /// <summary>
    /// The short contract date "30/6/2027" as "2027-06-30". Day first, as the game prints it in
    /// English; a middle part over 12 can only be a day, so "6/30/2027" reads month first. Null
    /// for anything else.
    /// </summary>
    public static string? ParseDateIso(string? text)
    {
        var m = ShortDate.Match(text?.Trim() ?? "");
        if (!m.Success) return null;
        int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value);
        var iso = b > 12 ? $"{m.Groups[3].Value}-{a:00}-{b:00}" : $"{m.Groups[3].Value}-{b:00}-{a:00}";
        return DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? iso : null;
    }
}
