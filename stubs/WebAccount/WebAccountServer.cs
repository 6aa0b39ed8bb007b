// Stand-in for the Desktop Planroom web account server, which cannot be had here. It serves, in
// memory and on 127.0.0.1 only, just the endpoints that DesktopPlanroom.Services.WebPublishService
// calls for the account: sign-in, sign-out, account info with the credit balance, the AI
// allowance, and publishing: a credit estimate, publishing a project (its data and files are
// received, counted and dropped; the credits are charged) and the published-project list. It signs in any non-empty e-mail and password. Credits and AI allowance are billing,
// so a new account answers unpaid (0 credits, no AI allowance, no key); only a test's own call to
// the /test/... endpoints gives an account credits or an AI allowance. Nothing is kept on disk.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;

namespace WebAccountStub;

/// <summary>
/// Builds and runs the in-memory web account stand-in.
/// </summary>
public static class WebAccountServer
{
    /// <summary>
    /// Address used when no URL is configured (no <c>--urls</c> argument and no
    /// <c>ASPNETCORE_URLS</c>).
    /// </summary>
    public const string DefaultUrl = "http://127.0.0.1:5180";

    /// <summary>
    /// Starts the stand-in and blocks until it is stopped.
    /// </summary>
    /// <param name="args">Command-line arguments, e.g. <c>--urls http://127.0.0.1:5180</c>.</param>
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>
    /// Builds the stand-in application without starting it. Tests pass
    /// <c>--urls http://127.0.0.1:0</c>, call <c>StartAsync</c>, and read the bound address from
    /// <see cref="WebApplication.Urls"/>. Each built application has its own in-memory state.
    /// </summary>
    /// <param name="args">Command-line arguments; <c>--urls</c> chooses the address.</param>
    /// <returns>The configured application.</returns>
    /// <exception cref="InvalidOperationException">A configured URL is not on 127.0.0.1.</exception>
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // Set explicitly so that a test host starting this in-process does not lend its own
            // assembly name.
            ApplicationName = typeof(WebAccountServer).Assembly.GetName().Name,
        });

        string? urls = builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey);
        if (string.IsNullOrWhiteSpace(urls))
        {
            // Setting the URLs also keeps HTTP_PORTS-style settings from binding every interface.
            builder.WebHost.UseUrls(DefaultUrl);
        }
        else
        {
            foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Host != "127.0.0.1")
                {
                    throw new InvalidOperationException(
                        $"The web account stand-in listens on 127.0.0.1 only; '{url}' is not allowed.");
                }
            }
        }

        builder.Services.AddSingleton<AccountStore>();
        // A project's files come in one request, however large.
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);

        WebApplication app = builder.Build();
        MapAuthEndpoints(app);
        MapAccountEndpoints(app);
        MapPublishEndpoints(app);
        MapTestEndpoints(app);
        return app;
    }

    /// <summary>
    /// Maps sign-in and sign-out.
    /// </summary>
    private static void MapAuthEndpoints(WebApplication app)
    {
        app.MapPost("/api/auth/login", (LoginRequest? request, AccountStore store) =>
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrEmpty(request.Password))
            {
                return Error(StatusCodes.Status400BadRequest, "E-mail and password are required.");
            }

            Account account = store.GetOrCreate(request.Email);
            string token = store.StartSession(account);
            return Results.Ok(new LoginResponse(token, account.DisplayName, account.Email));
        });

        app.MapPost("/api/auth/logout", (HttpRequest http, AccountStore store) =>
        {
            string? token = ReadBearerToken(http);
            if (token == null || !store.EndSession(token))
            {
                return Error(StatusCodes.Status401Unauthorized, "Not signed in.");
            }

            return Results.NoContent();
        });
    }

    /// <summary>
    /// Maps the signed-in account's info and AI allowance.
    /// </summary>
    private static void MapAccountEndpoints(WebApplication app)
    {
        app.MapGet("/api/account", (HttpRequest http, AccountStore store) =>
        {
            Account? account = store.FindBySession(ReadBearerToken(http));
            if (account == null)
            {
                return Error(StatusCodes.Status401Unauthorized, "Not signed in.");
            }

            lock (account)
            {
                return Results.Ok(new AccountResponse(account.Email, account.DisplayName, account.CreditBalance));
            }
        });

        app.MapGet("/api/ai/config", (HttpRequest http, AccountStore store) =>
        {
            Account? account = store.FindBySession(ReadBearerToken(http));
            if (account == null)
            {
                return Error(StatusCodes.Status401Unauthorized, "Not signed in.");
            }

            lock (account)
            {
                return Results.Ok(ToAiConfig(account));
            }
        });
    }

    /// <summary>
    /// Maps the credit estimate, publishing and the published-project list. Publishing costs one
    /// credit per started MB of the project's data and files, at least one.
    /// </summary>
    private static void MapPublishEndpoints(WebApplication app)
    {
        app.MapPost("/api/publish/estimate", (HttpRequest http, EstimateRequest? request, AccountStore store) =>
        {
            Account? account = store.FindBySession(ReadBearerToken(http));
            if (account == null)
            {
                return Error(StatusCodes.Status401Unauthorized, "Not signed in.");
            }

            if (request == null || request.SizeBytes < 0)
            {
                return Error(StatusCodes.Status400BadRequest, "A non-negative size is required.");
            }

            decimal credits = CreditsFor(request.SizeBytes);
            lock (account)
            {
                return Results.Ok(new EstimateResponse(credits, account.CreditBalance >= credits));
            }
        });

        app.MapPost("/api/publish", async (HttpRequest http, AccountStore store) =>
        {
            Account? account = store.FindBySession(ReadBearerToken(http));
            if (account == null)
            {
                return Error(StatusCodes.Status401Unauthorized, "Not signed in.");
            }

            if (!http.HasFormContentType)
            {
                return Error(StatusCodes.Status400BadRequest, "A multipart form is required.");
            }

            IFormCollection form = await http.ReadFormAsync();
            string projectJson = form["project"].ToString();
            ProjectData? project;
            try
            {
                project = JsonSerializer.Deserialize<ProjectData>(projectJson, JsonSerializerOptions.Web);
            }
            catch (JsonException)
            {
                project = null;
            }

            if (project == null || string.IsNullOrWhiteSpace(project.ProjectName))
            {
                return Error(StatusCodes.Status400BadRequest, "The project's data with its name is required.");
            }

            string customSlug = Slugify(form["slug"].ToString());
            if (customSlug.Length == 0 && !string.IsNullOrWhiteSpace(form["slug"]))
            {
                return Error(StatusCodes.Status400BadRequest, "The address may hold only letters, digits and dashes.");
            }

            decimal credits = CreditsFor(Encoding.UTF8.GetByteCount(projectJson) + form.Files.Sum(file => file.Length));
            return store.Publish(account, project, customSlug, form["isPublic"] == "true", !string.IsNullOrEmpty(form["password"]), credits,
                slug => $"{http.Scheme}://{http.Host}/p/{slug}");
        });

        app.MapGet("/api/projects", (HttpRequest http, AccountStore store) =>
        {
            Account? account = store.FindBySession(ReadBearerToken(http));
            if (account == null)
            {
                return Error(StatusCodes.Status401Unauthorized, "Not signed in.");
            }

            return Results.Ok(store.PublishedBy(account));
        });
    }

    /// <summary>
    /// One credit per started MB, at least one.
    /// </summary>
    private static decimal CreditsFor(long sizeBytes)
    {
        return Math.Max(1, Math.Ceiling(sizeBytes / (1024m * 1024m)));
    }

    /// <summary>
    /// Lower-case letters, digits and single dashes from a name or a typed address.
    /// </summary>
    private static string Slugify(string text)
    {
        return Regex.Replace(text.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    }

    /// <summary>
    /// Maps the endpoints through which a test gives an account credits or an AI allowance. An
    /// account that has not signed in yet is created, so a test may set these before sign-in.
    /// </summary>
    private static void MapTestEndpoints(WebApplication app)
    {
        app.MapPost("/test/accounts/{email}/credits", (string email, SetCreditsRequest? request, AccountStore store) =>
        {
            if (string.IsNullOrWhiteSpace(email) || request == null || request.Amount < 0)
            {
                return Error(StatusCodes.Status400BadRequest, "An e-mail and a non-negative amount are required.");
            }

            Account account = store.GetOrCreate(email);
            lock (account)
            {
                account.CreditBalance = request.Amount;
                return Results.Ok(new AccountResponse(account.Email, account.DisplayName, account.CreditBalance));
            }
        });

        app.MapPost("/test/accounts/{email}/ai", (string email, SetAiRequest? request, AccountStore store) =>
        {
            if (string.IsNullOrWhiteSpace(email) || request == null || request.SpendingLimit < 0 || request.SpendingUsed < 0)
            {
                return Error(StatusCodes.Status400BadRequest, "An e-mail and non-negative amounts are required.");
            }

            Account account = store.GetOrCreate(email);
            lock (account)
            {
                account.AiSpendingLimit = request.SpendingLimit;
                account.AiSpendingUsed = request.SpendingUsed;
                account.AiApiKey = string.IsNullOrEmpty(request.ApiKey) ? null : request.ApiKey;
                return Results.Ok(ToAiConfig(account));
            }
        });
    }

    /// <summary>
    /// Describes an account's AI allowance. It counts as configured only with a spending limit
    /// above zero and a key; the caller holds the account's lock.
    /// </summary>
    private static AiConfigResponse ToAiConfig(Account account)
    {
        bool isConfigured = account.AiSpendingLimit > 0 && !string.IsNullOrEmpty(account.AiApiKey);
        return new AiConfigResponse(isConfigured, account.AiSpendingLimit, account.AiSpendingUsed, account.AiApiKey);
    }

    /// <summary>
    /// Reads the token from an <c>Authorization: Bearer ...</c> header.
    /// </summary>
    /// <returns>The token, or null when the header is missing or not a bearer token.</returns>
    private static string? ReadBearerToken(HttpRequest http)
    {
        string header = http.Headers.Authorization.ToString();
        const string prefix = "Bearer ";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string token = header.Substring(prefix.Length).Trim();
        return token.Length == 0 ? null : token;
    }

    /// <summary>
    /// A JSON error body <c>{ "error": "..." }</c> with the given status code.
    /// </summary>
    private static IResult Error(int statusCode, string message)
    {
        return Results.Json(new ErrorResponse(message), statusCode: statusCode);
    }

    /// <summary>
    /// The accounts and sessions of one running stand-in, keyed by e-mail (case-insensitive) and
    /// by token, and the published projects of all accounts.
    /// </summary>
    private sealed class AccountStore
    {
        private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Account> _sessions = new(StringComparer.Ordinal);
        private readonly List<PublishedProject> _published = [];

        /// <summary>
        /// Charges the credits and publishes the project, or publishes it again when the account
        /// has published the same local project before (keeping its address unless a new one is
        /// given). Refused when the balance does not cover the credits or the address is taken.
        /// </summary>
        public IResult Publish(Account account, ProjectData project, string customSlug, bool isPublic, bool hasPassword,
            decimal credits, Func<string, string> urlFor)
        {
            lock (_published)
            lock (account)
            {
                PublishedProject? entry = _published.FirstOrDefault(p => p.Owner == account && p.LocalProjectId == project.Id);
                if (customSlug.Length > 0 && _published.Any(p => p.Slug == customSlug && p != entry))
                {
                    return Error(StatusCodes.Status409Conflict, $"The address /p/{customSlug} is already taken.");
                }

                if (account.CreditBalance < credits)
                {
                    return Error(StatusCodes.Status402PaymentRequired,
                        $"Not enough credits: publishing needs {credits:0.##} credits and the account has {account.CreditBalance:0.##}.");
                }

                account.CreditBalance -= credits;
                if (entry == null)
                {
                    entry = new PublishedProject(account, project.Id, _published.Count + 1);
                    _published.Add(entry);
                }

                // A generated address ends in the web id, so it cannot clash with another.
                string name = Slugify(project.ProjectName!);
                entry.Slug = customSlug.Length > 0 ? customSlug
                    : entry.Slug ?? $"{(name.Length > 0 ? name : "project")}-{entry.WebId}";
                entry.Url = urlFor(entry.Slug);
                entry.ProjectName = project.ProjectName;
                entry.ProjectNumber = project.ProjectNumber;
                entry.IsPublic = isPublic;
                entry.HasPassword = hasPassword;
                return Results.Ok(new PublishResponse(entry.WebId, entry.Url, account.CreditBalance));
            }
        }

        /// <summary>
        /// The projects an account has published, oldest first.
        /// </summary>
        public List<PublishedProjectResponse> PublishedBy(Account account)
        {
            lock (_published)
            {
                return _published.Where(p => p.Owner == account)
                    .Select(p => new PublishedProjectResponse(p.WebId, p.ProjectName, p.ProjectNumber, p.Url, p.IsPublic, p.HasPassword))
                    .ToList();
            }
        }

        /// <summary>
        /// Finds the account for an e-mail address, creating an unpaid one on first use.
        /// </summary>
        public Account GetOrCreate(string email)
        {
            string trimmed = email.Trim();
            return _accounts.GetOrAdd(trimmed, key => new Account(key));
        }

        /// <summary>
        /// Starts a session for the account and returns its new random token.
        /// </summary>
        public string StartSession(Account account)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _sessions[token] = account;
            return token;
        }

        /// <summary>
        /// Ends a session.
        /// </summary>
        /// <returns>False when the token belonged to no session.</returns>
        public bool EndSession(string token)
        {
            return _sessions.TryRemove(token, out _);
        }

        /// <summary>
        /// Finds the account signed in with a token.
        /// </summary>
        /// <returns>The account, or null for a missing or unknown token.</returns>
        public Account? FindBySession(string? token)
        {
            if (token == null)
            {
                return null;
            }

            return _sessions.TryGetValue(token, out Account? account) ? account : null;
        }
    }

    /// <summary>
    /// One account's state. Mutable members are read and written under a lock on the instance.
    /// </summary>
    private sealed class Account
    {
        public Account(string email)
        {
            Email = email;
            // The stand-in has no profile to take a name from, so the part of the e-mail address
            // before '@' serves as the display name.
            int at = email.IndexOf('@');
            DisplayName = at > 0 ? email.Substring(0, at) : email;
        }

        public string Email { get; }

        public string DisplayName { get; }

        public decimal CreditBalance { get; set; }

        public decimal AiSpendingLimit { get; set; }

        public decimal AiSpendingUsed { get; set; }

        public string? AiApiKey { get; set; }
    }

    /// <summary>
    /// A published project; read and written under the lock on the store's list.
    /// </summary>
    private sealed class PublishedProject(Account owner, int localProjectId, int webId)
    {
        public Account Owner { get; } = owner;

        public int LocalProjectId { get; } = localProjectId;

        public int WebId { get; } = webId;

        public string? Slug { get; set; }

        public string Url { get; set; } = "";

        public string? ProjectName { get; set; }

        public string? ProjectNumber { get; set; }

        public bool IsPublic { get; set; }

        public bool HasPassword { get; set; }
    }

    private sealed record LoginRequest(string? Email, string? Password);

    private sealed record EstimateRequest(long SizeBytes);

    private sealed record EstimateResponse(decimal CreditsRequired, bool CanAfford);

    /// <summary>The part of the project's data the stand-in keeps.</summary>
    private sealed record ProjectData(int Id, string? ProjectName, string? ProjectNumber);

    private sealed record PublishResponse(int ProjectId, string Url, decimal RemainingBalance);

    private sealed record PublishedProjectResponse(int ProjectId, string? ProjectName, string? ProjectNumber, string Url, bool IsPublic, bool HasPassword);

    private sealed record LoginResponse(string Token, string DisplayName, string Email);

    private sealed record AccountResponse(string Email, string DisplayName, decimal CreditBalance);

    private sealed record AiConfigResponse(bool IsConfigured, decimal SpendingLimit, decimal SpendingUsed, string? ApiKey);

    private sealed record SetCreditsRequest(decimal Amount);

    private sealed record SetAiRequest(decimal SpendingLimit, decimal SpendingUsed, string? ApiKey);

    private sealed record ErrorResponse(string Error);
}
