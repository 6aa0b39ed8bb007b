/*
 * Keeps a concurrent queue of work items, each either a project's own data or one of its files,
 * and writes what they contain into the full-text SearchIndex table and the IndexedFiles table.
 * QueueProject, QueueFile, ReindexProjectAsync and QueueChangedFilesAsync all add items through
 * Enqueue, which also releases WorkAvailable once. The background worker then calls TryDequeue and
 * IndexAsync until the queue is empty. IndexAsync picks project or file indexing, and each of
 * these deletes the old rows and writes the new ones inside one transaction on the search
 * database. The volatile status fields are set only around IndexAsync and are read by
 * GetStatusAsync from other threads.
 */
using System.Collections.Concurrent;
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;

namespace DesktopPlanroom.Core.Services;

/// <summary>A project or one of its files, waiting to be (re)indexed.</summary>
public record IndexWorkItem(int ProjectId, string? FilePath);

/// <summary>
/// Holds the indexing queue and writes the search index; SearchBackgroundService drains the queue.
/// </summary>
public class SearchIndexingService
{
    /// <summary>
    /// The same project or file can be queued more than once. Each pass deletes that item's rows
    /// before writing new ones, so indexing it twice gives the same result as indexing it once.
    /// </summary>
    private readonly ConcurrentQueue<IndexWorkItem> _queue = new();
    private readonly SearchDatabaseService _searchDatabase;
    private readonly DatabaseService _database;
    private readonly ILogger<SearchIndexingService> _logger;
    /// <summary>
    /// These are written on the worker thread and read by GetStatusAsync on other threads. volatile
    /// makes sure the readers see the latest write.
    /// </summary>
    private volatile bool _isRunning;
    private volatile string? _currentFile;

    public SearchIndexingService(SearchDatabaseService searchDatabase, DatabaseService database, ILogger<SearchIndexingService> logger)
    {
        _searchDatabase = searchDatabase;
        _database = database;
        _logger = logger;
    }

    /// <summary>Raised when an item is queued, and when one starts or finishes indexing.</summary>
    public event EventHandler? StatusChanged;

    /// <summary>Released once per queued item, so the worker can wait for work.</summary>
    internal SemaphoreSlim WorkAvailable { get; } = new(0);

    /// <summary>
    /// The item being indexed has already been dequeued, so it is not part of QueueCount. For
    /// example, with 3 items queued and the first one running, the status is QueueCount 2,
    /// IsRunning true, and CurrentFile set to that item's name.
    /// </summary>
    public Task<IndexStatus> GetStatusAsync() => Task.FromResult(new IndexStatus
    {
        QueueCount = _queue.Count,
        IsRunning = _isRunning,
        CurrentFile = _currentFile,
    });

    /// <summary>Queues a project's own data (name, number, description, notes).</summary>
    public void QueueProject(int projectId) => Enqueue(new IndexWorkItem(projectId, null));

    /// <summary>Queues one file of a project.</summary>
    public void QueueFile(int projectId, string filePath) => Enqueue(new IndexWorkItem(projectId, filePath));

