namespace FMDofProbe.Pipeline;

/// <summary>
/// Setup templates: config/templates/&lt;slug&gt;.yml, one file each, holding <c>name:</c>,
/// <c>blurb:</c> and the three sections a template sets, <c>philosophy:</c>, <c>profiles:</c> and
/// <c>policy:</c>, each as in its own config file. So Config.LoadPhilosophy, LoadProfiles and
/// LoadPolicy read a template file as it is.
/// </summary>
public static class Templates
{
    public sealed class Entry
    {
        public string Slug, Name;
        public string? Blurb;
    }

    /// <summary>Every template, in file-name order; a file without <c>name:</c> is named by its slug.</summary>
    public static List<Entry> List(string configDir)
    {
        var dir = Path.Combine(configDir, "templates");
        if (!Directory.Exists(dir)) return new List<Entry>();
        return Directory.GetFiles(dir, "*.yml").OrderBy(f => f, StringComparer.Ordinal).Select(f =>
        {
            var t = Config.LoadTree(f);
            var slug = Path.GetFileNameWithoutExtension(f);
            return new Entry { Slug = slug, Name = t.GetValueOrDefault("name")?.ToString() ?? slug, Blurb = t.GetValueOrDefault("blurb")?.ToString() };
        }).ToList();
    }
}
