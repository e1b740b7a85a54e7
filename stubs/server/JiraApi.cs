/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class JiraApi
{
    public static void Map(WebApplication app)
    {
    }
}
