/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class SlackApi
{
    public static void Map(WebApplication app)
    {
    }
}
