/*
 * Calls Responder.Answer directly, without any UI, with panel.json, setup.json, chat.yml,
 * question.txt and the thread all kept in one temporary folder. Each test writes chat.yml, either
 * by hand or through Hosted's writers, and then checks the thread Answer leaves for one chat
 * route: an OpenAI-compatible endpoint, an API key, a command-line program, or a hosted code. The
 * constructor sets ANTHROPIC_BASE_URL, a process-wide variable, to the service, so the API-key
 * route and CheckApiKey reach it; Dispose clears it, stops the service and deletes the folder.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Stubs;
using Xunit;

namespace FMDofProbe.Pipeline.Tests;

// The chat routes through Responder, against the stand-ins under stubs/ (chat service, claude).
public class ChatTests : IDisposable
{
    readonly ChatService svc = ChatService.Start();
    readonly string dir = Directory.CreateTempSubdirectory("fmdof-chat-").FullName;
    string Yml => Path.Combine(dir, "chat.yml");
    // The thread of the save career.db.
    string ThreadFile => Path.Combine(dir, "career.dof.chat.json");

    public ChatTests()
    {
        // These sections and the philosophy make up the briefing, which is why the word count in
        // the first test exceeds 40.
        File.WriteAllText(Path.Combine(dir, "panel.json"), """{"sections":[{"title":"Squad","lines":["24 players, 3 injured"],"entries":[{"title":"Ben Smith","sub":"DC, 29","big":"£5M"}]}]}""");
        File.WriteAllText(Path.Combine(dir, "setup.json"), """{"philosophy":{"identity":"press high and play young","formations":["4-3-3","4-2-3-1"]}}""");
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", svc.Url);
    }

    public void Dispose()
    {
        svc.Stop();
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", null);
        Directory.Delete(dir, true);
    }

    // Sent as the panel sends it, answered; the thread's messages.
    JsonArray Ask(string q = "Who should we sign?")
    {
        File.WriteAllText(Path.Combine(dir, "question.txt"), q);
        // The save path career.db and the name "dof" give the thread file name
        // career.dof.chat.json.
        Responder.Answer(dir, dir, dir, Path.Combine(dir, "career.db"), "dof", q);
        var t = JsonNode.Parse(File.ReadAllText(ThreadFile));
        // After an answer the thread must be no longer pending, and question.txt must be emptied.
        Assert.False((bool)t["pending"]);
        Assert.Equal("", File.ReadAllText(Path.Combine(dir, "question.txt")));
        return t["messages"].AsArray();
    }

    /// <summary>
    /// The last message in the thread is the reply just written.
    /// </summary>
    string Reply() => (string)Ask()[^1]["text"];

    [Fact]
    public void OpenAiRouteAnswersIntoTheThread()
    {
        // usage_log is what puts the usage block, with served_model, on the reply.
        File.WriteAllText(Yml, "chat:\n  usage_log: true\n");
        Hosted.UseOpenAi(Yml, svc.Url + "/v1", "llama", "");
        var m = Ask();
        Assert.Equal("llama", (string)m[1]["usage"]["served_model"]);
        Assert.Equal(("user", "Who should we sign?", "dof"), ((string)m[0]["who"], (string)m[0]["text"], (string)m[1]["who"]));
        var words = Regex.Match((string)m[1]["text"], @"^You asked: Who should we sign\? \(my briefing has (\d+) words, 0 earlier turns\)$");
        Assert.True(int.Parse(words.Groups[1].Value) > 40);   // panel.json's sections and the philosophy are in it
    }

    [Fact]
    public void ApiRouteSendsEarlierTurnsButNotFailures()
    {
        // The reply flagged error must not be sent with the next question; what remains reaches
        // the service as 2 earlier turns.
        File.WriteAllText(ThreadFile, """
            {"pending":false,"messages":[{"who":"user","text":"Hi"},{"who":"dof","text":"The chat failed: x","error":true},
              {"who":"user","text":"Still there?"},{"who":"dof","text":"Yes"}]}
            """);
        Hosted.UseApiKey(Yml, "sk-test");
        Assert.EndsWith("words, 2 earlier turns)", Reply());
    }

    [Fact]
    public void CliRouteRunsClaudeWithP()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "FMDofProbe.sln"))) root = Path.GetDirectoryName(root);
        // The path is single-quoted for YAML. The command-line reply reports no earlier turns.
        File.WriteAllText(Yml, $"chat:\n  provider: cli\n  claude_path: '{Path.Combine(root, "stubs", "claude", "claude")}'\n");
        Assert.Matches(@"^You asked: Who should we sign\? \(my briefing has \d+ words\)$", Reply());
    }

    [Fact]
    public void HostedCodeRefusedUntilPaidThenLinkedAndAnswered()
    {
        var q = Hosted.Check(svc.Url, "CODE");
        // A refused Check writes nothing, so chat.yml does not exist yet.
        Assert.Equal((false, "not a paying member"), (q.Ok, q.Error));
        Assert.False(File.Exists(Yml));
        svc.MarkPaid("CODE");
        Assert.True(Hosted.Check(svc.Url, "CODE").Ok);
        Hosted.Link(Yml, svc.Url, "CODE");
        Assert.StartsWith("You asked: Who should we sign?", Reply());
        // One answered question leaves 99 of the month's quota.
        Assert.Equal(99, Hosted.LoadQuota(dir).MonthLeft);
    }

    [Fact]
    public void OpenAiRetriesWithMaxCompletionTokens()
    {
        Hosted.UseOpenAi(Yml, svc.Url, "o-max_completion_tokens", "");
        Assert.StartsWith("You asked: Who should we sign?", Reply());
    }

    [Fact]
    public void ServiceDownGivesTheBusyText()
    {
        Hosted.Link(Yml, svc.Url, "CODE");
        // Down makes the service answer 503, which comes back wrapped by Display.ChatError and
        // flagged as an error.
        svc.Down = true;
        var m = Ask()[^1];
        Assert.Equal(Display.ChatError("The hosted service is busy (HTTP 503), try again in a minute: service down"), (string)m["text"]);
        Assert.True((bool)m["error"]);
    }

    [Fact]
    public void HostedWithoutTokenSaysSo()
    {
        // A hosted provider with no token fails before any request is made.
        File.WriteAllText(Yml, "chat:\n  provider: hosted\n");
        Assert.Equal(Display.ChatError("hosted mode needs `token:` in config/chat.yml (link your Patreon in the panel)"), Reply());
    }

    [Fact]
    public void NetworkChecksPassAGoodRouteAndGiveTheRefusalsReason()
    {
        // Each check returns null on success, and "HTTP status: reason" on a refusal.
        Assert.Null(Hosted.CheckOpenAi(svc.Url + "/v1", "llama", "key"));
        Assert.Null(Hosted.CheckApiKey("sk-test", "claude-sonnet-4-5"));
        Assert.Equal("HTTP 401: invalid x-api-key", Hosted.CheckApiKey("wrong", "claude-sonnet-4-5"));
    }
}
