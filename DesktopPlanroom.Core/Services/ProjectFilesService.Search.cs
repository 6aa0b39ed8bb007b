namespace DesktopPlanroom.Core.Services;

public partial class ProjectFilesService
{
    /// <summary>Every file anywhere in the project's folder whose text the search index takes.</summary>
    public async Task<List<string>> GetAllIndexableFilesAsync(int projectId)
    {
        var folder = await GetProjectFolderPathAsync(projectId);
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(SearchIndexingService.CanIndex).ToList()
            : [];
    }
}
