/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class MicrosoftApi
{
    public static void Map(WebApplication app)
    {
    }
}
