/*
 * Loads the lookup lists a contact form needs: categories, states and counties. Each public method
 * first awaits the database's one-time initialization, then opens its own connection, which is
 * disposed when the method returns. Categories are read once as a flat list that holds each row's
 * parent id and whether the given contact has that category assigned. GetCategoriesAsync drops the
 * parent ids, while GetCategoriesWithSelectionAsync nests the trades under their divisions. The
 * state and county readers take an already open connection, so a caller that holds one can reuse
 * them.
 */
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

public partial class ContactService
{
    /// <summary>Every category, divisions and trades, ordered by code.</summary>
    public async Task<List<Category>> GetCategoriesAsync()
    {
        // Initialization must finish before the first query, because on a new file the Categories
        // table does not exist until the schema has run.
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // Passing null for the contact binds 0, and the selection flags read here are then
        // discarded. The list keeps the query's Code, SortOrder, Name order.
        return (await ReadCategoriesAsync(connection, null)).Select(c => c.Category).ToList();
    }

    /// <summary>
    /// The divisions with their trades as Children; trades assigned to the contact are selected
    /// (none for a new contact, <paramref name="contactId"/> null).
    /// </summary>
    public async Task<List<Category>> GetCategoriesWithSelectionAsync(int? contactId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        var all = await ReadCategoriesAsync(connection, contactId);
        // A row with no ParentId is a division. The list keeps the query order, so the divisions
        // come out sorted by code.
        var divisions = all.Where(c => c.ParentId == null).Select(c => c.Category).ToList();
        var byId = divisions.ToDictionary(d => d.CategoryId);
        // Trades are attached in query order, so each division's Children end up sorted by code,
        // then SortOrder, then name. A category whose parent is not a top-level division, such as
        // one nested under a trade, matches no key and is left out of the result.
        foreach (var (category, parentId) in all.Where(c => c.ParentId != null))
        {
            if (byId.TryGetValue(parentId!.Value, out var division))
            {
                division.Children.Add(category);
            }
        }
        return divisions;
    }

    public async Task<List<State>> GetStatesAsync()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        return await ReadStatesAsync(connection);
    }

    /// <summary>
    /// An unknown state id gives an empty list.
    /// </summary>
    public async Task<List<County>> GetCountiesByStateAsync(int stateId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        return await ReadCountiesAsync(connection, stateId);
    }

    /// <summary>A state's counties by name; ProjectService reads the same list.</summary>
    internal static async Task<List<County>> ReadCountiesAsync(SqliteConnection connection, int stateId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, StateId, Name FROM Counties WHERE StateId = $state ORDER BY Name";
        command.Parameters.AddWithValue("$state", stateId);
        using var reader = await command.ExecuteReaderAsync();
        var counties = new List<County>();
        while (await reader.ReadAsync())
        {
            counties.Add(new County { Id = reader.GetInt32(0), StateId = reader.GetInt32(1), Name = reader.GetString(2) });
        }
        return counties;
    }

    /// <summary>The states by name; ProjectService reads the same list.</summary>
    internal static async Task<List<State>> ReadStatesAsync(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Code, Name FROM States ORDER BY Name";
        using var reader = await command.ExecuteReaderAsync();
        var states = new List<State>();
        while (await reader.ReadAsync())
        {
            states.Add(new State { Id = reader.GetInt32(0), Code = reader.GetString(1), Name = reader.GetString(2) });
        }
        return states;
    }

    private static async Task<List<(Category Category, int? ParentId)>> ReadCategoriesAsync(SqliteConnection connection, int? contactId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.Id, c.ParentId, c.Code, c.Name,
                   EXISTS (SELECT 1 FROM ContactCategories cc WHERE cc.CategoryId = c.Id AND cc.ContactId = $contact)
            FROM Categories c ORDER BY c.Code, c.SortOrder, c.Name
            """;
        // The EXISTS needs a value to compare, so a null contact is bound as 0. Unless some
        // ContactCategories row has ContactId 0, every IsSelected is then false.
        command.Parameters.AddWithValue("$contact", contactId ?? 0);
        using var reader = await command.ExecuteReaderAsync();
        var categories = new List<(Category, int?)>();
        while (await reader.ReadAsync())
        {
            // Top-level rows have a NULL ParentId, and that null also sets IsDivision below.
            int? parentId = reader.IsDBNull(1) ? null : reader.GetInt32(1);
            categories.Add((new Category
            {
                CategoryId = reader.GetInt32(0),
                IsDivision = parentId == null,
                Code = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Name = reader.GetString(3),
                IsSelected = reader.GetBoolean(4),
            }, parentId));
        }
        return categories;
    }
}
