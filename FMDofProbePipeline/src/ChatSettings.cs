namespace FMDofProbe.Pipeline;

/// <summary>
/// The <c>chat:</c> block of config/chat.yml (Config.LoadChat reads it, Hosted writes it). An
/// omitted key keeps the default here.
/// </summary>
public sealed class ChatSettings
{
    /// <summary>hosted, api, openai or cli; anything else is taken as cli.</summary>
    public string Provider = "cli";
    /// <summary>The Anthropic model for the api route.</summary>
    public string Model = "claude-sonnet-4-5";
    public string? ApiKey;
    /// <summary>The hosted service the link code belongs to.</summary>
    public string BaseUrl = "https://api.director-chat.example";
    /// <summary>The hosted link code.</summary>
    public string? Token;
    public string? ClaudePath;
    public string? OpenAiBaseUrl, OpenAiModel, OpenAiKey;
    public int MaxTokens = 1024;
    public double TimeoutSeconds = 120;
    public bool UsageLog;
}

/// <summary>One way of reaching a model.</summary>
public interface IChatProvider
{
    string Name { get; }

    /// <summary>The answer to <paramref name="question"/> after the earlier turns; fills
    /// <paramref name="usage"/> with what the service reports. Throws InvalidOperationException with
    /// a message for the player.</summary>
    string Ask(string systemPack, IReadOnlyList<(string Role, string Text)> turns, string question, ChatSettings settings, Dictionary<string, object> usage);
}
