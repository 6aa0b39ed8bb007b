using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>Reads and writes projects and the rows that belong to them.</summary>
public partial class ProjectService
{
    private readonly DatabaseService _database;
    private SearchIndexingService? _searchIndexing;

    public ProjectService(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>Project data saved after this call is queued for the search index.</summary>
    public void SetSearchIndexingService(SearchIndexingService searchIndexingService)
    {
        _searchIndexing = searchIndexingService;
    }

    /// <summary>How many projects pass the projects list's filters (all of them without any).</summary>
    public async Task<int> GetProjectCountAsync(string? searchTerm = null, int? phaseTypeId = null, int? statusTypeId = null,
        int? projectTypeId = null, int? stateId = null, int? countyId = null, BidStatus bidStatus = BidStatus.All)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Projects p " + ProjectFilter(command, searchTerm, phaseTypeId, statusTypeId, projectTypeId, stateId, countyId, bidStatus);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Notes with a due date (reminders), of one project or of all when <paramref name="projectId"/>
    /// is null. Overdue ones are always included; <paramref name="daysAhead"/> limits how far
    /// ahead of today they reach (0 = due today or earlier), null means no limit.
    /// </summary>
    public async Task<List<ProjectNote>> GetUpcomingRemindersAsync(int? projectId = null, bool includeCompleted = false, int? daysAhead = null)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT n.Id, n.ProjectId, n.Title, n.Content, n.DueDate, n.IsPinned, n.IsCompleted, n.CreatedDate,
                   p.ProjectName, p.ProjectNumber
            FROM ProjectNotes n JOIN Projects p ON p.Id = n.ProjectId
            WHERE n.DueDate IS NOT NULL
              {(projectId.HasValue ? "AND n.ProjectId = $projectId" : "")}
              {(includeCompleted ? "" : "AND n.IsCompleted = 0")}
              {(daysAhead.HasValue ? "AND n.DueDate < $before" : "")}
            ORDER BY n.DueDate
            """;
        command.Parameters.AddWithValue("$projectId", projectId ?? 0);
        command.Parameters.AddWithValue("$before", DateTime.Today.AddDays((daysAhead ?? 0) + 1));
        return await ReadNotesAsync(command);
    }

    /// <summary>Open reminders whose due day is before today, as the Reminders page counts them.</summary>
    public async Task<int> GetOverdueReminderCountAsync()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM ProjectNotes WHERE IsCompleted = 0 AND DueDate IS NOT NULL AND DueDate < $today";
        command.Parameters.AddWithValue("$today", DateTime.Today);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    public async Task MarkNoteCompletedAsync(int noteId, bool isCompleted)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE ProjectNotes SET IsCompleted = $completed WHERE Id = $id";
        command.Parameters.AddWithValue("$completed", isCompleted);
        command.Parameters.AddWithValue("$id", noteId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Reads rows selected as Id, ProjectId, Title, Content, DueDate, IsPinned, IsCompleted, CreatedDate, ProjectName, ProjectNumber.</summary>
    private static async Task<List<ProjectNote>> ReadNotesAsync(SqliteCommand command)
    {
        var notes = new List<ProjectNote>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            notes.Add(new ProjectNote
            {
                Id = reader.GetInt32(0),
                ProjectId = reader.GetInt32(1),
                Title = reader.IsDBNull(2) ? null : reader.GetString(2),
                Content = reader.GetString(3),
                DueDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                IsPinned = reader.GetBoolean(5),
                IsCompleted = reader.GetBoolean(6),
                CreatedDate = reader.GetDateTime(7),
                ProjectName = reader.IsDBNull(8) ? null : reader.GetString(8),
                ProjectNumber = reader.IsDBNull(9) ? null : reader.GetString(9),
            });
        }
        return notes;
    }
}
