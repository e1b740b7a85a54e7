using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Placeholder until its issue lands.
/// </summary>
public class AudioService
{

    public static List<string> GetAvailableMicrophones() => throw new NotImplementedException();
    public static List<string> GetAvailableSpeakers() => throw new NotImplementedException();
}
