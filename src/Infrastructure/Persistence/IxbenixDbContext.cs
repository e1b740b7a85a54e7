using Microsoft.EntityFrameworkCore;
using Ixbenix.Core.Entities;

namespace Ixbenix.Infrastructure.Persistence;

/// <summary>
/// The SQLite database in ~/.ixbenix/ixbenix.db; the folder follows HOME.
/// </summary>
public class IxbenixDbContext : DbContext
{
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<IntegrationConfig> IntegrationConfigs => Set<IntegrationConfig>();
    public DbSet<Ticket> Tickets => Set<Ticket>();
    public DbSet<ContextItem> ContextItems => Set<ContextItem>();
    public DbSet<TranscriptSegment> TranscriptSegments => Set<TranscriptSegment>();
    public DbSet<LicenseState> LicenseStates => Set<LicenseState>();

    /// <summary>
    /// The program's data folder, also used for meeting recordings.
    /// </summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixbenix");

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        Directory.CreateDirectory(DataFolder);
        optionsBuilder.UseSqlite($"Data Source={Path.Combine(DataFolder, "ixbenix.db")}");
    }
}
