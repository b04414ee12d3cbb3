// Stand-in for an LLM service (none can be reached here): an OpenAI-compatible chat completions
// endpoint (POST /v1/chat/completions, not streamed). It answers from the request alone:
// - the last message is a tool result: it replies with each tool's name and result;
// - the last user message names one of the offered tools: it calls that tool, with the arguments
//   the message gives as "name=value" for the tool's schema properties;
// - otherwise it replies with the user's message as it got it.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ChatModelStandIn;

public sealed class ChatModel : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _calls;

    /// <summary>The request bodies received, in order.</summary>
    public ConcurrentQueue<JsonObject> Requests { get; } = new();

    /// <summary>The bearer keys the requests came with, in order.</summary>
    public ConcurrentQueue<string> Keys { get; } = new();

    /// <summary>The address it listens on, e.g. http://127.0.0.1:5000 (port 0 picks a free one).</summary>
    public string Address => _app.Urls.First();

    private ChatModel(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.MapPost("/v1/chat/completions", CompleteAsync);
        _app.MapPost("/chat/completions", CompleteAsync);
    }

    public static async Task<ChatModel> StartAsync(string url)
    {
        var model = new ChatModel(url);
        await model._app.StartAsync();
        return model;
    }

    public static async Task Main(string[] args)
    {
        await using var model = await StartAsync(args.FirstOrDefault() ?? "http://127.0.0.1:0");
        Console.WriteLine($"Chat completions at {model.Address}/v1");
        await model._app.WaitForShutdownAsync();
    }

    private async Task CompleteAsync(HttpContext context)
    {
        var request = (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();
        Requests.Enqueue(request);
        Keys.Enqueue(context.Request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty));
        var messages = request["messages"]?.AsArray().Select(m => m!.AsObject()).ToList() ?? new();
        var tools = request["tools"]?.AsArray().Select(m => m!["function"]!.AsObject()).ToList() ?? new();
        var last = messages.LastOrDefault();

        var message = new JsonObject { ["role"] = "assistant" };
        string finishReason = "stop";
        if (last?["role"]?.GetValue<string>() == "tool")
        {
            message["content"] = DescribeToolResults(messages);
        }
        else
        {
            var text = last == null ? string.Empty : GetText(last);
            var tool = tools.FirstOrDefault(m => Regex.IsMatch(text, $@"(?<![\w-]){Regex.Escape(m["name"]!.GetValue<string>())}(?![\w-])", RegexOptions.IgnoreCase));
            if (tool != null)
            {
                finishReason = "tool_calls";
                message["content"] = null;
                message["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = $"call_{Interlocked.Increment(ref _calls)}",
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = tool["name"]!.GetValue<string>(),
                        ["arguments"] = GetArguments(tool, text).ToJsonString()
                    }
                });
            }
            else
            {
                message["content"] = text;
            }
        }

        var response = new JsonObject
        {
            ["id"] = $"chatcmpl-{Guid.NewGuid():N}",
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = request["model"]?.GetValue<string>(),
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finishReason }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = 0, ["completion_tokens"] = 0, ["total_tokens"] = 0 }
        };
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(response.ToJsonString());
    }

    /// <summary>
    /// "name: result" for each tool result after the last assistant message, one per line.
    /// </summary>
    private static string DescribeToolResults(List<JsonObject> messages)
    {
        var assistant = messages.FindLastIndex(m => m["role"]?.GetValue<string>() == "assistant");
        var calls = messages[assistant]["tool_calls"]?.AsArray().ToDictionary(m => m!["id"]!.GetValue<string>(), m => m!["function"]!["name"]!.GetValue<string>()) ?? new();
        return string.Join("\n", messages.Skip(assistant + 1).Select(m =>
            $"{calls.GetValueOrDefault(m["tool_call_id"]?.GetValue<string>() ?? string.Empty, "tool")}: {GetText(m)}"));
    }

    /// <summary>
    /// The tool's schema properties given in the text as name=value (a quoted value may hold spaces).
    /// </summary>
    private static JsonObject GetArguments(JsonObject tool, string text)
    {
        var arguments = new JsonObject();
        foreach (var property in tool["parameters"]?["properties"]?.AsObject() ?? new JsonObject())
        {
            var match = Regex.Match(text, $@"(?<![\w-]){Regex.Escape(property.Key)}\s*=\s*(""(?<v>[^""]*)""|(?<v>[^\s,;]+))", RegexOptions.IgnoreCase);
            if (!match.Success)
                continue;
            var value = match.Groups["v"].Value;
            arguments[property.Key] = property.Value?["type"]?.GetValue<string>() switch
            {
                "integer" when long.TryParse(value, out var number) => number,
                "number" when double.TryParse(value, out var number) => number,
                "boolean" when bool.TryParse(value, out var flag) => flag,
                _ => value
            };
        }

        return arguments;
    }

    /// <summary>A message's text: its content string, or the text of its content parts.</summary>
    private static string GetText(JsonObject message) => message["content"] switch
    {
        JsonValue value => value.GetValue<string>(),
        JsonArray parts => string.Concat(parts.Select(m => m?["text"]?.GetValue<string>())),
        _ => string.Empty
    };

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
