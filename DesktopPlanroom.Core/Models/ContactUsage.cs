namespace DesktopPlanroom.Core.Models;

/// <summary>How a contact is tied to a project.</summary>
public enum ContactUsageType
{
    ProjectContact,
    BiddingContractor,
}

/// <summary>The projects a contact is used on: as a project contact and as a bidder.</summary>
public class ContactUsageResult
{
    public List<ContactUnifiedUsage> ProjectContacts { get; set; } = [];
    public List<ContactUnifiedUsage> Bids { get; set; } = [];

    public bool HasAnyUsage => ProjectContacts.Count > 0 || Bids.Count > 0;

    /// <summary>Both kinds in one list, latest bid date first (undated last), then by project name.</summary>
    public List<ContactUnifiedUsage> GetUnifiedUsage() =>
        ProjectContacts.Concat(Bids).OrderByDescending(u => u.BidDate).ThenBy(u => u.ProjectName).ToList();
}

/// <summary>One project row of a contact's usage.</summary>
public class ContactUnifiedUsage
{
    public int ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public string? ProjectNumber { get; set; }
    public ContactUsageType UsageType { get; set; }

    /// <summary>The project-contact type, or the bidder type.</summary>
    public string? RoleName { get; set; }
    public string? BidPackageName { get; set; }
    public decimal? BidAmount { get; set; }
    public string? City { get; set; }

    /// <summary>The state's code.</summary>
    public string? StateName { get; set; }
    public DateTime? BidDate { get; set; }
    public string? PhaseName { get; set; }
    public bool IsAwarded { get; set; }
    public bool IsPlanHolder { get; set; }
    public bool IsConfirmed { get; set; }
    public bool IsMBEWMBE { get; set; }
    public bool IsDropped { get; set; }
}
