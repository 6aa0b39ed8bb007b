using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DesktopPlanroom.Core.Services;

/// <summary>
/// Brings a database file made by an older version up to the current schema: tables it lacks are
/// created by the schema script, and columns it lacks are added.
/// </summary>
public class MigrationService
{
    private readonly DatabaseService _database;
    private readonly ILogger<MigrationService> _logger;

    public MigrationService(DatabaseService database, ILogger<MigrationService> logger)
    {
        _database = database;
        _logger = logger;
    }

    public async Task RunMigrationsAsync()
    {
        // Startup runs migrations before Program creates the database, so this makes sure the
        // file and its tables exist first.
        await _database.EnsureInitializedAsync();

        using var current = new SqliteConnection("Data Source=:memory:");
        current.Open();
        using (var create = current.CreateCommand())
        {
            create.CommandText = DatabaseService.Schema;
            create.ExecuteNonQuery();
        }

        using var connection = _database.OpenConnection();
        foreach (var table in ReadTables(current))
        {
            var existing = ReadColumns(connection, table).Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var column in ReadColumns(current, table).Where(c => !existing.Contains(c.Name)))
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column.Name} {column.Type}";
                if (column.Default != null)
                {
                    // An added column's default must be a constant, so an expression such as the
                    // creation time is evaluated once for the rows already there.
                    using var evaluate = connection.CreateCommand();
                    evaluate.CommandText = $"SELECT quote({column.Default})";
                    alter.CommandText += (column.NotNull ? " NOT NULL" : "") + $" DEFAULT {await evaluate.ExecuteScalarAsync()}";
                }
                await alter.ExecuteNonQueryAsync();
                _logger.LogInformation("Added column {Table}.{Column}", table, column.Name);
            }
        }
    }

    private static List<string> ReadTables(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
        using var reader = command.ExecuteReader();
        var tables = new List<string>();
        while (reader.Read())
        {
            tables.Add(reader.GetString(0));
        }
        return tables;
    }

    private static List<(string Name, string Type, bool NotNull, string? Default)> ReadColumns(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({table})";
        using var reader = command.ExecuteReader();
        var columns = new List<(string, string, bool, string?)>();
        while (reader.Read())
        {
            columns.Add((reader.GetString(1), reader.GetString(2), reader.GetInt32(3) == 1, reader.IsDBNull(4) ? null : reader.GetString(4)));
        }
        return columns;
    }
}
