/// <summary>
/// Placeholder: no routes yet.
/// </summary>
static class BitBucketApi
{
    public static void Map(WebApplication app)
    {
    }
}
