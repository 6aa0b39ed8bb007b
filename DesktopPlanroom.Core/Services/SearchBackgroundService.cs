using Microsoft.Extensions.Logging;

namespace DesktopPlanroom.Core.Services;

/// <summary>
/// The worker that drains the indexing queue on a background thread, so the program can exit
/// without stopping it.
/// </summary>
public class SearchBackgroundService
{
    private readonly SearchIndexingService _indexing;
    private readonly ILogger<SearchBackgroundService> _logger;
    private Task? _worker;

    public SearchBackgroundService(SearchIndexingService indexing, ILogger<SearchBackgroundService> logger)
    {
        _indexing = indexing;
        _logger = logger;
    }

    /// <summary>Raised when the worker starts and finishes a batch of queued items.</summary>
    public event EventHandler? StatusChanged;

    /// <summary>Starts the worker; a second call does nothing.</summary>
    public void Start()
    {
        _worker ??= Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        // At start and after each minute without work, files changed on disk since they were
        // indexed go back into the queue.
        await _indexing.QueueChangedFilesAsync();
        while (true)
        {
            if (!await _indexing.WorkAvailable.WaitAsync(TimeSpan.FromMinutes(1)))
            {
                await _indexing.QueueChangedFilesAsync();
                continue;
            }
            StatusChanged?.Invoke(this, EventArgs.Empty);
            while (_indexing.TryDequeue(out var item))
            {
                await _indexing.IndexAsync(item);
            }
            _logger.LogDebug("Index queue drained");
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
