using System.ClientModel;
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
}
