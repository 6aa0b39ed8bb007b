namespace DesktopPlanroom.Core.Models;

/// <summary>A US state (seeded lookup).</summary>
public class State
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
