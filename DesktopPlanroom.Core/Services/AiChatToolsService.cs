/*
 * Answers the chat model's function calls from the project database. ExecuteToolAsync parses the
 * arguments, picks a handler by tool name and serializes whatever object that handler returns as
 * camel-cased JSON. Argument and lookup failures become an {"error": ...} object instead of an
 * exception. The two project tools share QueryProjectsAsync, which builds one SELECT from a fixed
 * column list plus a caller-supplied tail. The contact search and reminder tools go through
 * ContactService and ProjectService, and the contact overview runs a query of its own; both direct
 * queries first await EnsureInitializedAsync and then open their own connection.
 */
using System.Text.Json;
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;
using OpenAI.Chat;

namespace DesktopPlanroom.Core.Services;

/// <summary>
/// The tools the AI chat offers the model, answered from the project database. Every result is a
/// JSON object; the overview tools add a "displayCard" that the chat page shows as a clickable
/// card. A bad call (unknown tool, missing or malformed argument, unknown id) is answered with
/// {"error": ...} so the model can correct itself.
/// </summary>
public class AiChatToolsService
{
    /// <summary>
    /// Used only by the two direct queries; the contact search goes through the contact service,
    /// and the reminder tools and the project overview go through the project service.
    /// </summary>
    private readonly DatabaseService _database;
    private readonly ContactService _contacts;
    private readonly ProjectService _projects;

    public AiChatToolsService(DatabaseService database, ContactService contacts, ProjectService projects)
    {
        _database = database;
        _contacts = contacts;
        _projects = projects;
    }

    /// <summary>The function tools sent with each chat request.</summary>
    public IReadOnlyList<ChatTool> Tools { get; } =
    [
        Tool("search_projects", "Find projects by text (name, number, city, description) and/or bid date range. Returns up to 25, soonest bid first.",
            """{"type":"object","properties":{"query":{"type":"string"},"bid_date_from":{"type":"string","description":"yyyy-MM-dd, inclusive"},"bid_date_to":{"type":"string","description":"yyyy-MM-dd, inclusive"}}}"""),
        Tool("get_project_overview", "Details of one project; shows the user a clickable project card.",
            """{"type":"object","properties":{"project_id":{"type":"integer"}},"required":["project_id"]}"""),
        Tool("search_contacts", "Find contacts (companies) whose name, city, e-mail or phone contains the text. Returns up to 25.",
            """{"type":"object","properties":{"query":{"type":"string"}},"required":["query"]}"""),
        Tool("get_contact_overview", "Details of one contact; shows the user a clickable contact card.",
            """{"type":"object","properties":{"contact_id":{"type":"integer"}},"required":["contact_id"]}"""),
        Tool("get_reminders", "Open reminders (project notes with a due date), soonest first, of all projects or one.",
            """{"type":"object","properties":{"overdue_only":{"type":"boolean"},"project_id":{"type":"integer"}}}"""),
    ];

    /// <summary>Runs a tool with its JSON arguments and returns its JSON result.</summary>
    public async Task<string> ExecuteToolAsync(string toolName, string argumentsJson)
    {
        // Set either by the switch or by the catch below, so each call returns exactly one JSON
        // object.
        object result;
        try
        {
            // A missing or blank argument string is treated as an empty object, so tools with no
            // required argument still run; malformed JSON throws JsonException, which the catch
            // turns into an error result.
            using var arguments = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            var args = arguments.RootElement;
            // Required ids go through ?? throw Missing, so an absent or JSON-null id gives an
            // ArgumentException; overdue_only counts as false when absent, and GetBoolean throws
            // InvalidOperationException for a non-boolean value. An unknown tool name is answered
            // with an error object, not thrown.
            result = toolName switch
            {
                "search_projects" => await SearchProjectsAsync(Text(args, "query"), Date(args, "bid_date_from"), Date(args, "bid_date_to")),
                "get_project_overview" => await GetProjectOverviewAsync(Id(args, "project_id") ?? throw Missing("project_id")),
                "search_contacts" => await SearchContactsAsync(Text(args, "query")),
                "get_contact_overview" => await GetContactOverviewAsync(Id(args, "contact_id") ?? throw Missing("contact_id")),
                "get_reminders" => await GetRemindersAsync(args.TryGetProperty("overdue_only", out var o) && o.GetBoolean(), Id(args, "project_id")),
                _ => new { error = $"Unknown tool '{toolName}'." },
            };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            // Only the listed argument and lookup failures are caught; any other exception, such
            // as one from the database, reaches the caller.
            result = new { error = ex.Message };
        }

        // JsonSerializerOptions.Web writes camel-case property names, so records and anonymous
        // objects come out as id, projectName, displayCard and so on.
        return JsonSerializer.Serialize(result, JsonSerializerOptions.Web);
    }

