using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

/// <summary>
/// Writes and reads .dpr project packages. A package is a zip file holding manifest.json (a
/// ProjectExportManifest), project.json (a ProjectPackageData: the project, its notes, the names
/// of its lookup rows and the contacts its rows refer to) and the chosen files of the project's
/// folder under files/, by their path in that folder.
/// </summary>
public partial class ProjectExportImportService : IProjectExportImportService
{
    private const int FormatVersion = 1;
    private const string ManifestEntry = "manifest.json";
    private const string DataEntry = "project.json";
    private const string FilesPrefix = "files/";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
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
    private readonly ProjectFilesService _projectFiles;
    private readonly SearchIndexingService _searchIndexing;

    public ProjectExportImportService(DatabaseService database, ProjectService projects, ProjectFilesService projectFiles, SearchIndexingService searchIndexing)
    {
        _database = database;
        _projects = projects;
        _projectFiles = projectFiles;
        _searchIndexing = searchIndexing;
    }

    public Task<ProjectFilesSummary> GetProjectFolderStructureAsync(int projectId) => _projectFiles.GetProjectFilesSummaryAsync(projectId);

    public async Task<ExportSizeEstimate> GetExportSizeEstimateAsync(int projectId, IEnumerable<string> selectedFolders, bool includeRootFiles)
    {
        var files = SelectFiles(await _projectFiles.GetProjectFolderPathAsync(projectId), selectedFolders, includeRootFiles);
        return new ExportSizeEstimate { TotalFileCount = files.Count, TotalSize = files.Sum(f => f.Length) };
    }

