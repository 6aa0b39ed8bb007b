using System.ClientModel;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using OpenAI;
using OpenAI.Chat;

namespace DesktopPlanroom.Core.Services;

/// <summary>
/// The connection to the language model and the extraction helpers the pages call. The key is the
/// AI setting (AppSettingsService.GetAiApiKeyAsync); the endpoint comes from the configuration key
/// <c>OpenAI:Endpoint</c> (environment variable <c>OpenAI__Endpoint</c>), and without it the
/// package's default, the real service.
/// </summary>
public partial class AiService
{
    public const string EndpointConfigurationKey = "OpenAI:Endpoint";
    private const string ChatModel = "gpt-4o-mini";

    private readonly AppSettingsService _appSettings;
    private readonly string? _endpoint;

    public AiService(AppSettingsService appSettings, IConfiguration configuration)
    {
        _appSettings = appSettings;
        _endpoint = configuration[EndpointConfigurationKey];
    }

    /// <summary>A chat client with the current key; throws when AI is not configured.</summary>
    private async Task<ChatClient> CreateChatClientAsync()
    {
        string key = await _appSettings.GetAiApiKeyAsync()
            ?? throw new InvalidOperationException("AI is not configured. Enter an OpenAI key in AI Settings.");
        var options = new OpenAIClientOptions();
        if (!string.IsNullOrWhiteSpace(_endpoint))
        {
            options.Endpoint = new Uri(_endpoint);
        }

        return new ChatClient(ChatModel, new ApiKeyCredential(key), options);
    }

    /// <summary>
    /// Sends the text and image (PNG) under the system prompt, asking for a JSON object, and reads
    /// the reply as T.
    /// </summary>
    private async Task<T> CompleteJsonAsync<T>(string systemPrompt, string? text, byte[]? imageBytes = null)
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
        ChatCompletion completion = await client.CompleteChatAsync([new SystemChatMessage(systemPrompt), new UserChatMessage(parts)], options);
        string json = string.Concat(completion.Content.Select(part => part.Text));
        return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web)
            ?? throw new InvalidOperationException("The AI reply held no data.");
    }
}
