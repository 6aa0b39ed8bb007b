namespace DesktopPlanroom.Core.Models;

public class State
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
