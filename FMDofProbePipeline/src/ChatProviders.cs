using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace FMDofProbe.Pipeline;

/// <summary>The "api" route: the Anthropic messages API with the player's own key
/// (ANTHROPIC_BASE_URL, when set, stands for the API's address).</summary>
public sealed class AnthropicProvider : IChatProvider
{
    public string Name => "api";

    public string Ask(string systemPack, IReadOnlyList<(string Role, string Text)> turns, string question, ChatSettings settings, Dictionary<string, object> usage)
    {
        var key = settings.ApiKey ?? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("api mode needs `api_key:` in config/chat.yml or ANTHROPIC_API_KEY");
        using var req = ChatHttp.Anthropic(key.Trim(), new Dictionary<string, object>
        {
            ["model"] = settings.Model, ["max_tokens"] = settings.MaxTokens,
            ["system"] = Brief.StripCacheMarks(systemPack), ["messages"] = ChatHttp.Messages(turns, question),
        });
        using var doc = JsonDocument.Parse(ChatHttp.Send(req, settings, "The Anthropic API"));
        var root = doc.RootElement;
        if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
            foreach (var p in u.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Number)) usage[p.Name] = p.Value.GetInt64();
        // The answer is the text blocks of content, in order.
        var text = root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array
            ? string.Concat(content.EnumerateArray().Where(b => b.TryGetProperty("text", out _)).Select(b => b.GetProperty("text").GetString())).Trim()
            : "";
        return text.Length > 0 ? text
            : throw new InvalidOperationException($"empty answer (stop_reason {(root.TryGetProperty("stop_reason", out var sr) ? sr.ToString() : "none")})");
    }
}

/// <summary>The "hosted" route: the hosted service answers for the patron's link code,
/// POST {base_url}/ask {"code","system","question","turns"} → {"answer","quota"}; the quota
/// it sends back is kept where Hosted.LoadQuota reads it.</summary>
public sealed class HostedProvider(string pluginDir) : IChatProvider
{
    public string Name => "hosted";

    public string Ask(string systemPack, IReadOnlyList<(string Role, string Text)> turns, string question, ChatSettings settings, Dictionary<string, object> usage)
    {
        if (string.IsNullOrWhiteSpace(settings.Token)) throw new InvalidOperationException("hosted mode needs `token:` in config/chat.yml (link your Patreon in the panel)");
        using var req = ChatHttp.Post(settings.BaseUrl.Trim().TrimEnd('/') + "/ask", new Dictionary<string, object>
        {
            ["code"] = settings.Token, ["system"] = systemPack, ["question"] = question,
            ["turns"] = turns.Select(t => new Dictionary<string, string> { ["role"] = t.Role, ["content"] = t.Text }).ToList(),
        });
        var text = ChatHttp.Send(req, settings, "The hosted service");
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.TryGetProperty("quota", out var quota) && quota.ValueKind == JsonValueKind.Object)
            File.WriteAllText(Path.Combine(pluginDir, "hosted_quota.json"), quota.GetRawText());
        return root.TryGetProperty("answer", out var a) && a.ValueKind == JsonValueKind.String && a.GetString()!.Trim().Length > 0
            ? a.GetString()!.Trim()
            : throw new InvalidOperationException(OpenAiProvider.ErrorMessage(text));
    }
}

/// <summary>The "cli" route: the Claude Code command line that CliProvider locates, run as
/// <c>claude -p "question"</c> with the briefing and the conversation so far on its input.</summary>
public sealed class ClaudeCliProvider : IChatProvider
{
    public string Name => "cli";

