namespace DesktopPlanroom.Core.Services;

/// <summary>Exports a project to a .dpr package and imports one back.</summary>
public partial interface IProjectExportImportService
{
}
