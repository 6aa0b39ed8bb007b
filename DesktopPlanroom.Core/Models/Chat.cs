namespace DesktopPlanroom.Core.Models;

/// <summary>An AI chat conversation, optionally about one project.</summary>
public class ChatConversation
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public int? ProjectId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Loaded with the conversation when it has a project.</summary>
    public Project? Project { get; set; }

    /// <summary>Filled only by ChatService.GetConversationAsync, oldest first.</summary>
    public List<DbChatMessage> Messages { get; set; } = [];
}

/// <summary>A saved chat message ("user" or "assistant").</summary>
public class DbChatMessage
{
    public int Id { get; set; }
    public int ConversationId { get; set; }
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";

    /// <summary>The tool calls behind an assistant reply, as the chat page serialized them.</summary>
    public string? ToolCallsJson { get; set; }

    public DateTime CreatedAt { get; set; }
}

/// <summary>The model's answer to a chat, after any tool calls were answered.</summary>
public class AiChatResponse
{
    public string Content { get; set; } = "";
    public List<AiToolCall> ToolCalls { get; set; } = [];

    /// <summary>The cards the overview tools returned, in call order.</summary>
    public List<AiDisplayCard> DisplayCards { get; set; } = [];
}

/// <summary>One tool call the model made; Arguments is its JSON text.</summary>
public class AiToolCall
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Arguments { get; set; } = "";
}

/// <summary>A clickable project or contact card shown above a chat reply.</summary>
public class AiDisplayCard
{
    /// <summary>"project" or "contact".</summary>
    public string Type { get; set; } = "";
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public List<string>? Details { get; set; }

    /// <summary>The in-app route the card opens.</summary>
    public string Link { get; set; } = "";
}
