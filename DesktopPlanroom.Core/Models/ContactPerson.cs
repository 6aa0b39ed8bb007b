namespace DesktopPlanroom.Core.Models;

/// <summary>A person at a contact's company.</summary>
public class ContactPerson
{
    public int PersonId { get; set; }
    public int ContactId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Position { get; set; }
    public bool IsPrimary { get; set; }
    public string FullName => $"{FirstName} {LastName}".Trim();
}
