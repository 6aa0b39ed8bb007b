/*
 * Lists, checks, creates, updates and deletes the entries of eight lookup-type tables. A single
 * static map turns each category into its table, its display name and the columns that refer to
 * it. GetAllAsync builds each entry's usage count in SQL from that map, and DeleteAsync reuses it
 * to decide whether an entry may go. Each call opens its own connection after making sure the
 * database is initialized. A category missing from the map throws KeyNotFoundException.
 */
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

/// <summary>The lookup types (phases, statuses, project, plans-status, addenda, bidder, project-contact and document types).</summary>
public partial class SettingsService
{
    /// <summary>
    /// Each category's table, its display name and the columns that refer to its rows (its usage).
    /// A table that refers to a lookup type adds its column here when it joins the schema.
    /// </summary>
    private static readonly Dictionary<LookupTypeCategory, (string Table, string DisplayName, (string Table, string Column)[] References)> Categories = new()
    {
        [LookupTypeCategory.Phase] = ("PhaseTypes", "Phase Type", [("Projects", "PhaseTypeId")]),
        [LookupTypeCategory.Status] = ("StatusTypes", "Status Type", [("Projects", "StatusTypeId")]),
        [LookupTypeCategory.Project] = ("ProjectTypes", "Project Type", [("Projects", "ProjectTypeId")]),
        [LookupTypeCategory.PlansStatus] = ("PlansStatusTypes", "Plans Status Type", [("Projects", "PlansStatusTypeId")]),
        [LookupTypeCategory.Addenda] = ("AddendaTypes", "Addenda Type", [("ProjectAddenda", "AddendaTypeId")]),
        [LookupTypeCategory.Bidder] = ("BidderTypes", "Bidder Type", [("ProjectBidders", "BidderTypeId")]),
        [LookupTypeCategory.ProjectContact] = ("ProjectContactTypes", "Project Contact Type", [("ProjectContacts", "ProjectContactTypeId")]),
        [LookupTypeCategory.Document] = ("DocumentTypes", "Document Type", []),
    };

    private readonly DatabaseService _database;

    public SettingsService(DatabaseService database)
    {
        _database = database;
    }

    public string GetCategoryDisplayName(LookupTypeCategory category) => Categories[category].DisplayName;

    /// <summary>The category's entries in sort order, each with how many rows refer to it.</summary>
    public async Task<List<LookupType>> GetAllAsync(LookupTypeCategory category)
    {
        await _database.EnsureInitializedAsync();
        var (table, _, references) = Categories[category];
        // For Phase this gives "(SELECT COUNT(*) FROM Projects WHERE PhaseTypeId = t.Id)", and
        // several references are added together with " + ". Document has no references, so every
        // document type reports a usage of 0.
        var usage = references.Length == 0 ? "0" : string.Join(" + ", references.Select(r => $"(SELECT COUNT(*) FROM {r.Table} WHERE {r.Column} = t.Id)"));
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Entries with the same SortOrder are ordered by name, ignoring case.
        command.CommandText = $"SELECT Id, Name, Description, SortOrder, {usage} FROM {table} t ORDER BY SortOrder, Name COLLATE NOCASE";
        var types = new List<LookupType>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            types.Add(new LookupType
            {
                Id = reader.GetInt32(0),
                Name = reader.GetString(1),
                Description = reader.IsDBNull(2) ? null : reader.GetString(2),
                SortOrder = reader.GetInt32(3),
                UsageCount = reader.GetInt32(4),
            });
        }
        return types;
    }

    /// <summary>Whether another entry of the category already has this name (ignoring case).</summary>
    public async Task<bool> NameExistsAsync(LookupTypeCategory category, string name, int? excludeId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // A null excludeId becomes 0. SQLite row ids start at 1, so then no row is excluded, which
        // is what a new entry needs. NOCASE folds ASCII letters only.
        command.CommandText = $"SELECT EXISTS (SELECT 1 FROM {Categories[category].Table} WHERE Name = $name COLLATE NOCASE AND Id <> $excludeId)";
        // The name is trimmed, just as ExecuteAsync trims it before saving, so " Bidding " matches
        // "bidding".
        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$excludeId", excludeId ?? 0);
        return Convert.ToBoolean(await command.ExecuteScalarAsync());
    }

    public async Task CreateAsync(LookupTypeCategory category, LookupType type)
    {
        // The new row's Id is assigned by the table, not taken from type.Id.
        await ExecuteAsync($"INSERT INTO {Categories[category].Table} (Name, Description, SortOrder) VALUES ($name, $description, $sortOrder)", type);
    }

    public async Task UpdateAsync(LookupTypeCategory category, LookupType type)
    {
        // An Id that matches no row changes nothing and raises no error.
        await ExecuteAsync($"UPDATE {Categories[category].Table} SET Name = $name, Description = $description, SortOrder = $sortOrder WHERE Id = $id", type);
    }

    /// <summary>Deletes an entry nothing refers to; otherwise says why it stays.</summary>
    public async Task<(bool success, string? message)> DeleteAsync(LookupTypeCategory category, int id)
    {
        // This re-reads the whole category to get a current usage count, and GetAllAsync also
        // makes sure the database is initialized before the connection below is opened.
        var type = (await GetAllAsync(category)).FirstOrDefault(t => t.Id == id);
        var displayName = Categories[category].DisplayName;
        if (type == null)
        {
            return (false, $"The {displayName.ToLower()} no longer exists.");
        }
        // The entry's own CanDelete decides this, and the message reports its UsageCount.
        if (!type.CanDelete)
        {
            return (false, $"{displayName} '{type.Name}' is used by {type.UsageCount} record(s) and cannot be deleted.");
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $"DELETE FROM {Categories[category].Table} WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
        return (true, null);
    }

    /// <summary>
    /// All four parameters are bound for both the insert and the update. A null Description becomes
    /// DBNull, so the column is stored as NULL.
    /// </summary>
    private async Task ExecuteAsync(string sql, LookupType type)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", type.Id);
        command.Parameters.AddWithValue("$name", type.Name.Trim());
        command.Parameters.AddWithValue("$description", (object?)type.Description ?? DBNull.Value);
        command.Parameters.AddWithValue("$sortOrder", type.SortOrder);
        await command.ExecuteNonQueryAsync();
    }
}
