using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>The project, or null when there is none with that id.</summary>
    public async Task<Project?> GetProjectByIdAsync(int id)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, ProjectName, ProjectNumber, City, StateId, BidDate FROM Projects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        return new Project
        {
            Id = reader.GetInt32(0),
            ProjectName = reader.GetString(1),
            ProjectNumber = reader.IsDBNull(2) ? null : reader.GetString(2),
            City = reader.IsDBNull(3) ? null : reader.GetString(3),
            StateId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
            BidDate = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
        };
    }
}
