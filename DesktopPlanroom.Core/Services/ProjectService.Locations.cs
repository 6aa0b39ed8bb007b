using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    public async Task<List<County>> GetCountiesByStateAsync(int stateId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, StateId, Name FROM Counties WHERE StateId = $stateId ORDER BY Name";
        command.Parameters.AddWithValue("$stateId", stateId);
        var counties = new List<County>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            counties.Add(new County { Id = reader.GetInt32(0), StateId = reader.GetInt32(1), Name = reader.GetString(2) });
        }
        return counties;
    }
}
