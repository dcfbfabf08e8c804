/*
 * Lists candidate folder names, with Running first when it is set, followed by the Known names.
 */
using System.Collections.Generic;

namespace FMDofProbe.Pipeline;

public static class FmFolders
{
    public static string? Running;

    public static readonly string[] Known = { "Football Manager 27", "Football Manager 26" };

    public static IEnumerable<string> Names()
    {
        if (!string.IsNullOrEmpty(Running)) yield return Running!;
        // Skipping Running here keeps it from appearing twice.
        foreach (var c in Known) if (c != Running) yield return c;
    }
}
