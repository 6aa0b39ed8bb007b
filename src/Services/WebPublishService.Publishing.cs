using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DesktopPlanroom.Core.Models;
using Microsoft.Extensions.Logging;

namespace DesktopPlanroom.Services;

/// <summary>
/// Publishing projects to the web account: the credit balance, the credit estimate, publishing a
/// project's data and files, and the list of published projects. A project's files are the files
/// under its folder, <c>{project files folder}/{project id}</c>.
/// </summary>
public partial class WebPublishService
{
    private const string NotSignedInMessage = "Sign in to the web account first.";
    private const string SessionEndedMessage = "The web account ended the session; sign in again.";

    /// <summary>
    /// Reads the signed-in account and updates <see cref="CachedCreditBalance"/>.
    /// </summary>
    /// <returns>The account, or null when signed out or when it could not be read.</returns>
    public async Task<AccountInfo?> GetAccountInfoAsync()
    {
        decimal balance = CachedCreditBalance;
        AccountResponse? account = await LoadAccountAsync();
        if (CachedCreditBalance != balance)
        {
            LoginStateChanged?.Invoke();
        }

        return account == null ? null : new AccountInfo { Email = CurrentUserEmail, CreditBalance = account.CreditBalance };
    }

    /// <summary>
    /// Asks the web account what publishing a project would cost: its data and files are measured
    /// here and the account prices them. Failures come back in <see cref="CreditEstimate.Error"/>.
    /// </summary>
    /// <param name="localProjectId">The local project's id.</param>
    public async Task<CreditEstimate> CalculateCreditsAsync(int localProjectId)
    {
        if (!IsLoggedIn || string.IsNullOrEmpty(_sessionToken))
        {
            return new CreditEstimate { Error = NotSignedInMessage };
        }

        Project? project = await _projects.GetProjectByIdAsync(localProjectId);
        if (project == null)
        {
            return new CreditEstimate { Error = "The project no longer exists." };
        }

        var (_, files) = await ListProjectFilesAsync(localProjectId);
        long fileBytes = files.Sum(file => new FileInfo(file).Length);
        long sizeBytes = SerializeProject(project).Length + fileBytes;
        CreditEstimate estimate = new CreditEstimate { FileSizeMB = fileBytes / (1024m * 1024m) };
        try
        {
            using HttpRequestMessage request = CreateRequest(HttpMethod.Post, "/api/publish/estimate", _sessionToken);
            request.Content = JsonContent.Create(new EstimateRequest(sizeBytes));
            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await ClearSessionAsync(raiseEvent: true);
                estimate.Error = SessionEndedMessage;
            }
            else if (!response.IsSuccessStatusCode)
            {
                estimate.Error = await ReadErrorMessageAsync(response, "Estimating failed");
            }
            else
            {
                EstimateResponse answer = await response.Content.ReadFromJsonAsync<EstimateResponse>()
                    ?? throw new JsonException("Empty estimate.");
                estimate.CreditsRequired = answer.CreditsRequired;
                estimate.CanAfford = answer.CanAfford;
            }
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            _logger.LogWarning(ex, "Could not get a credit estimate for project {ProjectId}", localProjectId);
            estimate.Error = $"Could not reach the web account at {WebBaseUrl}: {ex.Message}";
        }