    public string Ask(string systemPack, IReadOnlyList<(string Role, string Text)> turns, string question, ChatSettings settings, Dictionary<string, object> usage)
    {
        var exe = CliProvider.Locate(settings.ClaudePath);
        // On Windows the WSL probe may still be running: its word is worth the wait here.
        while (exe == null && CliProvider.Pending)
        {
            Thread.Sleep(250);
            exe = CliProvider.Locate(settings.ClaudePath);
        }
        if (exe == null)
            throw new InvalidOperationException("Claude Code was not found on this machine. The Claude desktop app is not enough: install the command-line Claude Code from claude.com/code, then "
                + CliProvider.LoginSteps(false, null) + " (or set claude_path in config/chat.yml)");
        // Inside WSL, a login shell finds claude on its PATH; the question is the script's $1.
        var psi = exe == "WSL" ? new ProcessStartInfo("wsl.exe") { ArgumentList = { "-e", "sh", "-lc", "claude -p \"$1\"", "sh" } }
            : new ProcessStartInfo(exe) { ArgumentList = { "-p" } };
        psi.ArgumentList.Add(question);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardInputEncoding = new UTF8Encoding(false);
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
        var input = new StringBuilder(systemPack);
        if (turns.Count > 0) input.Append("\n## The conversation so far\n");
        foreach (var (role, text) in turns) input.Append(role == "user" ? "Manager: " : "You: ").Append(text).Append('\n');

        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        try { p.StandardInput.Write(input.ToString()); p.StandardInput.Close(); }
        catch (IOException) { }   // it quit without reading: its exit code and output say why
        if (!p.WaitForExit(TimeSpan.FromSeconds(settings.TimeoutSeconds)))
        {
            p.Kill(true);
            throw new InvalidOperationException($"claude -p did not answer within {(int)settings.TimeoutSeconds}s");
        }
        var answer = output.Result.Trim();
        if (p.ExitCode == 0 && answer.Length > 0) return answer;
        throw new InvalidOperationException(new[] { errors.Result.Trim(), answer }.FirstOrDefault(t => t.Length > 0) ?? $"claude exited with code {p.ExitCode}");
    }
}

/// <summary>What the api and hosted routes and their checks share: the message list and one JSON request.</summary>
internal static class ChatHttp
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static HttpRequestMessage Post(string url, object body) =>
        new(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    /// <summary>A request to the Anthropic messages API (Hosted.AnthropicBase) with this key.</summary>
    public static HttpRequestMessage Anthropic(string key, object body)
    {
        var req = Post(Hosted.AnthropicBase + "/v1/messages", body);
        req.Headers.Add("x-api-key", key);
        req.Headers.Add("anthropic-version", "2023-06-01");
        return req;
    }

    /// <summary>The turns and the question as alternating user/assistant messages that start
    /// with the user: a repeated role is merged into the message before it.</summary>
    public static List<Dictionary<string, string>> Messages(IReadOnlyList<(string Role, string Text)> turns, string question)
    {
        var list = new List<Dictionary<string, string>>();
        foreach (var (role, text) in turns.Append(("user", question)))
        {
            if (string.IsNullOrWhiteSpace(text) || (list.Count == 0 && role != "user")) continue;
            if (list.Count > 0 && list[^1]["role"] == role) list[^1]["content"] += "\n\n" + text;
            else list.Add(new() { ["role"] = role, ["content"] = text });
        }
        return list;
    }

    /// <summary>The reply body; a refusal throws with the service's reason, worded as busy for
    /// 429 and the 5xx codes (overloaded, down).</summary>
    public static string Send(HttpRequestMessage req, ChatSettings settings, string who)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(settings.TimeoutSeconds));
        using var resp = Http.Send(req, HttpCompletionOption.ResponseContentRead, cts.Token);
        var text = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
        int code = (int)resp.StatusCode;
        if (resp.IsSuccessStatusCode) return text;
        if (resp.StatusCode == HttpStatusCode.TooManyRequests || code >= 500)
            throw new InvalidOperationException($"{who} is busy (HTTP {code}), try again in a minute: {OpenAiProvider.ErrorMessage(text)}");
        throw new InvalidOperationException($"HTTP {code}: {OpenAiProvider.ErrorMessage(text)}");
    }
}
