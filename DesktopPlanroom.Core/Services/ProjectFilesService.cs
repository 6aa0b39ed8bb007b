namespace DesktopPlanroom.Core.Services;

/// <summary>The files of each project, kept in its folder under the project files root.</summary>
public partial class ProjectFilesService
{
    private readonly AppSettingsService _appSettings;
    private SearchIndexingService? _searchIndexing;

    public ProjectFilesService(AppSettingsService appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>Files added or changed after this call are queued for the search index.</summary>
    public void SetSearchIndexingService(SearchIndexingService searchIndexingService)
    {
        _searchIndexing = searchIndexingService;
    }
}
