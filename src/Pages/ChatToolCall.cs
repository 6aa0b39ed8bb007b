namespace DesktopPlanroom.Pages;

/// <summary>
/// A tool call as the chat page saves it with an assistant message (DbChatMessage.ToolCallsJson)
/// and reads it back to rebuild the reply's cards. It lives here, not in Core, because the page
/// also imports OpenAI.Chat, whose own ChatToolCall would make the name ambiguous.
/// </summary>
public class ChatToolCall
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The call's arguments as JSON text.</summary>
    public string Arguments { get; set; } = "";
}
