/*
 * Code-behind for the PDF viewer page, with the file path and page number taken from the query
 * string. Going back uses the navigation history when possible and otherwise falls back to the
 * projects page. The file can be handed to the operating system's associated application, and both
 * launch failures and viewer errors are shown as warnings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Services;
using System.Diagnostics;

namespace DesktopPlanroom.Pages;

public partial class PdfViewerPage
{
    [Inject]
    private NavigationHistoryService NavigationHistory { get; set; } = null!;

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private DesktopPlanroom.Services.PdfViewerService PdfViewerService { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [SupplyParameterFromQuery]
    public string? FilePath { get; set; }

    /// <summary>
    /// Stays 1 when the query string has no page value.
    /// </summary>
    [SupplyParameterFromQuery]
    public int Page { get; set; } = 1;

    /// <summary>
    /// For "plans/A1.pdf" this gives "A1.pdf".
    /// </summary>
    private string FileName => !string.IsNullOrEmpty(FilePath)
        ? Path.GetFileName(FilePath)
        : "No file";

    private void GoBack()
    {
        // Use NavigationHistory service for safe navigation
        if (NavigationHistory.CanGoBack)
        {
            NavigationHistory.GoBack();
        }
        else
        {
            // Fallback: go to projects page
            NavigationManager.NavigateTo("/projects");
        }
    }

    private void OpenInSystemViewer()
    {
        // With no path there is nothing to launch, so it returns silently.
        if (string.IsNullOrEmpty(FilePath))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = FilePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A launch failure, such as a file with no associated application, is reported instead
            // of being thrown.
            DialogService.ShowWarning($"Could not open file: {ex.Message}", "Open Error");
        }
    }

    private void OnViewerError(string errorMessage)
    {
        DialogService.ShowWarning(errorMessage, "PDF Viewer Error");
    }
}
