using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>The Projects columns in the order <see cref="ReadProject"/> reads them.</summary>
    private const string ProjectColumns = """
        Id, ProjectName, ProjectNumber, Description, ProjectTypeId, PhaseTypeId, StatusTypeId, PlansStatusTypeId,
        StateId, CountyId, Address, Address2, City, ZipCode, BidDate, BidTime, BidLocation, PreBidDate, PreBidTime,
        PreBidLocation, EstimateLow, EstimateHigh, EstimateDescription, PlansCount, SpecsCount, ProjectUrl, Notes,
        InternalNotes, IsPublic, IsFeatured, AwardDate, WebProjectId, CreatedDate
        """;

    /// <summary>The project with this id, or null when there is none.</summary>
    public async Task<Project?> GetProjectByIdAsync(int id)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {ProjectColumns} FROM Projects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? ReadProject(reader) : null;
    }

    /// <summary>Saves every column of an existing project and queues it for the search index.</summary>
    public async Task UpdateProjectAsync(Project project)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Projects SET ProjectName = $ProjectName, ProjectNumber = $ProjectNumber, Description = $Description,
                ProjectTypeId = $ProjectTypeId, PhaseTypeId = $PhaseTypeId, StatusTypeId = $StatusTypeId,
                PlansStatusTypeId = $PlansStatusTypeId, StateId = $StateId, CountyId = $CountyId, Address = $Address,
                Address2 = $Address2, City = $City, ZipCode = $ZipCode, BidDate = $BidDate, BidTime = $BidTime,
                BidLocation = $BidLocation, PreBidDate = $PreBidDate, PreBidTime = $PreBidTime,
                PreBidLocation = $PreBidLocation, EstimateLow = $EstimateLow, EstimateHigh = $EstimateHigh,
                EstimateDescription = $EstimateDescription, PlansCount = $PlansCount, SpecsCount = $SpecsCount,
                ProjectUrl = $ProjectUrl, Notes = $Notes, InternalNotes = $InternalNotes, IsPublic = $IsPublic,
                IsFeatured = $IsFeatured, AwardDate = $AwardDate, WebProjectId = $WebProjectId, ModifiedDate = $ModifiedDate
            WHERE Id = $Id
            """;
        object?[] values =
        [
            project.Id, project.ProjectName, project.ProjectNumber, project.Description, project.ProjectTypeId,
            project.PhaseTypeId, project.StatusTypeId, project.PlansStatusTypeId, project.StateId, project.CountyId,
            project.Address, project.Address2, project.City, project.ZipCode, project.BidDate, project.BidTime,
            project.BidLocation, project.PreBidDate, project.PreBidTime, project.PreBidLocation, project.EstimateLow,
            project.EstimateHigh, project.EstimateDescription, project.PlansCount, project.SpecsCount, project.ProjectUrl,
            project.Notes, project.InternalNotes, project.IsPublic, project.IsFeatured, project.AwardDate,
            project.WebProjectId, DateTime.Now,
        ];
        string[] names = ProjectColumns.Replace("CreatedDate", "ModifiedDate").Split(',', StringSplitOptions.TrimEntries);
        for (int i = 0; i < names.Length; i++)
        {
            command.Parameters.AddWithValue("$" + names[i], values[i] ?? DBNull.Value);
        }
        await command.ExecuteNonQueryAsync();
        _searchIndexing?.QueueProject(project.Id);
    }

    private static Project ReadProject(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        int? Number(int i) => reader.IsDBNull(i) ? null : reader.GetInt32(i);
        DateTime? Date(int i) => reader.IsDBNull(i) ? null : reader.GetDateTime(i);
        decimal? Money(int i) => reader.IsDBNull(i) ? null : reader.GetDecimal(i);
        return new Project
        {
            Id = reader.GetInt32(0),
            ProjectName = reader.GetString(1),
            ProjectNumber = Text(2),
            Description = Text(3),
            ProjectTypeId = Number(4),
            PhaseTypeId = Number(5),
            StatusTypeId = Number(6),
            PlansStatusTypeId = Number(7),
            StateId = Number(8),
            CountyId = Number(9),
            Address = Text(10),
            Address2 = Text(11),
            City = Text(12),
            ZipCode = Text(13),
            BidDate = Date(14),
            BidTime = Text(15),
            BidLocation = Text(16),
            PreBidDate = Date(17),
            PreBidTime = Text(18),
            PreBidLocation = Text(19),
            EstimateLow = Money(20),
            EstimateHigh = Money(21),
            EstimateDescription = Text(22),
            PlansCount = Number(23),
            SpecsCount = Number(24),
            ProjectUrl = Text(25),
            Notes = Text(26),
            InternalNotes = Text(27),
            IsPublic = reader.GetBoolean(28),
            IsFeatured = reader.GetBoolean(29),
            AwardDate = Date(30),
            WebProjectId = Number(31),
            CreatedDate = reader.GetDateTime(32),
        };
    }
}
