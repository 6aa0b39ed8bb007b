using System.ComponentModel.DataAnnotations;

namespace DesktopPlanroom.Core.Models;

/// <summary>A company in the contact list.</summary>
public class Contact
{
    public int ContactId { get; set; }

    [Required(ErrorMessage = "Company name is required.")]
    public string CompanyName { get; set; } = "";
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public int? StateId { get; set; }
    public int? CountyId { get; set; }
    public string? ZipCode { get; set; }
    public string? Phone1 { get; set; }
    public string? Phone2 { get; set; }
    public string? Phone3 { get; set; }
    public string? Phone4 { get; set; }
    public DateTime CreatedDate { get; set; }

    public List<ContactPerson> ContactPersons { get; set; } = [];

    /// <summary>Newest first.</summary>
    public List<ContactNote> Notes { get; set; } = [];

    /// <summary>The trades the company is assigned to.</summary>
    public List<Category> Categories { get; set; } = [];

    /// <summary>The primary person's name (else the first person's); null without persons.</summary>
    public string? PrimaryContactName => (ContactPersons.FirstOrDefault(p => p.IsPrimary) ?? ContactPersons.FirstOrDefault())?.FullName;

    public int PersonCount => ContactPersons.Count;
}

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

    /// <summary>Whether anything was entered for the person; empty rows are not saved.</summary>
    public bool IsValid() =>
        new[] { FirstName, LastName, Email, Phone, Position }.Any(v => !string.IsNullOrWhiteSpace(v));
}

/// <summary>A dated note on a contact.</summary>
public class ContactNote
{
    public int NoteId { get; set; }
    public int ContactId { get; set; }
    public string NoteText { get; set; } = "";
    public DateTime CreatedDate { get; set; }
}

/// <summary>A CSI MasterFormat division (top level) or a trade under it.</summary>
public class Category
{
    public int CategoryId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDivision { get; set; }
    public List<Category> Children { get; set; } = [];
    public bool IsSelected { get; set; }

    public string DisplayName => string.IsNullOrEmpty(Code) ? Name : $"{Code} - {Name}";
}

/// <summary>One page of a contact search.</summary>
public class ContactSearchResult
{
    public List<Contact> Contacts { get; set; } = [];
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public int TotalPages => (TotalCount + PageSize - 1) / PageSize;
    public bool HasPreviousPage => PageNumber > 1;
    public bool HasNextPage => PageNumber < TotalPages;
}
