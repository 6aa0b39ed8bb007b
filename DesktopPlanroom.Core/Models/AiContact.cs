namespace DesktopPlanroom.Core.Models;

/// <summary>A contact read by AI from clipboard text or an image (smart paste).</summary>
public class ContactSmartPasteResult
{
    public string? ValidationWarning { get; set; }
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? Phone1 { get; set; }
    public string? Phone2 { get; set; }
    public string? Phone3 { get; set; }
    public string? Phone4 { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }

    /// <summary>State name or code.</summary>
    public string? State { get; set; }
    public string? County { get; set; }
    public string? ZipCode { get; set; }
    public List<AiExtractedPerson>? ContactPersons { get; set; }

    /// <summary>Trade names, matched loosely against the category tree.</summary>
    public List<string>? Categories { get; set; }
}

/// <summary>A person AI found at a company.</summary>
public class AiExtractedPerson
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Position { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>What the AI contact import reads and what it may name.</summary>
public class AiContactExtractionRequest
{
    public List<string> FilePaths { get; set; } = [];
    public bool InferCategories { get; set; }
    public AiContactLookupContext? LookupContext { get; set; }
}

/// <summary>Names the AI should use for categories and contact roles.</summary>
public class AiContactLookupContext
{
    public List<string> Categories { get; set; } = [];
    public List<string> ContactTypes { get; set; } = [];
}

/// <summary>The contacts AI extracted from documents.</summary>
public class AiContactExtractionResult
{
    public List<AiExtractedContact> Contacts { get; set; } = [];

    /// <summary>0 to 1.</summary>
    public double OverallConfidence { get; set; }
    public string? ExtractionNotes { get; set; }
}

/// <summary>One company AI extracted from documents.</summary>
public class AiExtractedContact
{
    public string CompanyName { get; set; } = "";
    public string? ProjectRole { get; set; }
    public string? SuggestedCategoryName { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? ZipCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public List<AiExtractedPerson> People { get; set; } = [];

    // Read for a new project's contacts (ProjectNewAi).
    public string? Notes { get; set; }
    public bool IsPlansFrom { get; set; }
    public bool IsPlanIssuer { get; set; }

    /// <summary>0 to 1.</summary>
    public double Confidence { get; set; }
}
