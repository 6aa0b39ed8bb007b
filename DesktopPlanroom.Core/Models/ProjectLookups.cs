namespace DesktopPlanroom.Core.Models;

/// <summary>A row of one of the lookup tables a project's ids point at.</summary>
public abstract class NamedLookup
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class PhaseType : NamedLookup;

public class StatusType : NamedLookup;

public class ProjectType : NamedLookup;

public class PlansStatusType : NamedLookup;

public class DocumentType : NamedLookup;
