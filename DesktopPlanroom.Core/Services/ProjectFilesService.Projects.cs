using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectFilesService
{
    /// <summary>Files anywhere in the project's folder; 0 when it has none.</summary>
    public async Task<int> GetProjectFileCountAsync(int projectId)
    {
        var folder = await GetProjectFolderPathAsync(projectId);
        return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count() : 0;
    }

    /// <summary>Deletes the project's folder with everything in it.</summary>
    public async Task DeleteProjectFolderAsync(int projectId)
    {
        var folder = await GetProjectFolderPathAsync(projectId);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The top-level folders (counting the files beneath each) and the files directly in the project's folder.</summary>
    public async Task<ProjectFilesSummary> GetProjectFilesSummaryAsync(int projectId)
    {
        var folder = await GetProjectFolderPathAsync(projectId);
        var summary = new ProjectFilesSummary();
        if (!Directory.Exists(folder))
        {
            return summary;
        }
        foreach (var directory in new DirectoryInfo(folder).GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            var files = directory.GetFiles("*", SearchOption.AllDirectories);
            summary.Folders.Add(new ProjectFolderSummary { Name = directory.Name, FileCount = files.Length, Size = files.Sum(f => f.Length) });
        }
        var rootFiles = new DirectoryInfo(folder).GetFiles();
        summary.RootFileCount = rootFiles.Length;
        summary.RootSize = rootFiles.Sum(f => f.Length);
        return summary;
    }
}
