namespace DesktopPlanroom.Core.Services;

/// <summary>Program settings, kept as key/value rows in the database.</summary>
public partial class AppSettingsService
{
    private const string ProjectFilesFolderKey = "ProjectFilesFolder";
    private readonly DatabaseService _database;

    public AppSettingsService(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>
    /// The root folder that holds each project's files; until the user picks one it is a folder
    /// in the user's documents.
    /// </summary>
    public async Task<string> GetProjectFilesFolderAsync()
    {
        return await GetValueAsync(ProjectFilesFolderKey)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "Desktop Planroom Projects");
    }

    public Task SetProjectFilesFolderAsync(string path) => SetValueAsync(ProjectFilesFolderKey, path);

    public async Task<string?> GetValueAsync(string key)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM AppSettings WHERE Key = $key";
        command.Parameters.AddWithValue("$key", key);
        return await command.ExecuteScalarAsync() as string;
    }

    /// <summary>Stores a value; null removes the setting.</summary>
    public async Task SetValueAsync(string key, string? value)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = value == null
            ? "DELETE FROM AppSettings WHERE Key = $key"
            : "INSERT INTO AppSettings (Key, Value) VALUES ($key, $value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", (object?)value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }
}
