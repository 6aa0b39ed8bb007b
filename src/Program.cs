using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DesktopPlanroom
{
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            // The splash is shown before any service or database work so the user sees progress
            // while startup blocks the UI thread.
            var splash = new SplashScreen();
            splash.Show();
            // Pumps pending messages once so the splash actually paints before the blocking calls
            // below.
            Application.DoEvents();

            splash.SetStatus("Initializing services...");
            Startup.Init();

            splash.SetStatus("Initializing database...");
            var databaseService = Startup.Services.GetRequiredService<DatabaseService>();
            // Blocks until the database is ready, because the main form must not open against an
            // uninitialized store.
            databaseService.EnsureInitializedAsync().GetAwaiter().GetResult();

            splash.SetStatus("Starting application...");
            // Holds the final status on screen for 1.5 seconds before the main form is built.
            Thread.Sleep(1500);
            var mainForm = new Form1();
            splash.Close();
            splash.Dispose();
            Application.Run(mainForm);
        }
    }
}
