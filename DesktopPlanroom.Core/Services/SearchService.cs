namespace DesktopPlanroom.Core.Services;

/// <summary>Full-text queries against the search index.</summary>
public partial class SearchService
{
}
