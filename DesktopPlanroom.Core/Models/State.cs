namespace DesktopPlanroom.Core.Models;

/// <summary>A US state.</summary>
public class State
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>A role a contact plays on a project (owner, architect, plan room, ...).</summary>
public class ProjectContactType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
