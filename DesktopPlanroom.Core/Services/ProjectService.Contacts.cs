using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>The roles a contact may have on a project, in their sort order.</summary>
    public async Task<List<ProjectContactType>> GetProjectContactTypesAsync()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Name FROM ProjectContactTypes ORDER BY SortOrder, Name";
        using var reader = await command.ExecuteReaderAsync();
        var types = new List<ProjectContactType>();
        while (await reader.ReadAsync())
        {
            types.Add(new ProjectContactType { Id = reader.GetInt32(0), Name = reader.GetString(1) });
        }
        return types;
    }

    /// <summary>The states, as ContactService.GetStatesAsync lists them.</summary>
    public async Task<List<State>> GetStatesAsync()
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        return await ContactService.ReadStatesAsync(connection);
    }
}
