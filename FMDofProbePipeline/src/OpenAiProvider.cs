using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace FMDofProbe.Pipeline;

/// <summary>The OpenAI-compatible "Local model" provider: one chat-completions endpoint,
/// configured the way OpenWebUI and llama.cpp's llama-server expose it (/v1/chat/completions).</summary>
public sealed class OpenAiProvider : IChatProvider
{
    public string Name => "openai";

    /// <summary>
    /// No client-wide timeout; each request gets its own cancellation from TimeoutSeconds instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    // reasoning_effort is not probed per model: None asks the server not to think at all, and a backend that does not know
    // the knob answers the HTTP 400 that drops us into the next rung, down to sending no knob and letting the server decide.
    // The shape that was accepted last is remembered per endpoint and model, so later turns go straight there.
    private static readonly string[] Efforts = ["none", "minimal", "low", null];

    /// <summary>
    /// Keyed by endpoint plus model; Effort indexes Efforts and CompletionTokens picks the token
    /// field name. Shared across threads, so every access is locked.
    /// </summary>
    private static readonly Dictionary<string, (int Effort, bool CompletionTokens)> Accepted = new();

    public static string Endpoint(string baseUrl)
    {
        string b = (baseUrl ?? "").Trim().TrimEnd('/');
        if (b.Length == 0) throw new InvalidOperationException("openai mode needs `openai_base_url:` in config/chat.yml (Setup tab, Talking to him)");
        return b + "/chat/completions";
    }

    /// <returns>The request body.</returns>
    public static string BuildBody(string systemPack, IReadOnlyList<(string Role, string Text)> turns, string question, ChatSettings settings, bool completionTokensName, string reasoningEffort = null, int? maxTokens = null)
    {
        var messages = new List<object> { new Dictionary<string, object> { ["role"] = "system", ["content"] = Brief.StripCacheMarks(systemPack) } };
        string last = null;
        foreach (var (role, text) in turns)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            // The messages.Count check keeps a repeated role from being merged into the system
            // message.
            if (role == last && messages.Count > 1)
            {
                // Same role twice in a row breaks strict templates; merge rather than send what we cannot explain.
                var prev = (Dictionary<string, object>)messages[^1];
                prev["content"] = prev["content"] + "\n\n" + text;
                continue;
            }
            // A conversation that starts with our own words (seeded after a reload) has no valid place in the list.
            if (messages.Count == 1 && role != "user") continue;
            messages.Add(new Dictionary<string, object> { ["role"] = role, ["content"] = text });
            last = role;
        }
        // When history already ends on a user turn, the question is appended to it instead of
        // adding a second user message in a row.
        if (last == "user")
        {
            var prev = (Dictionary<string, object>)messages[^1];
            prev["content"] = prev["content"] + "\n\n" + question;
        }
        else messages.Add(new Dictionary<string, object> { ["role"] = "user", ["content"] = question });

