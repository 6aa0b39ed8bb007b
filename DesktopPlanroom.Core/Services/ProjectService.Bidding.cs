/*
 * Reads and writes a project's bidders, bid packages and addenda, and the bidder and addenda type
 * lookups, in SQLite. Each public method hands its SQL and a parameter callback to one of two
 * private runners. ExecuteBiddingAsync runs inserts, updates and deletes, and ReadBiddingListAsync
 * runs selects, mapping every row through a delegate into a list. Each runner awaits database
 * initialization, opens its own connection and disposes it when done, so calls share no connection
 * or transaction. Insert and update for one kind of row share a parameter builder that binds every
 * field plus $id, with null values sent as DBNull.
 */
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>A project's bidders, bid packages and addenda, and the lookups their tabs offer.</summary>
public partial class ProjectService
{
    /// <summary>
    /// Lookup reads pass null for the parameter callback, which ReadBiddingListAsync skips. Rows
    /// come by SortOrder, then by name ignoring case, so rows with equal SortOrder fall back to
    /// alphabetical order.
    /// </summary>
    public async Task<List<BidderType>> GetBidderTypesAsync() =>
        await ReadBiddingListAsync("SELECT Id, Name FROM BidderTypes ORDER BY SortOrder, Name COLLATE NOCASE", null,
            r => new BidderType { Id = r.GetInt32(0), Name = r.GetString(1) });

    /// <summary>
    /// Same shape as the bidder types lookup, over AddendaTypes; an empty table gives an empty
    /// list.
    /// </summary>
    public async Task<List<AddendaType>> GetAddendaTypesAsync() =>
        await ReadBiddingListAsync("SELECT Id, Name FROM AddendaTypes ORDER BY SortOrder, Name COLLATE NOCASE", null,
            r => new AddendaType { Id = r.GetInt32(0), Name = r.GetString(1) });

    /// <summary>The project's bidders by company, with company, location, type and package names.</summary>
    public async Task<List<ProjectBidder>> GetProjectBiddersAsync(int projectId) =>
        await ReadBiddingListAsync("""
            SELECT b.Id, b.ProjectId, b.ContactId, b.BidPackageId, b.BidderTypeId, b.BidAmount, b.BidderNote,
                   b.IsPlanHolder, b.IsConfirmed, b.IsMBEWMBE, b.IsAwarded, b.IsDropped, b.RequireSubBond, b.IsResponsive,
                   b.AlternateBidsJson, b.BidSubmittedDate, c.CompanyName, t.Name, p.Name, c.City, s.Code,
                   (SELECT TRIM(COALESCE(FirstName, '') || ' ' || COALESCE(LastName, '')) FROM ContactPersons WHERE ContactId = c.ContactId ORDER BY IsPrimary DESC, Id LIMIT 1),
                   c.Email, c.Phone1
            FROM ProjectBidders b
            JOIN Contacts c ON c.ContactId = b.ContactId
            LEFT JOIN BidderTypes t ON t.Id = b.BidderTypeId
            LEFT JOIN ProjectBidPackages p ON p.Id = b.BidPackageId
            LEFT JOIN States s ON s.Id = c.StateId
            WHERE b.ProjectId = $projectId
            ORDER BY c.CompanyName COLLATE NOCASE, b.Id
            """, c => c.Parameters.AddWithValue("$projectId", projectId),
            r => new ProjectBidder
            {
                Id = r.GetInt32(0),
                ProjectId = r.GetInt32(1),
                ContactId = r.GetInt32(2),
                BidPackageId = r.IsDBNull(3) ? null : r.GetInt32(3),
                BidderTypeId = r.IsDBNull(4) ? null : r.GetInt32(4),
                BidAmount = r.IsDBNull(5) ? null : r.GetDecimal(5),
                BidderNote = r.IsDBNull(6) ? null : r.GetString(6),
                IsPlanHolder = r.GetBoolean(7),
                IsConfirmed = r.GetBoolean(8),
                IsMBEWMBE = r.GetBoolean(9),
                IsAwarded = r.GetBoolean(10),
                IsDropped = r.GetBoolean(11),
                RequireSubBond = r.GetBoolean(12),
                IsResponsive = r.GetBoolean(13),
                AlternateBidsJson = r.IsDBNull(14) ? null : r.GetString(14),
                BidSubmittedDate = r.IsDBNull(15) ? null : r.GetDateTime(15),
                CompanyName = r.GetString(16),
                BidderTypeName = r.IsDBNull(17) ? null : r.GetString(17),
                BidPackageName = r.IsDBNull(18) ? null : r.GetString(18),
                LocationDisplay = string.Join(", ", new[] { r.IsDBNull(19) ? null : r.GetString(19), r.IsDBNull(20) ? null : r.GetString(20) }
                    .Where(part => !string.IsNullOrWhiteSpace(part))),
                ContactPersonName = r.IsDBNull(21) || r.GetString(21).Length == 0 ? null : r.GetString(21),
                Email = r.IsDBNull(22) ? null : r.GetString(22),
                Phone = r.IsDBNull(23) ? null : r.GetString(23),
            });

