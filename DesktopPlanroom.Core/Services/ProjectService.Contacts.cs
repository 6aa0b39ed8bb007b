/*
 * Reads and writes the contacts linked to a project, and serves the role, state and county lists
 * that these links draw on. Each method awaits database initialization and opens its own
 * connection, which is disposed when the method ends. Create, update and delete all go through
 * ExecuteProjectContactAsync. That helper binds every parameter from one ProjectContact, so each
 * SQL text uses only the names it needs. States and counties come from ContactService's static
 * readers, run over the connection opened here.
 */
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>The roles a contact may have on a project, in their sort order.</summary>
    public async Task<List<ProjectContactType>> GetProjectContactTypesAsync()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Rows that share a SortOrder are ordered by Name with SQLite's default case-sensitive
        // comparison, unlike the NOCASE lookup lists.
        command.CommandText = "SELECT Id, Name FROM ProjectContactTypes ORDER BY SortOrder, Name";
        using var reader = await command.ExecuteReaderAsync();
        var types = new List<ProjectContactType>();
        while (await reader.ReadAsync())
        {
            types.Add(new ProjectContactType { Id = reader.GetInt32(0), Name = reader.GetString(1) });
        }
        return types;
    }

    /// <summary>The states, as ContactService.GetStatesAsync lists them.</summary>
    public async Task<List<State>> GetStatesAsync()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // The connection stays open until the awaited read has finished, then the using disposes
        // it.
        return await ContactService.ReadStatesAsync(connection);
    }

    /// <summary>A state's counties, as ContactService.GetCountiesByStateAsync lists them.</summary>
    public async Task<List<County>> GetCountiesByStateAsync(int stateId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        return await ContactService.ReadCountiesAsync(connection, stateId);
    }

    /// <summary>The project's contacts by role and company, with each contact's details and primary person.</summary>
    public async Task<List<ProjectContact>> GetProjectContactsAsync(int projectId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Contacts is an inner join, so a link whose contact row is gone is left out. Role, state
        // and person are left joins and may come back NULL. The person subquery takes the
        // contact's primary person first and otherwise the lowest Id. The name trims the gap, so a
        // first name "Ann" with no last name gives "Ann". City "Austin" and state code "TX" give
        // "Austin, TX", and a missing city gives "TX". ORDER BY puts links with no role last, then
        // orders by company name ignoring case.
        command.CommandText = """
            SELECT pc.Id, pc.ProjectId, pc.ContactId, pc.ProjectContactTypeId, pc.IsPlansFrom, pc.IsPlanIssuer, pc.Notes,
                   c.CompanyName, TRIM(COALESCE(p.FirstName, '') || ' ' || COALESCE(p.LastName, '')), t.Name, c.Phone1, c.Email,
                   TRIM(COALESCE(c.City, '') || CASE WHEN c.City IS NOT NULL AND s.Code IS NOT NULL THEN ', ' ELSE '' END || COALESCE(s.Code, ''))
            FROM ProjectContacts pc
            JOIN Contacts c ON c.ContactId = pc.ContactId
            LEFT JOIN ProjectContactTypes t ON t.Id = pc.ProjectContactTypeId
            LEFT JOIN States s ON s.Id = c.StateId
            LEFT JOIN ContactPersons p ON p.Id = (SELECT Id FROM ContactPersons WHERE ContactId = c.ContactId ORDER BY IsPrimary DESC, Id LIMIT 1)
            WHERE pc.ProjectId = $projectId
            ORDER BY t.SortOrder IS NULL, t.SortOrder, c.CompanyName COLLATE NOCASE
            """;
        command.Parameters.AddWithValue("$projectId", projectId);
        var contacts = new List<ProjectContact>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Turns NULL and empty text into null, so a contact with no person (the trimmed name
            // is empty) gets a null ContactPersonName.
            string? Text(int i) => reader.IsDBNull(i) || reader.GetString(i).Length == 0 ? null : reader.GetString(i);
            contacts.Add(new ProjectContact
            {
                Id = reader.GetInt32(0),
                ProjectId = reader.GetInt32(1),
                ContactId = reader.GetInt32(2),
                ProjectContactTypeId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                IsPlansFrom = reader.GetBoolean(4),
                IsPlanIssuer = reader.GetBoolean(5),
                Notes = Text(6),
                CompanyName = Text(7),
                ContactPersonName = Text(8),
                ProjectContactTypeName = Text(9),
                Phone = Text(10),
                Email = Text(11),
                LocationDisplay = Text(12),
            });
        }
        return contacts;
    }

    public async Task CreateProjectContactAsync(ProjectContact projectContact)
    {
        // The INSERT and last_insert_rowid() run in one command on one connection, so the id read
        // back is the new row's. Convert narrows SQLite's 64-bit integer to int.
        projectContact.Id = Convert.ToInt32(await ExecuteProjectContactAsync("""
            INSERT INTO ProjectContacts (ProjectId, ContactId, ProjectContactTypeId, IsPlansFrom, IsPlanIssuer, Notes)
            VALUES ($projectId, $contactId, $typeId, $plansFrom, $planIssuer, $notes);
            SELECT last_insert_rowid();
            """, projectContact));
    }

    public async Task UpdateProjectContactAsync(ProjectContact projectContact)
    {
        // ProjectId is not in the SET list, so an update cannot move a link to another project,
        // and Id must identify the existing row.
        await ExecuteProjectContactAsync("""
            UPDATE ProjectContacts SET ContactId = $contactId, ProjectContactTypeId = $typeId, IsPlansFrom = $plansFrom,
                IsPlanIssuer = $planIssuer, Notes = $notes
            WHERE Id = $id
            """, projectContact);
    }

    public async Task DeleteProjectContactAsync(int projectContactId)
    {
        // Only Id matters here. The other parameters are bound from a default ProjectContact, and
        // the DELETE text does not use them.
        await ExecuteProjectContactAsync("DELETE FROM ProjectContacts WHERE Id = $id", new ProjectContact { Id = projectContactId });
    }

    private async Task<object?> ExecuteProjectContactAsync(string sql, ProjectContact projectContact)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", projectContact.Id);
        command.Parameters.AddWithValue("$projectId", projectContact.ProjectId);
        command.Parameters.AddWithValue("$contactId", projectContact.ContactId);
        // A null role or null notes is bound as DBNull.Value so that the column is stored as NULL.
        command.Parameters.AddWithValue("$typeId", (object?)projectContact.ProjectContactTypeId ?? DBNull.Value);
        command.Parameters.AddWithValue("$plansFrom", projectContact.IsPlansFrom);
        command.Parameters.AddWithValue("$planIssuer", projectContact.IsPlanIssuer);
        command.Parameters.AddWithValue("$notes", (object?)projectContact.Notes ?? DBNull.Value);
        // Create uses the scalar (the new id). For UPDATE and DELETE there is no row, and the
        // result is ignored.
        return await command.ExecuteScalarAsync();
    }
}
