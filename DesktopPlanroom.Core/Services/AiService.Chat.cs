using System.Text.Json;
using DesktopPlanroom.Core.Models;
using OpenAI.Chat;

namespace DesktopPlanroom.Core.Services;

public partial class AiService
{
    /// <summary>
    /// Sends the conversation with the system prompt and the chat tools. Each tool call the model
    /// makes is answered by <paramref name="tools"/> and sent back, until the model replies with
    /// text; after <paramref name="maxToolRounds"/> rounds of tool calls it is asked to answer
    /// without tools. Failures of the call come through as exceptions.
    /// </summary>
    public async Task<AiChatResponse> SendChatMessageAsync(List<ChatMessage> messages, AiChatToolsService tools, string systemPrompt, int maxToolRounds)
    {
        ChatClient client = await CreateChatClientAsync();
        var conversation = new List<ChatMessage> { new SystemChatMessage(systemPrompt) };
        conversation.AddRange(messages);
        var options = new ChatCompletionOptions();
        foreach (ChatTool tool in tools.Tools)
        {
            options.Tools.Add(tool);
        }

        var response = new AiChatResponse();
        for (int round = 0; ; round++)
        {
            if (round == maxToolRounds)
            {
                options.ToolChoice = ChatToolChoice.CreateNoneChoice();
            }

            ChatCompletion completion = await client.CompleteChatAsync(conversation, options);
            if (completion.ToolCalls.Count == 0 || round == maxToolRounds)
            {
                response.Content = string.Concat(completion.Content.Select(part => part.Text));
                return response;
            }

            conversation.Add(new AssistantChatMessage(completion));
            foreach (ChatToolCall call in completion.ToolCalls)
            {
                string arguments = call.FunctionArguments.ToString();
                string result = await tools.ExecuteToolAsync(call.FunctionName, arguments);
                response.ToolCalls.Add(new AiToolCall { Id = call.Id, Name = call.FunctionName, Arguments = arguments });
                using (JsonDocument parsed = JsonDocument.Parse(result))
                {
                    if (parsed.RootElement.TryGetProperty("displayCard", out JsonElement card))
                    {
                        response.DisplayCards.Add(card.Deserialize<AiDisplayCard>(JsonSerializerOptions.Web)!);
                    }
                }

                conversation.Add(new ToolChatMessage(call.Id, result));
            }
        }
    }
}
