namespace DesktopPlanroom.Core.Models;

/// <summary>A company in the contact list.</summary>
public class Contact
{
    public int ContactId { get; set; }
    public string CompanyName { get; set; } = "";
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public int? StateId { get; set; }
    public string? ZipCode { get; set; }
    public string? Phone1 { get; set; }
    public DateTime CreatedDate { get; set; }
    public List<ContactPerson> ContactPersons { get; set; } = [];
}

/// <summary>One page of a contact search.</summary>
public class ContactSearchResult
{
    public List<Contact> Contacts { get; set; } = [];
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
