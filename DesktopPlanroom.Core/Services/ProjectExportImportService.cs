namespace DesktopPlanroom.Core.Services;

/// <summary>Writes and reads .dpr project packages.</summary>
public partial class ProjectExportImportService : IProjectExportImportService
{
}
