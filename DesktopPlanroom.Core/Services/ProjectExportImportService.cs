/*
 * Exports a project to a zip package and imports such a package as a new project. Export reads the
 * project and its child rows, turns every lookup id and category into a name, and collects the
 * contacts the rows refer to. It then writes the manifest, the data and the selected files on a
 * worker thread. Import reads the package first, then maps names back to this database's ids and
 * creates the project. Next it creates or reuses contacts according to the user's decisions,
 * inserts the child rows in one transaction and extracts the files, undoing the project and new
 * contacts if the row step fails. ValidatePackageAsync reads a package without writing, only to
 * propose contact matches.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>
/// Writes and reads .dpr project packages. A package is a zip file holding manifest.json (a
/// ProjectExportManifest), project.json (a ProjectPackageData: the project, its notes, bid
/// packages, bidders, addenda and project contacts, the names of its lookup rows and the contacts
/// its rows refer to) and the chosen files of the project's folder under files/, by their path in
/// that folder.
/// </summary>
public partial class ProjectExportImportService : IProjectExportImportService
{
    /// <summary>
    /// ReadPackage refuses a manifest with a higher version, while packages of this version or
    /// lower are read.
    /// </summary>
    private const int FormatVersion = 1;
    private const string ManifestEntry = "manifest.json";
    private const string DataEntry = "project.json";
    /// <summary>
    /// Entries under this prefix are the project's files; ExtractFiles strips it back off to get
    /// the path inside the project folder.
    /// </summary>
    private const string FilesPrefix = "files/";
    /// <summary>
    /// Shared by WriteEntry and ReadEntry, so a package is read with the same settings it was
    /// written with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// NormalizeName drops these whole words, so "The Acme Co." and "Acme" both become "acme".
    /// </summary>
    private static readonly HashSet<string> CompanyWords = ["inc", "llc", "co", "corp", "corporation", "company", "ltd", "the"];

    /// <summary>
    /// The project's lookup ids with the table and column that name them. States come before
    /// Counties, whose names are looked up within the project's state.
    /// </summary>
    private static readonly (string Table, string NameColumn, Func<Project, int?> Get, Action<Project, int?> Set)[] LookupColumns =
    [
        ("ProjectTypes", "Name", p => p.ProjectTypeId, (p, id) => p.ProjectTypeId = id),
        ("PhaseTypes", "Name", p => p.PhaseTypeId, (p, id) => p.PhaseTypeId = id),
        ("StatusTypes", "Name", p => p.StatusTypeId, (p, id) => p.StatusTypeId = id),
        ("PlansStatusTypes", "Name", p => p.PlansStatusTypeId, (p, id) => p.PlansStatusTypeId = id),
        ("States", "Code", p => p.StateId, (p, id) => p.StateId = id),
        ("Counties", "Name", p => p.CountyId, (p, id) => p.CountyId = id),
    ];

    private readonly DatabaseService _database;
    private readonly ProjectService _projects;
    private readonly ContactService _contacts;
    private readonly ProjectFilesService _projectFiles;
    private readonly SearchIndexingService _searchIndexing;

    public ProjectExportImportService(DatabaseService database, ProjectService projects, ContactService contacts, ProjectFilesService projectFiles, SearchIndexingService searchIndexing)
    {
        _database = database;
        _projects = projects;
        _contacts = contacts;
        _projectFiles = projectFiles;
        _searchIndexing = searchIndexing;
    }

    public Task<ProjectFilesSummary> GetProjectFolderStructureAsync(int projectId) => _projectFiles.GetProjectFilesSummaryAsync(projectId);

    public async Task<ExportSizeEstimate> GetExportSizeEstimateAsync(int projectId, IEnumerable<string> selectedFolders, bool includeRootFiles)
    {
        // Uses the same SelectFiles as the export, so the count and byte total describe the files
        // an export with these choices would add; the size is that of the files on disk, not of
        // the compressed package.
        var files = SelectFiles(await _projectFiles.GetProjectFolderPathAsync(projectId), selectedFolders, includeRootFiles);
        return new ExportSizeEstimate { TotalFileCount = files.Count, TotalSize = files.Sum(f => f.Length) };
    }

    public async Task<string> ExportProjectAsync(ExportOptions options, IProgress<ExportImportProgress> progress)
    {
        // Progress runs 5 while reading, 10 to 95 while adding files, then 95 and 100.
        Report(progress, "Reading project data...", 5);
        // A missing project throws here, before any output file is created.
        var project = await _projects.GetProjectByIdAsync(options.ProjectId)
            ?? throw new InvalidOperationException($"Project {options.ProjectId} was not found.");
        // Bidders and project contacts are read first because their ContactIds decide which
        // contacts the package carries.
        var bidders = await _projects.GetProjectBiddersAsync(project.Id);
        var projectContacts = await ReadProjectContactsAsync(project.Id);
        var data = new ProjectPackageData
        {
            Project = project,
            Lookups = await ReadLookupNamesAsync(project),
            // In the order they were written, so the imported notes keep it.
            Notes = (await _projects.GetProjectNotesAsync(project.Id)).OrderBy(n => n.Id).ToList(),
            BidPackages = await _projects.GetProjectBidPackagesAsync(project.Id),
            Bidders = bidders,
            Addenda = await _projects.GetProjectAddendaAsync(project.Id),
            ProjectContacts = projectContacts,
            Contacts = await ReadContactsAsync(bidders.Select(b => b.ContactId).ToHashSet(), projectContacts.Select(c => c.ContactId).ToHashSet()),
        };
        var folder = await _projectFiles.GetProjectFolderPathAsync(project.Id);
        // With MetadataOnly the list is empty, so the manifest's FileCount is 0 and only the two
        // JSON entries are written.
        List<FileInfo> files = options.MetadataOnly ? [] : SelectFiles(folder, options.IncludedFolders, options.IncludeRootFiles);
        var manifest = new ProjectExportManifest
        {
            FormatVersion = FormatVersion,
            ProjectName = project.ProjectName,
            ProjectNumber = project.ProjectNumber,
            ExportDate = DateTime.UtcNow,
            IsMetadataOnly = options.MetadataOnly,
            FileCount = files.Count,
            EntityCounts = new ExportEntityCounts
            {
                Addenda = data.Addenda.Count,
                BidPackages = data.BidPackages.Count,
                Bidders = data.Bidders.Count,
                ProjectContacts = data.ProjectContacts.Count,
                Notes = data.Notes.Count,
                ReferencedContacts = data.Contacts.Count,
            },
        };

        // If writing fails at any point, the partly written package is deleted and the exception
        // is rethrown.
        try
        {
            // The zip is written on a thread-pool thread, and the progress reports inside come
            // from that thread.
            await Task.Run(() =>
            {
                // FileMode.Create replaces any file already at OutputPath.
                using var stream = new FileStream(options.OutputPath, FileMode.Create);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
                // The manifest goes in before the data and the files, the same entries ReadPackage
                // later looks up by name.
                WriteEntry(archive, ManifestEntry, manifest);
                WriteEntry(archive, DataEntry, data);
                for (int i = 0; i < files.Count; i++)
                {
                    // Integer arithmetic: with 4 files the reports read 10, 31, 52 and 73; with no
                    // files the loop never runs, so there is no division by zero.
                    Report(progress, $"Adding {files[i].Name} ({i + 1} of {files.Count})...", 10 + 85 * i / files.Count);
                    // On Windows "C:\P\Plans\A1.pdf" in folder "C:\P" becomes "Plans/A1.pdf",
                    // stored as "files/Plans/A1.pdf", since zip entry names use '/'.
                    var relativePath = Path.GetRelativePath(folder, files[i].FullName).Replace(Path.DirectorySeparatorChar, '/');
                    archive.CreateEntryFromFile(files[i].FullName, FilesPrefix + relativePath);
                }
                Report(progress, "Finishing package...", 95);
            });
        }
        catch
        {
            if (File.Exists(options.OutputPath))
            {
                File.Delete(options.OutputPath);
            }
            throw;
        }
        Report(progress, "Export complete", 100);
        return options.OutputPath;
    }

    public async Task<(ProjectExportManifest Manifest, ImportResult Result)> ValidatePackageAsync(string packagePath)
    {
        // An unreadable package throws InvalidDataException here, so Success is only set for a
        // package that was read.
        var (manifest, data) = ReadPackage(packagePath);
        return (manifest, new ImportResult { Success = true, ContactMatches = await MatchContactsAsync(data.Contacts) });
    }

    public async Task<ImportResult> ImportProjectAsync(ImportOptions options, IProgress<ExportImportProgress> progress)
    {
        Report(progress, "Reading package...", 5);
        // The package is read in full before anything is written, so a damaged package leaves the
        // database unchanged.
        var (manifest, data) = ReadPackage(options.PackagePath);
        var result = new ImportResult();
        var project = data.Project;
        // The web project belongs to whoever published the original.
        project.WebProjectId = null;
        // Lookups are resolved before the project row is created, so it is saved with this
        // database's ids; names with no local row become empty and add warnings.
        await ResolveLookupsAsync(project, data.Lookups, result.Warnings);

        Report(progress, "Creating project...", 15);
        // The project row is created outside the transaction of InsertRowsAsync, which is why the
        // catch below deletes it by hand.
        var projectId = await _projects.CreateProjectAsync(project);
        // Collects only contacts created by this import, so undoing never touches local contacts
        // the user chose to reuse.
        var createdContacts = new List<int>();
        try
        {
            var contactIds = await ResolveContactsAsync(data.Contacts, options.ContactDecisions, createdContacts, result.Warnings);
            await InsertRowsAsync(projectId, data, contactIds, result.Warnings);
        }
        catch
        {
            // The child rows need no deleting here, because their transaction was never committed.
            await DeleteProjectRowAsync(projectId);
            foreach (var contactId in createdContacts)
            {
                await _contacts.DeleteContactAsync(contactId);
            }
            throw;
        }
        // Set only once the project and its rows are in, so a failed import never reports a
        // ProjectId.
        result.ProjectId = projectId;

        // Files are extracted after the rows are saved, and a file that fails becomes a warning
        // rather than undoing the import.
        if (!manifest.IsMetadataOnly)
        {
            var folder = await _projectFiles.GetProjectFolderPathAsync(projectId);
            await Task.Run(() => ExtractFiles(options.PackagePath, folder, projectId, result, progress));
        }
        // Queues the project itself; ExtractFiles has already queued each copied file.
        _searchIndexing.QueueProject(projectId);
        result.Success = true;
        Report(progress, "Import complete", 100);
        return result;
    }

    /// <summary>The files of the chosen top-level folders (with their subfolders) and, if asked, the root files.</summary>
    private static List<FileInfo> SelectFiles(string projectFolder, IEnumerable<string> folders, bool includeRootFiles)
    {
        var files = new List<FileInfo>();
        // A project with no folder yet yields no files rather than an error.
        if (!Directory.Exists(projectFolder))
        {
            return files;
        }
        if (includeRootFiles)
        {
            // Without a search option GetFiles lists only the top folder, so subfolders' files
            // come only through the chosen folder names.
            files.AddRange(new DirectoryInfo(projectFolder).GetFiles());
        }
        foreach (var name in folders)
        {
            // Each name is taken relative to the project folder; a name with no such folder is
            // skipped.
            var directory = new DirectoryInfo(Path.Combine(projectFolder, name));
            if (directory.Exists)
            {
                files.AddRange(directory.GetFiles("*", SearchOption.AllDirectories));
            }
        }
        return files;
    }

    private async Task<Dictionary<string, string>> ReadLookupNamesAsync(Project project)
    {
        // Tables whose id is null or names no row are left out, and FindIdAsync treats a missing
        // key as no value.
        var names = new Dictionary<string, string>();
        using var connection = _database.OpenConnection();
        foreach (var (table, nameColumn, get, _) in LookupColumns)
        {
            // The type pattern drops a null result, which stands for both a null id and a row that
            // was not found.
            if (await NameOfAsync(connection, table, nameColumn, get(project)) is string name)
            {
                names[table] = name;
            }
        }
        return names;
    }

    private static async Task<string?> NameOfAsync(SqliteConnection connection, string table, string nameColumn, int? id)
    {
        if (id == null)
        {
            return null;
        }
        using var command = connection.CreateCommand();
        // Table and column are put into the SQL text, while the id is bound as a parameter; every
        // caller passes table and column names fixed in this class.
        command.CommandText = $"SELECT {nameColumn} FROM {table} WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        return await command.ExecuteScalarAsync() as string;
    }

    /// <summary>Points the project's lookup ids at the rows of this database with the same names.</summary>
    private async Task ResolveLookupsAsync(Project project, Dictionary<string, string> names, List<string> warnings)
    {
        // Makes sure the lookup tables exist before they are searched.
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        // LookupColumns puts States before Counties, and project.StateId is read again on each
        // call, so the Counties lookup is given the state id just resolved in this database.
        foreach (var (table, nameColumn, _, set) in LookupColumns)
        {
            set(project, await FindIdAsync(connection, table, nameColumn, names.GetValueOrDefault(table), warnings, project.StateId));
        }
    }

    /// <summary>
    /// The id of this database's row with that name (a county's within the given state); null for
    /// no name, and null with a warning when there is no such row.
    /// </summary>
    private static async Task<int?> FindIdAsync(SqliteConnection connection, string table, string nameColumn, string? name, List<string> warnings, int? stateId = null)
    {
        if (name == null)
        {
            return null;
        }
        using var command = connection.CreateCommand();
        // Names match ignoring case, so "ohio" finds "Ohio"; counties are also matched on state,
        // and with a null state "StateId = NULL" matches no row, so the county is left empty with
        // a warning.
        command.CommandText = $"SELECT Id FROM {table} WHERE {nameColumn} = $name COLLATE NOCASE" + (table == "Counties" ? " AND StateId = $stateId" : "");
        command.Parameters.AddWithValue("$name", name);
        // $stateId is bound for every table, even when the SQL does not name it.
        command.Parameters.AddWithValue("$stateId", (object?)stateId ?? DBNull.Value);
        // SQLite returns integers as long, so a found id arrives as long and is narrowed to int;
        // no row gives null, which fails the pattern.
        if (await command.ExecuteScalarAsync() is long id)
        {
            return (int)id;
        }
        warnings.Add($"{table} has no \"{name}\" here, so the value was left empty.");
        return null;
    }

    private async Task<List<ExportedProjectContact>> ReadProjectContactsAsync(int projectId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The LEFT JOIN keeps a project contact with no type, giving a null type name; rows come
        // out in the order they were added.
        command.CommandText = """
            SELECT c.ContactId, t.Name, c.IsPlansFrom, c.IsPlanIssuer, c.Notes
            FROM ProjectContacts c LEFT JOIN ProjectContactTypes t ON t.Id = c.ProjectContactTypeId
            WHERE c.ProjectId = $id ORDER BY c.Id
            """;
        command.Parameters.AddWithValue("$id", projectId);
        var contacts = new List<ExportedProjectContact>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            contacts.Add(new ExportedProjectContact
            {
                ContactId = reader.GetInt32(0),
                ProjectContactTypeName = reader.IsDBNull(1) ? null : reader.GetString(1),
                IsPlansFrom = reader.GetBoolean(2),
                IsPlanIssuer = reader.GetBoolean(3),
                Notes = reader.IsDBNull(4) ? null : reader.GetString(4),
            });
        }
        return contacts;
    }

    /// <summary>The contacts the bidders and project contacts refer to, with their persons, notes and categories.</summary>
    private async Task<List<ExportedContact>> ReadContactsAsync(HashSet<int> bidderContacts, HashSet<int> projectContacts)
    {
        using var connection = _database.OpenConnection();
        var contacts = new List<ExportedContact>();
        // A contact that is both a bidder and a project contact is written once, and contacts go
        // in ascending id order.
        foreach (var id in bidderContacts.Union(projectContacts).Order())
        {
            var contact = (await _contacts.GetContactByIdAsync(id))!;
            // State, county and categories are carried as code and names because ids differ
            // between databases; the Used flags record which kind of row refers to the contact.
            contacts.Add(new ExportedContact
            {
                OriginalId = id,
                CompanyName = contact.CompanyName,
                Email = contact.Email,
                Website = contact.Website,
                Street = contact.Street,
                City = contact.City,
                StateCode = await NameOfAsync(connection, "States", "Code", contact.StateId),
                CountyName = await NameOfAsync(connection, "Counties", "Name", contact.CountyId),
                ZipCode = contact.ZipCode,
                Phone1 = contact.Phone1,
                Phone2 = contact.Phone2,
                Phone3 = contact.Phone3,
                Phone4 = contact.Phone4,
                Persons = contact.ContactPersons,
                Notes = contact.Notes,
                Categories = contact.Categories.Select(c => c.Name).ToList(),
                UsedByBidders = bidderContacts.Contains(id),
                UsedByProjectContacts = projectContacts.Contains(id),
            });
        }
        return contacts;
    }

    /// <summary>
    /// The local contact for each package contact, by OriginalId: the chosen one for UseExisting,
    /// none for Skip, and for CreateNew or no decision a new contact with the package's persons,
    /// notes and categories, whose id is also added to <paramref name="created"/>.
    /// </summary>
    private async Task<Dictionary<int, int?>> ResolveContactsAsync(List<ExportedContact> contacts, Dictionary<int, ContactMatchDecision> decisions, List<int> created, List<string> warnings)
    {
        var ids = new Dictionary<int, int?>();
        using var connection = _database.OpenConnection();
        foreach (var exported in contacts)
        {
            // Decisions are keyed by the contact's OriginalId; with no decision the contact is
            // created as new.
            var decision = decisions.GetValueOrDefault(exported.OriginalId);
            if (decision != null && decision.Action != ContactMatchAction.CreateNew)
            {
                // UseExisting maps to the chosen local contact, and any other action besides
                // CreateNew, such as Skip, maps to null, which InsertRowsAsync treats as leaving
                // the row out.
                ids[exported.OriginalId] = decision.Action == ContactMatchAction.UseExisting ? decision.LocalContactId : null;
                continue;
            }
            var contact = new Contact
            {
                CompanyName = exported.CompanyName,
                Email = exported.Email,
                Website = exported.Website,
                Street = exported.Street,
                City = exported.City,
                StateId = await FindIdAsync(connection, "States", "Code", exported.StateCode, warnings),
                ZipCode = exported.ZipCode,
                Phone1 = exported.Phone1,
                Phone2 = exported.Phone2,
                Phone3 = exported.Phone3,
                Phone4 = exported.Phone4,
            };
            // Resolved after the state so the county is looked up within the contact's state in
            // this database.
            contact.CountyId = await FindIdAsync(connection, "Counties", "Name", exported.CountyName, warnings, contact.StateId);
            foreach (var name in exported.Categories)
            {
                // A category name not found here is dropped, and FindIdAsync adds a warning for
                // it.
                if (await FindIdAsync(connection, "Categories", "Name", name, warnings) is int categoryId)
                {
                    contact.Categories.Add(new Category { CategoryId = categoryId });
                }
            }
            var id = await _contacts.CreateContactAsync(contact);
            // Recorded right after it is created, so a later failure in this loop or in
            // InsertRowsAsync still deletes it.
            created.Add(id);
            foreach (var person in exported.Persons)
            {
                // The package's person and note objects are given the new contact's id before
                // being added.
                person.ContactId = id;
                await _contacts.AddContactPersonAsync(person);
            }
            foreach (var note in exported.Notes)
            {
                note.ContactId = id;
                await _contacts.AddContactNoteAsync(note);
            }
            ids[exported.OriginalId] = id;
        }
        return ids;
    }

    /// <summary>
    /// Adds the package's rows to the new project in one transaction, the contact references pointed
    /// at <paramref name="contactIds"/> and the bidders' packages at the new packages. Rows whose
    /// contact has no local one (skipped) are left out.
    /// </summary>
    private async Task InsertRowsAsync(int projectId, ProjectPackageData data, Dictionary<int, int?> contactIds, List<string> warnings)
    {
        // All child rows share one connection and one transaction, so they are saved together or
        // not at all.
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Notes are inserted in package order, which the export sorted by id, so the new ids keep
        // the written order.
        foreach (var note in data.Notes)
        {
            await InsertAsync(connection, """
                INSERT INTO ProjectNotes (ProjectId, Title, Content, DueDate, IsPinned, IsCompleted, CreatedDate)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)
                """, projectId, note.Title, note.Content, note.DueDate, note.IsPinned, note.IsCompleted, note.CreatedDate);
        }
        // A bidder without a package looks up 0, which no package has.
        var packageIds = new Dictionary<int, int?>();
        // Maps each package's id in the package to its new id; it is filled before the bidders so
        // they can refer to it.
        foreach (var package in data.BidPackages)
        {
            packageIds[package.Id] = await InsertAsync(connection, """
                INSERT INTO ProjectBidPackages (ProjectId, PackageNumber, Name, Description, CategoryId, EstimatedValue)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5)
                """, projectId, package.PackageNumber, package.Name, package.Description,
                await FindIdAsync(connection, "Categories", "Name", package.CategoryName, warnings), package.EstimatedValue);
        }
        // GetValueOrDefault gives null both for a skipped contact and for one missing from the
        // map, so such bidders are not inserted.
        foreach (var bidder in data.Bidders.Where(b => contactIds.GetValueOrDefault(b.ContactId) != null))
        {
            // A BidPackageId that names no exported package also looks up null, so the bidder is
            // saved without a package.
            await InsertAsync(connection, """
                INSERT INTO ProjectBidders (ProjectId, ContactId, BidPackageId, BidderTypeId, BidAmount, BidderNote, IsPlanHolder, IsConfirmed,
                    IsMBEWMBE, IsAwarded, IsDropped, RequireSubBond, IsResponsive, AlternateBidsJson, BidSubmittedDate)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9, $p10, $p11, $p12, $p13, $p14)
                """, projectId, contactIds[bidder.ContactId], packageIds.GetValueOrDefault(bidder.BidPackageId ?? 0),
                await FindIdAsync(connection, "BidderTypes", "Name", bidder.BidderTypeName, warnings), bidder.BidAmount, bidder.BidderNote,
                bidder.IsPlanHolder, bidder.IsConfirmed, bidder.IsMBEWMBE, bidder.IsAwarded, bidder.IsDropped, bidder.RequireSubBond,
                bidder.IsResponsive, bidder.AlternateBidsJson, bidder.BidSubmittedDate);
        }
        // FilePath and FileSize are copied as they were in the package; the path is not changed to
        // the new project's folder.
        foreach (var addendum in data.Addenda)
        {
            await InsertAsync(connection, """
                INSERT INTO ProjectAddenda (ProjectId, AddendaTypeId, AddendaNumber, Title, Description, Remarks, FilePath, FileSize, CreatedDate)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8)
                """, projectId, await FindIdAsync(connection, "AddendaTypes", "Name", addendum.AddendaTypeName, warnings), addendum.AddendaNumber,
                addendum.Title, addendum.Description, addendum.Remarks, addendum.FilePath, addendum.FileSize, addendum.CreatedDate);
        }
        // The same filter as the bidders: project contacts whose contact was skipped are left out.
        foreach (var contact in data.ProjectContacts.Where(c => contactIds.GetValueOrDefault(c.ContactId) != null))
        {
            await InsertAsync(connection, """
                INSERT INTO ProjectContacts (ProjectId, ContactId, ProjectContactTypeId, IsPlansFrom, IsPlanIssuer, Notes)
                VALUES ($p0, $p1, $p2, $p3, $p4, $p5)
                """, projectId, contactIds[contact.ContactId],
                await FindIdAsync(connection, "ProjectContactTypes", "Name", contact.ProjectContactTypeName, warnings),
                contact.IsPlansFrom, contact.IsPlanIssuer, contact.Notes);
        }
        // Without this commit, disposing the transaction rolls back every row above.
        transaction.Commit();
    }

    /// <summary>Runs the INSERT with the values as $p0, $p1, ... and returns the new row's id.</summary>
    private static async Task<int> InsertAsync(SqliteConnection connection, string sql, params object?[] values)
    {
        using var command = connection.CreateCommand();
        // The appended query makes the same command return the id of the row just inserted.
        command.CommandText = sql + "; SELECT last_insert_rowid();";
        for (int i = 0; i < values.Length; i++)
        {
            // Parameters are named by position, so the third value becomes $p2; null becomes
            // DBNull so SQLite stores NULL.
            command.Parameters.AddWithValue($"$p{i}", values[i] ?? DBNull.Value);
        }
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    private async Task DeleteProjectRowAsync(int projectId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Only used to undo an import whose rows failed; it removes just the project row.
        command.CommandText = "DELETE FROM Projects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", projectId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Copies the package's files into the project's folder; a file that fails is counted and named in a warning.</summary>
    private void ExtractFiles(string packagePath, string projectFolder, int projectId, ImportResult result, IProgress<ExportImportProgress> progress)
    {
        // The trailing separator stops a sibling folder from passing the prefix check:
        // "C:\P\Project12\x" does not start with "C:\P\Project1\".
        var root = Path.GetFullPath(projectFolder) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(packagePath);
        // Directory entries end in '/' and are skipped, and manifest.json and project.json fall
        // outside the prefix.
        var entries = archive.Entries.Where(e => e.FullName.StartsWith(FilesPrefix) && !e.FullName.EndsWith('/')).ToList();
        for (int i = 0; i < entries.Count; i++)
        {
            var relativePath = entries[i].FullName[FilesPrefix.Length..];
            // With 2 entries the reports read 30 and 62, continuing the 15 used for creating the
            // project.
            Report(progress, $"Copying {entries[i].Name} ({i + 1} of {entries.Count})...", 30 + 65 * i / entries.Count);
            try
            {
                // GetFullPath resolves "..", so an entry such as "files/../../x" lands outside the
                // root and is refused, counted as a failed file.
                var target = Path.GetFullPath(Path.Combine(projectFolder, relativePath));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("its path leads outside the project folder.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // An existing file at the same path is replaced.
                entries[i].ExtractToFile(target, overwrite: true);
                result.FilesCopied++;
                _searchIndexing.QueueFile(projectId, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only these three exception types are counted; any other stops the extraction and
                // reaches the caller, after the project and its rows are already saved.
                result.FilesFailed++;
                result.Warnings.Add($"{relativePath} was not copied: {ex.Message}");
            }
        }
    }

    /// <summary>Reads the manifest and data; throws InvalidDataException when the file is not a readable package.</summary>
    private static (ProjectExportManifest Manifest, ProjectPackageData Data) ReadPackage(string packagePath)
    {
        ZipArchive archive;
        try
        {
            // Only a zip the library cannot parse is reported as "not a package"; other errors,
            // such as a missing file, pass through unchanged.
            archive = ZipFile.OpenRead(packagePath);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException($"{Path.GetFileName(packagePath)} is not a Desktop Planroom package.");
        }
        using (archive)
        {
            var manifest = ReadEntry<ProjectExportManifest>(archive, ManifestEntry);
            // The version is checked before project.json is read, so a newer package is refused
            // without parsing its data.
            if (manifest.FormatVersion > FormatVersion)
            {
                throw new InvalidDataException("The package was made by a newer version of Desktop Planroom.");
            }
            return (manifest, ReadEntry<ProjectPackageData>(archive, DataEntry));
        }
    }

    private static T ReadEntry<T>(ZipArchive archive, string name)
    {
        // A zip without the entry counts as a damaged package.
        var entry = archive.GetEntry(name) ?? throw new InvalidDataException($"The package is damaged: it has no {name}.");
        try
        {
            using var stream = entry.Open();
            // JSON that parses to null is turned into a JsonException, so it gets the same "cannot
            // be read" message.
            return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new InvalidDataException($"The package is damaged: its {name} cannot be read.");
        }
    }

    private static void WriteEntry<T>(ZipArchive archive, string name, T value)
    {
        using var stream = archive.CreateEntry(name).Open();
        JsonSerializer.Serialize(stream, value, Json);
    }

    /// <summary>The package's contacts that look like local ones, each with its candidates, best first.</summary>
    private async Task<List<ContactMatchSuggestion>> MatchContactsAsync(List<ExportedContact> contacts)
    {
        // Every local contact is loaded once, then each imported contact is scored against the
        // whole list.
        var local = new List<ContactMatchCandidate>();
        await _database.EnsureInitializedAsync();
        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ContactId, CompanyName, City FROM Contacts";
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A local contact with no city gets a null City, which only costs the city bonus.
                local.Add(new ContactMatchCandidate { ContactId = reader.GetInt32(0), CompanyName = reader.GetString(1), City = reader.IsDBNull(2) ? null : reader.GetString(2) });
            }
        }

        var matches = new List<ContactMatchSuggestion>();
        foreach (var contact in contacts)
        {
            // A fresh candidate is built per imported contact so each one's score is kept apart
            // from the others.
            var candidates = local
                .Select(l => new ContactMatchCandidate { ContactId = l.ContactId, CompanyName = l.CompanyName, City = l.City, MatchConfidence = MatchConfidence(contact, l) })
                .Where(c => c.MatchConfidence > 0)
                .OrderByDescending(c => c.MatchConfidence).ThenBy(c => c.CompanyName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Imported contacts with no candidate are left out, so import creates them as new by
            // default.
            if (candidates.Count > 0)
            {
                matches.Add(new ContactMatchSuggestion
                {
                    ImportedContact = contact,
                    UsedByBidders = contact.UsedByBidders,
                    UsedByProjectContacts = contact.UsedByProjectContacts,
                    Candidates = candidates,
                });
            }
        }
        return matches;
    }

    /// <summary>
    /// 90 for the same name ignoring case, 75 for the same name once punctuation and words such as
    /// Inc or LLC are left out, 50 when one such name holds the other; the same city adds 10.
    /// 0 means no match.
    /// </summary>
    private static int MatchConfidence(ExportedContact imported, ContactMatchCandidate local)
    {
        var a = NormalizeName(imported.CompanyName);
        var b = NormalizeName(local.CompanyName);
        // "Acme Inc." against "ACME, Inc" differs as trimmed text but both normalize to "acme",
        // giving 75; "Acme Builders" against "Acme" gives 50. An empty normalized name, as for
        // "The Company", never counts as equal, and names under four characters never count as
        // containing each other.
        int score = string.Equals(imported.CompanyName.Trim(), local.CompanyName.Trim(), StringComparison.OrdinalIgnoreCase) ? 90
            : a.Length > 0 && a == b ? 75
            : a.Length >= 4 && b.Length >= 4 && (a.Contains(b) || b.Contains(a)) ? 50
            : 0;
        // The city only adds to a name match, and only when the imported city is not blank, so the
        // highest score is 100.
        if (score > 0 && !string.IsNullOrWhiteSpace(imported.City) && string.Equals(imported.City.Trim(), local.City?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            score += 10;
        }
        return score;
    }

    /// <summary>
    /// Lowercases, splits on runs of anything but a-z and 0-9, drops the company words and joins
    /// the rest: "Smith &amp; Sons, LLC" becomes "smithsons". Letters outside a-z also split, so
    /// "Café Co" becomes "caf".
    /// </summary>
    private static string NormalizeName(string name) =>
        string.Concat(Regex.Split(name.ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0 && !CompanyWords.Contains(w)));

    /// <summary>
    /// Every progress message goes through here, so the same IProgress receives each step with its
    /// percent.
    /// </summary>
    private static void Report(IProgress<ExportImportProgress> progress, string operation, int percent) =>
        progress.Report(new ExportImportProgress { CurrentOperation = operation, PercentComplete = percent });
}