    /// <summary>
    /// The item is enqueued before the semaphore is released, so a worker woken by Release always
    /// finds something to dequeue. The worker drains the whole queue on one wake, so the remaining
    /// releases later give wakes with an empty queue. In those wakes the drain loop does nothing.
    /// </summary>
    private void Enqueue(IndexWorkItem item)
    {
        _queue.Enqueue(item);
        WorkAvailable.Release();
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes everything indexed for the project, then queues its data and the given files
    /// afresh; the worker indexes them in the background.
    /// </summary>
    public async Task ReindexProjectAsync(int projectId, IEnumerable<string> files)
    {
        await _searchDatabase.EnsureInitializedAsync();
        using (var connection = _searchDatabase.OpenConnection())
        {
            // Both deletes run at once rather than through the queue, so searches stop returning
            // the project's old hits right away. Files left out of the given list also lose their
            // IndexedFiles row, so the change scan no longer revisits them.
            Execute(connection, "DELETE FROM SearchIndex WHERE ProjectId = $projectId; DELETE FROM IndexedFiles WHERE ProjectId = $projectId", ("$projectId", projectId));
        }
        QueueProject(projectId);
        foreach (var file in files)
        {
            QueueFile(projectId, file);
        }
    }

    /// <summary>Queues each indexed file that was changed or removed since it was indexed.</summary>
    internal async Task QueueChangedFilesAsync()
    {
        // Matches are collected first and enqueued only after the reader and connection are
        // closed. If the scan fails partway, the files found before the failure are still queued.
        var changed = new List<IndexWorkItem>();
        try
        {
            await _searchDatabase.EnsureInitializedAsync();
            using var connection = _searchDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT FilePath, ProjectId, LastWriteTime FROM IndexedFiles";
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var path = reader.GetString(0);
                // A file that no longer exists is queued too. Indexing it then only deletes its
                // rows. A stored time that differs in either direction counts as a change.
                if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) != reader.GetDateTime(2))
                {
                    changed.Add(new IndexWorkItem(reader.GetInt32(1), path));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Looking for changed files failed");
        }
        changed.ForEach(Enqueue);
    }

    /// <summary>The files whose text is indexed: PDFs and plain text.</summary>
    public static bool CanIndex(string filePath) =>
        Path.GetExtension(filePath).ToLowerInvariant() is ".pdf" or ".txt" or ".csv" or ".md" or ".log";

    /// <summary>
    /// Returns false once the queue is empty, and the worker's drain loop ends there.
    /// </summary>
    internal bool TryDequeue(out IndexWorkItem item) => _queue.TryDequeue(out item!);

