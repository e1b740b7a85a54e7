/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class GitHubApi
{
    public static void Map(WebApplication app)
    {
    }
}
