namespace DesktopPlanroom.Core.Services;

/// <summary>AI chat conversations and their messages, kept in the database.</summary>
public class ChatService
{
}
