namespace DesktopPlanroom.Core.Models;

/// <summary>A project being bid: one row of the Projects table.</summary>
public class Project
{
    public int Id { get; set; }
    public string ProjectName { get; set; } = "";
    public string? ProjectNumber { get; set; }
    public string? Description { get; set; }
    public int? StateId { get; set; }
    public int? CountyId { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public DateTime? BidDate { get; set; }
    public string? BidTime { get; set; }
    public string? BidLocation { get; set; }
    public DateTime? PreBidDate { get; set; }
    public string? PreBidTime { get; set; }
    public string? PreBidLocation { get; set; }
    public decimal? EstimateLow { get; set; }
    public decimal? EstimateHigh { get; set; }
}
