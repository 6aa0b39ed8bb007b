using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

/// <summary>What the bidding tabs and the bid results import need of contacts and categories.</summary>
public partial class ContactService
{
    private const string BiddingContactColumns = "ContactId, CompanyName, Email, Website, Street, City, StateId, ZipCode, Phone1, CreatedDate";

    public async Task<Contact?> GetContactByIdAsync(int contactId) =>
        await ReadBiddingContactAsync($"SELECT {BiddingContactColumns} FROM Contacts WHERE ContactId = $value", contactId);

    /// <summary>The contact whose company name equals the given one, ignoring case.</summary>
    public async Task<Contact?> GetContactByCompanyNameAsync(string companyName) =>
        await ReadBiddingContactAsync($"SELECT {BiddingContactColumns} FROM Contacts WHERE CompanyName = $value COLLATE NOCASE ORDER BY ContactId LIMIT 1", companyName.Trim());

    /// <summary>Saves a new contact; returns its id.</summary>
    public async Task<int> CreateContactAsync(Contact contact)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO Contacts (CompanyName, Email, Website, Street, City, StateId, ZipCode, Phone1)
            VALUES ($companyName, $email, $website, $street, $city, $stateId, $zipCode, $phone1);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$companyName", contact.CompanyName);
        command.Parameters.AddWithValue("$email", (object?)contact.Email ?? DBNull.Value);
        command.Parameters.AddWithValue("$website", (object?)contact.Website ?? DBNull.Value);
        command.Parameters.AddWithValue("$street", (object?)contact.Street ?? DBNull.Value);
        command.Parameters.AddWithValue("$city", (object?)contact.City ?? DBNull.Value);
        command.Parameters.AddWithValue("$stateId", (object?)contact.StateId ?? DBNull.Value);
        command.Parameters.AddWithValue("$zipCode", (object?)contact.ZipCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$phone1", (object?)contact.Phone1 ?? DBNull.Value);
        contact.ContactId = Convert.ToInt32(await command.ExecuteScalarAsync());
        return contact.ContactId;
    }

    /// <summary>Every category, by code.</summary>
    public async Task<List<Category>> GetCategoriesAsync()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Code, Name FROM Categories ORDER BY Code, SortOrder, Name";
        var categories = new List<Category>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            categories.Add(new Category { CategoryId = reader.GetInt32(0), Code = reader.IsDBNull(1) ? "" : reader.GetString(1), Name = reader.GetString(2) });
        }
        return categories;
    }

    private async Task<Contact?> ReadBiddingContactAsync(string sql, object value)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$value", value);
        using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadContact(reader) : null;
    }
}
