namespace Ixbenix.Core.Entities;

/// <summary>
/// The single row holding the trial start and, once activated, the licence's email and purchase
/// date.
/// </summary>
public class LicenseState
{
    public int Id { get; set; }
    public DateTime TrialStartedAt { get; set; }
    public string? Email { get; set; }
    public DateTime? PurchaseDate { get; set; }
}
