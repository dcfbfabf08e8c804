/*
 * Drives the chat tab of the example end to end. Each test writes chat.yml or a thread file into a
 * fresh Host, runs a script of key, click, type, wait and frames commands, and then checks the
 * printed UI tree or the files left behind. xUnit builds a new instance for each fact, so every
 * test gets its own chat service and its own temporary game folder, and Dispose stops and removes
 * both. Scripts that need a reply run "wait" and then "frames", so the background poll and the
 * heartbeat redraw both happen before "show".
 */
using Stubs;
using Xunit;

namespace FMDofProbe.Tests;

// Ask the DoF through the example, with chat.yml pointed at the chat-service stand-in on 127.0.0.1.
public class ChatTests : IDisposable
{
    /// <summary>
    /// Started per test; its Url goes into chat.yml or into the Setup fields, so every request
    /// stays on the local service.
    /// </summary>
    readonly ChatService svc = ChatService.Start();
    readonly Host host = new();
    string Yml => Path.Combine(host.ConfigDir, "chat.yml");
    // No save and no DoF named: the thread of the role.
    string ThreadFile => Path.Combine(host.ModDir, "Director of Football.chat.json");

    /// <summary>
    /// Shared opening: toggle the panel, let 40 frames run, then switch to the chat tab by its
    /// label.
    /// </summary>
    const string OpenChat = "key f7\nframes 40\nclick Ask the DoF\n";

    public void Dispose() { svc.Stop(); host.Dispose(); }

    [Fact]
    public void AQuestionTypedAndSentIsAnsweredThroughOpenAi()
    {
        // The service's reply echoes the question and counts the words of the briefing it was
        // sent, which the regex below matches.
        File.WriteAllText(Yml, $"chat:\n  provider: openai\n  openai_base_url: {svc.Url}/v1\n  openai_model: llama\n");
        // The poller looks every 2 s; the heartbeat (every 60 frames) then redraws.
        var output = host.Run(OpenChat + "click Click to type…\ntype Who should we sign?\nkey enter\nwait 4000\nframes 60\nshow\n");
        // The question label must be followed directly by the reply label; the briefing word count
        // varies, so it is matched as \d+, and a fresh thread gives 0 earlier turns.
        Assert.Matches(@"Label ""Who should we sign\?""\n\s+Label ""You asked: Who should we sign\? \(my briefing has \d+ words, 0 earlier turns\)""", output);
    }

    [Fact]
    public void TheRouteCardChecksAModelThatWantsMaxCompletionTokensAndWritesTheRoute()
    {
        // An empty setup.json is enough to make the Setup tab show its cards rather than the
        // no-setup message.
        host.Write("setup.json", "{}");
        // The field hooks "openai.base" and "openai.model" are clicked by name. This model name
        // makes the service insist on max_completion_tokens, so the check only passes if the retry
        // happens.
        host.Run("key f7\nframes 40\nclick Setup\nclick ○ Another model: any OpenAI-compatible endpoint (OpenAI, OpenRouter, Ollama, LM Studio)\n"
            + $"click openai.base\ntype {svc.Url}/v1\nclick openai.model\ntype o-max_completion_tokens\nclick Check and use this model\nwait 1500\nframes 10\n");
        Assert.Contains("openai_model: o-max_completion_tokens", File.ReadAllText(Yml));
    }

    [Fact]
    public void AHostedCodeIsRefusedWhileUnpaidAndLinkedOncePaid()
    {
        var yml = $"chat:\n  base_url: {svc.Url}\n";
        File.WriteAllText(Yml, yml);
        host.Write("setup.json", "{}");
        const string paste = "key f7\nframes 40\nclick Setup\nclick ○ Hosted: a code from your Patreon, nothing to install\n"
            + "click hosted.code\nclipboard PAT-1\nkey leftCtrl+v\nkey enter\nwait 1500\nframes 60\nshow\n";
        // While the code is unpaid, the refusal reason from the service is shown, and the next
        // line proves chat.yml was left byte for byte as written.
        Assert.Contains("That code did not work: not a paying member", host.Run(paste));
        Assert.Equal(yml, File.ReadAllText(Yml));
        svc.MarkPaid("PAT-1");
        Assert.Contains("Linked to Patron PAT-1's Patreon. 100 questions left this month.", host.Run(paste));
        // Lines are trimmed, base_url and the "chat:" header are dropped, and the rest is sorted,
        // so key order does not matter: linking adds exactly the provider and the token.
        Assert.Equal(["provider: hosted", "token: PAT-1"], File.ReadAllLines(Yml).Select(l => l.Trim()).Where(l => !l.StartsWith("base_url") && l != "chat:").Order());
    }

