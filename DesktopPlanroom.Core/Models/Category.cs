namespace DesktopPlanroom.Core.Models;

/// <summary>A trade category (CSI division and below).</summary>
public class Category
{
    public int CategoryId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