    /// <summary>
    /// The shared builder also binds $id, which this statement never names. The database assigns
    /// the new row's Id, and it is not read back into the bidder object here, so the caller reloads
    /// the list to see it.
    /// </summary>
    public async Task CreateProjectBidderAsync(ProjectBidder bidder) =>
        await ExecuteBiddingAsync("""
            INSERT INTO ProjectBidders (ProjectId, ContactId, BidPackageId, BidderTypeId, BidAmount, BidderNote, IsPlanHolder,
                IsConfirmed, IsMBEWMBE, IsAwarded, IsDropped, RequireSubBond, IsResponsive, AlternateBidsJson, BidSubmittedDate)
            VALUES ($projectId, $contactId, $bidPackageId, $bidderTypeId, $bidAmount, $bidderNote, $isPlanHolder,
                $isConfirmed, $isMBEWMBE, $isAwarded, $isDropped, $requireSubBond, $isResponsive, $alternateBidsJson, $bidSubmittedDate)
            """, c => AddBidderParameters(c, bidder));

    /// <summary>Writes every field of the bidder, its contact included.</summary>
    public async Task UpdateProjectBidderAsync(ProjectBidder bidder) =>
        await ExecuteBiddingAsync("""
            UPDATE ProjectBidders SET ContactId = $contactId, BidPackageId = $bidPackageId, BidderTypeId = $bidderTypeId,
                BidAmount = $bidAmount, BidderNote = $bidderNote, IsPlanHolder = $isPlanHolder, IsConfirmed = $isConfirmed,
                IsMBEWMBE = $isMBEWMBE, IsAwarded = $isAwarded, IsDropped = $isDropped, RequireSubBond = $requireSubBond,
                IsResponsive = $isResponsive, AlternateBidsJson = $alternateBidsJson, BidSubmittedDate = $bidSubmittedDate
            WHERE Id = $id
            """, c => AddBidderParameters(c, bidder));

    /// <summary>
    /// Removes the bidder row by Id alone. An Id that matches nothing leaves the table as it was
    /// and raises no error, because the affected row count is discarded.
    /// </summary>
    public async Task DeleteProjectBidderAsync(int id) =>
        await ExecuteBiddingAsync("DELETE FROM ProjectBidders WHERE Id = $id", c => c.Parameters.AddWithValue("$id", id));

    /// <summary>The project's bid packages by number and name, with their category names.</summary>
    public async Task<List<ProjectBidPackage>> GetProjectBidPackagesAsync(int projectId) =>
        await ReadBiddingListAsync("""
            SELECT p.Id, p.ProjectId, p.PackageNumber, p.Name, p.Description, p.CategoryId, p.EstimatedValue, c.Name
            FROM ProjectBidPackages p LEFT JOIN Categories c ON c.Id = p.CategoryId
            WHERE p.ProjectId = $projectId
            ORDER BY p.PackageNumber COLLATE NOCASE, p.Name COLLATE NOCASE
            """, c => c.Parameters.AddWithValue("$projectId", projectId),
            r => new ProjectBidPackage
            {
                Id = r.GetInt32(0),
                ProjectId = r.GetInt32(1),
                PackageNumber = r.IsDBNull(2) ? null : r.GetString(2),
                Name = r.GetString(3),
                Description = r.IsDBNull(4) ? null : r.GetString(4),
                CategoryId = r.IsDBNull(5) ? null : r.GetInt32(5),
                EstimatedValue = r.IsDBNull(6) ? null : r.GetDecimal(6),
                CategoryName = r.IsDBNull(7) ? null : r.GetString(7),
            });

