/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class GoogleApi
{
    public static void Map(WebApplication app)
    {
    }
}
