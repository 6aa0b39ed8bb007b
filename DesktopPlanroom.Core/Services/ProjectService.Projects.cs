/*
 * Loads, inserts and updates rows of Projects. ProjectColumns is the single column list from which
 * the SELECT, INSERT and UPDATE texts are built. AddProjectParameters binds one $-named parameter
 * per column from a values array, and that array must stay in the same order as ProjectColumns.
 * GetProjectByIdAsync reads the columns by name and then calls FillProjectLookupsAsync to attach
 * the lookup objects and the addenda count. Create and update queue the project for the search
 * index when an indexing service is set.
 */
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>The Projects columns a Project carries, other than Id and CreatedDate.</summary>
    private static readonly string[] ProjectColumns =
    [
        "ProjectName", "ProjectNumber", "Description", "ProjectTypeId", "PhaseTypeId", "StatusTypeId", "PlansStatusTypeId",
        "StateId", "CountyId", "Address", "Address2", "City", "ZipCode", "BidDate", "BidTime", "BidLocation",
        "PreBidDate", "PreBidTime", "PreBidLocation", "EstimateLow", "EstimateHigh", "EstimateDescription",
        "PlansCount", "SpecsCount", "ProjectUrl", "Notes", "InternalNotes", "IsPublic", "IsFeatured", "AwardDate", "WebProjectId",
    ];

    public async Task<Project?> GetProjectByIdAsync(int id)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Id and CreatedDate are put first, so they sit at ordinals 0 and 1, and ProjectName (the
        // first entry of ProjectColumns) sits at 2.
        command.CommandText = $"SELECT Id, CreatedDate, {string.Join(", ", ProjectColumns)} FROM Projects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            // A missing project gives null rather than throwing.
            return null;
        }
        // The "as string" cast turns DBNull into null.
        string? Text(string column) => reader[column] as string;
        // Convert is needed because SQLite integers come back as long.
        int? Int(string column) => reader[column] is DBNull ? null : Convert.ToInt32(reader[column]);
        DateTime? Date(string column) => reader.IsDBNull(reader.GetOrdinal(column)) ? null : reader.GetDateTime(reader.GetOrdinal(column));
        decimal? Money(string column) => reader.IsDBNull(reader.GetOrdinal(column)) ? null : reader.GetDecimal(reader.GetOrdinal(column));
        // IsPublic and IsFeatured are true only when the stored value is 1. NULL gives a null int,
        // and null == 1 is false.
        var project = new Project
        {
            Id = reader.GetInt32(0),
            CreatedDate = reader.GetDateTime(1),
            ProjectName = reader.GetString(2),
            ProjectNumber = Text("ProjectNumber"),
            Description = Text("Description"),
            ProjectTypeId = Int("ProjectTypeId"),
            PhaseTypeId = Int("PhaseTypeId"),
            StatusTypeId = Int("StatusTypeId"),
            PlansStatusTypeId = Int("PlansStatusTypeId"),
            StateId = Int("StateId"),
            CountyId = Int("CountyId"),
            Address = Text("Address"),
            Address2 = Text("Address2"),
            City = Text("City"),
            ZipCode = Text("ZipCode"),
            BidDate = Date("BidDate"),
            BidTime = Text("BidTime"),
            BidLocation = Text("BidLocation"),
            PreBidDate = Date("PreBidDate"),
            PreBidTime = Text("PreBidTime"),
            PreBidLocation = Text("PreBidLocation"),
            EstimateLow = Money("EstimateLow"),
            EstimateHigh = Money("EstimateHigh"),
            EstimateDescription = Text("EstimateDescription"),
            PlansCount = Int("PlansCount"),
            SpecsCount = Int("SpecsCount"),
            ProjectUrl = Text("ProjectUrl"),
            Notes = Text("Notes"),
            InternalNotes = Text("InternalNotes"),
            IsPublic = Int("IsPublic") == 1,
            IsFeatured = Int("IsFeatured") == 1,
            AwardDate = Date("AwardDate"),
            WebProjectId = Int("WebProjectId"),
        };
        // A second query fills PhaseType, StatusType, PlansStatusType, ProjectType, State and
        // AddendaCount.
        await FillProjectLookupsAsync(project);
        return project;
    }

    /// <summary>Inserts the project (its CreatedDate is now; a blank number is generated) and returns the new Id.</summary>
    public async Task<int> CreateProjectAsync(Project project)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            INSERT INTO Projects ({string.Join(", ", ProjectColumns)})
            VALUES ({string.Join(", ", ProjectColumns.Select(c => "$" + c))});
            SELECT last_insert_rowid();
            """;
        AddProjectParameters(command, project);
        // last_insert_rowid() runs in the same command on the same connection, so it gives this
        // insert's id.
        project.Id = Convert.ToInt32(await command.ExecuteScalarAsync());
        // The generated number needs the new id, so it can only be written after the insert. For
        // example, id 7 gives the current year, a dash and "0007"; ids past 9999 keep all their
        // digits.
        if (string.IsNullOrWhiteSpace(project.ProjectNumber))
        {
            // The Project tab promises a number when it is left blank: the year and the new id.
            project.ProjectNumber = $"{DateTime.Now:yyyy}-{project.Id:D4}";
            // Runs on the same connection, after the insert's command has finished.
            using var number = connection.CreateCommand();
            number.CommandText = "UPDATE Projects SET ProjectNumber = $number WHERE Id = $id";
            number.Parameters.AddWithValue("$number", project.ProjectNumber);
            number.Parameters.AddWithValue("$id", project.Id);
            await number.ExecuteNonQueryAsync();
        }
        // Queued after both writes, so the index sees the generated number.
        _searchIndexing?.QueueProject(project.Id);
        return project.Id;
    }

    /// <summary>Saves every column of an existing project and queues it for the search index.</summary>
    public async Task UpdateProjectAsync(Project project)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Every column in ProjectColumns is overwritten, nulls included, so the project passed in
        // must be fully loaded: a field left null clears the stored value. ModifiedDate is set
        // only here, never on insert.
        command.CommandText = $"""
            UPDATE Projects SET {string.Join(", ", ProjectColumns.Select(c => $"{c} = ${c}"))}, ModifiedDate = $modified
            WHERE Id = $id
            """;
        // $modified and $id are added after the column parameters. They are not in ProjectColumns.
        AddProjectParameters(command, project);
        command.Parameters.AddWithValue("$modified", DateTime.Now);
        command.Parameters.AddWithValue("$id", project.Id);
        await command.ExecuteNonQueryAsync();
        _searchIndexing?.QueueProject(project.Id);
    }

    private static void AddProjectParameters(SqliteCommand command, Project project)
    {
        // Must list the same properties in the same order as ProjectColumns. A value out of place
        // is saved into the wrong column, and a shorter array throws in the loop below.
        object?[] values =
        [
            project.ProjectName, project.ProjectNumber, project.Description, project.ProjectTypeId, project.PhaseTypeId,
            project.StatusTypeId, project.PlansStatusTypeId, project.StateId, project.CountyId, project.Address, project.Address2,
            project.City, project.ZipCode, project.BidDate, project.BidTime, project.BidLocation, project.PreBidDate,
            project.PreBidTime, project.PreBidLocation, project.EstimateLow, project.EstimateHigh, project.EstimateDescription,
            project.PlansCount, project.SpecsCount, project.ProjectUrl, project.Notes, project.InternalNotes, project.IsPublic,
            project.IsFeatured, project.AwardDate, project.WebProjectId,
        ];
        for (int i = 0; i < ProjectColumns.Length; i++)
        {
            // Nulls become DBNull.Value. Bools are bound as integers 1 and 0, which is what the
            // IsPublic and IsFeatured reads compare against.
            command.Parameters.AddWithValue("$" + ProjectColumns[i], values[i] ?? DBNull.Value);
        }
    }
}
