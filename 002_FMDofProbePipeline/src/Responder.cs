namespace FMDofProbe.Pipeline;

/// <summary>
/// The chat responder's shared state: the game's UI language and where each save keeps its chat
/// thread.
/// </summary>
public static class Responder
{
    /// <summary>
    /// FM's UI language setting as FM spells it ("German", "Portuguese (Brazil)"), set by the host.
    /// Null or empty means English. Tr reads it on every call, so it is a plain field.
    /// </summary>
    public static volatile string? FmLanguage;

    /// <summary>
    /// The chat thread of one save and persona, in the mod folder: "save.dof.chat.json" for the
    /// database "…/save.db". With no save loaded (null dbPath) it is "dof.chat.json".
    /// </summary>
    public static string ThreadPath(string modDir, string? dbPath, string persona) =>
        Path.Combine(modDir, (dbPath == null ? "" : Path.GetFileNameWithoutExtension(dbPath) + ".") + persona + ".chat.json");
}
