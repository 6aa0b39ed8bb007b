using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>The project with this id, or null when there is none.</summary>
    public async Task<Project?> GetProjectByIdAsync(int id)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, ProjectName, ProjectNumber, Description, StateId, CountyId, Address, City, BidDate, BidTime,
                   BidLocation, PreBidDate, PreBidTime, PreBidLocation, EstimateLow, EstimateHigh
            FROM Projects WHERE Id = $id
            """;
        command.Parameters.AddWithValue("$id", id);
        using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }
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
            StateId = Number(4),
            CountyId = Number(5),
            Address = Text(6),
            City = Text(7),
            BidDate = Date(8),
            BidTime = Text(9),
            BidLocation = Text(10),
            PreBidDate = Date(11),
            PreBidTime = Text(12),
            PreBidLocation = Text(13),
            EstimateLow = Money(14),
            EstimateHigh = Money(15),
        };
    }
}
