namespace DesktopPlanroom.Core.Models;

/// <summary>A project the AI read from pasted text or an image; lookups are names, as the text gives them.</summary>
public class ProjectSmartPasteResult
{
    public string? ProjectName { get; set; }
    public string? ProjectNumber { get; set; }
    public string? Description { get; set; }
    public string? ProjectType { get; set; }
    public string? Phase { get; set; }
    public string? Status { get; set; }
    public string? Address { get; set; }
    public string? Address2 { get; set; }
    public string? City { get; set; }

    /// <summary>State name or code.</summary>
    public string? State { get; set; }
    public string? County { get; set; }
    public string? ZipCode { get; set; }
    public DateTime? BidDate { get; set; }
    public string? BidTime { get; set; }
    public string? BidLocation { get; set; }
    public DateTime? PreBidDate { get; set; }
    public string? PreBidTime { get; set; }
    public string? PreBidLocation { get; set; }
    public decimal? EstimateLow { get; set; }
    public decimal? EstimateHigh { get; set; }
    public string? EstimateDescription { get; set; }
    public string? PlansStatus { get; set; }
    public int? PlansCount { get; set; }
    public int? SpecsCount { get; set; }
    public string? ProjectUrl { get; set; }
    public string? Notes { get; set; }
    public string? InternalNotes { get; set; }
    public string? ValidationWarning { get; set; }
}

/// <summary>The names of the lookup rows the AI may use when it reads project documents.</summary>
public class AiLookupContext
{
    public List<string> ProjectTypes { get; set; } = [];
    public List<string> StatusTypes { get; set; } = [];
    public List<string> PlansStatusTypes { get; set; } = [];
    public List<string> PhaseTypes { get; set; } = [];
    public List<string> ContactTypes { get; set; } = [];
    public List<string> AddendaTypes { get; set; } = [];
    public List<string> DocumentTypes { get; set; } = [];
}

/// <summary>The documents of a new project and what to read from them.</summary>
public class AiExtractionRequest
{
    public List<string> FilePaths { get; set; } = [];
    public bool ExtractProject { get; set; }
    public bool ExtractContacts { get; set; }
    public bool ExtractBidPackages { get; set; }
    public bool ExtractAddenda { get; set; }
    public bool ClassifyFiles { get; set; }
    public AiLookupContext? LookupContext { get; set; }
}

/// <summary>What the AI read from a new project's documents.</summary>
public class AiExtractionResult
{
    public AiExtractedProject? Project { get; set; }
    public List<AiExtractedContact> Contacts { get; set; } = [];
    public List<AiExtractedBidPackage> BidPackages { get; set; } = [];
    public List<AiFileClassification> FileClassifications { get; set; } = [];

    /// <summary>0 to 1.</summary>
    public double OverallConfidence { get; set; }
    public string? ExtractionNotes { get; set; }
}

public class AiExtractedProject
{
    public string? ProjectName { get; set; }
    public string? Description { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }

    /// <summary>State name or code.</summary>
    public string? State { get; set; }
    public string? ZipCode { get; set; }
    public string? CountyName { get; set; }
    public DateTime? BidDate { get; set; }
    public string? BidTime { get; set; }
    public string? BidLocation { get; set; }
    public DateTime? PreBidDate { get; set; }
    public string? PreBidTime { get; set; }
    public string? PreBidLocation { get; set; }
    public decimal? EstimateLow { get; set; }
    public decimal? EstimateHigh { get; set; }
    public string? ProjectTypeName { get; set; }

    /// <summary>0 to 1.</summary>
    public double Confidence { get; set; }
}

public class AiExtractedBidPackage
{
    public string? PackageNumber { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public decimal? EstimatedValue { get; set; }
}

/// <summary>Where in the project's folder a selected file belongs.</summary>
public class AiFileClassification
{
    public string FileName { get; set; } = "";

    /// <summary>Relative to the project folder; null for the folder itself.</summary>
    public string? SuggestedFolder { get; set; }
}
