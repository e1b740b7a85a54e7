// Stand-in server for the hosted APIs ixbenix calls (ticket trackers, chat, git hosts, the local
// model server). Not the real services: each API under its own path prefix answers from the data
// files in data/ and from the request. Listens on http://localhost:11434.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:11434");
builder.Logging.ClearProviders();
var app = builder.Build();

JiraApi.Map(app);
LinearApi.Map(app);
SlackApi.Map(app);
MicrosoftApi.Map(app);
GoogleApi.Map(app);
ModelApi.Map(app);
GitHubApi.Map(app);
GitLabApi.Map(app);
BitBucketApi.Map(app);

app.Run();

/// <summary>
/// Reads a data file of the stand-in.
/// </summary>
static class Data
{
    public static JsonNode Load(string name) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name)))!;
}