    /// <summary>
    /// Package number, description, category and estimated value may be null and are stored as SQL
    /// NULL. GetProjectBidPackagesAsync reads Name back without a null check, so Name is expected
    /// to be set.
    /// </summary>
    public async Task CreateProjectBidPackageAsync(ProjectBidPackage package) =>
        await ExecuteBiddingAsync("""
            INSERT INTO ProjectBidPackages (ProjectId, PackageNumber, Name, Description, CategoryId, EstimatedValue)
            VALUES ($projectId, $packageNumber, $name, $description, $categoryId, $estimatedValue)
            """, c => AddBidPackageParameters(c, package));

    /// <summary>
    /// ProjectId is bound but is not in the SET list, so an update matched by $id never moves a
    /// package to another project.
    /// </summary>
    public async Task UpdateProjectBidPackageAsync(ProjectBidPackage package) =>
        await ExecuteBiddingAsync("""
            UPDATE ProjectBidPackages SET PackageNumber = $packageNumber, Name = $name, Description = $description,
                CategoryId = $categoryId, EstimatedValue = $estimatedValue
            WHERE Id = $id
            """, c => AddBidPackageParameters(c, package));

    /// <summary>Its bidders stay on the project, under General.</summary>
    public async Task DeleteProjectBidPackageAsync(int id) =>
        await ExecuteBiddingAsync("DELETE FROM ProjectBidPackages WHERE Id = $id", c => c.Parameters.AddWithValue("$id", id));

    /// <summary>The project's addenda in the order they were added, with their type names.</summary>
    public async Task<List<ProjectAddendum>> GetProjectAddendaAsync(int projectId) =>
        await ReadBiddingListAsync("""
            SELECT a.Id, a.ProjectId, a.AddendaTypeId, a.AddendaNumber, a.Title, a.Description, a.Remarks,
                   a.FilePath, a.FileSize, a.CreatedDate, t.Name
            FROM ProjectAddenda a LEFT JOIN AddendaTypes t ON t.Id = a.AddendaTypeId
            WHERE a.ProjectId = $projectId
            ORDER BY a.CreatedDate, a.Id
            """, c => c.Parameters.AddWithValue("$projectId", projectId),
            r => new ProjectAddendum
            {
                Id = r.GetInt32(0),
                ProjectId = r.GetInt32(1),
                AddendaTypeId = r.IsDBNull(2) ? null : r.GetInt32(2),
                AddendaNumber = r.IsDBNull(3) ? null : r.GetString(3),
                Title = r.IsDBNull(4) ? null : r.GetString(4),
                Description = r.IsDBNull(5) ? null : r.GetString(5),
                Remarks = r.IsDBNull(6) ? null : r.GetString(6),
                FilePath = r.IsDBNull(7) ? null : r.GetString(7),
                FileSize = r.IsDBNull(8) ? null : r.GetInt64(8),
                CreatedDate = r.GetDateTime(9),
                AddendaTypeName = r.IsDBNull(10) ? null : r.GetString(10),
            });

    /// <summary>The database sets the date added.</summary>
    public async Task CreateProjectAddendumAsync(ProjectAddendum addendum) =>
        await ExecuteBiddingAsync("""
            INSERT INTO ProjectAddenda (ProjectId, AddendaTypeId, AddendaNumber, Title, Description, Remarks, FilePath, FileSize)
            VALUES ($projectId, $addendaTypeId, $addendaNumber, $title, $description, $remarks, $filePath, $fileSize)
            """, c => AddAddendumParameters(c, addendum));

    public async Task UpdateProjectAddendumAsync(ProjectAddendum addendum) =>
        await ExecuteBiddingAsync("""
            UPDATE ProjectAddenda SET AddendaTypeId = $addendaTypeId, AddendaNumber = $addendaNumber, Title = $title,
                Description = $description, Remarks = $remarks, FilePath = $filePath, FileSize = $fileSize
            WHERE Id = $id
            """, c => AddAddendumParameters(c, addendum));

    /// <summary>
    /// Unlike the other deletes, the row must match both Id and ProjectId, so an Id belonging to
    /// another project deletes nothing. Only the database row is removed here; the file named by
    /// FilePath is left as it is.
    /// </summary>
    public async Task DeleteProjectAddendumAsync(int id, int projectId) =>
        await ExecuteBiddingAsync("DELETE FROM ProjectAddenda WHERE Id = $id AND ProjectId = $projectId", c =>
        {
            c.Parameters.AddWithValue("$id", id);
            c.Parameters.AddWithValue("$projectId", projectId);
        });