    /// <summary>
    /// Text, from and to are each optional: a null parameter switches its condition off in the SQL,
    /// so a call with no arguments lists the first 25 projects by bid date.
    /// </summary>
    private async Task<object> SearchProjectsAsync(string? query, DateTime? from, DateTime? to)
    {
        // BidDate IS NULL sorts false (0) before true, so projects without a bid date come last;
        // Id breaks ties so the order is deterministic.
        var projects = await QueryProjectsAsync("""
            WHERE ($like IS NULL OR p.ProjectName LIKE $like OR p.ProjectNumber LIKE $like OR p.City LIKE $like OR p.Description LIKE $like)
              AND ($from IS NULL OR p.BidDate >= $from) AND ($to IS NULL OR p.BidDate < $to)
            ORDER BY p.BidDate IS NULL, p.BidDate, p.Id LIMIT 25
            """, command =>
        {
            // The text is wrapped in % so it matches anywhere in the four columns; SQLite's LIKE
            // ignores case for ASCII letters.
            command.Parameters.AddWithValue("$like", query == null ? DBNull.Value : $"%{query}%");
            command.Parameters.AddWithValue("$from", (object?)from ?? DBNull.Value);
            // The to date is inclusive for the model, but the SQL uses <, so one day is added: a
            // to date of day D becomes midnight of D+1, which still takes in bids at any time on
            // D.
            command.Parameters.AddWithValue("$to", (object?)to?.AddDays(1) ?? DBNull.Value);
        });
        // count is the number of rows returned, so it is at most 25.
        return new { count = projects.Count, projects };
    }

    /// <summary>
    /// Reuses the project query with an id filter; an unknown id throws ArgumentException, which
    /// ExecuteToolAsync reports as an error.
    /// </summary>
    private async Task<object> GetProjectOverviewAsync(int projectId)
    {
        var project = (await QueryProjectsAsync("WHERE p.Id = $id", c => c.Parameters.AddWithValue("$id", projectId))).FirstOrDefault()
            ?? throw new ArgumentException($"No project has id {projectId}.");
        var openReminders = await _projects.GetUpcomingRemindersAsync(projectId);
        // Details holds three lines in a fixed order: bid date, place, status. A missing one is an
        // empty string rather than dropped, so a project with no bid date, city Austin, state TX
        // and no status gives an empty first line, then Austin, TX, then an empty third line.
        return new
        {
            project,
            openReminders = openReminders.Select(n => new { n.Title, dueDate = n.DueDate?.ToString("yyyy-MM-dd") }),
            displayCard = new AiDisplayCard
            {
                Type = "project",
                Id = project.Id,
                Title = project.ProjectName,
                Subtitle = project.ProjectNumber,
                Details = [project.BidDate == null ? "" : $"Bid {project.BidDate}", Join(project.City, project.State), project.Status ?? ""],
                Link = $"/projects/{project.Id}/edit",
            },
        };
    }

    /// <summary>
    /// The query may be null here because Text drops blank values; it is passed on unchanged.
    /// </summary>
    private async Task<object> SearchContactsAsync(string? query)
    {
        var found = await _contacts.SearchContactsAsync(query, pageSize: 25);
        // count comes from the service's TotalCount rather than from the list, while contacts
        // holds only the rows that were returned.
        return new { count = found.TotalCount, contacts = found.Contacts.Select(c => new { id = c.ContactId, c.CompanyName, c.City, c.Phone1, c.Email }) };
    }

