using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using DesktopPlanroom.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DesktopPlanroom.Services;

/// <summary>
/// Client for the user's web account: sign-in and sign-out, the saved session, the credit balance,
/// the AI allowance and publishing projects (WebPublishService.Publishing.cs). The account server's address comes from the configuration key
/// <c>WebAccount:BaseUrl</c> (environment variable <c>WebAccount__BaseUrl</c>); there is no
/// default address. Registered as a singleton, so the signed-in state is shared by the whole app.
/// </summary>
public partial class WebPublishService
{
    /// <summary>
    /// Configuration key holding the web account server's base URL.
    /// </summary>
    public const string BaseUrlConfigurationKey = "WebAccount:BaseUrl";

    /// <summary>
    /// Setting key under which the session token is saved between launches.
    /// </summary>
    public const string SessionTokenSettingKey = "WebSessionToken";

    /// <summary>
    /// Setting key under which the signed-in e-mail address is saved.
    /// </summary>
    public const string SessionEmailSettingKey = "WebSessionEmail";

    /// <summary>
    /// Setting key under which the account's AI key is stored while the account has an AI
    /// allowance; it is removed (null) otherwise.
    /// </summary>
    public const string AiApiKeySettingKey = "WebAiApiKey";

    private readonly AppSettingsService _appSettings;
    private readonly ProjectService _projects;
    private readonly ProjectFilesService _projectFiles;
    private readonly ILogger<WebPublishService> _logger;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The token of the current session, or null when signed out.
    /// </summary>
    private string? _sessionToken;

    /// <summary>
    /// Initializes the service with the configured web account address.
    /// </summary>
    /// <param name="configuration">Configuration holding <c>WebAccount:BaseUrl</c>.</param>
    /// <param name="appSettings">Settings store for the session token, the AI key and the project files folder.</param>
    /// <param name="projects">The local projects that get published.</param>
    /// <param name="projectFiles">Where each project's files are kept.</param>
    /// <param name="logger">Logger for failed requests.</param>
    public WebPublishService(IConfiguration configuration, AppSettingsService appSettings, ProjectService projects, ProjectFilesService projectFiles, ILogger<WebPublishService> logger)
    {
        _appSettings = appSettings;
        _projects = projects;
        _projectFiles = projectFiles;
        _logger = logger;
        // A trailing slash is dropped because callers append paths such as "/Account/Credits".
        WebBaseUrl = (configuration[BaseUrlConfigurationKey] ?? string.Empty).Trim().TrimEnd('/');
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Base URL of the web account server, without a trailing slash; empty when not configured.
    /// </summary>
    public string WebBaseUrl { get; }

    /// <summary>
    /// Whether a web account session is active.
    /// </summary>
    public bool IsLoggedIn { get; private set; }

    /// <summary>
    /// Display name of the signed-in account, or null when signed out or when the account has none.
    /// </summary>
    public string? CurrentUserDisplayName { get; private set; }

    /// <summary>
    /// E-mail address of the signed-in account, or null when signed out.
    /// </summary>
    public string? CurrentUserEmail { get; private set; }

    /// <summary>
    /// Credit balance from the last account info the server returned; 0 when signed out.
    /// </summary>
    public decimal CachedCreditBalance { get; private set; }

    /// <summary>
    /// Whether the account has an AI allowance, as of the last <see cref="RefreshAiConfigAsync"/>.
    /// </summary>
    public bool IsAiConfigured { get; private set; }

    /// <summary>
    /// The account's AI spending limit, as of the last <see cref="RefreshAiConfigAsync"/>.
    /// </summary>
    public decimal AiSpendingLimit { get; private set; }

    /// <summary>
    /// The part of the AI spending limit already used, as of the last
    /// <see cref="RefreshAiConfigAsync"/>.
    /// </summary>
    public decimal AiSpendingUsed { get; private set; }

    /// <summary>
    /// Raised after a login, a logout, a successful session restore, when the server turns out
    /// to have ended the session, and when a publish or an account read changes the credit
    /// balance. It may be raised off the UI thread.
    /// </summary>
    public event Action? LoginStateChanged;

    /// <summary>
    /// Signs in to the web account, saves the session token and e-mail, and loads the account
    /// info and AI allowance. Network and server failures come back as an unsuccessful result.
    /// </summary>
    /// <param name="email">The account's e-mail address.</param>
    /// <param name="password">The account's password.</param>
    /// <returns>The outcome; on failure <see cref="WebLoginResult.ErrorMessage"/> says why.</returns>
    public async Task<WebLoginResult> LoginAsync(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            return WebLoginResult.Failed("Enter your e-mail address and password.");
        }

        if (string.IsNullOrEmpty(WebBaseUrl))
        {
            return WebLoginResult.Failed(
                "The web account address is not set. Set WebAccount:BaseUrl (environment variable WebAccount__BaseUrl).");
        }

        LoginResponse? login;
        try
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                BuildUri("/api/auth/login"), new LoginRequest(email.Trim(), password));
            if (!response.IsSuccessStatusCode)
            {
                string message = await ReadErrorMessageAsync(response);
                _logger.LogWarning("Web account login failed with status {StatusCode}: {Message}", (int)response.StatusCode, message);
                return WebLoginResult.Failed(message);
            }

