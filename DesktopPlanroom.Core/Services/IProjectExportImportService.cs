using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

/// <summary>Exports a project to a .dpr package and imports one back.</summary>
public partial interface IProjectExportImportService
{
    /// <summary>The top-level folders and root files of the project's folder, to choose from.</summary>
    Task<ProjectFilesSummary> GetProjectFolderStructureAsync(int projectId);

    Task<ExportSizeEstimate> GetExportSizeEstimateAsync(int projectId, IEnumerable<string> selectedFolders, bool includeRootFiles);

    /// <summary>Writes the package and returns its path.</summary>
    Task<string> ExportProjectAsync(ExportOptions options, IProgress<ExportImportProgress> progress);

    /// <summary>
    /// Reads a package's manifest and suggests local contacts for its contacts; throws
    /// InvalidDataException for a file that is not a readable package.
    /// </summary>
    Task<(ProjectExportManifest Manifest, ImportResult Result)> ValidatePackageAsync(string packagePath);

    /// <summary>Creates a new project from the package, with its rows, contacts and files.</summary>
    Task<ImportResult> ImportProjectAsync(ImportOptions options, IProgress<ExportImportProgress> progress);
}
