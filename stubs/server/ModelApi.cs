/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class ModelApi
{
    public static void Map(WebApplication app)
    {
    }
}