            login = await response.Content.ReadFromJsonAsync<LoginResponse>();
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            _logger.LogWarning(ex, "Could not reach the web account at {BaseUrl}", WebBaseUrl);
            return WebLoginResult.Failed($"Could not reach the web account at {WebBaseUrl}: {ex.Message}");
        }

        if (login == null || string.IsNullOrEmpty(login.Token))
        {
            return WebLoginResult.Failed("The web account sent an unreadable sign-in answer.");
        }

        string signedInEmail = string.IsNullOrEmpty(login.Email) ? email.Trim() : login.Email;
        await _appSettings.SetValueAsync(SessionTokenSettingKey, login.Token);
        await _appSettings.SetValueAsync(SessionEmailSettingKey, signedInEmail);

        _sessionToken = login.Token;
        IsLoggedIn = true;
        CurrentUserEmail = signedInEmail;
        CurrentUserDisplayName = string.IsNullOrWhiteSpace(login.DisplayName) ? null : login.DisplayName;
        CachedCreditBalance = 0;

        // The sign-in stands even if these two reads fail; the header then shows 0 credits and
        // Home shows no AI allowance until a refresh succeeds.
        await LoadAccountAsync();
        if (IsLoggedIn)
        {
            await RefreshAiConfigAsync();
        }

        if (!IsLoggedIn)
        {
            // The server rejected the new token straight away; ClearSessionAsync has already
            // raised LoginStateChanged.
            return WebLoginResult.Failed("The web account ended the session right after sign-in.");
        }

        LoginStateChanged?.Invoke();
        return new WebLoginResult
        {
            Success = true,
            Email = CurrentUserEmail,
            DisplayName = CurrentUserDisplayName,
        };
    }

    /// <summary>
    /// Signs out: tells the server (a network failure is ignored), removes the saved token, e-mail
    /// and AI key, clears the account state and raises <see cref="LoginStateChanged"/>.
    /// </summary>
    public async Task LogoutAsync()
    {
        string? token = _sessionToken ?? await _appSettings.GetValueAsync(SessionTokenSettingKey);
        if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(WebBaseUrl))
        {
            try
            {
                using HttpRequestMessage request = CreateRequest(HttpMethod.Post, "/api/auth/logout", token);
                using HttpResponseMessage response = await _httpClient.SendAsync(request);
                // Any answer is fine: the session is ended locally whatever the server says.
            }
            catch (Exception ex) when (IsRequestFailure(ex))
            {
                _logger.LogWarning(ex, "Could not tell the web account about the logout");
            }
        }

        await ClearSessionAsync(raiseEvent: true);
    }

    /// <summary>
    /// Restores the saved session, if any, by asking the server for the account. A rejected token
    /// is removed; a network or server failure leaves the app signed out but keeps the token for
    /// the next try. Never throws.
    /// </summary>
    /// <returns>True when the session was restored.</returns>
    public async Task<bool> TryRestoreSessionAsync()
    {
        try
        {
            string? token = await _appSettings.GetValueAsync(SessionTokenSettingKey);
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            if (string.IsNullOrEmpty(WebBaseUrl))
            {
                _logger.LogInformation("A web session is saved but {Key} is not set; not restoring it", BaseUrlConfigurationKey);
                await ResetStateAsync();
                return false;
            }

            AccountResponse? account;
            using (HttpRequestMessage request = CreateRequest(HttpMethod.Get, "/api/account", token))
            using (HttpResponseMessage response = await _httpClient.SendAsync(request))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logger.LogInformation("The saved web session has expired");
                    await ClearSessionAsync(raiseEvent: false);
                    return false;
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Restoring the web session failed with status {StatusCode}", (int)response.StatusCode);
                    await ResetStateAsync();
                    return false;
                }

                account = await response.Content.ReadFromJsonAsync<AccountResponse>();
            }

            if (account == null)
            {
                await ResetStateAsync();
                return false;
            }

            _sessionToken = token;
            IsLoggedIn = true;
            ApplyAccount(account);
            await RefreshAiConfigAsync();
            if (!IsLoggedIn)
            {
                return false;
            }

            LoginStateChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // The layout awaits this on start-up without a try/catch, so nothing may escape.
            _logger.LogWarning(ex, "Could not restore the web session");
            try
            {
                await ResetStateAsync();
            }
            catch (Exception resetEx)
            {
                _logger.LogWarning(resetEx, "Could not reset the web session state");
            }

            return false;
        }
    }

    /// <summary>
    /// Reads the account's AI allowance into <see cref="IsAiConfigured"/>,
    /// <see cref="AiSpendingLimit"/> and <see cref="AiSpendingUsed"/>, and stores the account's AI
    /// key under <see cref="AiApiKeySettingKey"/> (null when the account has no allowance). When
    /// signed out, the allowance is cleared. A network or server failure keeps the last values; a
    /// rejected token ends the session.
    /// </summary>
    public async Task RefreshAiConfigAsync()
    {
        if (!IsLoggedIn || string.IsNullOrEmpty(_sessionToken))
        {
            ClearAiState();
            await _appSettings.SetValueAsync(AiApiKeySettingKey, null);
            return;
        }

        AiConfigResponse? config;
        try
        {
            using HttpRequestMessage request = CreateRequest(HttpMethod.Get, "/api/ai/config", _sessionToken);
            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogInformation("The web account ended the session");
                await ClearSessionAsync(raiseEvent: true);
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Reading the AI allowance failed with status {StatusCode}", (int)response.StatusCode);
                return;
            }

            config = await response.Content.ReadFromJsonAsync<AiConfigResponse>();
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            _logger.LogWarning(ex, "Could not read the AI allowance");
            return;
        }

        if (config == null)
        {
            return;
        }

        IsAiConfigured = config.IsConfigured;
        AiSpendingLimit = config.SpendingLimit;
        AiSpendingUsed = config.SpendingUsed;
        // The key is kept only while the allowance stands, so the app's "AI configured" check,
        // which reads this setting, agrees with IsAiConfigured.
        string? apiKey = config.IsConfigured && !string.IsNullOrEmpty(config.ApiKey) ? config.ApiKey : null;
        await _appSettings.SetValueAsync(AiApiKeySettingKey, apiKey);
    }

    /// <summary>
    /// Reads the signed-in account into the display name, e-mail and cached credit balance. A
    /// network or server failure keeps the current values; a rejected token ends the session.
    /// </summary>
    /// <returns>The account as read, or null when it could not be read.</returns>
    private async Task<AccountResponse?> LoadAccountAsync()
    {
        if (string.IsNullOrEmpty(_sessionToken))
        {
            return null;
        }

        try
        {
            using HttpRequestMessage request = CreateRequest(HttpMethod.Get, "/api/account", _sessionToken);
            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogInformation("The web account ended the session");
                await ClearSessionAsync(raiseEvent: true);
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Reading the web account failed with status {StatusCode}", (int)response.StatusCode);
                return null;
            }

            AccountResponse? account = await response.Content.ReadFromJsonAsync<AccountResponse>();
            if (account != null)
            {
                ApplyAccount(account);
            }

            return account;
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            _logger.LogWarning(ex, "Could not read the web account");
            return null;
        }
    }

    /// <summary>
    /// Copies account info from the server into the public state.
    /// </summary>
    private void ApplyAccount(AccountResponse account)
    {
        if (!string.IsNullOrEmpty(account.Email))
        {
            CurrentUserEmail = account.Email;
        }

        CurrentUserDisplayName = string.IsNullOrWhiteSpace(account.DisplayName) ? null : account.DisplayName;
        CachedCreditBalance = account.CreditBalance;
    }

    /// <summary>
    /// Ends the session locally: removes the saved token, e-mail and AI key and clears the state.
    /// </summary>
    /// <param name="raiseEvent">Whether to raise <see cref="LoginStateChanged"/> afterwards.</param>
    private async Task ClearSessionAsync(bool raiseEvent)
    {
        try
        {
            await _appSettings.SetValueAsync(SessionTokenSettingKey, null);
            await _appSettings.SetValueAsync(SessionEmailSettingKey, null);
            await _appSettings.SetValueAsync(AiApiKeySettingKey, null);
        }
        finally
        {
            // The in-memory state is cleared even if a settings write fails, so the UI shows the
            // user as signed out.
            ClearState();
            if (raiseEvent)
            {
                LoginStateChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Clears the in-memory state and the stored AI key but keeps the saved token, for when the
    /// session cannot be used now but may be restored on a later try.
    /// </summary>
    private async Task ResetStateAsync()
    {
        ClearState();
        await _appSettings.SetValueAsync(AiApiKeySettingKey, null);
    }

    /// <summary>
    /// Clears the in-memory session and account state.
    /// </summary>
    private void ClearState()
    {
        _sessionToken = null;
        IsLoggedIn = false;
        CurrentUserDisplayName = null;
        CurrentUserEmail = null;
        CachedCreditBalance = 0;
        ClearAiState();
    }

    /// <summary>
    /// Clears the in-memory AI allowance.
    /// </summary>
    private void ClearAiState()
    {
        IsAiConfigured = false;
        AiSpendingLimit = 0;
        AiSpendingUsed = 0;
    }

    /// <summary>
    /// Builds an absolute URI on the web account server.
    /// </summary>
    /// <param name="path">Path starting with '/'.</param>
    private Uri BuildUri(string path)
    {
        return new Uri(WebBaseUrl + path, UriKind.Absolute);
    }

    /// <summary>
    /// Creates a request carrying the session token as a bearer token.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, string token)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, BuildUri(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// Reads the server's <c>{ "error": "..." }</c> message from a failed response, falling back
    /// to the status code when the body has none.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, string failure = "Sign-in failed")
    {
        try
        {
            ErrorResponse? error = await response.Content.ReadFromJsonAsync<ErrorResponse>();
            if (!string.IsNullOrWhiteSpace(error?.Error))
            {
                return error.Error;
            }
        }
        catch (Exception ex) when (ex is JsonException || ex is NotSupportedException || ex is HttpRequestException)
        {
            // Not a JSON error body; the status code is reported instead.
        }

        return $"{failure} ({(int)response.StatusCode} {response.ReasonPhrase}).";
    }

    /// <summary>
    /// Whether an exception is a failed request: no connection, a timeout, an unreadable answer or
    /// an unusable configured address.
    /// </summary>
    private static bool IsRequestFailure(Exception ex)
    {
        return ex is HttpRequestException
            || ex is TaskCanceledException
            || ex is JsonException
            || ex is NotSupportedException
            || ex is UriFormatException;
    }

    private sealed record LoginRequest(string Email, string Password);

    private sealed record LoginResponse(string? Token, string? DisplayName, string? Email);

    private sealed record AccountResponse(string? Email, string? DisplayName, decimal CreditBalance);

    private sealed record AiConfigResponse(bool IsConfigured, decimal SpendingLimit, decimal SpendingUsed, string? ApiKey);

    private sealed record ErrorResponse(string? Error);
}

/// <summary>
/// Outcome of <see cref="WebPublishService.LoginAsync"/>.
/// </summary>
public class WebLoginResult
{
    /// <summary>
    /// Whether the sign-in succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Why the sign-in failed; null on success.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The signed-in account's e-mail address; null on failure.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// The signed-in account's display name; null on failure or when the account has none.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Creates a failed result with the given message.
    /// </summary>
    /// <param name="message">Why the sign-in failed.</param>
    /// <returns>The failed result.</returns>
    internal static WebLoginResult Failed(string message)
    {
        return new WebLoginResult { Success = false, ErrorMessage = message };
    }
}
