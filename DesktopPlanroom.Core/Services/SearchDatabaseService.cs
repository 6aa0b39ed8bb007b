using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>The full-text search index: a second SQLite file, beside the database, with an FTS5 table.</summary>
public class SearchDatabaseService
{
    private readonly object _initLock = new();
    private Task? _initialization;

    public SearchDatabaseService(DatabaseService database)
    {
        SearchDatabasePath = Path.Combine(database.DataFolder, "search.db");
    }

    public string SearchDatabasePath { get; }

    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = SearchDatabasePath, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>Creates the index tables once; later calls await the same work.</summary>
    public Task EnsureInitializedAsync()
    {
        lock (_initLock)
        {
            return _initialization ??= InitializeAsync();
        }
    }

    private async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SearchDatabasePath)!);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // One row per project and per file page; the unindexed columns say where a hit belongs.
        command.CommandText = """
            CREATE VIRTUAL TABLE IF NOT EXISTS SearchIndex USING fts5(
                Title, Content,
                ItemType UNINDEXED, ProjectId UNINDEXED, FilePath UNINDEXED, PageNumber UNINDEXED,
                tokenize = 'porter unicode61');
            CREATE TABLE IF NOT EXISTS IndexedFiles (
                FilePath TEXT PRIMARY KEY,
                ProjectId INTEGER NOT NULL,
                LastWriteTime TEXT NOT NULL
            );
            """;
        await command.ExecuteNonQueryAsync();
    }
}
