/*
 * Stores and reads message templates in the EmailTemplates table, and lists the placeholders a
 * template may hold. Each read or write first waits for the database to be initialized, then opens
 * its own connection for a single command. Create, update and delete all go through
 * ExecuteTemplateAsync, which binds every field of the template as a named parameter, so each SQL
 * string picks out only the ones it names.
 */
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class MessagingService
{
    /// <summary>
    /// The placeholders templates may use, filled from a project when a message is composed. The
    /// most used come first: the template page shows the first twelve.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> AvailablePlaceholders { get; } =
    [
        new("{{ProjectName}}", "Project name"),
        new("{{ProjectNumber}}", "Project number"),
        new("{{BidDate}}", "Bid date"),
        new("{{BidTime}}", "Bid time"),
        new("{{BidLocation}}", "Bid location"),
        new("{{PreBidDate}}", "Pre-bid meeting date"),
        new("{{PreBidTime}}", "Pre-bid meeting time"),
        new("{{PreBidLocation}}", "Pre-bid meeting location"),
        new("{{City}}", "Project city"),
        new("{{State}}", "Project state"),
        new("{{County}}", "Project county"),
        new("{{Address}}", "Project address"),
        new("{{Description}}", "Project description"),
        new("{{EstimateLow}}", "Low end of the estimate"),
        new("{{EstimateHigh}}", "High end of the estimate"),
    ];

    public async Task<List<MessageTemplate>> GetAllTemplatesAsync()
    {
        // Makes sure the EmailTemplates table exists before it is queried.
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Templates with the same SortOrder fall back to their name, ignoring case, so "alpha"
        // comes before "Beta".
        command.CommandText = "SELECT Id, Name, Subject, Body, SortOrder, IsSystemTemplate FROM EmailTemplates ORDER BY SortOrder, Name COLLATE NOCASE";
        var templates = new List<MessageTemplate>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            templates.Add(new MessageTemplate
            {
                Id = reader.GetInt32(0),
                Name = reader.GetString(1),
                Subject = reader.GetString(2),
                Body = reader.GetString(3),
                SortOrder = reader.GetInt32(4),
                IsSystemTemplate = reader.GetBoolean(5),
            });
        }
        return templates;
    }

    /// <summary>Adds a user template.</summary>
    public async Task CreateTemplateAsync(MessageTemplate template)
    {
        // IsSystemTemplate is written as the literal 0, so a created template is never a system
        // one, whatever the object says; the Id comes from the table, and the template's own Id is
        // not inserted.
        await ExecuteTemplateAsync("INSERT INTO EmailTemplates (Name, Subject, Body, SortOrder, IsSystemTemplate) VALUES ($name, $subject, $body, $sortOrder, 0)", template);
    }

    /// <summary>Saves name, subject, body and order; a system template stays one.</summary>
    public async Task UpdateTemplateAsync(MessageTemplate template)
    {
        // IsSystemTemplate is left out of the SET list, so the stored flag keeps its value; an Id
        // with no row updates nothing, and this code raises no error for it.
        await ExecuteTemplateAsync("UPDATE EmailTemplates SET Name = $name, Subject = $subject, Body = $body, SortOrder = $sortOrder WHERE Id = $id", template);
    }

    public async Task DeleteTemplateAsync(int id)
    {
        // Only the Id of this template is used by the DELETE; its other fields are bound but not
        // named in the SQL.
        await ExecuteTemplateAsync("DELETE FROM EmailTemplates WHERE Id = $id", new MessageTemplate { Id = id });
    }

    /// <summary>
    /// Binds all five parameters, whatever the statement uses, so one helper serves the INSERT,
    /// UPDATE and DELETE alike.
    /// </summary>
    private async Task ExecuteTemplateAsync(string sql, MessageTemplate template)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", template.Id);
        command.Parameters.AddWithValue("$name", template.Name);
        command.Parameters.AddWithValue("$subject", template.Subject);
        command.Parameters.AddWithValue("$body", template.Body);
        command.Parameters.AddWithValue("$sortOrder", template.SortOrder);
        await command.ExecuteNonQueryAsync();
    }
}
