/*
 * Stores AI chat conversations and their messages in two tables and reads them back. Conversation
 * lists come from one query that filters by project and/or id. A lookup per conversation then
 * attaches its project. GetConversationAsync reuses that query with a limit of one and adds the
 * messages in Id order. Adding a message also updates the conversation's UpdatedAt, which is the
 * key the list is sorted by. GenerateTitle is pure text work with no database access.
 */
using System.Text.RegularExpressions;
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

/// <summary>AI chat conversations and their messages, kept in the database.</summary>
public class ChatService
{
    /// <summary>
    /// This caps the title length in characters before the "..." suffix is added.
    /// </summary>
    private const int MaxTitleLength = 50;
    private readonly DatabaseService _database;
    /// <summary>
    /// Used only to attach the Project object to conversations that have a ProjectId.
    /// </summary>
    private readonly ProjectService _projects;

    public ChatService(DatabaseService database, ProjectService projects)
    {
        _database = database;
        _projects = projects;
    }

    /// <summary>The most recently updated conversations first, of one project or of all when <paramref name="projectId"/> is null; without their messages.</summary>
    public Task<List<ChatConversation>> GetConversationsAsync(int? projectId, int limit) => QueryConversationsAsync(projectId, null, limit);

    /// <summary>Conversations without messages, filtered by project and/or id when given.</summary>
    private async Task<List<ChatConversation>> QueryConversationsAsync(int? projectId, int? conversationId, int limit)
    {
        await _database.EnsureInitializedAsync();
        var conversations = new List<ChatConversation>();
        using (var connection = _database.OpenConnection())
        using (var command = connection.CreateCommand())
        {
            // A NULL parameter turns its filter off, so one statement serves both the project list
            // and the single-id lookup. Id DESC orders conversations that share the same
            // UpdatedAt.
            command.CommandText = """
                SELECT Id, Title, ProjectId, CreatedAt, UpdatedAt FROM ChatConversations
                WHERE ($projectId IS NULL OR ProjectId = $projectId) AND ($id IS NULL OR Id = $id)
                ORDER BY UpdatedAt DESC, Id DESC LIMIT $limit
                """;
            command.Parameters.AddWithValue("$projectId", (object?)projectId ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", (object?)conversationId ?? DBNull.Value);
            // The limit goes straight into SQLite's LIMIT, where a negative value means no limit.
            command.Parameters.AddWithValue("$limit", limit);
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                conversations.Add(new ChatConversation
                {
                    Id = reader.GetInt32(0),
                    Title = reader.GetString(1),
                    ProjectId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    CreatedAt = reader.GetDateTime(3),
                    UpdatedAt = reader.GetDateTime(4),
                });
            }
        }

        // Projects are loaded after the connection is disposed, with one GetProjectByIdAsync call
        // per conversation that has a ProjectId. Conversations without one keep Project unset.
        foreach (var conversation in conversations.Where(c => c.ProjectId.HasValue))
        {
            conversation.Project = await _projects.GetProjectByIdAsync(conversation.ProjectId!.Value);
        }

        return conversations;
    }

    /// <summary>The conversation with its project and its messages, oldest first; null when there is none with that id.</summary>
    public async Task<ChatConversation?> GetConversationAsync(int conversationId)
    {
        // A null project filter and a limit of 1 find the conversation whatever project it belongs
        // to. The query has already run EnsureInitializedAsync before this connection opens.
        var conversation = (await QueryConversationsAsync(null, conversationId, 1)).FirstOrDefault();
        if (conversation == null)
        {
            return null;
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Messages come back in Id order, the order they were inserted.
        command.CommandText = "SELECT Id, ConversationId, Role, Content, ToolCallsJson, CreatedAt FROM ChatMessages WHERE ConversationId = $id ORDER BY Id";
        command.Parameters.AddWithValue("$id", conversationId);
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            conversation.Messages.Add(new DbChatMessage
            {
                Id = reader.GetInt32(0),
                ConversationId = reader.GetInt32(1),
                Role = reader.GetString(2),
                Content = reader.GetString(3),
                ToolCallsJson = reader.IsDBNull(4) ? null : reader.GetString(4),
                CreatedAt = reader.GetDateTime(5),
            });
        }

        return conversation;
    }

