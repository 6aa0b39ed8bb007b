namespace DesktopPlanroom.Core.Models;

/// <summary>A contact's role on a project: one row of ProjectContacts, with the contact's details for display.</summary>
public class ProjectContact
{
    public int Id { get; set; }
    public int ProjectId { get; set; }

    /// <summary>0 while none is picked.</summary>
    public int ContactId { get; set; }

    public int? ProjectContactTypeId { get; set; }
    public bool IsPlansFrom { get; set; }
    public bool IsPlanIssuer { get; set; }
    public string? Notes { get; set; }

    // Read from the contact, its primary person and the role.
    public string? CompanyName { get; set; }
    public string? ContactPersonName { get; set; }
    public string? ProjectContactTypeName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }

    /// <summary>"City, ST".</summary>
    public string? LocationDisplay { get; set; }
}

/// <summary>A project contact the AI found in pasted text or an image; the role is a name.</summary>
public class ProjectContactSmartPasteResult
{
    public string? CompanyName { get; set; }
    public string? ContactRole { get; set; }
    public string? Notes { get; set; }
    public bool IsPlansFrom { get; set; }
    public bool IsPlanIssuer { get; set; }
    public string? ValidationWarning { get; set; }
}
