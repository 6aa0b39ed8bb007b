/*
 * Sets up the application's services and background work before the main form opens. It builds a
 * generic host whose container holds the registrations from WireupServices, makes sure the
 * per-user application data folder exists, and keeps a few desktop services in static properties
 * so code outside dependency injection can reach them. It then gives the project and project-file
 * services a shared search indexer, prepares the search database, starts background indexing, runs
 * migrations and finally starts reminder notifications. Init blocks on each asynchronous step, so
 * it returns only after all of them have finished.
 */
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DesktopPlanroom
{
    public static class Startup
    {
        /// <summary>
        /// Assigned once by Init; this and the other static properties below stay null until Init
        /// has run.
        /// </summary>
        public static IServiceProvider Services { get; private set; }
        public static DialogService DialogService { get; private set; }
        public static ClipboardService ClipboardService { get; private set; }
        /// <summary>
        /// The service is registered as a singleton, so this holds the same instance that Init
        /// starts at the end of its work.
        /// </summary>
        public static ReminderNotificationService ReminderNotificationService { get; private set; }
        public static BlazorNavigationService BlazorNavigationService { get; private set; }

        public static void Init()
        {
            // configure dependency injection for the Razor Components WebView
            Services = Host.CreateDefaultBuilder()
                .ConfigureServices(WireupServices)
                .Build().Services;

            // Ensure application data folder exists
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Desktop.Planroom");
            // The folder is named Desktop.Planroom and sits under the roaming ApplicationData
            // folder of the current user.
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);

            // Initialize static services
            DialogService = Services.GetRequiredService<DialogService>();
            ClipboardService = Services.GetRequiredService<ClipboardService>();
            ReminderNotificationService = Services.GetRequiredService<ReminderNotificationService>();
            BlazorNavigationService = Services.GetRequiredService<BlazorNavigationService>();

            // Initialize search indexing service and wire it to the data services
            SearchIndexingService searchIndexingService = Services.GetRequiredService<SearchIndexingService>();
            ProjectFilesService projectFilesService = Services.GetRequiredService<ProjectFilesService>();
            // The indexer is passed in by a setter after the container is built rather than
            // through the constructor, so both data services share the one singleton indexer.
            projectFilesService.SetSearchIndexingService(searchIndexingService);
            ProjectService projectService = Services.GetRequiredService<ProjectService>();
            projectService.SetSearchIndexingService(searchIndexingService);

            // Initialize search database
            DesktopPlanroom.Core.Services.SearchDatabaseService searchDbService = Services.GetRequiredService<DesktopPlanroom.Core.Services.SearchDatabaseService>();
            // GetResult blocks the calling thread until the task finishes and rethrows any failure
            // directly, so an initialization error stops Init here.
            searchDbService.EnsureInitializedAsync().GetAwaiter().GetResult();

            // Start the background search indexing service
            SearchBackgroundService searchBackgroundService = Services.GetRequiredService<SearchBackgroundService>();
            // Background indexing starts here, after the search database is ready and before the
            // migrations below run.
            searchBackgroundService.Start();

            // Run application migrations before starting the services that depend on them (e.g. ReminderNotificationService)
            MigrationService migrationService = Services.GetRequiredService<MigrationService>();
            migrationService.RunMigrationsAsync().GetAwaiter().GetResult();

            // Start the ReminderNotificationService after migrations have run, so the database is up to date
            ReminderNotificationService reminderNotificationService = Services.GetRequiredService<ReminderNotificationService>();
            // Because of the singleton registration this resolves the same object already stored
            // in the static ReminderNotificationService property.
            reminderNotificationService.Start();
        }

        /// <summary>
        /// Passed to ConfigureServices in Init; it only registers types, and nothing is constructed
        /// until something resolves it.
        /// </summary>
        private static void WireupServices(IServiceCollection services)
        {
            // Adds the services that the Windows Forms BlazorWebView control needs to host Razor
            // components.
            services.AddWindowsFormsBlazorWebView();

            // Database and settings services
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
            // Registered against its interface, so callers must request
            // IProjectExportImportService to get this implementation.
            services.AddSingleton<IProjectExportImportService, ProjectExportImportService>();

            // Desktop-specific services
            services.AddSingleton<DialogService>();
            services.AddSingleton<ClipboardService>();
            services.AddSingleton<DesktopPlanroom.Services.BlazorNavigationService>();
            services.AddSingleton<DesktopPlanroom.Services.ReminderNotificationService>();

            // Search services
            services.AddSingleton<DesktopPlanroom.Core.Services.SearchDatabaseService>();
            services.AddSingleton<DesktopPlanroom.Core.Services.SearchIndexingService>();
            services.AddSingleton<DesktopPlanroom.Core.Services.SearchBackgroundService>();
            services.AddSingleton<DesktopPlanroom.Core.Services.SearchService>();

            // Viewer and navigation services
            services.AddScoped<DesktopPlanroom.Services.PdfViewerService>();
            services.AddScoped<DesktopPlanroom.Services.NavigationHistoryService>();

            // Web publish service
            services.AddSingleton<DesktopPlanroom.Services.WebPublishService>();

            // AI services
            services.AddSingleton<DesktopPlanroom.Core.Services.AiService>();
            services.AddSingleton<DesktopPlanroom.Core.Services.AiChatToolsService>();
            services.AddSingleton<DesktopPlanroom.Core.Services.ChatService>();
        }
    }
}
