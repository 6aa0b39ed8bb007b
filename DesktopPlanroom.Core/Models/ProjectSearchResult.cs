namespace DesktopPlanroom.Core.Models;

/// <summary>One row of the projects list.</summary>
public class ProjectSearchResult
{
    public int Id { get; set; }
    public string? ProjectNumber { get; set; }
    public string? ProjectName { get; set; }
    public string? City { get; set; }
    public string? StateName { get; set; }
    public string? PhaseName { get; set; }
    public string? StatusName { get; set; }
    public string? ProjectTypeName { get; set; }
    public DateTime? BidDate { get; set; }
    public string? BidTime { get; set; }

    /// <summary>Bidding, Today, Archived or Tbd, from the bid date.</summary>
    public BidStatus BidStatus { get; set; }
}