    public async Task<ChatConversation> CreateConversationAsync(string title, int? projectId)
    {
        await _database.EnsureInitializedAsync();
        // The same local time is used for both columns, so a new conversation has CreatedAt equal
        // to UpdatedAt.
        var now = DateTime.Now;
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO ChatConversations (Title, ProjectId, CreatedAt, UpdatedAt) VALUES ($title, $projectId, $now, $now);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$projectId", (object?)projectId ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", now);
        // last_insert_rowid returns a 64-bit integer, hence the conversion to int.
        var id = Convert.ToInt32(await command.ExecuteScalarAsync());
        return new ChatConversation { Id = id, Title = title, ProjectId = projectId, CreatedAt = now, UpdatedAt = now };
    }

    /// <summary>Saves a message and marks the conversation as updated now.</summary>
    public async Task<DbChatMessage> AddMessageAsync(int conversationId, string role, string content, string? toolCallsJson = null)
    {
        await _database.EnsureInitializedAsync();
        // The message is built first so the same CreatedAt is written to the message row and to
        // the conversation's UpdatedAt.
        var message = new DbChatMessage { ConversationId = conversationId, Role = role, Content = content, ToolCallsJson = toolCallsJson, CreatedAt = DateTime.Now };
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // One command runs three statements: the insert, the UpdatedAt change, then a read of the
        // highest message Id in that conversation, which becomes the new message's Id.
        command.CommandText = """
            INSERT INTO ChatMessages (ConversationId, Role, Content, ToolCallsJson, CreatedAt) VALUES ($id, $role, $content, $toolCalls, $now);
            UPDATE ChatConversations SET UpdatedAt = $now WHERE Id = $id;
            SELECT MAX(Id) FROM ChatMessages WHERE ConversationId = $id;
            """;
        command.Parameters.AddWithValue("$id", conversationId);
        command.Parameters.AddWithValue("$role", role);
        command.Parameters.AddWithValue("$content", content);
        command.Parameters.AddWithValue("$toolCalls", (object?)toolCallsJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", message.CreatedAt);
        message.Id = Convert.ToInt32(await command.ExecuteScalarAsync());
        return message;
    }

    /// <summary>Deletes the conversation and its messages.</summary>
    public async Task DeleteConversationAsync(int conversationId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM ChatConversations WHERE Id = $id";
        command.Parameters.AddWithValue("$id", conversationId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A title from the first message: its whitespace collapsed, cut at a word before 50
    /// characters with "..." when longer, "New Chat" when empty.
    /// </summary>
    public string GenerateTitle(string firstUserMessage)
    {
        // Every run of whitespace, including newlines, becomes one space, then the ends are
        // trimmed. For example, "  Bid\n\n due?  " becomes "Bid due?". A null argument is treated
        // as empty.
        var text = Regex.Replace(firstUserMessage ?? "", @"\s+", " ").Trim();
        if (text.Length == 0)
        {
            return "New Chat";
        }

        if (text.Length <= MaxTitleLength)
        {
            return text;
        }

        // For a 60-character text, the cut keeps 50 characters. If the last space in them is at
        // index 30 (past 25), the title is the first 30 characters. If the only space is at index
        // 10, all 50 are kept and a word is split. Trailing spaces and , . ; : are then trimmed
        // and "..." is added, so a title can reach 53 characters.
        var cut = text[..MaxTitleLength];
        var lastSpace = cut.LastIndexOf(' ');
        return (lastSpace > MaxTitleLength / 2 ? cut[..lastSpace] : cut).TrimEnd(' ', ',', '.', ';', ':') + "...";
    }
}
