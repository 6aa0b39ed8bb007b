// Stand-in for the OpenAI chat-completions service, which cannot be had here (no served package
// does what the language model does). On 127.0.0.1 only, it answers POST /v1/chat/completions,
// the path the OpenAI package calls under an endpoint ending in /v1, with the next reply (text or
// tool calls) that a test or a run queued through POST /test/replies, in the chat-completions
// JSON shape. Every request is recorded with the key it carried (GET /test/requests lists them).
// With nothing queued it answers 400 with an OpenAI-style error, so the caller sees a failing
// call. Nothing is kept on disk.

using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;

namespace OpenAiStub;

/// <summary>Builds and runs the chat-completions stand-in.</summary>
public static class OpenAiServer
{
    /// <summary>Address used when no URL is configured; the endpoint to set is this plus "/v1".</summary>
    public const string DefaultUrl = "http://127.0.0.1:5190";

    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>
    /// Builds the stand-in without starting it. Tests pass <c>--urls http://127.0.0.1:0</c>, call
    /// <c>StartAsync</c> and read the bound address from <c>Urls</c>. Each built application has
    /// its own queue and record.
    /// </summary>
    /// <exception cref="InvalidOperationException">A configured URL is not on 127.0.0.1.</exception>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(OpenAiServer).Assembly.GetName().Name,
        });

        string? urls = builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey);
        if (string.IsNullOrWhiteSpace(urls))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        else if (urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Any(url => !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Host != "127.0.0.1"))
        {
            throw new InvalidOperationException($"The OpenAI stand-in listens on 127.0.0.1 only; '{urls}' is not allowed.");
        }

        var replies = new ConcurrentQueue<QueuedReply>();
        var requests = new ConcurrentQueue<JsonObject>();
        WebApplication app = builder.Build();

        app.MapPost("/v1/chat/completions", async (HttpRequest http) =>
        {
            JsonNode? body = await JsonNode.ParseAsync(http.Body);
            string header = http.Headers.Authorization.ToString();
            requests.Enqueue(new JsonObject
            {
                ["apiKey"] = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null,
                ["body"] = body,
            });
            if (!replies.TryDequeue(out QueuedReply? reply))
            {
                return Results.Json(new { error = new { message = "The OpenAI stand-in has no reply queued.", type = "invalid_request_error" } },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(ToCompletion(reply, body?["model"]?.GetValue<string>(), requests.Count));
        });

        app.MapPost("/test/replies", (QueuedReply reply) =>
        {
            replies.Enqueue(reply);
            return Results.NoContent();
        });

        app.MapGet("/test/requests", () => Results.Json(requests.ToArray()));
        return app;
    }

    /// <summary>A reply in the chat-completions shape: tool calls when the reply has any, else text.</summary>
    private static object ToCompletion(QueuedReply reply, string? model, int number)
    {
        bool hasTools = reply.ToolCalls is { Count: > 0 };
        return new Dictionary<string, object?>
        {
            ["id"] = $"chatcmpl-stub-{number}",
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model ?? "stub",
            ["choices"] = new[]
            {
                new Dictionary<string, object?>
                {
                    ["index"] = 0,
                    ["message"] = new Dictionary<string, object?>
                    {
                        ["role"] = "assistant",
                        ["content"] = reply.Content,
                        ["tool_calls"] = hasTools
                            ? reply.ToolCalls!.Select(t => new { id = t.Id, type = "function", function = new { name = t.Name, arguments = t.Arguments } })
                            : null,
                    },
                    ["finish_reason"] = hasTools ? "tool_calls" : "stop",
                },
            },
            ["usage"] = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 },
        };
    }

    /// <summary>What POST /test/replies takes: text, or tool calls (arguments as a JSON string).</summary>
    public sealed record QueuedReply(string? Content, List<QueuedToolCall>? ToolCalls);

    public sealed record QueuedToolCall(string Id, string Name, string Arguments);
}
