/*
 * Reads and writes a project's notes. Listing goes through ReadNotesAsync, which is shared with
 * the reminder queries and depends on the fixed column order of the SELECT. Create, update and
 * delete share ExecuteNoteAsync. It binds every note value, runs the statement, and then queues
 * the note's project for the search index when an indexing service has been set.
 */
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>The project's notes, pinned first, then newest first.</summary>
    public async Task<List<ProjectNote>> GetProjectNotesAsync(int projectId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Pinned notes come first, then the newest by CreatedDate. Id DESC orders notes created at
        // the same instant, the later insert first.
        command.CommandText = """
            SELECT n.Id, n.ProjectId, n.Title, n.Content, n.DueDate, n.IsPinned, n.IsCompleted, n.CreatedDate,
                   p.ProjectName, p.ProjectNumber
            FROM ProjectNotes n JOIN Projects p ON p.Id = n.ProjectId
            WHERE n.ProjectId = $projectId
            ORDER BY n.IsPinned DESC, n.CreatedDate DESC, n.Id DESC
            """;
        command.Parameters.AddWithValue("$projectId", projectId);
        return await ReadNotesAsync(command);
    }

    /// <summary>Inserts the note (its CreatedDate is now) and returns the new Id.</summary>
    public async Task<int> CreateProjectNoteAsync(ProjectNote note)
    {
        // Stamped with local time before binding, so $created carries this value into the INSERT.
        note.CreatedDate = DateTime.Now;
        note.Id = Convert.ToInt32(await ExecuteNoteAsync("""
            INSERT INTO ProjectNotes (ProjectId, Title, Content, DueDate, IsPinned, IsCompleted, CreatedDate)
            VALUES ($projectId, $title, $content, $dueDate, $pinned, $completed, $created);
            SELECT last_insert_rowid();
            """, note));
        return note.Id;
    }

    public async Task UpdateProjectNoteAsync(ProjectNote note)
    {
        // CreatedDate and ProjectId are not in the SET list, so an update keeps the note's
        // original creation time and project.
        await ExecuteNoteAsync("""
            UPDATE ProjectNotes SET Title = $title, Content = $content, DueDate = $dueDate, IsPinned = $pinned, IsCompleted = $completed
            WHERE Id = $id
            """, note);
    }

    public async Task DeleteProjectNoteAsync(ProjectNote note)
    {
        // The passed note must carry its ProjectId as well as its Id, because that ProjectId is
        // what gets queued for re-indexing after the delete.
        await ExecuteNoteAsync("DELETE FROM ProjectNotes WHERE Id = $id", note);
    }

    /// <summary>Runs a statement over the note's values; the project is queued for the search index, which holds its notes.</summary>
    private async Task<object?> ExecuteNoteAsync(string sql, ProjectNote note)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", note.Id);
        command.Parameters.AddWithValue("$projectId", note.ProjectId);
        // A blank or whitespace title is stored as NULL, and any other title is trimmed, so "
        // Call GC " becomes "Call GC". A null Content is stored as an empty string.
        command.Parameters.AddWithValue("$title", string.IsNullOrWhiteSpace(note.Title) ? DBNull.Value : note.Title.Trim());
        command.Parameters.AddWithValue("$content", note.Content ?? "");
        command.Parameters.AddWithValue("$dueDate", note.DueDate.HasValue ? note.DueDate.Value : DBNull.Value);
        command.Parameters.AddWithValue("$pinned", note.IsPinned);
        command.Parameters.AddWithValue("$completed", note.IsCompleted);
        command.Parameters.AddWithValue("$created", note.CreatedDate);
        var result = await command.ExecuteScalarAsync();
        // Queued only after the statement has run. If it throws, nothing is queued.
        _searchIndexing?.QueueProject(note.ProjectId);
        return result;
    }
}
