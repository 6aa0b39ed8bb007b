namespace DesktopPlanroom.Core.Services;

/// <summary>The tools the AI chat offers the model, answered from the project database.</summary>
public class AiChatToolsService
{
}
