/*
 * Lists the projects a contact appears on, giving one row per ProjectContacts row and one per
 * ProjectBidders row. GetContactProjectUsageAsync runs two queries on one connection.
 * ReadUsageAsync turns each query's rows into entries tagged with their usage type and appends
 * them to the matching list of a single result. Both queries share their first eight columns, so
 * the common fields are read by the same ordinals, and bidder rows carry seven more.
 */
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

public partial class ContactService
{
    /// <summary>The projects the contact is tied to as a project contact and as a bidder.</summary>
    public async Task<ContactUsageResult?> GetContactProjectUsageAsync(int contactId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        var usage = new ContactUsageResult();
        // The LEFT JOINs keep a project whose state, phase or role type is missing, with those
        // names null. The inner join drops a link whose project row does not exist. No ORDER BY is
        // given.
        await ReadUsageAsync(connection, contactId, ContactUsageType.ProjectContact, usage.ProjectContacts, """
            SELECT p.Id, p.ProjectName, p.ProjectNumber, p.City, s.Code, p.BidDate, ph.Name, t.Name
            FROM ProjectContacts x JOIN Projects p ON p.Id = x.ProjectId
            LEFT JOIN States s ON s.Id = p.StateId
            LEFT JOIN PhaseTypes ph ON ph.Id = p.PhaseTypeId
            LEFT JOIN ProjectContactTypes t ON t.Id = x.ProjectContactTypeId
            WHERE x.ContactId = $contact
            """);
        await ReadUsageAsync(connection, contactId, ContactUsageType.BiddingContractor, usage.Bids, """
            SELECT p.Id, p.ProjectName, p.ProjectNumber, p.City, s.Code, p.BidDate, ph.Name, t.Name,
                   b.Name, x.BidAmount, x.IsAwarded, x.IsPlanHolder, x.IsConfirmed, x.IsMBEWMBE, x.IsDropped
            FROM ProjectBidders x JOIN Projects p ON p.Id = x.ProjectId
            LEFT JOIN States s ON s.Id = p.StateId
            LEFT JOIN PhaseTypes ph ON ph.Id = p.PhaseTypeId
            LEFT JOIN BidderTypes t ON t.Id = x.BidderTypeId
            LEFT JOIN ProjectBidPackages b ON b.Id = x.BidPackageId
            WHERE x.ContactId = $contact
            """);
        return usage;
    }

    private static async Task ReadUsageAsync(SqliteConnection connection, int contactId, ContactUsageType type, List<ContactUnifiedUsage> rows, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$contact", contactId);
        using var reader = await command.ExecuteReaderAsync();
        // Text columns may be NULL after the LEFT JOINs, so each one is read as null instead of
        // calling GetString on a NULL.
        string? Str(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        while (await reader.ReadAsync())
        {
            // StateName receives the state's Code column, not its Name.
            var row = new ContactUnifiedUsage
            {
                ProjectId = reader.GetInt32(0),
                ProjectName = Str(1),
                ProjectNumber = Str(2),
                City = Str(3),
                StateName = Str(4),
                BidDate = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                PhaseName = Str(6),
                RoleName = Str(7),
                UsageType = type,
            };
            // Only the bidder query selects ordinals 8 to 14. Reading them for a project-contact
            // row would go past that query's eight columns.
            if (type == ContactUsageType.BiddingContractor)
            {
                row.BidPackageName = Str(8);
                row.BidAmount = reader.IsDBNull(9) ? null : reader.GetDecimal(9);
                // These flags are NOT NULL integers in ProjectBidders, so they are read without a
                // null check. Any nonzero value reads as true.
                row.IsAwarded = reader.GetBoolean(10);
                row.IsPlanHolder = reader.GetBoolean(11);
                row.IsConfirmed = reader.GetBoolean(12);
                row.IsMBEWMBE = reader.GetBoolean(13);
                row.IsDropped = reader.GetBoolean(14);
            }
            rows.Add(row);
        }
    }
}
