namespace DesktopPlanroom.Core.Models;

/// <summary>An e-mail template whose subject and body hold {{Field}} placeholders.</summary>
public class MessageTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public int SortOrder { get; set; }

    /// <summary>Seeded with the program; the page lets these be edited but not deleted.</summary>
    public bool IsSystemTemplate { get; set; }
}
