/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class GitLabApi
{
    public static void Map(WebApplication app)
    {
    }
}
