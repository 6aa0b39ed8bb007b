namespace DesktopPlanroom.Core.Models;

/// <summary>What to put in a .dpr package.</summary>
public class ExportOptions
{
    public int ProjectId { get; set; }
    public string OutputPath { get; set; } = "";
    public bool MetadataOnly { get; set; }

    /// <summary>Names of top-level folders of the project folder, exported with their subfolders.</summary>
    public List<string> IncludedFolders { get; set; } = [];

    public bool IncludeRootFiles { get; set; }
}

public class ExportSizeEstimate
{
    public long TotalSize { get; set; }
    public int TotalFileCount { get; set; }
    public string FormattedSize => FileSize.Format(TotalSize);
}

public class ExportImportProgress
{
    public string CurrentOperation { get; set; } = "";

    /// <summary>0 to 100.</summary>
    public int PercentComplete { get; set; }
}

/// <summary>The package's manifest.json: what it holds, readable without importing.</summary>
public class ProjectExportManifest
{
    public int FormatVersion { get; set; }
    public string ProjectName { get; set; } = "";
    public string? ProjectNumber { get; set; }

    /// <summary>UTC.</summary>
    public DateTime ExportDate { get; set; }

    public bool IsMetadataOnly { get; set; }
    public int FileCount { get; set; }
    public ExportEntityCounts EntityCounts { get; set; } = new();
}

public class ExportEntityCounts
{
    public int Addenda { get; set; }
    public int BidPackages { get; set; }
    public int Bidders { get; set; }
    public int ProjectContacts { get; set; }
    public int Notes { get; set; }
    public int ReferencedContacts { get; set; }
}

/// <summary>The package's project.json: the project and its related rows.</summary>
public class ProjectPackageData
{
    public Project Project { get; set; } = new();

    /// <summary>
    /// Names of the lookup rows the project's ids point at (state by code), keyed by table, so
    /// the import can find the same rows in another database.
    /// </summary>
    public Dictionary<string, string> Lookups { get; set; } = [];

    public List<ProjectNote> Notes { get; set; } = [];

    // Rows with the exporting database's ids: a bidder's ContactId and BidPackageId, a project
    // contact's ContactId, name the package's contacts (by OriginalId) and bid packages (by Id).
    // Lookups go by the names read with the rows.
    public List<ProjectBidPackage> BidPackages { get; set; } = [];
    public List<ProjectBidder> Bidders { get; set; } = [];
    public List<ProjectAddendum> Addenda { get; set; } = [];
    public List<ExportedProjectContact> ProjectContacts { get; set; } = [];

    public List<ExportedContact> Contacts { get; set; } = [];
}

/// <summary>A contact's role on the project.</summary>
public class ExportedProjectContact
{
    public int ContactId { get; set; }
    public string? ProjectContactTypeName { get; set; }
    public bool IsPlansFrom { get; set; }
    public bool IsPlanIssuer { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A contact the project's rows refer to, with its id in the exporting database.</summary>
public class ExportedContact
{
    public int OriginalId { get; set; }
    public string CompanyName { get; set; } = "";
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? StateCode { get; set; }
    public string? ZipCode { get; set; }
    public string? Phone1 { get; set; }
    public string? Phone2 { get; set; }
    public string? Phone3 { get; set; }
    public string? Phone4 { get; set; }
    public string? CountyName { get; set; }
    public List<ContactPerson> Persons { get; set; } = [];
    public List<ContactNote> Notes { get; set; } = [];

    /// <summary>Names of the categories (trades) the company is assigned to.</summary>
    public List<string> Categories { get; set; } = [];

    public bool UsedByBidders { get; set; }
    public bool UsedByProjectContacts { get; set; }
}

public class ImportResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int? ProjectId { get; set; }
    public int FilesCopied { get; set; }
    public int FilesFailed { get; set; }
    public List<string> Warnings { get; set; } = [];

    /// <summary>Package contacts that look like contacts already here.</summary>
    public List<ContactMatchSuggestion> ContactMatches { get; set; } = [];
}

public class ContactMatchSuggestion
{
    public ExportedContact ImportedContact { get; set; } = new();
    public bool UsedByBidders { get; set; }
    public bool UsedByProjectContacts { get; set; }

    /// <summary>Best match first.</summary>
    public List<ContactMatchCandidate> Candidates { get; set; } = [];
}

public class ContactMatchCandidate
{
    public int ContactId { get; set; }
    public string CompanyName { get; set; } = "";
    public string? City { get; set; }

    /// <summary>0 to 100.</summary>
    public int MatchConfidence { get; set; }
}

public enum ContactMatchAction
{
    CreateNew,
    UseExisting,
    Skip,
}

public class ContactMatchDecision
{
    public int OriginalContactId { get; set; }
    public ContactMatchAction Action { get; set; }
    public int? LocalContactId { get; set; }
}

public enum ContactImportStrategy
{
    /// <summary>Contacts follow the decisions given; a contact without one is created new.</summary>
    UserDecisions,
}

public class ImportOptions
{
    public string PackagePath { get; set; } = "";
    public ContactImportStrategy ContactStrategy { get; set; }

    /// <summary>Keyed by the contact's OriginalId.</summary>
    public Dictionary<int, ContactMatchDecision> ContactDecisions { get; set; } = [];
}
