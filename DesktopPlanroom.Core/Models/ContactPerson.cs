namespace DesktopPlanroom.Core.Models;

/// <summary>A person at a contact's company.</summary>
public class ContactPerson
{
    public string? FullName { get; set; }
    public bool IsPrimary { get; set; }
}
