// Stand-in for a local Ollama model server (not the real one): lists the models of
// data/models.json and answers chat completions from the request instead of running a model.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// GET /api/tags and POST /v1/chat/completions at the root, as Ollama serves them.
/// </summary>
static class ModelApi
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/tags", () => Results.Text(Data.Load("models.json").ToJsonString(), "application/json"));

        // While the conversation holds no tool result, asks for one write_file of a notes file (the
        // .md path the task names, else NOTES.md) holding the task; then answers naming the file
        // and the tool's result.
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            var model = body["model"]?.GetValue<string>();
            var known = Data.Load("models.json")["models"]!.AsArray().Any(m => m!["name"]!.GetValue<string>() == model);
            if (!known) return Results.Json(new { error = new { message = $"model \"{model}\" not found, try pulling it first" } }, statusCode: 404);

            var messages = body["messages"]!.AsArray();
            var task = messages.Last(m => m!["role"]!.GetValue<string>() == "user")!["content"]!.GetValue<string>();
            var path = Regex.Match(task, @"[\w./-]+\.md\b") is { Success: true } m ? m.Value : "NOTES.md";
            var toolResult = messages.LastOrDefault(m => m!["role"]!.GetValue<string>() == "tool");

            JsonObject message;
            if (toolResult == null)
            {
                var arguments = new JsonObject { ["path"] = path, ["content"] = $"# Notes\n\n{task}" };
                message = new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = "",
                    ["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["id"] = $"call_{Guid.NewGuid():N}",
                        ["type"] = "function",
                        ["function"] = new JsonObject { ["name"] = "write_file", ["arguments"] = arguments.ToJsonString() }
                    })
                };
            }
            else
            {
                var result = toolResult["content"]!.GetValue<string>();
                message = new JsonObject { ["role"] = "assistant", ["content"] = $"Finished: the notes go to {path}. Tool result: {result}" };
            }

            var reply = new JsonObject
            {
                ["id"] = $"chatcmpl-{Guid.NewGuid():N}",
                ["object"] = "chat.completion",
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = toolResult == null ? "tool_calls" : "stop" })
            };
            return Results.Text(reply.ToJsonString(), "application/json");
        });
    }
}
