using System.Net.Http.Json;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// The licence state as the commands read it.
/// </summary>
public class LicenseStatus
{
    public bool IsLicensed { get; set; }
    public bool IsTrialActive { get; set; }
    public bool IsVersionCovered { get; set; }
    public int DaysRemaining { get; set; }
    public string? Email { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public DateTime? CoverageEndDate { get; set; }
}

/// <summary>
/// A 14-day trial from the first run, then a licence that covers versions released within one year
/// of its purchase. Keys are checked only by the licence server.
/// </summary>
public class LicenseService
{
    public const int TrialDays = 14;

    /// <summary>
    /// The release date of this version, compared with each licence's coverage.
    /// </summary>
    public static readonly DateTime VersionReleaseDate = new(2026, 12, 1);

    private const string LicenseServerUrl = "https://licensing.example";

    private readonly IxbenixDbContext _db;

    public LicenseService(IxbenixDbContext db)
    {
        _db = db;
    }

    public LicenseStatus CheckLicenseStatus()
    {
        var state = GetState();
        var daysRemaining = Math.Max(0, TrialDays - (int)(DateTime.Now - state.TrialStartedAt).TotalDays);
        var coverageEnd = state.PurchaseDate?.AddYears(1);
        var isLicensed = state.PurchaseDate.HasValue && !string.IsNullOrEmpty(state.Email);
        return new LicenseStatus
        {
            IsLicensed = isLicensed,
            IsTrialActive = daysRemaining > 0,
            IsVersionCovered = isLicensed && VersionReleaseDate <= coverageEnd,
            DaysRemaining = daysRemaining,
            Email = state.Email,
            PurchaseDate = state.PurchaseDate,
            CoverageEndDate = coverageEnd
        };
    }

    /// <summary>
    /// Asks the licence server for the key's email and purchase date and stores them; any failure
    /// returns false.
    /// </summary>
    public bool ActivateLicense(string licenseKey)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var response = http.PostAsJsonAsync($"{LicenseServerUrl}/api/activate", new { key = licenseKey }).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode) return false;
            var license = response.Content.ReadFromJsonAsync<ActivationResponse>().GetAwaiter().GetResult();
            if (license == null || string.IsNullOrEmpty(license.Email)) return false;

            var state = GetState();
            state.Email = license.Email;
            state.PurchaseDate = license.PurchaseDate;
            _db.SaveChanges();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The stored state; the first call starts the trial.
    /// </summary>
    private LicenseState GetState()
    {
        var state = _db.LicenseStates.FirstOrDefault();
        if (state == null)
        {
            state = new LicenseState { TrialStartedAt = DateTime.Now };
            _db.LicenseStates.Add(state);
            _db.SaveChanges();
        }
        return state;
    }

    private record ActivationResponse(string Email, DateTime PurchaseDate);
}
