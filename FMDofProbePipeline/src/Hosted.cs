using System.Text.Json;
using YamlDotNet.RepresentationModel;

namespace FMDofProbe.Pipeline;

/// <summary>
/// The Setup tab's chat routes: checks a hosted link code, an Anthropic key or an
/// OpenAI-compatible endpoint, and writes the chosen route into config/chat.yml.
/// </summary>
public static class Hosted
{
    /// <summary>What the hosted service says about a link code, as it sends it (snake_case JSON).</summary>
    public sealed class Quota
    {
        public bool Ok;
        public string? Error;
        /// <summary>The patron the code belongs to.</summary>
        public string? Name;
        /// <summary>True for the one-off free allowance, false for a monthly one.</summary>
        public bool Lifetime;
        /// <summary>Questions left in that allowance.</summary>
        public int MonthLeft;
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, IncludeFields = true };

    /// <summary>The Anthropic API, or ANTHROPIC_BASE_URL when that is set.</summary>
    internal static string AnthropicBase =>
        Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") is { Length: > 0 } b ? b.TrimEnd('/') : "https://api.anthropic.com";

    /// <summary>
    /// Asks the hosted service about a link code: POST {base}/quota with {"code": …}. A refused
    /// code comes back with Ok false and the service's reason; a failed connection throws.
    /// </summary>
    public static Quota Check(string baseUrl, string code)
    {
        using var req = ChatHttp.Post(baseUrl.Trim().TrimEnd('/') + "/quota", new Dictionary<string, string> { ["code"] = code });
        using var resp = Http.Send(req);
        var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return resp.IsSuccessStatusCode
            ? JsonSerializer.Deserialize<Quota>(text, Wire)
            : new Quota { Error = $"HTTP {(int)resp.StatusCode}: {OpenAiProvider.ErrorMessage(text)}" };
    }

    /// <summary>The quota the hosted route stored with its last answer
    /// (&lt;pluginDir&gt;/hosted_quota.json, as Check reads it); null when there is none.</summary>
    public static Quota? LoadQuota(string pluginDir)
    {
        // A missing plug-in folder or a half-written file is "nothing stored yet", not an error
        // for the panel.
        try
        {
            var path = Path.Combine(pluginDir, "hosted_quota.json");
            return File.Exists(path) ? JsonSerializer.Deserialize<Quota>(File.ReadAllText(path), Wire) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>"12 questions left this month" (or of the free ones); null when there is nothing to say.</summary>
    public static string? QuotaLine(Quota? q) =>
        q is { Ok: true } ? Tr.N(q.Lifetime ? "hosted.quota.trial" : "hosted.quota.month", q.MonthLeft) : null;

    public static void Link(string yml, string baseUrl, string code) =>
        Write(yml, ("provider", "hosted"), ("token", code), ("base_url", baseUrl));

    public static void UseApiKey(string yml, string key) => Write(yml, ("provider", "api"), ("api_key", key));

    public static void UseOpenAi(string yml, string baseUrl, string model, string key) =>
        Write(yml, ("provider", "openai"), ("openai_base_url", baseUrl), ("openai_model", model), ("openai_key", key));

    public static void UseCli(string yml) => Write(yml, ("provider", "cli"));

    /// <summary>Sets these keys of the <c>chat:</c> block and keeps every other key of the file.</summary>
    private static void Write(string yml, params (string Key, string Value)[] pairs)
    {
        var ys = new YamlStream();
        if (File.Exists(yml)) using (var sr = new StreamReader(yml)) ys.Load(sr);
        var root = (ys.Documents.Count > 0 ? ys.Documents[0].RootNode as YamlMappingNode : null) ?? new YamlMappingNode();
        if (!root.Children.TryGetValue(new YamlScalarNode("chat"), out var node) || node is not YamlMappingNode chat)
            root.Children[new YamlScalarNode("chat")] = chat = new YamlMappingNode();
        foreach (var (k, v) in pairs) chat.Children[new YamlScalarNode(k)] = new YamlScalarNode(v);
        using var sw = new StreamWriter(yml);
        new YamlDotNet.Serialization.SerializerBuilder().Build().Serialize(sw, root);
    }

    /// <summary>One-token request to the Anthropic messages API; null when the key is good,
    /// otherwise the API's reason.</summary>
    public static string? CheckApiKey(string key, string model)
    {
        return Refusal(ChatHttp.Anthropic(key, new Dictionary<string, object>
        {
            ["model"] = model, ["max_tokens"] = 1,
            ["messages"] = new[] { new Dictionary<string, string> { ["role"] = "user", ["content"] = "Hi" } },
        }));
    }

    /// <summary>One-token chat-completions request, sent as OpenAiProvider sends it (its retries on a
    /// 400 included); null when the endpoint answers, otherwise its reason.</summary>
    public static string? CheckOpenAi(string baseUrl, string model, string key)
    {
        var url = OpenAiProvider.Endpoint(baseUrl);
        (int, bool) shape = (0, false);
        try { OpenAiProvider.Send(url, url + "|" + model, ref shape, "", [], "Hi", new ChatSettings { OpenAiModel = model, OpenAiKey = key, TimeoutSeconds = 30 }, 1, []); }
        catch (InvalidOperationException e) { return e.Message; }
        return null;
    }

    private static string? Refusal(HttpRequestMessage req)
    {
        using (req)
        using (var resp = Http.Send(req))
            return resp.IsSuccessStatusCode ? null
                : $"HTTP {(int)resp.StatusCode}: {OpenAiProvider.ErrorMessage(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult())}";
    }
}
