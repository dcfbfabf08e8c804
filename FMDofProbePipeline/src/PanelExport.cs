using System.Globalization;

namespace FMDofProbe.Pipeline;

public static class PanelExport
{
    /// <summary>
    /// An ISO date in the panel's style: "6 Dec 2026" in English (the shape Display reads back),
    /// the same order with the month of Tr.Culture otherwise. Null for null or unreadable input.
    /// </summary>
    public static string? DisplayDate(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d MMM yyyy", Tr.Culture) : null;

    /// <summary>A transfer window's word in FM's own language, where FM has one.</summary>
    public static string WindowWord(string name) => Tr.Fm(name);
}
