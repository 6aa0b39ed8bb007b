/*
 * Pages through contacts for the contact list, filtered by a search term and sorted by a chosen
 * column. SearchContactsAsync builds one WHERE clause and uses it for both a COUNT query and the
 * page query. AddSearchParameters binds the same parameters to both queries. The rows are then
 * read with ReadContact, and the persons are loaded for that page. ContactColumns and ReadContact
 * must list the columns in the same order, because ReadContact reads by position.
 */
using DesktopPlanroom.Core.Enums;
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>Reads and writes contacts (companies) and their related rows.</summary>
public partial class ContactService
{
    /// <summary>
    /// These are the names of ContactSortColumn. Only these names can reach the ORDER BY, which is
    /// built as text.
    /// </summary>
    private static readonly string[] SortColumns = Enum.GetNames<ContactSortColumn>();
    private readonly DatabaseService _database;

    public ContactService(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// One page of contacts, with their persons, whose company, city, e-mail, phones or a person's
    /// name contains the search term (or whose company name equals it, ignoring case, when
    /// <paramref name="exactMatch"/> is set), sorted by one of the list's columns.
    /// </summary>
    public async Task<ContactSearchResult> SearchContactsAsync(
        string? searchTerm = null,
        string? sortColumn = "CompanyName",
        bool sortAscending = true,
        int page = 1,
        int pageSize = 50,
        bool exactMatch = false)
    {
        await _database.EnsureInitializedAsync();
        // A page or page size below 1 becomes 1, so the offset is never negative.
        page = Math.Max(1, page);
        pageSize = Math.Max(1, pageSize);
        // An unknown or null column falls back to CompanyName. A match uses the enum's spelling,
        // not the caller's.
        var column = SortColumns.FirstOrDefault(c => c.Equals(sortColumn, StringComparison.OrdinalIgnoreCase)) ?? "CompanyName";
        // A blank term gives no WHERE clause. The exact form compares the trimmed term to
        // CompanyName, ignoring case. The other form looks for the term anywhere in the listed
        // columns, or in a person's first and last name joined by a space.
        var where = string.IsNullOrWhiteSpace(searchTerm) ? ""
            : exactMatch ? "WHERE CompanyName = $term COLLATE NOCASE"
            : """
              WHERE CompanyName LIKE $like OR City LIKE $like OR Email LIKE $like
                 OR Phone1 LIKE $like OR Phone2 LIKE $like OR Phone3 LIKE $like OR Phone4 LIKE $like
                 OR EXISTS (SELECT 1 FROM ContactPersons p WHERE p.ContactId = Contacts.ContactId
                            AND trim(ifnull(p.FirstName, '') || ' ' || ifnull(p.LastName, '')) LIKE $like)
              """;

        using var connection = _database.OpenConnection();
        var result = new ContactSearchResult { PageNumber = page, PageSize = pageSize };
        using (var count = connection.CreateCommand())
        {
            count.CommandText = $"SELECT COUNT(*) FROM Contacts {where}";
            AddSearchParameters(count, searchTerm);
            result.TotalCount = Convert.ToInt32(await count.ExecuteScalarAsync());
        }

        using var command = connection.CreateCommand();
        // ContactId breaks ties, so contacts with equal sort values keep a fixed order from one
        // page query to the next and none is skipped or repeated across pages.
        command.CommandText = $"""
            SELECT {ContactColumns}
            FROM Contacts {where}
            ORDER BY {column} COLLATE NOCASE {(sortAscending ? "ASC" : "DESC")}, ContactId
            LIMIT $limit OFFSET $offset
            """;
        AddSearchParameters(command, searchTerm);
        command.Parameters.AddWithValue("$limit", pageSize);
        // Page 3 with 50 a page gives OFFSET 100, which returns rows 101 to 150.
        command.Parameters.AddWithValue("$offset", (page - 1) * pageSize);
        using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                result.Contacts.Add(ReadContact(reader));
            }
        }
        await LoadPersonsAsync(connection, result.Contacts);
        return result;
    }

    private static void AddSearchParameters(SqliteCommand command, string? searchTerm)
    {
        // Both parameters are bound every time, so whichever WHERE form was chosen finds its own.
        // For " Acme ", $term is "Acme" and $like is "%Acme%".
        command.Parameters.AddWithValue("$term", searchTerm?.Trim() ?? "");
        command.Parameters.AddWithValue("$like", $"%{searchTerm?.Trim()}%");
    }

    private const string ContactColumns =
        "ContactId, CompanyName, Email, Website, Street, City, StateId, ZipCode, Phone1, CreatedDate, CountyId, Phone2, Phone3, Phone4";

    private static Contact ReadContact(SqliteDataReader reader) => new()
    {
        ContactId = reader.GetInt32(0),
        CompanyName = reader.GetString(1),
        Email = reader.IsDBNull(2) ? null : reader.GetString(2),
        Website = reader.IsDBNull(3) ? null : reader.GetString(3),
        Street = reader.IsDBNull(4) ? null : reader.GetString(4),
        City = reader.IsDBNull(5) ? null : reader.GetString(5),
        StateId = reader.IsDBNull(6) ? null : reader.GetInt32(6),
        ZipCode = reader.IsDBNull(7) ? null : reader.GetString(7),
        Phone1 = reader.IsDBNull(8) ? null : reader.GetString(8),
        CreatedDate = reader.GetDateTime(9),
        CountyId = reader.IsDBNull(10) ? null : reader.GetInt32(10),
        Phone2 = reader.IsDBNull(11) ? null : reader.GetString(11),
        Phone3 = reader.IsDBNull(12) ? null : reader.GetString(12),
        Phone4 = reader.IsDBNull(13) ? null : reader.GetString(13),
    };
}
