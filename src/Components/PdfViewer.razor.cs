/*
 * Hosts a PDF in an iframe and drives it through PdfViewerService using a per-instance iframe id.
 * Nothing loads until the iframe's first onload fires. After that, a load runs from OnIframeLoaded
 * or when parameters change. _isLoadingPdf keeps loads from overlapping, and _loadedFilePath
 * records the last path that loaded successfully. Navigation and page queries only go to the
 * service once a file has loaded.
 */
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;

namespace DesktopPlanroom.Components;

public partial class PdfViewer : ComponentBase, IAsyncDisposable
{
    [Inject]
    private PdfViewerService PdfViewerService { get; set; } = null!;

    [Parameter]
    public string FilePath { get; set; } = null!;

    [Parameter]
    public int InitialPage { get; set; } = 1;

    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public EventCallback<bool> OnPdfLoaded { get; set; }

    [Parameter]
    public EventCallback<string> OnError { get; set; }

    /// <summary>
    /// The "N" format yields 32 hex digits with no dashes, so each instance addresses its own
    /// iframe.
    /// </summary>
    private readonly string _iframeId = $"pdf-viewer-{Guid.NewGuid():N}";
    private bool _iframeReady = false;
    private bool _isLoadingPdf = false;
    /// <summary>
    /// Only set on success, so after a failure FilePath still differs from it and the next
    /// parameter update retries.
    /// </summary>
    private string? _loadedFilePath = null;

    private bool IsLoading { get; set; } = true;
    private string? ErrorMessage { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        // Loads only after the iframe's first onload, only for a changed non-empty path, and not
        // while a load is running (that load picks the new path up when it ends); before onload,
        // OnIframeLoaded picks the path up.
        if (_iframeReady && FilePath != _loadedFilePath &&
            !string.IsNullOrEmpty(FilePath) && !_isLoadingPdf)
        {
            await LoadPdfAsync();
        }
    }

    /// <summary>
    /// The iframe may fire onload more than once; only the first call counts. The first load then
    /// starts after a fixed 1000 ms delay.
    /// </summary>
    private async Task OnIframeLoaded()
    {
        if (_iframeReady) return;
        _iframeReady = true;

        await Task.Delay(1000);

        if (!string.IsNullOrEmpty(FilePath) && !_isLoadingPdf)
        {
            await LoadPdfAsync();
        }
        else
        {
            // With no path to load, the loading state is cleared so the empty viewer shows.
            IsLoading = false;
            StateHasChanged();
        }
    }

    private async Task LoadPdfAsync()
    {
        if (string.IsNullOrEmpty(FilePath))
        {
            ErrorMessage = "No file path specified.";
            IsLoading = false;
            await OnError.InvokeAsync(ErrorMessage);
            return;
        }

        if (_isLoadingPdf) return;
        // The path is captured here so the check after the finally block can tell whether FilePath
        // changed during the load.
        var filePath = FilePath;

        try
        {
            _isLoadingPdf = true;
            IsLoading = true;
            ErrorMessage = null;
            StateHasChanged();

            await PdfViewerService.InitializeViewerAsync(_iframeId);

            // Pass InitialPage only when it is beyond the first page
            await PdfViewerService.LoadPdfFileAsync(_iframeId, filePath,
                InitialPage > 1 ? InitialPage : null);

            _loadedFilePath = filePath;
            IsLoading = false;
            await OnPdfLoaded.InvokeAsync(true);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            ErrorMessage = $"File not found: {ex.FileName}";
            IsLoading = false;
            await OnError.InvokeAsync(ErrorMessage);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException's message is shown unprefixed, while any other
            // exception gets the "Failed to load PDF" prefix.
            ErrorMessage = ex.Message;
            IsLoading = false;
            await OnError.InvokeAsync(ErrorMessage);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load PDF: {ex.Message}";
            IsLoading = false;
            await OnError.InvokeAsync(ErrorMessage);
        }
        finally
        {
            // The flag is cleared before the trailing check, so the recursive call is not stopped
            // by the guard.
            _isLoadingPdf = false;
            StateHasChanged();
        }

        // A path set while this load ran was skipped by the guard above; load it now.
        if (FilePath != filePath && !string.IsNullOrEmpty(FilePath)) await LoadPdfAsync();
    }

    public async Task GoToPageAsync(int pageNumber)
    {
        // Does nothing until a file has loaded. The two getters below return -1 in the same case.
        if (!_iframeReady || string.IsNullOrEmpty(_loadedFilePath)) return;
        await PdfViewerService.NavigateToPageAsync(_iframeId, pageNumber);
    }

    public async Task<int> GetCurrentPageAsync()
    {
        if (!_iframeReady || string.IsNullOrEmpty(_loadedFilePath)) return -1;
        return await PdfViewerService.GetCurrentPageAsync(_iframeId);
    }

    public async Task<int> GetPageCountAsync()
    {
        if (!_iframeReady || string.IsNullOrEmpty(_loadedFilePath)) return -1;
        return await PdfViewerService.GetPageCountAsync(_iframeId);
    }

    public async Task ReloadAsync()
    {
        // Clearing the path makes the same file load again. Until that load succeeds, page calls
        // are no-ops or return -1.
        _loadedFilePath = null;
        await LoadPdfAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (!string.IsNullOrEmpty(_iframeId))
        {
            // Releases whatever the service keeps for this iframe id.
            await PdfViewerService.DisposeViewerAsync(_iframeId);
        }
    }
}
