namespace DesktopPlanroom.Core.Models;

public class County
{
    public int Id { get; set; }
    /// <summary>
    /// Each county belongs to exactly one state, by this Id.
    /// </summary>
    public int StateId { get; set; }
    public string Name { get; set; } = "";
}
