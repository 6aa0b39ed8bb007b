namespace DesktopPlanroom.Core.Enums;

/// <summary>The columns a contact search may sort by (ContactService.SearchContactsAsync's sortColumn).</summary>
public enum ContactSortColumn
{
    CompanyName,
    City,
    Phone1,
    Email,
}
