/*
 * Reads and writes single contacts together with their persons, notes and category assignments.
 * Contact inserts and updates run on one connection inside one transaction, so the contact row,
 * its category set and an optional primary person commit together. The private helpers take that
 * open connection instead of opening their own, which keeps their work inside the caller's
 * transaction. Blank text fields are stored as NULL through Text, and one-statement deletes by id
 * go through ExecuteAsync.
 */
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

public partial class ContactService
{
    /// <summary>The contact with its persons, notes (newest first) and categories; null when not found.</summary>
    public async Task<Contact?> GetContactByIdAsync(int contactId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // Declared outside the block so the first command and its reader are disposed before the
        // persons, notes and categories queries run on the same connection.
        Contact contact;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = $"SELECT {ContactColumns} FROM Contacts WHERE ContactId = $id";
            command.Parameters.AddWithValue("$id", contactId);
            using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return null;
            }
            contact = ReadContact(reader);
        }

        // Reuses the batch person loader with a one-item list.
        await LoadPersonsAsync(connection, [contact]);
        using (var command = connection.CreateCommand())
        {
            // Notes come newest first; Id orders notes that share a CreatedDate.
            command.CommandText = "SELECT Id, NoteText, CreatedDate FROM ContactNotes WHERE ContactId = $id ORDER BY CreatedDate DESC, Id DESC";
            command.Parameters.AddWithValue("$id", contactId);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                contact.Notes.Add(new ContactNote { NoteId = reader.GetInt32(0), ContactId = contactId, NoteText = reader.GetString(1), CreatedDate = reader.GetDateTime(2) });
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT c.Id, c.Code, c.Name FROM ContactCategories cc JOIN Categories c ON c.Id = cc.CategoryId
                WHERE cc.ContactId = $id ORDER BY c.Code
                """;
            command.Parameters.AddWithValue("$id", contactId);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each loaded category is marked IsSelected because it comes from this contact's
                // assignments. A NULL Code becomes an empty string.
                contact.Categories.Add(new Category { CategoryId = reader.GetInt32(0), Code = reader.IsDBNull(1) ? "" : reader.GetString(1), Name = reader.GetString(2), IsSelected = true });
            }
        }
        return contact;
    }

    /// <summary>A contact whose company name equals the given one (trimmed, ignoring case), other than the excluded one.</summary>
    public async Task<Contact?> GetContactByCompanyNameAsync(string companyName, int? excludeContactId = null)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The trimmed stored name is compared with the trimmed argument without regard to case,
        // which SQLite's NOCASE applies to ASCII letters only. For example, " Acme Inc" matches
        // "ACME INC". When several contacts match, the lowest ContactId is returned. With no
        // excluded id, the filter compares against 0.
        command.CommandText = $"""
            SELECT {ContactColumns} FROM Contacts
            WHERE trim(CompanyName) = $name COLLATE NOCASE AND ContactId <> $exclude
            ORDER BY ContactId LIMIT 1
            """;
        command.Parameters.AddWithValue("$name", companyName.Trim());
        command.Parameters.AddWithValue("$exclude", excludeContactId ?? 0);
        using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadContact(reader) : null;
    }

    /// <summary>
    /// Stores a new contact with its categories and, when given, its primary person; returns the new
    /// id. Other persons are added by the caller.
    /// </summary>
    public async Task<int> CreateContactAsync(Contact contact, ContactPerson? primaryPerson = null)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // The contact row, its categories and the primary person commit together. An exception
        // before Commit leaves the transaction to be disposed uncommitted, which rolls it back.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO Contacts (CompanyName, Email, Website, Street, City, StateId, CountyId, ZipCode, Phone1, Phone2, Phone3, Phone4)
                VALUES ($company, $email, $website, $street, $city, $state, $county, $zip, $phone1, $phone2, $phone3, $phone4);
                SELECT last_insert_rowid();
                """;
            AddContactParameters(command, contact);
            // The new id is written back into the contact before SaveCategoriesAsync and the
            // person insert need it.
            contact.ContactId = Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        await SaveCategoriesAsync(connection, contact);
        if (primaryPerson != null)
        {
            // The person's ContactId is overwritten with the new id, whatever the caller had set.
            primaryPerson.ContactId = contact.ContactId;
            await InsertPersonAsync(connection, primaryPerson);
        }
        transaction.Commit();
        return contact.ContactId;
    }

    /// <summary>Saves the contact's fields and categories; persons and notes are saved separately.</summary>
    public async Task UpdateContactAsync(Contact contact)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // Same pattern as in CreateContactAsync: the update and the category replacement commit
        // together or not at all.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                UPDATE Contacts SET CompanyName = $company, Email = $email, Website = $website, Street = $street, City = $city,
                    StateId = $state, CountyId = $county, ZipCode = $zip, Phone1 = $phone1, Phone2 = $phone2, Phone3 = $phone3, Phone4 = $phone4
                WHERE ContactId = $id
                """;
            AddContactParameters(command, contact);
            // $id is added here. The other parameters come from AddContactParameters, so this
            // statement and the insert must use the same parameter names.
            command.Parameters.AddWithValue("$id", contact.ContactId);
            await command.ExecuteNonQueryAsync();
        }

        // Categories are replaced in full, so contact.Categories must hold the complete set. An
        // empty list removes every assignment.
        await SaveCategoriesAsync(connection, contact);
        transaction.Commit();
    }

    /// <summary>Deletes the contact; its persons, notes, category assignments and project links go with it.</summary>
    public async Task DeleteContactAsync(int contactId)
    {
        await ExecuteAsync("DELETE FROM Contacts WHERE ContactId = $id", contactId);
    }

    public async Task<List<ContactPerson>> GetContactPersonsAsync(int contactId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // A bare Contact carrying only the id lets the batch loader fill its ContactPersons, and
        // that list is returned.
        var contact = new Contact { ContactId = contactId };
        await LoadPersonsAsync(connection, [contact]);
        return contact.ContactPersons;
    }

    /// <summary>Inserts the person and sets its PersonId.</summary>
    public async Task AddContactPersonAsync(ContactPerson person)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // This is a single insert with no transaction, so person.ContactId must already be set.
        await InsertPersonAsync(connection, person);
    }

    public async Task DeleteContactPersonAsync(int personId)
    {
        await ExecuteAsync("DELETE FROM ContactPersons WHERE Id = $id", personId);
    }

    /// <summary>Inserts the note and sets its NoteId.</summary>
    public async Task AddContactNoteAsync(ContactNote note)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The insert and the id read-back run in one command on one connection, so
        // last_insert_rowid is this note's id.
        command.CommandText = "INSERT INTO ContactNotes (ContactId, NoteText, CreatedDate) VALUES ($contact, $text, $created); SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("$contact", note.ContactId);
        command.Parameters.AddWithValue("$text", note.NoteText);
        command.Parameters.AddWithValue("$created", note.CreatedDate);
        note.NoteId = Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    public async Task DeleteContactNoteAsync(int noteId)
    {
        await ExecuteAsync("DELETE FROM ContactNotes WHERE Id = $id", noteId);
    }

    /// <summary>Fills each contact's ContactPersons, primary first.</summary>
    private static async Task LoadPersonsAsync(SqliteConnection connection, List<Contact> contacts)
    {
        // An empty list has nothing to load, and returning here also avoids building an empty IN
        // list.
        if (contacts.Count == 0)
        {
            return;
        }

        // ToDictionary throws on a repeated ContactId, so each contact may appear only once in the
        // list.
        var byId = contacts.ToDictionary(c => c.ContactId);
        using var command = connection.CreateCommand();
        // One numbered parameter per contact keeps the ids out of the SQL text. For example, three
        // contacts give IN ($c0, $c1, $c2).
        var ids = contacts.Select((c, i) => $"$c{i}").ToList();
        command.CommandText = $"""
            SELECT Id, ContactId, FirstName, LastName, Email, Phone, Position, IsPrimary FROM ContactPersons
            WHERE ContactId IN ({string.Join(", ", ids)}) ORDER BY IsPrimary DESC, Id
            """;
        for (int i = 0; i < contacts.Count; i++)
        {
            command.Parameters.AddWithValue(ids[i], contacts[i].ContactId);
        }
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Each row is routed to its contact by ContactId. The ORDER BY puts the primary person
            // first in each list, then the rest by Id.
            byId[reader.GetInt32(1)].ContactPersons.Add(new ContactPerson
            {
                PersonId = reader.GetInt32(0),
                ContactId = reader.GetInt32(1),
                FirstName = reader.IsDBNull(2) ? null : reader.GetString(2),
                LastName = reader.IsDBNull(3) ? null : reader.GetString(3),
                Email = reader.IsDBNull(4) ? null : reader.GetString(4),
                Phone = reader.IsDBNull(5) ? null : reader.GetString(5),
                Position = reader.IsDBNull(6) ? null : reader.GetString(6),
                IsPrimary = reader.GetBoolean(7),
            });
        }
    }

    private static async Task InsertPersonAsync(SqliteConnection connection, ContactPerson person)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO ContactPersons (ContactId, FirstName, LastName, Email, Phone, Position, IsPrimary)
            VALUES ($contact, $first, $last, $email, $phone, $position, $primary);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$contact", person.ContactId);
        command.Parameters.AddWithValue("$first", Text(person.FirstName));
        command.Parameters.AddWithValue("$last", Text(person.LastName));
        command.Parameters.AddWithValue("$email", Text(person.Email));
        command.Parameters.AddWithValue("$phone", Text(person.Phone));
        command.Parameters.AddWithValue("$position", Text(person.Position));
        // The bool is bound as a SQLite integer, 1 or 0.
        command.Parameters.AddWithValue("$primary", person.IsPrimary);
        person.PersonId = Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>Replaces the contact's category assignments with contact.Categories.</summary>
    private static async Task SaveCategoriesAsync(SqliteConnection connection, Contact contact)
    {
        // Assignments are deleted, then reinserted, on the caller's connection, so inside Create
        // and Update this is part of their transaction.
        using (var delete = connection.CreateCommand())
        {
            delete.CommandText = "DELETE FROM ContactCategories WHERE ContactId = $id";
            delete.Parameters.AddWithValue("$id", contact.ContactId);
            await delete.ExecuteNonQueryAsync();
        }

        // Distinct drops repeated category ids, so a category listed twice is inserted only once.
        foreach (var categoryId in contact.Categories.Select(c => c.CategoryId).Distinct())
        {
            using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO ContactCategories (ContactId, CategoryId) VALUES ($id, $category)";
            insert.Parameters.AddWithValue("$id", contact.ContactId);
            insert.Parameters.AddWithValue("$category", categoryId);
            await insert.ExecuteNonQueryAsync();
        }
    }

    private static void AddContactParameters(SqliteCommand command, Contact contact)
    {
        // CompanyName does not go through Text, so a whitespace-only name is stored as given
        // rather than as NULL.
        command.Parameters.AddWithValue("$company", contact.CompanyName);
        command.Parameters.AddWithValue("$email", Text(contact.Email));
        command.Parameters.AddWithValue("$website", Text(contact.Website));
        command.Parameters.AddWithValue("$street", Text(contact.Street));
        command.Parameters.AddWithValue("$city", Text(contact.City));
        // A missing state or county id is stored as NULL.
        command.Parameters.AddWithValue("$state", (object?)contact.StateId ?? DBNull.Value);
        command.Parameters.AddWithValue("$county", (object?)contact.CountyId ?? DBNull.Value);
        command.Parameters.AddWithValue("$zip", Text(contact.ZipCode));
        command.Parameters.AddWithValue("$phone1", Text(contact.Phone1));
        command.Parameters.AddWithValue("$phone2", Text(contact.Phone2));
        command.Parameters.AddWithValue("$phone3", Text(contact.Phone3));
        command.Parameters.AddWithValue("$phone4", Text(contact.Phone4));
    }

    /// <summary>Blank text is stored as NULL, so the list shows "-" for it.</summary>
    private static object Text(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;

    /// <summary>
    /// Helper for one-statement commands. Only $id is bound, so the SQL may use no other parameter.
    /// </summary>
    private async Task ExecuteAsync(string sql, int id)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }
}
