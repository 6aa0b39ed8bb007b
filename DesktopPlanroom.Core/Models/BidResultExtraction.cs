namespace DesktopPlanroom.Core.Models;

/// <summary>What the project already has, sent with the documents so the AI can echo its names.</summary>
public class AiBidResultLookupContext
{
    public List<string> ExistingBidders { get; set; } = [];

    /// <summary>Each as "PackageNumber - Name".</summary>
    public List<string> BidPackages { get; set; } = [];
    public List<string> BidderTypes { get; set; } = [];
}

public class AiBidResultExtractionRequest
{
    public List<string> FilePaths { get; set; } = [];
    public int ProjectId { get; set; }
    public AiBidResultLookupContext LookupContext { get; set; } = new();
}

public class AiBidResultExtractionResult
{
    public List<AiExtractedBidResult> Results { get; set; } = [];

    /// <summary>From 0 to 1.</summary>
    public double OverallConfidence { get; set; }
    public string? ExtractionNotes { get; set; }
}

/// <summary>One company's bid on one package, as read from the documents.</summary>
public class AiExtractedBidResult
{
    public string CompanyName { get; set; } = "";
    public string? City { get; set; }

    /// <summary>A state code or name.</summary>
    public string? State { get; set; }
    public decimal? BaseBidAmount { get; set; }
    public List<BidAlternate> AlternateBids { get; set; } = [];
    public bool IsResponsive { get; set; } = true;
    public bool IsAwarded { get; set; }
    public string? BidPackageName { get; set; }
    public string? BidderTypeName { get; set; }
    public string? Notes { get; set; }
}
