namespace DesktopPlanroom.Core.Models;

/// <summary>A project being bid.</summary>
public class Project
{
    public int Id { get; set; }
    public string ProjectName { get; set; } = "";
    public string? ProjectNumber { get; set; }
    public string? City { get; set; }
    public int? StateId { get; set; }
    public DateTime? BidDate { get; set; }
}
