namespace DesktopPlanroom.Core.Services;

/// <summary>The lookup types (phases, statuses, project, plans-status, addenda, bidder, project-contact and document types).</summary>
public partial class SettingsService
{
}