        return estimate;
    }

    /// <summary>
    /// Publishes (or publishes again) a project's data and files to the web account, which
    /// charges the credits and refuses when the balance does not cover them. On success
    /// <see cref="CachedCreditBalance"/> is the remaining balance.
    /// </summary>
    /// <param name="localProjectId">The local project's id.</param>
    /// <param name="customSlug">The address under <c>/p/</c>; blank lets the account make one from the name.</param>
    /// <param name="isPublic">Whether anyone may find the project.</param>
    /// <param name="password">A password viewers must give; blank for none.</param>
    public async Task<WebPublishResult> PublishProjectAsync(int localProjectId, string? customSlug, bool isPublic, string? password)
    {
        if (!IsLoggedIn || string.IsNullOrEmpty(_sessionToken))
        {
            return new WebPublishResult { Error = NotSignedInMessage };
        }

        Project? project = await _projects.GetProjectByIdAsync(localProjectId);
        if (project == null)
        {
            return new WebPublishResult { Error = "The project no longer exists." };
        }

        (string folder, List<string> files) = await ListProjectFilesAsync(localProjectId);
        try
        {
            using MultipartFormDataContent form = new MultipartFormDataContent();
            ByteArrayContent data = new ByteArrayContent(SerializeProject(project));
            data.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            form.Add(data, "project");
            form.Add(new StringContent(customSlug?.Trim() ?? ""), "slug");
            form.Add(new StringContent(isPublic ? "true" : "false"), "isPublic");
            form.Add(new StringContent(password ?? ""), "password");
            foreach (string file in files)
            {
                // The form disposes the streams.
                form.Add(new StreamContent(File.OpenRead(file)), "files", Path.GetRelativePath(folder, file).Replace('\\', '/'));
            }

            using HttpRequestMessage request = CreateRequest(HttpMethod.Post, "/api/publish", _sessionToken);
            request.Content = form;
            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await ClearSessionAsync(raiseEvent: true);
                return new WebPublishResult { Error = SessionEndedMessage };
            }

            if (!response.IsSuccessStatusCode)
            {
                return new WebPublishResult { Error = await ReadErrorMessageAsync(response, "Publishing failed") };
            }

            PublishResponse published = await response.Content.ReadFromJsonAsync<PublishResponse>()
                ?? throw new JsonException("Empty publish answer.");
            CachedCreditBalance = published.RemainingBalance;
            LoginStateChanged?.Invoke();
            return new WebPublishResult
            {
                Success = true,
                ProjectId = published.ProjectId,
                Url = published.Url,
                RemainingBalance = published.RemainingBalance,
            };
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            _logger.LogWarning(ex, "Could not publish project {ProjectId}", localProjectId);
            return new WebPublishResult { Error = $"Could not reach the web account at {WebBaseUrl}: {ex.Message}" };
        }
    }

    /// <summary>
    /// The projects the signed-in account has published. Empty when signed out or when the list
    /// cannot be read, since the pages that ask show it as a filter or a badge.
    /// </summary>
    public async Task<List<WebPublishedProject>> GetPublishedProjectsAsync()
    {
        if (!IsLoggedIn || string.IsNullOrEmpty(_sessionToken))
        {
            return [];
        }

        try
        {
            using HttpRequestMessage request = CreateRequest(HttpMethod.Get, "/api/projects", _sessionToken);
            using HttpResponseMessage response = await _httpClient.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await ClearSessionAsync(raiseEvent: true);
                return [];
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Reading the published projects failed with status {StatusCode}", (int)response.StatusCode);
                return [];
            }

            return await response.Content.ReadFromJsonAsync<List<WebPublishedProject>>() ?? [];
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            _logger.LogWarning(ex, "Could not read the published projects");
            return [];
        }
    }

    /// <summary>
    /// The project's folder and every file under it; no files when the folder does not exist.
    /// </summary>
    private async Task<(string Folder, List<string> Files)> ListProjectFilesAsync(int projectId)
    {
        string folder = await _projectFiles.GetProjectFolderPathAsync(projectId);
        List<string> files = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList()
            : [];
        return (folder, files);
    }

    /// <summary>
    /// The project's data as it is sent, and counted, when publishing.
    /// </summary>
    private static byte[] SerializeProject(Project project)
    {
        return JsonSerializer.SerializeToUtf8Bytes(project, JsonSerializerOptions.Web);
    }

    private sealed record EstimateRequest(long SizeBytes);

    private sealed record EstimateResponse(decimal CreditsRequired, bool CanAfford);

    private sealed record PublishResponse(int ProjectId, string? Url, decimal RemainingBalance);
}

/// <summary>
/// The signed-in account, as <see cref="WebPublishService.GetAccountInfoAsync"/> read it.
/// </summary>
public class AccountInfo
{
    public string? Email { get; set; }
    public decimal CreditBalance { get; set; }
}

/// <summary>
/// What publishing a project would cost, from <see cref="WebPublishService.CalculateCreditsAsync"/>.
/// </summary>
public class CreditEstimate
{
    /// <summary>Size of the project's files in MB.</summary>
    public decimal FileSizeMB { get; set; }
    public decimal CreditsRequired { get; set; }

    /// <summary>Whether the account's balance covers <see cref="CreditsRequired"/>.</summary>
    public bool CanAfford { get; set; }

    /// <summary>Why no estimate could be had; null when it succeeded.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// Outcome of <see cref="WebPublishService.PublishProjectAsync"/>.
/// </summary>
public class WebPublishResult
{
    public bool Success { get; set; }

    /// <summary>The published project's address.</summary>
    public string? Url { get; set; }

    /// <summary>Why publishing failed; null on success.</summary>
    public string? Error { get; set; }

    /// <summary>The project's id on the web account.</summary>
    public int ProjectId { get; set; }

    /// <summary>The account's credit balance after the charge.</summary>
    public decimal RemainingBalance { get; set; }
}

/// <summary>
/// A project the account has published.
/// </summary>
public class WebPublishedProject
{
    public int ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public string? ProjectNumber { get; set; }
    public string? Url { get; set; }
}
