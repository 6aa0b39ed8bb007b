namespace DesktopPlanroom.Core.Models;

/// <summary>An addendum (or bulletin, clarification, ...) issued for a project.</summary>
public class ProjectAddendum
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public int? AddendaTypeId { get; set; }
    public string? AddendaNumber { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Remarks { get; set; }
    public string? FilePath { get; set; }
    public long? FileSize { get; set; }

    /// <summary>When it was added; set by the database on create.</summary>
    public DateTime CreatedDate { get; set; }

    /// <summary>Read with the row.</summary>
    public string? AddendaTypeName { get; set; }
}

/// <summary>An entry of the addenda types lookup.</summary>
public class AddendaType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>An addendum the AI read from pasted text or an image.</summary>
public class AddendumSmartPasteResult
{
    public string? AddendaType { get; set; }
    public string? AddendaNumber { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Remarks { get; set; }
    public string? ValidationWarning { get; set; }
}
