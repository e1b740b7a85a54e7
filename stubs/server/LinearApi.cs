/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class LinearApi
{
    public static void Map(WebApplication app)
    {
    }
}
