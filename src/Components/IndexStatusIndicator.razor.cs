/*
 * Shows the search-indexing status by reading an IndexStatus from the indexing service once at
 * start-up and again whenever either injected service raises StatusChanged. Events trigger a
 * re-render through InvokeAsync, and Dispose unhooks both handlers.
 */
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;

namespace DesktopPlanroom.Components;

public partial class IndexStatusIndicator : ComponentBase, IDisposable
{
    [Inject] private SearchBackgroundService BackgroundService { get; set; } = null!;
    [Inject] private SearchIndexingService IndexingService { get; set; } = null!;

    private IndexStatus status = new();
    private bool showDetails = false;

    protected override async Task OnInitializedAsync()
    {
        // Subscribe to status changes
        IndexingService.StatusChanged += OnStatusChanged;
        BackgroundService.StatusChanged += OnStatusChanged;

        // Initial update
        await RefreshStatusAsync();
    }

    /// <summary>
    /// Event handlers must return void, so this is async void. InvokeAsync runs StateHasChanged on
    /// the component's dispatcher, because the event may be raised on another thread.
    /// </summary>
    private async void OnStatusChanged(object? sender, EventArgs e)
    {
        await RefreshStatusAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            // If the call throws, the previous status stays on screen.
            status = await IndexingService.GetStatusAsync();
        }
        catch
        {
            // Ignore errors
        }
    }

    private string GetTooltip()
    {
        // A running file wins over the queue count. For example, a status that is not running with
        // QueueCount 3 yields "3 files waiting to be indexed".
        if (status.IsRunning && !string.IsNullOrEmpty(status.CurrentFile))
        {
            return $"Indexing: {status.CurrentFile} ({status.QueueCount} in queue)";
        }
        else if (status.QueueCount > 0)
        {
            return $"{status.QueueCount} files waiting to be indexed";
        }
        return "Indexing idle";
    }

    private void ToggleDetails()
    {
        showDetails = !showDetails;
    }

    public void Dispose()
    {
        // Both subscriptions are removed so the services stop calling a disposed component.
        IndexingService.StatusChanged -= OnStatusChanged;
        BackgroundService.StatusChanged -= OnStatusChanged;
    }
}
