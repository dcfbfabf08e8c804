// Plain stand-in, on 127.0.0.1, for the services the Director's chat routes call, not any of
// them: an OpenAI-compatible server's POST …/chat/completions, the Anthropic messages API's
// POST /v1/messages, and the hosted chat service's POST /quota and POST /ask. Every reply is
// computed from its request (the question echoed with the briefing's word count and the number
// of earlier turns); nothing is canned and no model runs.
// The hosted part answers unpaid ({"ok":false,"error":"not a paying member"}) for every code
// until a test's own in-process call marks the code paid (MarkPaid). A model name that
// contains "max_completion_tokens" gets the 400 that asks for that field while the request
// sends max_tokens. Down (in-process) makes every service answer 503.
//
//   dotnet run --project stubs/ChatService -- 8765     (then Enter stops it)

using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class ChatService : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, int> _paid = new();   // code → questions left this month
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";
    /// <summary>While true every service call is answered 503, as a service that is down.</summary>
    public volatile bool Down;

    ChatService(int port)
    {
        Port = port;
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true, Name = "chat-service" }.Start();
    }

    /// <summary>Starts listening on 127.0.0.1:port; port 0 takes a free one.</summary>
    public static ChatService Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new ChatService(port);
    }

    /// <summary>Marks a hosted code paid, with 100 questions this month; only a test calls it.</summary>
    public void MarkPaid(string code)
    {
        lock (_paid) _paid[code] = 100;
    }

    public void Stop() => _listener.Close();
    public void Dispose() => Stop();

    public static void Main(string[] args)
    {
        using var svc = Start(args.Length > 0 ? int.Parse(args[0]) : 8765);
        Console.WriteLine($"chat service stand-in on {svc.Url} (Enter stops it)");
        Console.ReadLine();
    }

    void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { return; }   // stopped
            try
            {
                var body = JsonNode.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd()) as JsonObject ?? new JsonObject();
                var (status, reply) = Answer(ctx.Request.Url!.AbsolutePath, ctx.Request.Headers, body);
                Send(ctx, status, reply);
            }
            catch (Exception e) { Send(ctx, 400, new JsonObject { ["error"] = e.Message }); }
        }
    }

    static void Send(HttpListenerContext ctx, int status, JsonNode reply)
    {
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    (int, JsonNode) Answer(string path, System.Collections.Specialized.NameValueCollection headers, JsonObject body)
    {
        if (Down) return (503, new JsonObject { ["error"] = "service down" });
        if (path.EndsWith("/chat/completions")) return Completions(body);
        if (path == "/v1/messages") return Messages(headers["x-api-key"], body);
        if (path == "/quota") return (200, Quota((string)body["code"]));
        if (path == "/ask") return Ask(body);
        return (404, new JsonObject { ["error"] = $"no {path} here" });
    }

    static string Reply(string question, string briefing, int turns) =>
        $"You asked: {question.Trim()} (my briefing has {Words(briefing)} words, {turns} earlier turns)";

    static int Words(string text) => (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;

    // OpenAI-compatible: the system message is the briefing, the last message the question.
    static (int, JsonNode) Completions(JsonObject body)
    {
        var model = (string)body["model"] ?? "";
        if (model.Contains("max_completion_tokens") && body.ContainsKey("max_tokens"))
            return (400, new JsonObject { ["error"] = new JsonObject { ["message"] = "Unsupported parameter: 'max_tokens' is not supported with this model. Use 'max_completion_tokens' instead." } });
        var messages = body["messages"]!.AsArray();
        var system = messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]).FirstOrDefault();
        var text = Reply((string)messages[^1]!["content"], system, messages.Count(m => (string)m["role"] != "system") - 1);
        return (200, new JsonObject
        {
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["finish_reason"] = "stop",
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = Words(system), ["completion_tokens"] = Words(text) },
        });
    }

    // Anthropic messages: a key is taken when it looks like one (sk-…).
    static (int, JsonNode) Messages(string key, JsonObject body)
    {
        if (key == null || !key.StartsWith("sk-"))
            return (401, new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "invalid x-api-key" } });
        var messages = body["messages"]!.AsArray();
        var system = body["system"] is JsonValue s ? (string)s : "";
        var text = Reply((string)messages[^1]!["content"], system, messages.Count - 1);
        return (200, new JsonObject
        {
            ["type"] = "message", ["role"] = "assistant", ["model"] = (string)body["model"],
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["stop_reason"] = "end_turn",
            ["usage"] = new JsonObject { ["input_tokens"] = Words(system), ["output_tokens"] = Words(text) },
        });
    }

    // The hosted service: a code's quota, unpaid until a test marks it paid.
    JsonObject Quota(string code)
    {
        lock (_paid)
            return code != null && _paid.TryGetValue(code, out var left)
                ? new JsonObject { ["ok"] = true, ["name"] = "Patron " + code, ["lifetime"] = false, ["month_left"] = left }
                : new JsonObject { ["ok"] = false, ["error"] = "not a paying member" };
    }

    // One question taken off a paid code's month for each answer.
    (int, JsonNode) Ask(JsonObject body)
    {
        var code = (string)body["code"];
        lock (_paid)
        {
            if (code == null || !_paid.TryGetValue(code, out var left)) return (402, new JsonObject { ["error"] = "not a paying member" });
            if (left == 0) return (402, new JsonObject { ["error"] = "no questions left this month" });
            _paid[code] = left - 1;
        }
        var text = Reply((string)body["question"], (string)body["system"], body["turns"]?.AsArray().Count ?? 0);
        return (200, new JsonObject { ["answer"] = text, ["quota"] = Quota(code) });
    }
}
