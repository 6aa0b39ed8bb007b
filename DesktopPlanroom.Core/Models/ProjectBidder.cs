using System.Text.Json;

namespace DesktopPlanroom.Core.Models;

/// <summary>A contact on a project's bidder list: a plan holder, a bidder, or both.</summary>
public class ProjectBidder
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public int ContactId { get; set; }
    public int? BidPackageId { get; set; }
    public int? BidderTypeId { get; set; }
    public decimal? BidAmount { get; set; }
    public string? BidderNote { get; set; }
    public bool IsPlanHolder { get; set; }
    public bool IsConfirmed { get; set; }
    public bool IsMBEWMBE { get; set; }
    public bool IsAwarded { get; set; }
    public bool IsDropped { get; set; }
    public bool RequireSubBond { get; set; }

    /// <summary>Low bid and rank count responsive bidders only, so a new bidder is responsive.</summary>
    public bool IsResponsive { get; set; } = true;

    /// <summary>The alternates as JSON; see <see cref="GetAlternateBids"/>.</summary>
    public string? AlternateBidsJson { get; set; }
    public DateTime? BidSubmittedDate { get; set; }

    // Read with the row: the contact's company and location, the type and package names.
    public string? CompanyName { get; set; }
    public string? BidderTypeName { get; set; }
    public string? BidPackageName { get; set; }
    public string? LocationDisplay { get; set; }

    // Read for the overview: the contact's primary person, e-mail and phone.
    public string? ContactPersonName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }

    public List<BidAlternate> GetAlternateBids() =>
        string.IsNullOrWhiteSpace(AlternateBidsJson) ? [] : JsonSerializer.Deserialize<List<BidAlternate>>(AlternateBidsJson) ?? [];

    public void SetAlternateBids(List<BidAlternate> alternates) =>
        AlternateBidsJson = alternates.Count == 0 ? null : JsonSerializer.Serialize(alternates);
}

/// <summary>One alternate of a bid: positive adds to the base bid, negative deducts.</summary>
public class BidAlternate
{
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Notes { get; set; }
}

/// <summary>An entry of the bidder types lookup.</summary>
public class BidderType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>A bidder the AI read from pasted text or an image, before it is matched and saved.</summary>
public class BidderSmartPasteResult
{
    public string? CompanyName { get; set; }
    public string? BidderType { get; set; }
    public string? BidPackage { get; set; }
    public decimal? BidAmount { get; set; }
    public string? BidderNote { get; set; }
    public bool IsPlanHolder { get; set; }
    public bool IsConfirmed { get; set; }
    public bool IsMBEWMBE { get; set; }
    public bool IsAwarded { get; set; }
    public bool IsResponsive { get; set; } = true;
    public bool IsDropped { get; set; }
    public bool RequireSubBond { get; set; }
    public string? ValidationWarning { get; set; }
}
