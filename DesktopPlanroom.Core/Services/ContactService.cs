using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>Reads and writes contacts (companies) and their related rows.</summary>
public partial class ContactService
{
    private static readonly string[] SortColumns = ["CompanyName", "City", "Phone1", "Email"];
    private readonly DatabaseService _database;

    public ContactService(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// One page of contacts whose company, city, e-mail or phone contains the search term (or
    /// whose company name equals it, ignoring case, when <paramref name="exactMatch"/> is set),
    /// sorted by one of the list's columns.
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
        page = Math.Max(1, page);
        pageSize = Math.Max(1, pageSize);
        var column = SortColumns.FirstOrDefault(c => c.Equals(sortColumn, StringComparison.OrdinalIgnoreCase)) ?? "CompanyName";
        var where = string.IsNullOrWhiteSpace(searchTerm) ? ""
            : exactMatch ? "WHERE CompanyName = $term COLLATE NOCASE"
            : "WHERE CompanyName LIKE $like OR City LIKE $like OR Email LIKE $like OR Phone1 LIKE $like";

        using var connection = _database.OpenConnection();
        var result = new ContactSearchResult { PageNumber = page, PageSize = pageSize };
        using (var count = connection.CreateCommand())
        {
            count.CommandText = $"SELECT COUNT(*) FROM Contacts {where}";
            AddSearchParameters(count, searchTerm);
            result.TotalCount = Convert.ToInt32(await count.ExecuteScalarAsync());
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT ContactId, CompanyName, Email, Website, Street, City, StateId, ZipCode, Phone1, CreatedDate
            FROM Contacts {where}
            ORDER BY {column} COLLATE NOCASE {(sortAscending ? "ASC" : "DESC")}, ContactId
            LIMIT $limit OFFSET $offset
            """;
        AddSearchParameters(command, searchTerm);
        command.Parameters.AddWithValue("$limit", pageSize);
        command.Parameters.AddWithValue("$offset", (page - 1) * pageSize);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Contacts.Add(ReadContact(reader));
        }
        await FillContactPersonsAsync(connection, result.Contacts);
        return result;
    }

    private static void AddSearchParameters(SqliteCommand command, string? searchTerm)
    {
        command.Parameters.AddWithValue("$term", searchTerm?.Trim() ?? "");
        command.Parameters.AddWithValue("$like", $"%{searchTerm?.Trim()}%");
    }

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
    };
}
