using System.ComponentModel.DataAnnotations;

namespace DesktopPlanroom.Core.Models;

/// <summary>The lookup lists the settings pages edit; each has its own table.</summary>
public enum LookupTypeCategory
{
    Phase,
    Status,
    Project,
    PlansStatus,
    Addenda,
    Bidder,
    ProjectContact,
    Document,
}

/// <summary>One entry of a lookup list (a phase, a status, a bidder type, ...).</summary>
public class LookupType
{
    public int Id { get; set; }

    [Required(ErrorMessage = "Type name is required.")]
    public string Name { get; set; } = "";

    public string? Description { get; set; }
    public int SortOrder { get; set; }

    /// <summary>How many rows refer to this entry.</summary>
    public int UsageCount { get; set; }

    /// <summary>Only an entry nothing refers to may be deleted.</summary>
    public bool CanDelete => UsageCount == 0;
}
