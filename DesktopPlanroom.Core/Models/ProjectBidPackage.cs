namespace DesktopPlanroom.Core.Models;

/// <summary>A bid package (scope of work) of a project, optionally in a category.</summary>
public class ProjectBidPackage
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string? PackageNumber { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public decimal? EstimatedValue { get; set; }

    /// <summary>Read with the row.</summary>
    public string? CategoryName { get; set; }
}

/// <summary>A bid package the AI read from pasted text or an image.</summary>
public class BidPackageSmartPasteResult
{
    public string? PackageNumber { get; set; }
    public string? Name { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public decimal? EstimatedValue { get; set; }
    public string? ValidationWarning { get; set; }
}
