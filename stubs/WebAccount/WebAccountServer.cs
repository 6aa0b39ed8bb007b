// Stand-in for the Desktop Planroom web account server, which cannot be had here. It serves, in
// memory and on 127.0.0.1 only, just the endpoints that DesktopPlanroom.Services.WebPublishService
// calls for the account: sign-in, sign-out, account info with the credit balance, and the AI
// allowance. It signs in any non-empty e-mail and password. Credits and AI allowance are billing,
// so a new account answers unpaid (0 credits, no AI allowance, no key); only a test's own call to
// the /test/... endpoints gives an account credits or an AI allowance. Nothing is kept on disk.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting;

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

        WebApplication app = builder.Build();
        MapAuthEndpoints(app);
        MapAccountEndpoints(app);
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
    /// by token.
    /// </summary>
    private sealed class AccountStore
    {
        private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Account> _sessions = new(StringComparer.Ordinal);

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

    private sealed record LoginRequest(string? Email, string? Password);

    private sealed record LoginResponse(string Token, string DisplayName, string Email);

    private sealed record AccountResponse(string Email, string DisplayName, decimal CreditBalance);

    private sealed record AiConfigResponse(bool IsConfigured, decimal SpendingLimit, decimal SpendingUsed, string? ApiKey);

    private sealed record SetCreditsRequest(decimal Amount);

    private sealed record SetAiRequest(decimal SpendingLimit, decimal SpendingUsed, string? ApiKey);

    private sealed record ErrorResponse(string Error);
}