    [Fact]
    public void NewConversationArchivesTheThreadOnTheSecondClick()
    {
        // 42 messages over two days: 40 shown under their date rules.
        var messages = Enumerable.Range(0, 42).Select(i => $$"""{"who":"{{(i % 2 == 0 ? "user" : "dof")}}","text":"m{{i}}","date":"2026-03-0{{(i < 20 ? 7 : 8)}}"}""");
        File.WriteAllText(ThreadFile, $$"""{"pending":false,"messages":[{{string.Join(",", messages)}}]}""");
        // [1] holds the tree after the first click, which only asks for confirmation; [2] holds
        // the tree after the confirming click.
        var shows = host.Run(OpenChat + "click New conversation\nshow\nclick Click again to archive this conversation and start a new one.\nshow\n")
            .Split("rootVisualContainer");
        foreach (var shown in new[] { "2 earlier messages. Click to show them.", "Sat 7 Mar 2026", "Sun 8 Mar 2026" })
            Assert.Contains($"\"{shown}\"", shows[1]);
        // m1 is one of the two hidden messages, and m41, the newest, must be shown.
        Assert.DoesNotContain("\"m1\"", shows[1]);
        Assert.Contains("\"m41\"", shows[1]);
        Assert.Contains("Ask your Director of Football anything", shows[2]);
        // Archiving moves the thread aside, so the live file is gone and exactly one dated copy
        // matches the pattern.
        Assert.False(File.Exists(ThreadFile));
        Assert.Single(Directory.GetFiles(host.ModDir, "Director of Football.chat.*.json"));
        // A second archive within the minute keeps the first.
        File.WriteAllText(ThreadFile, """{"pending":false,"messages":[{"who":"user","text":"again"}]}""");
        host.Run(OpenChat + "click New conversation\nclick Click again to archive this conversation and start a new one.\n");
        // Two copies mean the second archive got a name of its own instead of overwriting the
        // first.
        Assert.Equal(2, Directory.GetFiles(host.ModDir, "Director of Football.chat.*.json").Length);
    }

    [Fact]
    public void AnEmptyQuestionIsNotSent()
    {
        // Enter on an empty draft and the Ask button both have to be refused.
        var output = host.Run(OpenChat + "click Click to type…\nkey enter\nclick Ask\nshow\n");
        Assert.Contains("CHAT: empty question", output);
        Assert.DoesNotContain("Thinking it over.", output);
        // question.txt is how the panel hands a question over, so its absence shows nothing was
        // sent.
        Assert.False(File.Exists(Path.Combine(host.ModDir, "question.txt")));
    }

    [Fact]
    public void TheTypingKeysEditTheDraft()
    {
        // A key pressed twice is up for a frame between the presses.
        var shows = host.Run(OpenChat + "click Click to type…\ntype abcd\nkey leftArrow\nframes 1\nkey leftArrow\nkey backspace\nkey delete\n"
            + "key home\ntype X\nkey end\ntype Z\nclipboard  p q \nkey leftCtrl+v\nshow\nkey escape\nkey a\nshow\n").Split("rootVisualContainer");
        // shows[0] is the log before the first show, where focusing the field turned the game's
        // input gate on.
        Assert.Contains("CHATKB: FM input gate ON (InputBlocked=True, exclusive=True)", shows[0]);
        Assert.Contains("\"XadZp q|\"", shows[1]);
        // Esc gives the keyboard back to the game and keeps the draft.
        Assert.Contains("CHATKB: FM input gate OFF (InputBlocked=False)", shows[1]);
        Assert.Contains("\"XadZp q\"", shows[2]);
    }
}
