namespace DesktopPlanroom.Core.Services;

/// <summary>The connection to the language model and the extraction helpers the pages call.</summary>
public partial class AiService
{
}
