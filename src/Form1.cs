using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
namespace DesktopPlanroom;

public partial class Form1 : Form
{
    public Form1()
    {
        InitializeComponent();

        // Set the main form reference for services that need it
        Startup.DialogService?.SetMainForm(this);
        Startup.ClipboardService?.SetMainForm(this);

        // Initialize the reminder notification service
        Startup.ReminderNotificationService?.SetMainForm(this, notifyIcon);

        // Check for due/overdue reminders on startup (after a short delay to let the UI initialize)
        _ = Task.Run(async () =>
        {
            // Runs on a thread-pool thread; any exception from the reminder check is discarded.
            await Task.Delay(2000); // Wait 2 seconds for UI to initialize
            try
            {
                // A missing service yields a completed task, so the await does nothing.
                await (Startup.ReminderNotificationService?.CheckNowAsync() ?? Task.CompletedTask);
            }
            catch { }
        });

        var blazorWebView = new BlazorWebView()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot/index.html"
        };

        blazorWebView.Services = Startup.Services;
        blazorWebView.StartPath = "/";
        blazorWebView.RootComponents.Add<Main>("#app");

        Controls.Add(blazorWebView);

        // CoreWebView2 is only available after initialization, so its settings are applied here
        // rather than at construction.
        blazorWebView.BlazorWebViewInitialized += (sender, args) =>
        {
            args.WebView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            args.WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
        };
    }

    private void TrayContextMenu_ShowHide_Click(object? sender, EventArgs e)
    {
        if (this.Visible)
        {
            this.Hide();
        }
        else
        {
            this.Show();
            // Restores a minimized window; Activate and BringToFront then give it focus above
            // other windows.
            this.WindowState = FormWindowState.Normal;
            this.Activate();
            this.BringToFront();
        }
    }

    private void TrayContextMenu_MinimizeToTray_Click(object? sender, EventArgs e)
    {
        // CheckOnClick already flips the menu check mark; this only switches the service's
        // setting.
        Startup.ReminderNotificationService?.ToggleMinimizeToTray();
    }

    private void TrayContextMenu_ViewReminders_Click(object? sender, EventArgs e)
    {
        // Show the form and navigate to reminders
        this.Show();
        this.WindowState = FormWindowState.Normal;
        this.Activate();
        this.BringToFront();
        
        // Navigate to reminders page using the navigation service
        Startup.BlazorNavigationService?.NavigateTo("/reminders");
    }

    private void TrayContextMenu_Exit_Click(object? sender, EventArgs e)
    {
        // Clean up notify icon before exiting
        if (notifyIcon != null)
        {
            // Hiding the icon first removes it from the tray at once instead of leaving it behind
            // after exit.
            notifyIcon.Visible = false;
        }
        Application.Exit();
    }
}
