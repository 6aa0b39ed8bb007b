using Microsoft.JSInterop;

namespace DesktopPlanroom.Services;

/// <summary>
/// Thin wrapper over the PdfViewerInterop JavaScript functions; the file checks here run in .NET
/// before any bytes cross to the viewer.
/// </summary>
public class PdfViewerService
{
    private readonly IJSRuntime _jsRuntime;

    // Maximum file size in MB that can be opened in the PDF viewer
    public int MaxFileSizeMB { get; set; } = 50;

    public PdfViewerService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// Checks if a file can be opened in the embedded PDF viewer
    /// </summary>
    public bool CanOpenInViewer(string? filePath)
    {
        // The extension check runs first and also rejects null or blank paths, so File.Exists
        // below only sees a non-empty .pdf path.
        if (!IsPdfFile(filePath))
        {
            return false;
        }

        // Check if file exists
        if (!File.Exists(filePath))
        {
            return false;
        }

        // Check file size
        var fileInfo = new FileInfo(filePath);
        // Size is compared in binary megabytes, so a 52,428,800-byte file is exactly 50.0 MB and
        // still passes at the default limit.
        var fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);
        
        return fileSizeMB <= MaxFileSizeMB;
    }

    /// <summary>
    /// Gets the file size in MB
    /// </summary>
    public double GetFileSizeMB(string? filePath)
    {
        if (!File.Exists(filePath))
        {
            // Returns -1 as a "missing file" marker instead of throwing; callers must test for a
            // negative value before formatting it as a size.
            return -1;
        }

        var fileInfo = new FileInfo(filePath);
        return fileInfo.Length / (1024.0 * 1024.0);
    }

    /// <summary>
    /// Converts a PDF file to base64 string for loading into the viewer
    /// </summary>
    public async Task<string> GetPdfBase64Async(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("PDF file not found.", filePath);
        }

        var fileInfo = new FileInfo(filePath);
        var fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);

        // Repeats the limit check from CanOpenInViewer because this method can be called directly,
        // and the whole file is read into memory and grows by about a third when base64-encoded.
        if (fileSizeMB > MaxFileSizeMB)
        {
            throw new InvalidOperationException($"File size ({fileSizeMB:F1} MB) exceeds maximum allowed size ({MaxFileSizeMB} MB).");
        }

        var bytes = await File.ReadAllBytesAsync(filePath);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Common PDF file extensions
    /// </summary>
    private static readonly string[] PdfExtensions = new[] { ".pdf" };

    /// <summary>
    /// Checks if a file is a PDF based on its extension
    /// </summary>
    public static bool IsPdfFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var extension = Path.GetExtension(filePath);
        // Comparison ignores case, so "PLAN.PDF" and "plan.Pdf" both count as PDFs.
        return PdfExtensions.Any(ext => string.Equals(ext, extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Initializes the PDF viewer in an iframe
    /// </summary>
    public async Task<bool> InitializeViewerAsync(string iframeId)
    {
        return await _jsRuntime.InvokeAsync<bool>("PdfViewerInterop.initialize", iframeId);
    }

    /// <summary>
    /// Loads a PDF from base64 data into the viewer
    /// </summary>
    public async Task<bool> LoadPdfFromBase64Async(string iframeId, string base64Data, int? initialPage = null)
    {
        // A null initialPage is passed through to JavaScript as null, leaving the starting page to
        // the viewer script.
        return await _jsRuntime.InvokeAsync<bool>("PdfViewerInterop.loadPdfFromBase64", iframeId, base64Data, initialPage);
    }

    /// <summary>
    /// Loads a PDF file from the specified path
    /// </summary>
    public async Task LoadPdfFileAsync(string iframeId, string filePath, int? initialPage = null)
    {
        var base64 = await GetPdfBase64Async(filePath);
        // The bool result from the viewer is discarded here, so a failed load is not reported to
        // callers of this method.
        await LoadPdfFromBase64Async(iframeId, base64, initialPage);
    }

    /// <summary>
    /// Navigates to a specific page
    /// </summary>
    public async Task<bool> NavigateToPageAsync(string iframeId, int pageNumber)
    {
        return await _jsRuntime.InvokeAsync<bool>("PdfViewerInterop.navigateToPage", iframeId, pageNumber);
    }

    /// <summary>
    /// Gets the current page number
    /// </summary>
    public async Task<int> GetCurrentPageAsync(string iframeId)
    {
        return await _jsRuntime.InvokeAsync<int>("PdfViewerInterop.getCurrentPage", iframeId);
    }

    /// <summary>
    /// Gets the total page count
    /// </summary>
    public async Task<int> GetPageCountAsync(string iframeId)
    {
        return await _jsRuntime.InvokeAsync<int>("PdfViewerInterop.getPageCount", iframeId);
    }

    /// <summary>
    /// Disposes the viewer
    /// </summary>
    public async Task DisposeViewerAsync(string iframeId)
    {
        try
        {
            // Disposal can run while the WebView is being torn down, so a disconnected JS runtime
            // is not treated as an error.
            await _jsRuntime.InvokeVoidAsync("PdfViewerInterop.dispose", iframeId);
        }
        catch (JSDisconnectedException)
        {
            // Ignore if JS is disconnected during disposal
        }
    }
}