    /// <summary>
    /// Reads the contact directly instead of through ContactService; the state is the States code
    /// from the left join, or null when the contact has none.
    /// </summary>
    private async Task<object> GetContactOverviewAsync(int contactId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.CompanyName, c.Email, c.Website, c.Street, c.City, s.Code, c.ZipCode, c.Phone1
            FROM Contacts c LEFT JOIN States s ON s.Id = c.StateId WHERE c.ContactId = $id
            """;
        command.Parameters.AddWithValue("$id", contactId);
        using var reader = await command.ExecuteReaderAsync();
        // No row means the id is unknown; the ArgumentException becomes an error result for the
        // model.
        if (!await reader.ReadAsync())
        {
            throw new ArgumentException($"No contact has id {contactId}.");
        }

        // Maps SQL NULL to null for the optional columns; CompanyName at index 0 is read without
        // this check.
        string? Field(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        var contact = new { id = contactId, companyName = reader.GetString(0), email = Field(1), website = Field(2), street = Field(3), city = Field(4), state = Field(5), zipCode = Field(6), phone = Field(7) };
        // The card's subtitle joins city and state, and its two details are phone and e-mail, with
        // empty strings for missing ones.
        return new
        {
            contact,
            displayCard = new AiDisplayCard
            {
                Type = "contact",
                Id = contactId,
                Title = contact.companyName,
                Subtitle = Join(contact.city, contact.state),
                Details = [contact.phone ?? "", contact.email ?? ""],
                Link = $"/contacts/edit/{contactId}",
            },
        };
    }

    private async Task<object> GetRemindersAsync(bool overdueOnly, int? projectId)
    {
        // Overdue means due before today, so "up to yesterday" (-1 days ahead) selects them.
        var notes = await _projects.GetUpcomingRemindersAsync(projectId, daysAhead: overdueOnly ? -1 : null);
        // dueDate keeps the time of day here, unlike the project overview, which formats only the
        // date.
        return new
        {
            count = notes.Count,
            reminders = notes.Select(n => new { n.Id, n.Title, n.Content, dueDate = n.DueDate?.ToString("yyyy-MM-dd HH:mm"), n.ProjectId, n.ProjectNumber, n.ProjectName }),
        };
    }

    /// <summary>
    /// Builds the SELECT with filter appended, so filter must be fixed SQL text; each caller passes
    /// values such as the id or search text only through addParameters, which runs after
    /// CommandText is set.
    /// </summary>
    private async Task<List<ProjectRow>> QueryProjectsAsync(string filter, Action<SqliteCommand> addParameters)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The column order is fixed because the reader below reads by index, from 0 for Id to 9
        // for the status name, so a new column must be added both to this list and to the
        // ProjectRow call.
        command.CommandText = $"""
            SELECT p.Id, p.ProjectName, p.ProjectNumber, p.Description, p.City, s.Code, p.BidDate, p.BidTime, p.BidLocation, st.Name
            FROM Projects p LEFT JOIN States s ON s.Id = p.StateId LEFT JOIN StatusTypes st ON st.Id = p.StatusTypeId
            {filter}
            """;
        addParameters(command);
        var projects = new List<ProjectRow>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string? Field(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
            // ProjectName is read without a null check; BidDate is turned into a yyyy-MM-dd
            // string, so its time part is dropped before the model sees it.
            projects.Add(new ProjectRow(reader.GetInt32(0), reader.GetString(1), Field(2), Field(3), Field(4), Field(5),
                reader.IsDBNull(6) ? null : reader.GetDateTime(6).ToString("yyyy-MM-dd"), Field(7), Field(8), Field(9)));
        }
        return projects;
    }

    /// <summary>
    /// Serialized as the project object the model sees; with camel-case names its members become
    /// id, projectName, bidDate and so on.
    /// </summary>
    private sealed record ProjectRow(int Id, string ProjectName, string? ProjectNumber, string? Description, string? City, string? State,
        string? BidDate, string? BidTime, string? BidLocation, string? Status);

    /// <summary>
    /// The schema string is passed as raw JSON bytes and must be a valid JSON Schema object for the
    /// chat request.
    /// </summary>
    private static ChatTool Tool(string name, string description, string parametersSchema) =>
        ChatTool.CreateFunctionTool(name, description, BinaryData.FromString(parametersSchema));

    /// <summary>
    /// Skips null or empty parts: Austin and null give Austin, and two nulls give an empty string.
    /// </summary>
    private static string Join(string? city, string? state) => string.Join(", ", new[] { city, state }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Returns the trimmed string, or null when the property is missing, is not a string, or holds
    /// only whitespace.
    /// </summary>
    private static string? Text(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString()!.Trim().Length > 0 ? value.GetString()!.Trim() : null;

    /// <summary>
    /// Missing or JSON null gives null. A string or boolean throws InvalidOperationException, and a
    /// fraction or out-of-range number throws FormatException; both are caught as error results.
    /// </summary>
    private static int? Id(JsonElement args, string name) =>
        args.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.GetInt32() : null;

    /// <summary>
    /// Only yyyy-MM-dd is accepted; any other text throws FormatException, which becomes an error
    /// result.
    /// </summary>
    private static DateTime? Date(JsonElement args, string name) =>
        Text(args, name) is { } text ? DateTime.ParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;

    private static ArgumentException Missing(string name) => new($"The argument '{name}' is required.");
}
