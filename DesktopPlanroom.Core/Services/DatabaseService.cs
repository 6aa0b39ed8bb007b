/*
 * Locates the SQLite database file, opens connections that are all configured the same way, and
 * creates the schema and seed rows once per instance. Every service calls EnsureInitializedAsync
 * before its first query, then OpenConnection for each piece of work. The first call starts
 * InitializeAsync and stores its task, which every later call returns. InitializeAsync creates the
 * data folder and runs the Schema script, whose CREATE statements all use IF NOT EXISTS, so an
 * existing file keeps its tables and rows. It then hands the same connection to SeedDataService.
 */
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>
/// Owns the program's SQLite file: where it lives, the connections to it and its schema.
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// Used only by InitializeAsync, to fill the new or existing file after the schema has run.
    /// </summary>
    private readonly SeedDataService _seedData;
    /// <summary>
    /// Guards the check and the assignment of _initialization, so two concurrent first calls cannot
    /// both start InitializeAsync.
    /// </summary>
    private readonly object _initLock = new();
    /// <summary>
    /// Null until the first EnsureInitializedAsync call. After that it holds the one initialization
    /// task, finished or not.
    /// </summary>
    private Task? _initialization;

    /// <summary>
    /// Uses the folder that Startup.Init creates (ApplicationData/Desktop.Planroom) unless another
    /// folder is given.
    /// </summary>
    public DatabaseService(SeedDataService seedData, string? dataFolder = null)
    {
        _seedData = seedData;
        // DoNotVerify returns the ApplicationData path without checking that it exists or creating
        // it. The folder itself is created by InitializeAsync.
        DataFolder = dataFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Desktop.Planroom");
        // The file name is fixed, so a given data folder holds exactly one database.
        DatabasePath = Path.Combine(DataFolder, "planroom.db");
    }

    /// <summary>
    /// This is the folder given to the constructor, or the default under ApplicationData.
    /// </summary>
    public string DataFolder { get; }

    /// <summary>
    /// DataFolder plus planroom.db. SQLite creates the file on the first Open if it is missing.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>Opens a new connection to the database file.</summary>
    public SqliteConnection OpenConnection()
    {
        // With pooling off, each call opens a new physical connection, and disposing it closes the
        // file handle. The caller owns the returned connection and must dispose it.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
        connection.Open();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Creates the schema and the seed data once; every later call awaits the same work, so the
    /// services that need the database may call it in any order.
    /// </summary>
    public Task EnsureInitializedAsync()
    {
        // A plain lock is enough because only the task is created inside it; the awaiting happens
        // outside, in the callers.
        lock (_initLock)
        {
            // Using ??= inside the lock means the first caller starts the work and every caller,
            // then and later, receives the same task. If initialization throws, the faulted task
            // stays stored, so each later call returns it and awaiting it rethrows.
            return _initialization ??= InitializeAsync();
        }
    }

    private async Task InitializeAsync()
    {
        // SQLite can create the file but not its folder, so the folder must exist before the first
        // open. CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(DataFolder);
        using var connection = OpenConnection();
        using (var command = connection.CreateCommand())
        {
            // The whole Schema runs as one command despite its many statements. IF NOT EXISTS
            // makes each statement a no-op for tables and indexes already present, so existing
            // tables and their rows stay unchanged.
            command.CommandText = Schema;
            await command.ExecuteNonQueryAsync();
        }
        // Seeding runs on the same connection, after the schema, because it writes into the tables
        // just created. Both steps belong to the single stored task.
        await _seedData.SeedAsync(connection);
    }

    /// <summary>The current schema; MigrationService compares an older file against it.</summary>
    public const string Schema = """
        CREATE TABLE IF NOT EXISTS AppSettings (
            Key TEXT PRIMARY KEY,
            Value TEXT
        );
        CREATE TABLE IF NOT EXISTS States (
            Id INTEGER PRIMARY KEY,
            Code TEXT NOT NULL,
            Name TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS Counties (
            Id INTEGER PRIMARY KEY,
            StateId INTEGER NOT NULL REFERENCES States(Id),
            Name TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS PhaseTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS StatusTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS ProjectTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS PlansStatusTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS AddendaTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS BidderTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS ProjectContactTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS DocumentTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS Categories (
            Id INTEGER PRIMARY KEY,
            ParentId INTEGER REFERENCES Categories(Id),
            Code TEXT,
            Name TEXT NOT NULL,
            SortOrder INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS EmailTemplates (
            Id INTEGER PRIMARY KEY,
            Name TEXT NOT NULL,
            Subject TEXT NOT NULL DEFAULT '',
            Body TEXT NOT NULL DEFAULT '',
            SortOrder INTEGER NOT NULL DEFAULT 0,
            IsSystemTemplate INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS Contacts (
            ContactId INTEGER PRIMARY KEY,
            CompanyName TEXT NOT NULL,
            Email TEXT,
            Website TEXT,
            Street TEXT,
            City TEXT,
            StateId INTEGER REFERENCES States(Id),
            ZipCode TEXT,
            Phone1 TEXT,
            CreatedDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
            CountyId INTEGER REFERENCES Counties(Id),
            Phone2 TEXT,
            Phone3 TEXT,
            Phone4 TEXT
        );
        CREATE TABLE IF NOT EXISTS Projects (
            Id INTEGER PRIMARY KEY,
            ProjectName TEXT NOT NULL,
            ProjectNumber TEXT,
            Description TEXT,
            ProjectTypeId INTEGER REFERENCES ProjectTypes(Id),
            PhaseTypeId INTEGER REFERENCES PhaseTypes(Id),
            StatusTypeId INTEGER REFERENCES StatusTypes(Id),
            PlansStatusTypeId INTEGER REFERENCES PlansStatusTypes(Id),
            StateId INTEGER REFERENCES States(Id),
            CountyId INTEGER REFERENCES Counties(Id),
            Address TEXT,
            Address2 TEXT,
            City TEXT,
            ZipCode TEXT,
            BidDate TEXT,
            BidTime TEXT,
            BidLocation TEXT,
            PreBidDate TEXT,
            PreBidTime TEXT,
            PreBidLocation TEXT,
            EstimateLow REAL,
            EstimateHigh REAL,
            EstimateDescription TEXT,
            PlansCount INTEGER,
            SpecsCount INTEGER,
            ProjectUrl TEXT,
            Notes TEXT,
            InternalNotes TEXT,
            IsPublic INTEGER NOT NULL DEFAULT 0,
            IsFeatured INTEGER NOT NULL DEFAULT 0,
            AwardDate TEXT,
            WebProjectId INTEGER,
            CreatedDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
            ModifiedDate TEXT
        );
        CREATE TABLE IF NOT EXISTS ProjectNotes (
            Id INTEGER PRIMARY KEY,
            ProjectId INTEGER NOT NULL REFERENCES Projects(Id) ON DELETE CASCADE,
            Title TEXT,
            Content TEXT NOT NULL DEFAULT '',
            DueDate TEXT,
            IsPinned INTEGER NOT NULL DEFAULT 0,
            IsCompleted INTEGER NOT NULL DEFAULT 0,
            CreatedDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
        );
        CREATE INDEX IF NOT EXISTS IX_ProjectNotes_DueDate ON ProjectNotes(DueDate);
        CREATE TABLE IF NOT EXISTS ChatConversations (
            Id INTEGER PRIMARY KEY,
            Title TEXT NOT NULL,
            ProjectId INTEGER REFERENCES Projects(Id) ON DELETE SET NULL,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS ChatMessages (
            Id INTEGER PRIMARY KEY,
            ConversationId INTEGER NOT NULL REFERENCES ChatConversations(Id) ON DELETE CASCADE,
            Role TEXT NOT NULL,
            Content TEXT NOT NULL,
            ToolCallsJson TEXT,
            CreatedAt TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS ContactPersons (
            Id INTEGER PRIMARY KEY,
            ContactId INTEGER NOT NULL REFERENCES Contacts(ContactId) ON DELETE CASCADE,
            FirstName TEXT,
            LastName TEXT,
            Email TEXT,
            Phone TEXT,
            Position TEXT,
            IsPrimary INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS ContactCategories (
            ContactId INTEGER NOT NULL REFERENCES Contacts(ContactId) ON DELETE CASCADE,
            CategoryId INTEGER NOT NULL REFERENCES Categories(Id) ON DELETE CASCADE,
            PRIMARY KEY (ContactId, CategoryId)
        );
        CREATE TABLE IF NOT EXISTS ContactNotes (
            Id INTEGER PRIMARY KEY,
            ContactId INTEGER NOT NULL REFERENCES Contacts(ContactId) ON DELETE CASCADE,
            NoteText TEXT NOT NULL,
            CreatedDate TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS ProjectContacts (
            Id INTEGER PRIMARY KEY,
            ProjectId INTEGER NOT NULL REFERENCES Projects(Id) ON DELETE CASCADE,
            ContactId INTEGER NOT NULL REFERENCES Contacts(ContactId) ON DELETE CASCADE,
            ProjectContactTypeId INTEGER REFERENCES ProjectContactTypes(Id),
            IsPlansFrom INTEGER NOT NULL DEFAULT 0,
            IsPlanIssuer INTEGER NOT NULL DEFAULT 0,
            Notes TEXT
        );
        CREATE TABLE IF NOT EXISTS ProjectBidders (
            Id INTEGER PRIMARY KEY,
            ProjectId INTEGER NOT NULL REFERENCES Projects(Id) ON DELETE CASCADE,
            ContactId INTEGER NOT NULL REFERENCES Contacts(ContactId) ON DELETE CASCADE,
            BidPackageId INTEGER REFERENCES ProjectBidPackages(Id) ON DELETE SET NULL,
            BidderTypeId INTEGER,
            BidAmount REAL,
            BidderNote TEXT,
            IsPlanHolder INTEGER NOT NULL DEFAULT 0,
            IsConfirmed INTEGER NOT NULL DEFAULT 0,
            IsMBEWMBE INTEGER NOT NULL DEFAULT 0,
            IsAwarded INTEGER NOT NULL DEFAULT 0,
            IsDropped INTEGER NOT NULL DEFAULT 0,
            RequireSubBond INTEGER NOT NULL DEFAULT 0,
            IsResponsive INTEGER NOT NULL DEFAULT 1,
            AlternateBidsJson TEXT,
            BidSubmittedDate TEXT
        );
        CREATE TABLE IF NOT EXISTS ProjectBidPackages (
            Id INTEGER PRIMARY KEY,
            ProjectId INTEGER NOT NULL REFERENCES Projects(Id) ON DELETE CASCADE,
            PackageNumber TEXT,
            Name TEXT NOT NULL,
            Description TEXT,
            CategoryId INTEGER REFERENCES Categories(Id) ON DELETE SET NULL,
            EstimatedValue REAL
        );
        CREATE TABLE IF NOT EXISTS ProjectAddenda (
            Id INTEGER PRIMARY KEY,
            ProjectId INTEGER NOT NULL REFERENCES Projects(Id) ON DELETE CASCADE,
            AddendaTypeId INTEGER,
            AddendaNumber TEXT,
            Title TEXT,
            Description TEXT,
            Remarks TEXT,
            FilePath TEXT,
            FileSize INTEGER,
            CreatedDate TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
        );
        """;
}