        var body = new Dictionary<string, object> { ["model"] = settings.OpenAiModel };
        // Without an explicit budget the cap is the smaller of the setting and 800, e.g. a
        // MaxTokens of 2000 sends 800.
        body[completionTokensName ? "max_completion_tokens" : "max_tokens"] = maxTokens ?? Math.Min(settings.MaxTokens, 800);
        body["messages"] = messages;
        if (reasoningEffort != null) body["reasoning_effort"] = reasoningEffort;
        return JsonSerializer.Serialize(body, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    public string Ask(string systemPack, IReadOnlyList<(string Role, string Text)> turns, string question, ChatSettings settings, Dictionary<string, object> usage)
    {
        if (string.IsNullOrWhiteSpace(settings.OpenAiModel)) throw new InvalidOperationException("openai mode needs `openai_model:` in config/chat.yml (Setup tab, Talking to him)");
        string url = Endpoint(settings.OpenAiBaseUrl);
        string key = url + "|" + settings.OpenAiModel;
        (int Effort, bool CompletionTokens) shape;
        lock (Accepted)
        {
            // An unknown key starts from the top rung with max_tokens.
            if (!Accepted.TryGetValue(key, out shape)) shape = (0, false);
        }
        int maxTokens = Math.Min(settings.MaxTokens, 800);
        for (int retry = 0; ; retry++)
        {
            // The first pass uses the capped budget; the single retry sends four times that, e.g.
            // a cap of 800 becomes 3200.
            var (answer, finish) = Send(url, key, ref shape, systemPack, turns, question, settings, retry == 0 ? maxTokens : maxTokens * 4, usage);
            if (finish == "content_filter") throw new InvalidOperationException("the model declined to answer that one");
            if (answer.Length > 0) return answer;
            // The reasoning_effort ladder has already been climbed while the request would not even start, so a reasoning
            // model that spends the whole budget deliberating is the case that remains; it gets one retry with the budget
            // opened up.
            if (retry == 0 && finish == "length")
            {
                continue;
            }
            throw new InvalidOperationException($"empty answer (finish_reason {finish ?? "none"}); a reasoning model may have spent the {800}-token cap on thinking");
        }
    }

    internal static (string Text, string Finish) Send(string url, string key, ref (int Effort, bool CompletionTokens) shape, string systemPack, IReadOnlyList<(string, string)> turns, string question, ChatSettings settings, int maxTokens, Dictionary<string, object> usage)
    {
        string text;
        while (true)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            if (!string.IsNullOrWhiteSpace(settings.OpenAiKey)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.OpenAiKey.Trim());
            // The body is rebuilt on every pass because shape may have changed after a 400.
            req.Content = new StringContent(BuildBody(systemPack, turns, question, settings, shape.CompletionTokens, Efforts[shape.Effort], maxTokens), Encoding.UTF8, "application/json");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(settings.TimeoutSeconds));
            using var resp = Http.Send(req, HttpCompletionOption.ResponseContentRead, cts.Token);
            text = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
            if (resp.IsSuccessStatusCode) break;
            if (resp.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // Checked before the effort ladder so a server that wants the newer token field
                // gets it without losing a rung; once set it is never switched back for this key.
                if (!shape.CompletionTokens && text.Contains("max_completion_tokens")) { shape.CompletionTokens = true; continue; }
                // Each 400 moves one rung down Efforts; the last rung is null, which sends no
                // reasoning_effort at all, so a server that still refuses ends in the thrown error
                // below.
                if (shape.Effort < Efforts.Length - 1) { shape.Effort++; continue; }
            }
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {ErrorMessage(text)}");
        }
        // Written only after a success, so a request that fails outright leaves the remembered
        // shape as it was.
        lock (Accepted) Accepted[key] = shape;
        usage["reasoning_effort"] = Efforts[shape.Effort] ?? "unset";
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            if (u.TryGetProperty("prompt_tokens", out var pt) && pt.ValueKind == JsonValueKind.Number) usage["input_tokens"] = pt.GetInt64();
            if (u.TryGetProperty("completion_tokens", out var ct) && ct.ValueKind == JsonValueKind.Number) usage["output_tokens"] = ct.GetInt64();
            if (u.TryGetProperty("prompt_tokens_details", out var d) && d.ValueKind == JsonValueKind.Object && d.TryGetProperty("cached_tokens", out var cached) && cached.ValueKind == JsonValueKind.Number) usage["cache_read_input_tokens"] = cached.GetInt64();
        }
        // The model the server reports having answered with.
        if (root.TryGetProperty("model", out var mm) && mm.ValueKind == JsonValueKind.String) usage["served_model"] = mm.GetString();
        string answerText = null, answerFinish = null;
        if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
        {
            // Only the first choice is read; the loop breaks after one element.
            foreach (var ch in choices.EnumerateArray())
            {
                if (ch.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String) answerFinish = fr.GetString();
                if (ch.TryGetProperty("message", out var m) && m.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String) answerText = c.GetString();
                break;
            }
        }
        // A missing or non-string content comes back as an empty string, which Ask treats as no
        // answer.
        return ((answerText ?? "").Trim(), answerFinish);
    }

    /// <summary>The message an OpenAI-style server puts in its error body, so the panel shows the reason and not the JSON around it.</summary>
    public static string ErrorMessage(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("error", out var e))
            {
                if (e.ValueKind == JsonValueKind.String) return e.GetString();
                if (e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) return m.GetString();
            }
        }
        catch (JsonException) { }
        // Bodies that are not JSON, or lack an error field, are shown raw but cut to 300
        // characters.
        return text.Length <= 300 ? text : text[..300];
    }
}
