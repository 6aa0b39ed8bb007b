namespace DesktopPlanroom.Core.Services;

public partial class ProjectFilesService
{
    /// <summary>The project's folder (absolute): its id under the project files root.</summary>
    public async Task<string> GetProjectFolderPathAsync(int projectId)
    {
        return Path.Combine(await _appSettings.GetProjectFilesFolderAsync(), projectId.ToString());
    }
}
