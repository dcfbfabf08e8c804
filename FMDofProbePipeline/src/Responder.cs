using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FMDofProbe.Pipeline;

/// <summary>
/// The chat responder: answers the manager's question through the route chat.yml names and keeps
/// the thread file the panel shows. It also holds the shared state: the game's UI language and
/// where each save keeps its chat thread.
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

    /// <summary>
    /// Answers one question, on the caller's thread (it blocks for as long as the model takes).
    /// The thread file gets the question and pending:true at once, and question.txt is emptied so
    /// that what the manager sends meanwhile waits as the next question; then the DoF's reply, or
    /// the failure in Display.ChatError's words, is appended and pending cleared.
    /// Returns null when answered, else the failure (English) for the log.
    /// </summary>
    public static string? Answer(string modDir, string configDir, string pluginDir, string? dbPath, string persona, string question)
    {
        var path = ThreadPath(modDir, dbPath, persona);
        var thread = (File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null) ?? new JsonObject();
        if (thread["messages"] is not JsonArray messages) thread["messages"] = messages = new JsonArray();
        // Earlier turns, less the failures: they are not the DoF's words.
        var turns = messages.OfType<JsonObject>().Where(m => m["error"]?.GetValue<bool>() != true)
            .Select(m => ((string?)m["who"] == "user" ? "user" : "assistant", (string?)m["text"] ?? "")).ToList();
        messages.Add(Message("user", question));
        thread["pending"] = true;
        Save(path, thread);
        File.WriteAllText(Path.Combine(modDir, "question.txt"), "");

        string? error = null;
        try
        {
            var settings = Config.LoadChat(Path.Combine(configDir, "chat.yml"));
            IChatProvider provider = settings.Provider switch
            {
                "openai" => new OpenAiProvider(),
                "api" => new AnthropicProvider(),
                "hosted" => new HostedProvider(pluginDir),
                _ => new ClaudeCliProvider(),
            };
            var usage = new Dictionary<string, object>();
            var reply = Message("dof", provider.Ask(Briefing(modDir, persona), turns, question, settings, usage));
            // usage_log: the answer's figures (tokens, reasoning effort, served model) kept with it.
            if (settings.UsageLog) reply["usage"] = JsonSerializer.SerializeToNode(usage);
            messages.Add(reply);
        }
        catch (Exception e)
        {
            error = e.Message;
            var m = Message("dof", Display.ChatError(error));
            m["error"] = true;
            messages.Add(m);
        }
        thread["pending"] = false;
        Save(path, thread);
        return error;
    }

    private static JsonObject Message(string who, string text) => new()
    {
        ["who"] = who, ["text"] = text,
        // The day only: the panel draws a date rule where this changes.
        ["date"] = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    };

    /// <summary>Written beside and moved over, so the panel never parses half a file.</summary>
    private static void Save(string path, JsonObject thread)
    {
        File.WriteAllText(path + ".tmp", thread.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// The DoF's briefing: who he is, then what the mod folder holds, panel.json's sections and
    /// setup.json's philosophy, as plain text. A file that is missing or unreadable is left out.
    /// </summary>
    private static string Briefing(string modDir, string persona)
    {
        var sb = new StringBuilder($"You are {persona}, the manager's Director of Football in Football Manager. "
            + "Answer him as that person, plainly and briefly, from what you know below.\n");
        if (Read(Path.Combine(modDir, "panel.json"))?["sections"] is JsonArray sections)
            foreach (var s in sections.OfType<JsonObject>())
            {
                sb.Append("\n## ").Append((string?)s["title"]).Append('\n');
                foreach (var line in (s["lines"] as JsonArray ?? []).OfType<JsonValue>()) sb.Append(line).Append('\n');
                foreach (var e in (s["entries"] as JsonArray ?? []).OfType<JsonObject>())
                    sb.Append("- ").AppendJoin(" · ", new[] { "badge", "title", "sub", "label", "big", "right" }
                        .Select(k => e[k] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null)
                        .Where(t => !string.IsNullOrWhiteSpace(t))).Append('\n');
            }
        if (Read(Path.Combine(modDir, "setup.json"))?["philosophy"] is JsonObject ph)
        {
            sb.Append("\n## Philosophy\n");
            foreach (var (k, v) in ph)
            {
                var text = v is JsonArray a ? string.Join(", ", a) : v?.ToString();
                if (!string.IsNullOrWhiteSpace(text)) sb.Append(k).Append(": ").Append(text).Append('\n');
            }
        }
        return sb.ToString();

        static JsonObject? Read(string p)
        {
            try { return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) as JsonObject : null; }
            catch (JsonException) { return null; }
        }
    }
}