    /// <summary>Indexes one item; a failure is logged and the worker goes on with the next.</summary>
    internal async Task IndexAsync(IndexWorkItem item)
    {
        _isRunning = true;
        // For "C:\jobs\plan.pdf" this shows "plan.pdf". For project data of project 7 it shows
        // "Project 7".
        _currentFile = item.FilePath != null ? Path.GetFileName(item.FilePath) : $"Project {item.ProjectId}";
        StatusChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            // Only the first call does the work. Later calls await the same finished task.
            await _searchDatabase.EnsureInitializedAsync();
            using var connection = _searchDatabase.OpenConnection();
            if (item.FilePath == null)
            {
                await IndexProjectAsync(connection, item.ProjectId);
            }
            else
            {
                await IndexFileAsync(connection, item.ProjectId, item.FilePath);
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed so the worker goes on with the next item. The inner
            // transaction is disposed without Commit, which rolls it back, so the item keeps
            // whatever rows it had before.
            _logger.LogWarning(ex, "Indexing {Item} failed", item);
        }
        finally
        {
            // This runs on success and on failure alike, so the status never stays on a finished
            // item.
            _isRunning = false;
            _currentFile = null;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reads from the main database: first the project row, then its notes, as two result sets of a
    /// single command.
    /// </summary>
    private async Task IndexProjectAsync(SqliteConnection index, int projectId)
    {
        await _database.EnsureInitializedAsync();
        string? title = null;
        var content = new List<string?>();
        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT ProjectName, ProjectNumber, Description, City, Address, BidLocation, Notes, EstimateDescription
                FROM Projects WHERE Id = $id;
                SELECT Title, Content FROM ProjectNotes WHERE ProjectId = $id;
                """;
            command.Parameters.AddWithValue("$id", projectId);
            using var reader = await command.ExecuteReaderAsync();
            // No row means the project was deleted. Title then stays null, which the code below
            // treats as "remove only".
            if (await reader.ReadAsync())
            {
                title = reader.GetString(0);
                // Columns 1 to 7 (number, description, city, address, bid location, notes and
                // estimate description) become content entries. A SQL NULL becomes a null entry.
                for (int i = 1; i < reader.FieldCount; i++)
                {
                    content.Add(reader.IsDBNull(i) ? null : reader.GetString(i));
                }
            }
            // Moves on to the ProjectNotes result set. Each note adds its title, which may be
            // null, and then its content.
            await reader.NextResultAsync();
            while (await reader.ReadAsync())
            {
                content.Add(reader.IsDBNull(0) ? null : reader.GetString(0));
                content.Add(reader.GetString(1));
            }
        }

        using var transaction = index.BeginTransaction();
        Execute(index, "DELETE FROM SearchIndex WHERE ItemType = 'ProjectInfo' AND ProjectId = $projectId", ("$projectId", projectId));
        // A deleted project leaves nothing behind in the index.
        if (title != null)
        {
            // Blank and whitespace-only entries are dropped and the rest are joined with newlines.
            // For example, Description "Roof repair", City null and Notes "  " give the content
            // "Roof repair".
            Execute(index, "INSERT INTO SearchIndex (Title, Content, ItemType, ProjectId) VALUES ($title, $content, 'ProjectInfo', $projectId)",
                ("$title", title), ("$content", string.Join("\n", content.Where(c => !string.IsNullOrWhiteSpace(c)))), ("$projectId", projectId));
        }
        transaction.Commit();
    }

    private async Task IndexFileAsync(SqliteConnection index, int projectId, string filePath)
    {
        // The deletes and inserts commit together, so a search never sees a file with its old
        // pages removed but its new ones missing.
        using var transaction = index.BeginTransaction();
        Execute(index, "DELETE FROM SearchIndex WHERE FilePath = $path", ("$path", filePath));
        Execute(index, "DELETE FROM IndexedFiles WHERE FilePath = $path", ("$path", filePath));
        // A missing file gets only the two deletes, which is how removed files leave the index.
        if (File.Exists(filePath))
        {
            var pages = await ReadPagesAsync(filePath);
            var isPdf = Path.GetExtension(filePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            // A three-page PDF gives three rows, with PageNumber 1, 2 and 3. A text file gives one
            // row with PageNumber NULL.
            for (int i = 0; i < pages.Count; i++)
            {
                // Only PDF rows carry a page: the viewer opens there.
                Execute(index, "INSERT INTO SearchIndex (Title, Content, ItemType, ProjectId, FilePath, PageNumber) VALUES ($title, $content, 'Document', $projectId, $path, $page)",
                    ("$title", Path.GetFileName(filePath)), ("$content", pages[i]), ("$projectId", projectId), ("$path", filePath), ("$page", isPdf ? i + 1 : (object)DBNull.Value));
            }
            // This row is written even when the file type gives no pages, so the change scan still
            // tracks the file. Its time is the value the scan later compares with the file on
            // disk.
            Execute(index, "INSERT INTO IndexedFiles (FilePath, ProjectId, LastWriteTime) VALUES ($path, $projectId, $time)",
                ("$path", filePath), ("$projectId", projectId), ("$time", File.GetLastWriteTimeUtc(filePath)));
        }
        transaction.Commit();
    }

    /// <summary>The text of a file, one entry per page; plain text files are a single page.</summary>
    private static async Task<List<string>> ReadPagesAsync(string filePath)
    {
        if (!CanIndex(filePath))
        {
            // Unsupported file types give no pages, and therefore no SearchIndex rows.
            return [];
        }
        if (!Path.GetExtension(filePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // The whole file becomes one entry.
            return [await File.ReadAllTextAsync(filePath)];
        }
        using var document = PdfDocument.Open(filePath);
        // Each page's words are joined with single spaces, so line breaks and layout are lost. A
        // page with no words gives an empty row.
        return document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToList();
    }

    /// <summary>
    /// Runs synchronously, binding each (name, value) pair by name. Callers pass DBNull.Value for a
    /// SQL NULL.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        command.ExecuteNonQuery();
    }
}
