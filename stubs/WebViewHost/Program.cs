// Stands in for the Windows program (Program.Main, Startup.Init and Form1's BlazorWebView) on a
// machine where Windows Forms and WebView2 don't run: it registers the same services as
// Startup.WireupServices, runs the same start-up steps in the same order, and serves the UI to a
// browser on 127.0.0.1.
using System.Globalization;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.Extensions.FileProviders;

namespace DesktopPlanroom;

public static class WebViewHostProgram
{
    public static void Main(string[] args)
    {
        // Windows Explorer, which pages start as explorer.exe, stands in as stubs/Explorer/explorer.exe.
        var explorer = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../Explorer"));
        Environment.SetEnvironmentVariable("PATH", explorer + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Windows gives the program the user's culture; a machine with none set (LANG=C) shows
        // money as "¤", so the host uses US English there.
        if (CultureInfo.CurrentCulture.Equals(CultureInfo.InvariantCulture))
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
        }
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5000");
        }
        // Serves the framework's scripts (blazor.web.js) from the build output in any environment.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        WireupServices(builder.Services);

        var app = builder.Build();
        Init(app.Services);

        var webRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/wwwroot"));
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(webRoot) });
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        app.Run();
    }

    /// <summary>The registrations of Startup.WireupServices, with the browser's dialogs and clipboard.</summary>
    public static void WireupServices(IServiceCollection services)
    {
        services.AddSingleton<SeedDataService>();
        services.AddSingleton<DatabaseService>();
        services.AddSingleton<MigrationService>();
        services.AddSingleton<ContactService>();
        services.AddSingleton<ProjectService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<AppSettingsService>();
        services.AddSingleton<ProjectFilesService>();
        services.AddSingleton<MessagingService>();
        services.AddSingleton<CalendarExportService>();
        services.AddSingleton<IProjectExportImportService, ProjectExportImportService>();

        // The browser answers dialogs and the clipboard per connection, so these are scoped here.
        services.AddScoped<DialogService>();
        services.AddScoped<ClipboardService>();
        services.AddSingleton<BlazorNavigationService>();

        services.AddSingleton<SearchDatabaseService>();
        services.AddSingleton<SearchIndexingService>();
        services.AddSingleton<SearchBackgroundService>();
        services.AddSingleton<SearchService>();

        services.AddScoped<PdfViewerService>();
        services.AddScoped<NavigationHistoryService>();

        services.AddSingleton<WebPublishService>();

        services.AddSingleton<AiService>();
        services.AddSingleton<AiChatToolsService>();
        services.AddSingleton<ChatService>();
    }

    /// <summary>Startup.Init's steps in its order, then the database step of Program.Main.</summary>
    public static void Init(IServiceProvider services)
    {
        var searchIndexingService = services.GetRequiredService<SearchIndexingService>();
        services.GetRequiredService<ProjectFilesService>().SetSearchIndexingService(searchIndexingService);
        services.GetRequiredService<ProjectService>().SetSearchIndexingService(searchIndexingService);
        services.GetRequiredService<SearchDatabaseService>().EnsureInitializedAsync().GetAwaiter().GetResult();
        services.GetRequiredService<SearchBackgroundService>().Start();
        services.GetRequiredService<MigrationService>().RunMigrationsAsync().GetAwaiter().GetResult();
        services.GetRequiredService<DatabaseService>().EnsureInitializedAsync().GetAwaiter().GetResult();
    }
}
