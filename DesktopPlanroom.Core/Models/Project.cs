namespace DesktopPlanroom.Core.Models;

/// <summary>A construction project being bid: one row of the Projects table.</summary>
public class Project
{
    public int Id { get; set; }
    public string ProjectName { get; set; } = "";
    public string? ProjectNumber { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Each of these ids points into its own lookup table; null means none is set.
    /// </summary>
    public int? ProjectTypeId { get; set; }
    public int? PhaseTypeId { get; set; }
    public int? StatusTypeId { get; set; }
    public int? PlansStatusTypeId { get; set; }
    public int? StateId { get; set; }
    public int? CountyId { get; set; }
    public string? Address { get; set; }
    public string? Address2 { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
    /// <summary>
    /// BidDate holds the day and BidTime is separate free text, so the two are not one timestamp.
    /// </summary>
    public DateTime? BidDate { get; set; }
    public string? BidTime { get; set; }
    public string? BidLocation { get; set; }
    public DateTime? PreBidDate { get; set; }
    public string? PreBidTime { get; set; }
    public string? PreBidLocation { get; set; }
    /// <summary>
    /// Nothing here keeps EstimateLow at or below EstimateHigh.
    /// </summary>
    public decimal? EstimateLow { get; set; }
    public decimal? EstimateHigh { get; set; }
    public string? EstimateDescription { get; set; }
    public int? PlansCount { get; set; }
    public int? SpecsCount { get; set; }
    public string? ProjectUrl { get; set; }

    /// <summary>Public quick notes.</summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Kept apart from Notes, which are the public ones.
    /// </summary>
    public string? InternalNotes { get; set; }
    public bool IsPublic { get; set; }
    public bool IsFeatured { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? AwardDate { get; set; }

    /// <summary>The project's id on the web account once published.</summary>
    public int? WebProjectId { get; set; }

    // Filled by ProjectService.GetProjectByIdAsync from the rows the ids point at.
    public PhaseType? PhaseType { get; set; }
    public StatusType? StatusType { get; set; }
    public PlansStatusType? PlansStatusType { get; set; }
    public ProjectType? ProjectType { get; set; }
    public State? State { get; set; }
    /// <summary>
    /// A count, not a list; the addenda themselves are ProjectAddendum rows.
    /// </summary>
    public int AddendaCount { get; set; }
}
