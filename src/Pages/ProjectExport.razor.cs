/*
 * Blazor page code that lets the user pick which parts of a project to package, shows a running
 * size estimate, and runs the export with progress feedback. On initialization it loads the
 * project and its folder summary, preselects every folder, and requests an estimate. Each
 * selection handler changes selectedFolders or includeRootFiles, then asks for a new estimate.
 * StartExport asks for a save path, builds ExportOptions from the current selection, and passes a
 * progress reporter whose callbacks refresh the message and percent. After success the exported
 * path is kept for the completion view until StartNewExport clears it.
 */
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;

namespace DesktopPlanroom.Pages;

/// <summary>
/// Page for exporting a project to a .dpr package file.
/// </summary>
[Route("/projects/{ProjectId:int}/export")]
public partial class ProjectExport : ComponentBase
{
    [Parameter]
    public int ProjectId { get; set; }

    [Inject]
    private DialogService DialogService { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ProjectService ProjectService { get; set; } = default!;

    [Inject]
    private IProjectExportImportService ExportImportService { get; set; } = default!;

    private Project? project;
    private ProjectFilesSummary? folderSummary;
    private bool isLoading = true;
    private bool isExporting;
    private bool exportComplete;
    private string exportedFilePath = "";
    private bool metadataOnly = false;
    private bool includeRootFiles = true;
    private HashSet<string> selectedFolders = new();
    private int progressPercent;
    private string progressMessage = "";
    private ExportSizeEstimate? sizeEstimate;
    private int estimateRequest;

    /// <summary>
    /// Export needs no running export, a loaded project, and either metadata-only mode or at least
    /// one content source: a folder or the root files.
    /// </summary>
    private bool CanExport => !isExporting && project != null && 
        (metadataOnly || selectedFolders.Count > 0 || includeRootFiles);

    protected override async Task OnInitializedAsync()
    {
        await LoadProjectAsync();
    }

    private async Task LoadProjectAsync()
    {
        isLoading = true;
        try
        {
            project = await ProjectService.GetProjectByIdAsync(ProjectId);
            if (project != null)
            {
                folderSummary = await ExportImportService.GetProjectFolderStructureAsync(ProjectId);
                selectedFolders = folderSummary.Folders.Select(f => f.Name).ToHashSet();
                // Root files start unchecked when the project has none, so a project with no
                // folders and no root files keeps CanExport false unless metadataOnly is set.
                includeRootFiles = folderSummary.RootFileCount > 0;
                await UpdateSizeEstimate();
            }
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task UpdateSizeEstimate()
    {
        // Each request is numbered, so an earlier one that finishes last leaves the newer estimate.
        var request = ++estimateRequest;
        // The counter has already advanced, so any estimate still in flight is dropped when it
        // returns and cannot overwrite the cleared value.
        if (metadataOnly)
        {
            sizeEstimate = null;
            return;
        }

        var estimate = await ExportImportService.GetExportSizeEstimateAsync(
            ProjectId, selectedFolders, includeRootFiles);
        // Example: toggling folders A then B starts requests 1 and 2; if request 1 returns after
        // request 2, estimateRequest is 2, so result 1 is discarded.
        if (request != estimateRequest) return;
        sizeEstimate = estimate;
        StateHasChanged();
    }

    private Task ToggleFolder(string folderName, bool selected)
    {
        if (selected)
        {
            selectedFolders.Add(folderName);
        }
        else
        {
            selectedFolders.Remove(folderName);
        }
        // Returned to the event handler, so a failed estimate call is observed as in the other
        // handlers that update it.
        return UpdateSizeEstimate();
    }

    private async Task SelectAllFolders()
    {
        if (folderSummary != null)
        {
            selectedFolders = folderSummary.Folders.Select(f => f.Name).ToHashSet();
            // Unlike the initial load, select-all turns root files on even when the project has
            // none.
            includeRootFiles = true;
            await UpdateSizeEstimate();
        }
    }

    private async Task DeselectAllFolders()
    {
        selectedFolders.Clear();
        includeRootFiles = false;
        await UpdateSizeEstimate();
    }

    private async Task StartExport()
    {
        if (project == null) return;

        // Show save file dialog
        var defaultFileName = SanitizeFileName(project.ProjectName) + ".dpr";
        var outputPath = await DialogService.ShowSaveFileDialogAsync(
            "Export Project",
            "Desktop Planroom Package (*.dpr)|*.dpr",
            defaultFileName);

        // A null or empty path from the dialog ends the method before any export state is touched.
        if (string.IsNullOrEmpty(outputPath))
        {
            return; // User cancelled
        }

        isExporting = true;
        progressMessage = "Starting export...";
        progressPercent = 0;
        StateHasChanged();

        try
        {
            var options = new ExportOptions
            {
                ProjectId = ProjectId,
                OutputPath = outputPath,
                MetadataOnly = metadataOnly,
                IncludedFolders = selectedFolders.ToList(),
                IncludeRootFiles = includeRootFiles
            };

            // Progress<T> posts each report to the context it was created on, and InvokeAsync
            // queues the re-render on the component's dispatcher.
            var progress = new Progress<ExportImportProgress>(p =>
            {
                progressMessage = p.CurrentOperation;
                progressPercent = p.PercentComplete;
                InvokeAsync(StateHasChanged);
            });

            exportedFilePath = await ExportImportService.ExportProjectAsync(options, progress);
            exportComplete = true;
        }
        catch (Exception ex)
        {
            // On failure exportComplete stays false, so the page keeps showing the options, while
            // the finally block still clears isExporting.
            DialogService.ShowError($"An error occurred during export:\n\n{ex.Message}", "Export Failed");
        }
        finally
        {
            isExporting = false;
            StateHasChanged();
        }
    }

    private void StartNewExport()
    {
        exportComplete = false;
        exportedFilePath = "";
    }

    private void OpenExportFolder()
    {
        if (!string.IsNullOrEmpty(exportedFilePath))
        {
            var folderPath = Path.GetDirectoryName(exportedFilePath);
            if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
            {
                // Explorer's /select switch opens the folder with the file highlighted, and the
                // quotes keep paths with spaces intact.
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{exportedFilePath}\"");
            }
        }
    }

    private void GoBack()
    {
        NavigationManager.NavigateTo("/projects");
    }

    private static string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray());
        // Example: "Plan/Rev" loses the '/' and becomes "PlanRev"; a result longer than 50
        // characters is cut to its first 50 before ".dpr" is appended.
        return sanitized.Length > 50 ? sanitized[..50] : sanitized;
    }
}
