namespace FMDofProbe.Pipeline;

public static class Brief
{
    /// <summary>The pack without its <c>&lt;!-- cache --&gt;</c> lines, for a model that has no
    /// cache blocks to split them into.</summary>
    public static string StripCacheMarks(string pack) =>
        string.Join("\n", pack.Split('\n').Where(l => l.Trim() != "<!-- cache -->"));
}