    public async Task<string> ExportProjectAsync(ExportOptions options, IProgress<ExportImportProgress> progress)
    {
        Report(progress, "Reading project data...", 5);
        var project = await _projects.GetProjectByIdAsync(options.ProjectId)
            ?? throw new InvalidOperationException($"Project {options.ProjectId} was not found.");
        var data = new ProjectPackageData
        {
            Project = project,
            Lookups = await ReadLookupNamesAsync(project),
            Notes = await ReadNotesAsync(project.Id),
            // Contacts enter a package through the project's bidders and project contacts, which
            // this database does not hold yet; packages that carry contacts are imported with them.
            Contacts = [],
        };
        var folder = await _projectFiles.GetProjectFolderPathAsync(project.Id);
        List<FileInfo> files = options.MetadataOnly ? [] : SelectFiles(folder, options.IncludedFolders, options.IncludeRootFiles);
        var manifest = new ProjectExportManifest
        {
            FormatVersion = FormatVersion,
            ProjectName = project.ProjectName,
            ProjectNumber = project.ProjectNumber,
            ExportDate = DateTime.UtcNow,
            IsMetadataOnly = options.MetadataOnly,
            FileCount = files.Count,
            EntityCounts = new ExportEntityCounts { Notes = data.Notes.Count, ReferencedContacts = data.Contacts.Count },
        };

        try
        {
            await Task.Run(() =>
            {
                using var stream = new FileStream(options.OutputPath, FileMode.Create);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
                WriteEntry(archive, ManifestEntry, manifest);
                WriteEntry(archive, DataEntry, data);
                for (int i = 0; i < files.Count; i++)
                {
                    Report(progress, $"Adding {files[i].Name} ({i + 1} of {files.Count})...", 10 + 85 * i / files.Count);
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
        var (manifest, data) = ReadPackage(packagePath);
        return (manifest, new ImportResult { Success = true, ContactMatches = await MatchContactsAsync(data.Contacts) });
    }

    public async Task<ImportResult> ImportProjectAsync(ImportOptions options, IProgress<ExportImportProgress> progress)
    {
        Report(progress, "Reading package...", 5);
        var (manifest, data) = ReadPackage(options.PackagePath);
        var result = new ImportResult();
        var project = data.Project;
        // The web project belongs to whoever published the original.
        project.WebProjectId = null;
        await ResolveLookupsAsync(project, data.Lookups, result.Warnings);

        Report(progress, "Creating project...", 15);
        var projectId = await _projects.CreateProjectAsync(project);
        try
        {
            await InsertRowsAsync(projectId, data, options.ContactDecisions);
        }
        catch
        {
            await DeleteProjectRowAsync(projectId);
            throw;
        }
        result.ProjectId = projectId;

        if (!manifest.IsMetadataOnly)
        {
            var folder = await _projectFiles.GetProjectFolderPathAsync(projectId);
            await Task.Run(() => ExtractFiles(options.PackagePath, folder, projectId, result, progress));
        }
        _searchIndexing.QueueProject(projectId);
        result.Success = true;
        Report(progress, "Import complete", 100);
        return result;
    }

    /// <summary>The files of the chosen top-level folders (with their subfolders) and, if asked, the root files.</summary>
    private static List<FileInfo> SelectFiles(string projectFolder, IEnumerable<string> folders, bool includeRootFiles)
    {
        var files = new List<FileInfo>();
        if (!Directory.Exists(projectFolder))
        {
            return files;
        }
        if (includeRootFiles)
        {
            files.AddRange(new DirectoryInfo(projectFolder).GetFiles());
        }
        foreach (var name in folders)
        {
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
        var names = new Dictionary<string, string>();
        using var connection = _database.OpenConnection();
        foreach (var (table, nameColumn, get, _) in LookupColumns.Where(l => l.Get(project).HasValue))
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {nameColumn} FROM {table} WHERE Id = $id";
            command.Parameters.AddWithValue("$id", get(project));
            if (await command.ExecuteScalarAsync() is string name)
            {
                names[table] = name;
            }
        }
        return names;
    }

    /// <summary>Points the project's lookup ids at the rows of this database with the same names.</summary>
    private async Task ResolveLookupsAsync(Project project, Dictionary<string, string> names, List<string> warnings)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        foreach (var (table, nameColumn, _, set) in LookupColumns)
        {
            int? id = null;
            if (names.TryGetValue(table, out var name))
            {
                using var command = connection.CreateCommand();
                command.CommandText = $"SELECT Id FROM {table} WHERE {nameColumn} = $name COLLATE NOCASE" + (table == "Counties" ? " AND StateId = $stateId" : "");
                command.Parameters.AddWithValue("$name", name);
                command.Parameters.AddWithValue("$stateId", (object?)project.StateId ?? DBNull.Value);
                id = await command.ExecuteScalarAsync() is long found ? (int)found : null;
                if (id == null)
                {
                    warnings.Add($"{table} has no \"{name}\" here, so the project's value was left empty.");
                }
            }
            set(project, id);
        }
    }

    private async Task<List<ProjectNote>> ReadNotesAsync(int projectId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Title, Content, DueDate, IsPinned, IsCompleted, CreatedDate FROM ProjectNotes WHERE ProjectId = $id ORDER BY Id";
        command.Parameters.AddWithValue("$id", projectId);
        var notes = new List<ProjectNote>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            notes.Add(new ProjectNote
            {
                Id = reader.GetInt32(0),
                ProjectId = projectId,
                Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                Content = reader.GetString(2),
                DueDate = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                IsPinned = reader.GetBoolean(4),
                IsCompleted = reader.GetBoolean(5),
                CreatedDate = reader.GetDateTime(6),
            });
        }
        return notes;
    }

    /// <summary>
    /// Adds the notes to the new project, and the package's contacts that are to be created: those
    /// decided CreateNew and those with no decision. UseExisting and Skip add no contact row.
    /// </summary>
    private async Task InsertRowsAsync(int projectId, ProjectPackageData data, Dictionary<int, ContactMatchDecision> decisions)
    {
        using var connection = _database.OpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var note in data.Notes)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO ProjectNotes (ProjectId, Title, Content, DueDate, IsPinned, IsCompleted, CreatedDate)
                VALUES ($projectId, $title, $content, $dueDate, $pinned, $completed, $created)
                """;
            command.Parameters.AddWithValue("$projectId", projectId);
            command.Parameters.AddWithValue("$title", (object?)note.Title ?? DBNull.Value);
            command.Parameters.AddWithValue("$content", note.Content);
            command.Parameters.AddWithValue("$dueDate", (object?)note.DueDate ?? DBNull.Value);
            command.Parameters.AddWithValue("$pinned", note.IsPinned);
            command.Parameters.AddWithValue("$completed", note.IsCompleted);
            command.Parameters.AddWithValue("$created", note.CreatedDate);
            await command.ExecuteNonQueryAsync();
        }
        foreach (var contact in data.Contacts)
        {
            var decision = decisions.GetValueOrDefault(contact.OriginalId);
            if (decision != null && decision.Action != ContactMatchAction.CreateNew)
            {
                continue;
            }
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO Contacts (CompanyName, Email, Website, Street, City, StateId, ZipCode, Phone1)
                VALUES ($company, $email, $website, $street, $city, (SELECT Id FROM States WHERE Code = $state), $zip, $phone)
                """;
            command.Parameters.AddWithValue("$company", contact.CompanyName);
            command.Parameters.AddWithValue("$email", (object?)contact.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("$website", (object?)contact.Website ?? DBNull.Value);
            command.Parameters.AddWithValue("$street", (object?)contact.Street ?? DBNull.Value);
            command.Parameters.AddWithValue("$city", (object?)contact.City ?? DBNull.Value);
            command.Parameters.AddWithValue("$state", (object?)contact.StateCode ?? DBNull.Value);
            command.Parameters.AddWithValue("$zip", (object?)contact.ZipCode ?? DBNull.Value);
            command.Parameters.AddWithValue("$phone", (object?)contact.Phone1 ?? DBNull.Value);
            await command.ExecuteNonQueryAsync();
        }
        transaction.Commit();
    }

    private async Task DeleteProjectRowAsync(int projectId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Projects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", projectId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Copies the package's files into the project's folder; a file that fails is counted and named in a warning.</summary>
    private void ExtractFiles(string packagePath, string projectFolder, int projectId, ImportResult result, IProgress<ExportImportProgress> progress)
    {
        var root = Path.GetFullPath(projectFolder) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(packagePath);
        var entries = archive.Entries.Where(e => e.FullName.StartsWith(FilesPrefix) && !e.FullName.EndsWith('/')).ToList();
        for (int i = 0; i < entries.Count; i++)
        {
            var relativePath = entries[i].FullName[FilesPrefix.Length..];
            Report(progress, $"Copying {entries[i].Name} ({i + 1} of {entries.Count})...", 30 + 65 * i / entries.Count);
            try
            {
                var target = Path.GetFullPath(Path.Combine(projectFolder, relativePath));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("its path leads outside the project folder.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entries[i].ExtractToFile(target, overwrite: true);
                result.FilesCopied++;
                _searchIndexing.QueueFile(projectId, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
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
            archive = ZipFile.OpenRead(packagePath);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException($"{Path.GetFileName(packagePath)} is not a Desktop Planroom package.");
        }
        using (archive)
        {
            var manifest = ReadEntry<ProjectExportManifest>(archive, ManifestEntry);
            if (manifest.FormatVersion > FormatVersion)
            {
                throw new InvalidDataException("The package was made by a newer version of Desktop Planroom.");
            }
            return (manifest, ReadEntry<ProjectPackageData>(archive, DataEntry));
        }
    }

    private static T ReadEntry<T>(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name) ?? throw new InvalidDataException($"The package is damaged: it has no {name}.");
        try
        {
            using var stream = entry.Open();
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
        var local = new List<ContactMatchCandidate>();
        await _database.EnsureInitializedAsync();
        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ContactId, CompanyName, City FROM Contacts";
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                local.Add(new ContactMatchCandidate { ContactId = reader.GetInt32(0), CompanyName = reader.GetString(1), City = reader.IsDBNull(2) ? null : reader.GetString(2) });
            }
        }

        var matches = new List<ContactMatchSuggestion>();
        foreach (var contact in contacts)
        {
            var candidates = local
                .Select(l => new ContactMatchCandidate { ContactId = l.ContactId, CompanyName = l.CompanyName, City = l.City, MatchConfidence = MatchConfidence(contact, l) })
                .Where(c => c.MatchConfidence > 0)
                .OrderByDescending(c => c.MatchConfidence).ThenBy(c => c.CompanyName, StringComparer.OrdinalIgnoreCase)
                .ToList();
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
        int score = string.Equals(imported.CompanyName.Trim(), local.CompanyName.Trim(), StringComparison.OrdinalIgnoreCase) ? 90
            : a.Length > 0 && a == b ? 75
            : a.Length >= 4 && b.Length >= 4 && (a.Contains(b) || b.Contains(a)) ? 50
            : 0;
        if (score > 0 && !string.IsNullOrWhiteSpace(imported.City) && string.Equals(imported.City.Trim(), local.City?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            score += 10;
        }
        return score;
    }

    private static string NormalizeName(string name) =>
        string.Concat(Regex.Split(name.ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0 && !CompanyWords.Contains(w)));

    private static void Report(IProgress<ExportImportProgress> progress, string operation, int percent) =>
        progress.Report(new ExportImportProgress { CurrentOperation = operation, PercentComplete = percent });
}
