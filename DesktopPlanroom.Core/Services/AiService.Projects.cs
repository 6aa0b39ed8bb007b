using System.Text.Json;
using DesktopPlanroom.Core.Models;
using OpenAI.Chat;

namespace DesktopPlanroom.Core.Services;

public partial class AiService
{
    /// <summary>The project contacts (company and role) found in pasted text or an image; empty when none.</summary>
    public async Task<List<ProjectContactSmartPasteResult>?> ExtractProjectContactsAsync(string? text, byte[]? imageBytes)
    {
        var reply = await CompleteProjectJsonAsync("""
            You read construction bid documents. Find the companies named in the user's text or image that have a
            role on the project (owner, architect, engineer, plan room, construction manager, ...).
            Answer only with JSON: {"contacts": [{"companyName": "...", "contactRole": "Owner", "notes": "...",
            "isPlansFrom": false, "isPlanIssuer": false}]}. contactRole is a short role name such as Owner, Architect,
            Engineer, Plan Room or Other; isPlansFrom is true for the company the plans are obtained from, isPlanIssuer
            for the one issuing them. Leave out anything not given.
            """, text, imageBytes);
        return reply.Deserialize<ContactsReply>(JsonSerializerOptions.Web)?.Contacts ?? [];
    }

    /// <summary>
    /// Sends the instructions and the user's text and/or image, asking for a JSON object, and
    /// returns the object the model answered.
    /// </summary>
    private async Task<JsonElement> CompleteProjectJsonAsync(string instructions, string? text, byte[]? imageBytes)
    {
        ChatClient client = await CreateChatClientAsync();
        var parts = new List<ChatMessageContentPart>();
        if (!string.IsNullOrWhiteSpace(text))
        {
            parts.Add(ChatMessageContentPart.CreateTextPart(text));
        }
        if (imageBytes is { Length: > 0 })
        {
            parts.Add(ChatMessageContentPart.CreateImagePart(BinaryData.FromBytes(imageBytes), "image/png"));
        }
        var options = new ChatCompletionOptions { ResponseFormat = ChatResponseFormat.CreateJsonObjectFormat() };
        ChatCompletion completion = await client.CompleteChatAsync([new SystemChatMessage(instructions), new UserChatMessage(parts)], options);
        using var document = JsonDocument.Parse(string.Concat(completion.Content.Select(part => part.Text)));
        return document.RootElement.Clone();
    }

    private sealed record ContactsReply(List<ProjectContactSmartPasteResult>? Contacts);
}
