namespace DesktopPlanroom.Core.Services;

public partial class AppSettingsService
{
    /// <summary>Setting key of the user's own OpenAI key, entered on the AI settings page.</summary>
    public const string OpenAiApiKeySettingKey = "OpenAiApiKey";

    /// <summary>
    /// Setting key under which WebPublishService keeps the web account's AI key while the account
    /// has an AI allowance (WebPublishService.AiApiKeySettingKey; Core cannot reference it).
    /// </summary>
    private const string WebAiApiKeySettingKey = "WebAiApiKey";

    /// <summary>The key AI calls use: the user's own key, else the web account's; null when neither is set.</summary>
    public async Task<string?> GetAiApiKeyAsync()
    {
        string? key = await GetValueAsync(OpenAiApiKeySettingKey);
        if (string.IsNullOrWhiteSpace(key))
        {
            key = await GetValueAsync(WebAiApiKeySettingKey);
        }

        return string.IsNullOrWhiteSpace(key) ? null : key;
    }

    /// <summary>Whether AI features can run, i.e. whether <see cref="GetAiApiKeyAsync"/> has a key.</summary>
    public async Task<bool> IsAiConfiguredAsync() => await GetAiApiKeyAsync() != null;
}
