using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

public partial class ContactService
{
    /// <summary>The contact with its people; null when there is none with the id.</summary>
    public async Task<Contact?> GetContactByIdAsync(int contactId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ContactId, CompanyName, Email, Website, Street, City, StateId, ZipCode, Phone1, CreatedDate FROM Contacts WHERE ContactId = $id";
        command.Parameters.AddWithValue("$id", contactId);
        Contact? contact;
        using (var reader = await command.ExecuteReaderAsync())
        {
            contact = await reader.ReadAsync() ? ReadContact(reader) : null;
        }
        if (contact != null)
        {
            await FillContactPersonsAsync(connection, [contact]);
        }
        return contact;
    }

    /// <summary>Fills each contact's ContactPersons, primary person first.</summary>
    private static async Task FillContactPersonsAsync(SqliteConnection connection, List<Contact> contacts)
    {
        if (contacts.Count == 0)
        {
            return;
        }
        var byId = contacts.ToDictionary(c => c.ContactId);
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT PersonId, ContactId, FirstName, LastName, Email, Phone, Position, IsPrimary FROM ContactPersons
            WHERE ContactId IN ({string.Join(", ", byId.Keys.Select((_, i) => "$c" + i))})
            ORDER BY IsPrimary DESC, PersonId
            """;
        int n = 0;
        foreach (var id in byId.Keys)
        {
            command.Parameters.AddWithValue("$c" + n++, id);
        }
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
            byId[reader.GetInt32(1)].ContactPersons.Add(new ContactPerson
            {
                PersonId = reader.GetInt32(0),
                ContactId = reader.GetInt32(1),
                FirstName = Text(2),
                LastName = Text(3),
                Email = Text(4),
                Phone = Text(5),
                Position = Text(6),
                IsPrimary = reader.GetBoolean(7),
            });
        }
    }
}