    /// <summary>
    /// Binds every bidder field plus $id, so the same builder serves both insert and update, and
    /// each statement uses the names it contains.
    /// </summary>
    private static void AddBidderParameters(SqliteCommand command, ProjectBidder bidder)
    {
        // Each value is boxed to object?, so nullable fields such as BidPackageId or BidAmount
        // with no value arrive as null and are turned into DBNull by AddBiddingValues. Booleans
        // are bound as their .NET values.
        AddBiddingValues(command, ("$id", bidder.Id), ("$projectId", bidder.ProjectId), ("$contactId", bidder.ContactId),
            ("$bidPackageId", bidder.BidPackageId), ("$bidderTypeId", bidder.BidderTypeId), ("$bidAmount", bidder.BidAmount),
            ("$bidderNote", bidder.BidderNote), ("$isPlanHolder", bidder.IsPlanHolder), ("$isConfirmed", bidder.IsConfirmed),
            ("$isMBEWMBE", bidder.IsMBEWMBE), ("$isAwarded", bidder.IsAwarded), ("$isDropped", bidder.IsDropped),
            ("$requireSubBond", bidder.RequireSubBond), ("$isResponsive", bidder.IsResponsive),
            ("$alternateBidsJson", bidder.AlternateBidsJson), ("$bidSubmittedDate", bidder.BidSubmittedDate));
    }

    /// <summary>
    /// Same pattern for packages: Id, ProjectId and the five editable columns.
    /// </summary>
    private static void AddBidPackageParameters(SqliteCommand command, ProjectBidPackage package)
    {
        AddBiddingValues(command, ("$id", package.Id), ("$projectId", package.ProjectId), ("$packageNumber", package.PackageNumber),
            ("$name", package.Name), ("$description", package.Description), ("$categoryId", package.CategoryId),
            ("$estimatedValue", package.EstimatedValue));
    }

    /// <summary>
    /// FileSize is a long and FilePath a string, and both are bound as NULL when unset. CreatedDate
    /// is left out because the insert lets the database set it.
    /// </summary>
    private static void AddAddendumParameters(SqliteCommand command, ProjectAddendum addendum)
    {
        AddBiddingValues(command, ("$id", addendum.Id), ("$projectId", addendum.ProjectId), ("$addendaTypeId", addendum.AddendaTypeId),
            ("$addendaNumber", addendum.AddendaNumber), ("$title", addendum.Title), ("$description", addendum.Description),
            ("$remarks", addendum.Remarks), ("$filePath", addendum.FilePath), ("$fileSize", addendum.FileSize));
    }

    /// <summary>
    /// This is the one place where a null value becomes DBNull.Value. Every column left unset in a
    /// model is therefore written as SQL NULL rather than bound as a CLR null.
    /// </summary>
    private static void AddBiddingValues(SqliteCommand command, params (string Name, object? Value)[] values)
    {
        foreach (var (name, value) in values)
        {
            // For example, ("$bidderNote", null) binds DBNull.Value, while ("$isAwarded", true)
            // binds true unchanged.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Runs one statement that returns no rows. Initialization is awaited before the connection
    /// opens, so the statement runs against a prepared database. The connection and command are
    /// disposed when the method ends, and no transaction spans calls.
    /// </summary>
    private async Task ExecuteBiddingAsync(string sql, Action<SqliteCommand> addParameters)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        addParameters(command);
        // The affected-row count is dropped, so an update or delete that matches no row completes
        // the same way as one that does.
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs one query and maps each row with read, keeping the query's ORDER BY. A query with no
    /// rows gives an empty list, never null.
    /// </summary>
    private async Task<List<T>> ReadBiddingListAsync<T>(string sql, Action<SqliteCommand>? addParameters, Func<SqliteDataReader, T> read)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Null for the lookup queries, which take no parameters.
        addParameters?.Invoke(command);
        var items = new List<T>();
        // Using declarations dispose in reverse order, so the reader closes before its command and
        // connection.
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // read sees the reader positioned on the current row and should only read columns from
            // it; ReadAsync in the loop is what advances.
            items.Add(read(reader));
        }
        return items;
    }
}
