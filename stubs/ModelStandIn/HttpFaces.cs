// The model stand-in's HTTP faces (127.0.0.1 only):
//   POST .../chat/completions                 OpenAI chat completions, as the OpenAI client posts to
//                                             {Endpoint}/chat/completions (local providers, azure)
//   POST .../models/{model}:generateContent    Gemini, as Google.GenAI posts to
//                                             {BaseUrl}/v1beta/models/{model}:generateContent

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModelStandIn;

/// <summary>
/// Imitates the OpenAI chat completions and Gemini generateContent endpoints over HTTP, with
/// answers from Replies. No API key or Authorization header is checked, whereas the real services
/// reject a request that has none.
/// </summary>
public static class HttpFaces
{
    public static int Serve(string[] args)
    {
        var port = 5056;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out var p))
                port = p;
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();

        // Streaming is not served. A stream flag in the body is ignored and a full JSON reply
        // comes back, and a Gemini :streamGenerateContent path does not end in :generateContent,
        // so it gets 404.
        app.MapPost("/{**path}", async (HttpContext context, string? path) =>
        {
            path = "/" + (path ?? "");
            JsonObject request;
            try
            {
                request = await JsonNode.ParseAsync(context.Request.Body) as JsonObject
                          ?? throw new JsonException("the body is not a JSON object");
            }
            catch (JsonException ex)
            {
                return Results.Json(new { error = new { message = "model stand-in: bad request body: " + ex.Message, type = "invalid_request_error" } },
                    statusCode: 400);
            }

            if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
                return OpenAiChat(request);

            var marker = path.IndexOf("/models/", StringComparison.Ordinal);
            if (marker >= 0 && path.EndsWith(":generateContent", StringComparison.Ordinal))
            {
                var model = path[(marker + "/models/".Length)..^":generateContent".Length];
                return Gemini(request, model);
            }

            return Results.Json(new { error = new { message = $"model stand-in: nothing is served at POST {path}", type = "not_found" } },
                statusCode: 404);
        });

        Console.Error.WriteLine($"model stand-in listening on http://127.0.0.1:{port} " +
                                $"(script: {Environment.GetEnvironmentVariable(Replies.ScriptVariable) ?? "none"})");
        app.Run();
        return 0;
    }

    // ---- OpenAI chat completions ----

    private static IResult OpenAiChat(JsonObject request)
    {
        var model = request["model"]?.GetValue<string>() ?? "stand-in";
        var messages = request["messages"] as JsonArray ?? [];
        var prompt = OpenAiPrompt(messages);

        Reply reply;
        try
        {
            reply = Replies.Resolve(prompt);
        }
        catch (NoReplyException ex)
        {
            Replies.Log("openai", prompt, null, ex.Message);
            Console.Error.WriteLine(ex.Message);
            return Results.Json(new { error = new { message = ex.Message, type = "server_error", code = "no_reply" } },
                statusCode: 500);
        }

        var callTool = reply.Tool is { } tool && OffersTool(request, tool.Name) && !HasToolResult(messages, tool.Name);
        Replies.Log("openai", prompt, reply);
        Console.Error.WriteLine($"openai: {reply.Source}{(callTool ? " -> tool call " + reply.Tool!.Name : "")}");

        var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..24];
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Token counts are the rough Replies.Tokens estimate, not a tokenizer's count. For
        // example, a 10-character prompt counts (10 + 3) / 4 = 3.
        var promptTokens = Replies.Tokens(prompt);
        var completionTokens = Replies.Tokens(callTool ? reply.Tool!.Arguments.ToJsonString(Replies.Json) : reply.Text);
        var usage = new JsonObject
        {
            ["prompt_tokens"] = promptTokens,
            ["completion_tokens"] = completionTokens,
            ["total_tokens"] = promptTokens + completionTokens,
        };
        var toolCall = callTool
            ? new JsonObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N")[..24],
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = reply.Tool!.Name,
                    ["arguments"] = reply.Tool.Arguments.ToJsonString(Replies.Json),
                },
            }
            : null;
        // Only one choice is returned whatever n asks for, and max_tokens never cuts the text
        // short, so finish_reason is only ever tool_calls or stop.
        var finish = callTool ? "tool_calls" : "stop";

        var message = new JsonObject { ["role"] = "assistant", ["content"] = toolCall is null ? reply.Text : null, ["refusal"] = null };
        if (toolCall is not null)
            message["tool_calls"] = new JsonArray(toolCall);

        return Results.Text(new JsonObject
        {
            ["id"] = id,
            ["object"] = "chat.completion",
            ["created"] = created,
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = message,
                ["logprobs"] = null,
                ["finish_reason"] = finish,
            }),
            ["usage"] = usage,
        }.ToJsonString(Replies.Json), "application/json", Encoding.UTF8);
    }

    /// <summary>The text of every message but tool results, in order, system prompt included.</summary>
    private static string OpenAiPrompt(JsonArray messages)
    {
        var parts = new List<string>();
        foreach (var m in messages.OfType<JsonObject>())
        {
            if (m["role"]?.GetValue<string>() == "tool")
                continue;
            switch (m["content"])
            {
                case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                    parts.Add(v.GetValue<string>());
                    break;
                case JsonArray content:
                    parts.AddRange(content.OfType<JsonObject>()
                        .Where(c => c["type"]?.GetValue<string>() == "text" && c["text"] is not null)
                        .Select(c => c["text"]!.GetValue<string>()));
                    break;
            }
        }
        return string.Join("\n\n", parts);
    }

    private static bool OffersTool(JsonObject request, string name) =>
        (request["tools"] as JsonArray ?? []).OfType<JsonObject>()
            .Any(t => t["function"]?["name"]?.GetValue<string>() == name)
        || (request["functions"] as JsonArray ?? []).OfType<JsonObject>()
            .Any(f => f["name"]?.GetValue<string>() == name);

    /// <summary>Whether a tool message answers a call of <paramref name="name"/>.</summary>
    private static bool HasToolResult(JsonArray messages, string name)
    {
        var callNames = new Dictionary<string, string>();
        foreach (var m in messages.OfType<JsonObject>())
        {
            foreach (var call in (m["tool_calls"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if (call["id"]?.GetValue<string>() is { } id && call["function"]?["name"]?.GetValue<string>() is { } n)
                    callNames[id] = n;
            }
        }

        foreach (var m in messages.OfType<JsonObject>())
        {
            if (m["role"]?.GetValue<string>() != "tool")
                continue;
            var callId = m["tool_call_id"]?.GetValue<string>();
            if (callId is null || !callNames.TryGetValue(callId, out var n) || n == name)
                return true;
        }
        return false;
    }

    // ---- Gemini generateContent ----

    private static IResult Gemini(JsonObject request, string model)
    {
        var contents = request["contents"] as JsonArray ?? [];
        var texts = new List<string>();
        foreach (var part in ((request["systemInstruction"] ?? request["system_instruction"])?["parts"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (part["text"] is JsonValue t)
                texts.Add(t.GetValue<string>());
        }
        foreach (var content in contents.OfType<JsonObject>())
        {
            foreach (var part in (content["parts"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if (part["text"] is JsonValue t && part["thought"]?.GetValue<bool>() != true)
                    texts.Add(t.GetValue<string>());
            }
        }
        var prompt = string.Join("\n\n", texts);

        Reply reply;
        try
        {
            reply = Replies.Resolve(prompt);
        }
        catch (NoReplyException ex)
        {
            Replies.Log("gemini", prompt, null, ex.Message);
            Console.Error.WriteLine(ex.Message);
            return Results.Json(new { error = new { code = 500, message = ex.Message, status = "INTERNAL" } }, statusCode: 500);
        }

        var offered = (request["tools"] as JsonArray ?? []).OfType<JsonObject>()
            .SelectMany(t => (t["functionDeclarations"] ?? t["function_declarations"]) as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(f => f["name"]?.GetValue<string>())
            .ToHashSet();
        var answered = contents.OfType<JsonObject>()
            .SelectMany(c => c["parts"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(p => (p["functionResponse"] ?? p["function_response"])?["name"]?.GetValue<string>())
            .Where(n => n is not null)
            .ToHashSet();
        var callTool = reply.Tool is { } tool && offered.Contains(tool.Name) && !answered.Contains(tool.Name);
        Replies.Log("gemini", prompt, reply);
        Console.Error.WriteLine($"gemini: {reply.Source}{(callTool ? " -> function call " + reply.Tool!.Name : "")}");

        // The single candidate holds either one function call or text, never both, whatever
        // candidateCount asks for.
        var part0 = callTool
            ? new JsonObject { ["functionCall"] = new JsonObject { ["name"] = reply.Tool!.Name, ["args"] = reply.Tool.Arguments.DeepClone() } }
            : new JsonObject { ["text"] = reply.Text };
        var promptTokens = Replies.Tokens(prompt);
        var candidateTokens = Replies.Tokens(callTool ? reply.Tool!.Arguments.ToJsonString(Replies.Json) : reply.Text);

        return Results.Text(new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part0) },
                ["finishReason"] = "STOP",
                ["index"] = 0,
            }),
            ["usageMetadata"] = new JsonObject
            {
                ["promptTokenCount"] = promptTokens,
                ["candidatesTokenCount"] = candidateTokens,
                ["totalTokenCount"] = promptTokens + candidateTokens,
            },
            ["modelVersion"] = model,
            ["responseId"] = Guid.NewGuid().ToString("N")[..22],
        }.ToJsonString(Replies.Json), "application/json", Encoding.UTF8);
    }
}
