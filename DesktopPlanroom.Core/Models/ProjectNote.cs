namespace DesktopPlanroom.Core.Models;

/// <summary>A note on a project; a note with a due date is a reminder.</summary>
public class ProjectNote
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string? Title { get; set; }
    public string Content { get; set; } = "";
    public DateTime? DueDate { get; set; }
    public bool IsPinned { get; set; }
    public bool IsCompleted { get; set; }
    public DateTime CreatedDate { get; set; }

    /// <summary>Joined from the project.</summary>
    public string? ProjectName { get; set; }

    /// <summary>Joined from the project.</summary>
    public string? ProjectNumber { get; set; }
}
