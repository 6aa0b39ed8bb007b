/*
 * Lists the named lookup tables (phases, statuses, project types, plans statuses, document types),
 * and fills a loaded project's lookup objects and addenda count. The five public getters share
 * GetLookupAsync, which builds one T from each row's Id and Name. FillProjectLookupsAsync expects
 * a project whose Id is set. It reads the stored row's foreign keys through joins, so the objects
 * match what is saved rather than the ids on the object.
 */
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    public Task<List<PhaseType>> GetPhaseTypesAsync() => GetLookupAsync<PhaseType>("PhaseTypes");

    public Task<List<StatusType>> GetStatusTypesAsync() => GetLookupAsync<StatusType>("StatusTypes");

    public Task<List<ProjectType>> GetProjectTypesAsync() => GetLookupAsync<ProjectType>("ProjectTypes");

    public Task<List<PlansStatusType>> GetPlansStatusTypesAsync() => GetLookupAsync<PlansStatusType>("PlansStatusTypes");

    public Task<List<DocumentType>> GetDocumentTypesAsync() => GetLookupAsync<DocumentType>("DocumentTypes");

    /// <summary>A lookup table's rows in the order the settings pages give them.</summary>
    private async Task<List<T>> GetLookupAsync<T>(string table) where T : NamedLookup, new()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The table name is placed into the SQL text because it cannot be a parameter. The getters
        // above pass fixed names. NOCASE puts "alpha" before "Beta" within the same SortOrder.
        command.CommandText = $"SELECT Id, Name FROM {table} ORDER BY SortOrder, Name COLLATE NOCASE";
        var rows = new List<T>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            rows.Add(new T { Id = reader.GetInt32(0), Name = reader.GetString(1) });
        }
        return rows;
    }

    /// <summary>Sets the project's lookup rows (phase, status, plans status, type, state) from its ids, and its addenda count.</summary>
    private async Task FillProjectLookupsAsync(Project project)
    {
        // No EnsureInitializedAsync here. Its caller, GetProjectByIdAsync, has already awaited it
        // and still holds its own connection open while this one runs.
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT ph.Id, ph.Name, st.Id, st.Name, ps.Id, ps.Name, pt.Id, pt.Name, s.Id, s.Name, s.Code,
                   (SELECT COUNT(*) FROM ProjectAddenda a WHERE a.ProjectId = p.Id)
            FROM Projects p
            LEFT JOIN PhaseTypes ph ON ph.Id = p.PhaseTypeId
            LEFT JOIN StatusTypes st ON st.Id = p.StatusTypeId
            LEFT JOIN PlansStatusTypes ps ON ps.Id = p.PlansStatusTypeId
            LEFT JOIN ProjectTypes pt ON pt.Id = p.ProjectTypeId
            LEFT JOIN States s ON s.Id = p.StateId
            WHERE p.Id = $id
            """;
        command.Parameters.AddWithValue("$id", project.Id);
        using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            // With no matching project, every lookup property is left as it was.
            return;
        }
        // Reads the Id at column i and the Name at i + 1. A NULL Id means the left join found no
        // row, so the result is null. For example, Row<StatusType>(2) reads columns 2 and 3.
        T? Row<T>(int i) where T : NamedLookup, new() => reader.IsDBNull(i) ? null : new T { Id = reader.GetInt32(i), Name = reader.GetString(i + 1) };
        project.PhaseType = Row<PhaseType>(0);
        project.StatusType = Row<StatusType>(2);
        project.PlansStatusType = Row<PlansStatusType>(4);
        project.ProjectType = Row<ProjectType>(6);
        // State carries a Code as well, so it is read by hand from columns 8 to 10 rather than
        // through Row.
        project.State = reader.IsDBNull(8) ? null : new State { Id = reader.GetInt32(8), Name = reader.GetString(9), Code = reader.GetString(10) };
        project.AddendaCount = reader.GetInt32(11);
    }
}
