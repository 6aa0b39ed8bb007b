using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.Extensions.Logging;

namespace DesktopPlanroom.Services;

/// <summary>
/// Background service that checks for due reminders and shows notifications
/// </summary>
public class ReminderNotificationService : IDisposable
{
    private readonly ProjectService _projectService;
    private readonly BlazorNavigationService _navigationService;
    private readonly ILogger<ReminderNotificationService> _logger;
    private readonly System.Threading.Lock _lock = new();
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Ids already shown in a balloon; the set only grows, so each reminder is announced at most
    /// once per run of the app, even if it stays overdue.
    /// </summary>
    private readonly HashSet<int> _notifiedReminderIds = [];
    
    private System.Threading.Timer? _timer;
    private bool _isProcessing;
    private bool _disposed;
    private CancellationTokenSource? _cts;
    private Form? _mainForm;
    private NotifyIcon? _notifyIcon;
    private bool _minimizeToTray = true;

    public ReminderNotificationService(
        ProjectService projectService,
        BlazorNavigationService navigationService,
        ILogger<ReminderNotificationService> logger)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        _logger = logger;
    }

    public bool IsRunning => _timer != null;
    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set => _minimizeToTray = value;
    }

    /// <summary>
    /// Sets the main window reference for tray behavior
    /// </summary>
    public void SetMainForm(Form mainForm, NotifyIcon notifyIcon)
    {
        _mainForm = mainForm;
        _notifyIcon = notifyIcon;

        // Hook up tray icon events
        if (_notifyIcon != null)
        {
            _notifyIcon.DoubleClick += OnTrayIconDoubleClick;
            _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
        }

        // Hook up form events
        if (_mainForm != null)
        {
            _mainForm.Resize += OnMainFormResize;
            _mainForm.FormClosing += OnMainFormClosing;
        }
    }

    /// <summary>
    /// Starts the background reminder checking service
    /// </summary>
    public void Start()
    {
        using (_lock.EnterScope())
        {
            if (_timer != null)
            {
                return; // Already started
            }

            _cts?.Dispose(); // the one a previous Stop cancelled
            _cts = new CancellationTokenSource();
            
            // Create timer that waits a bit after startup before first check
            _timer = new System.Threading.Timer(
                CheckRemindersCallback,
                null,
                TimeSpan.FromSeconds(10), // Initial delay - 10 seconds after startup
                CheckInterval);

            _logger.LogInformation("Reminder notification service started (first check in 10 seconds)");
        }
    }

    /// <summary>
    /// Stops the background reminder checking service
    /// </summary>
    public void Stop()
    {
        using (_lock.EnterScope())
        {
            if (_timer == null)
            {
                return;
            }

            // Cancelling lets a check already in progress stop after its data fetch instead of
            // showing a notification after Stop.
            _cts?.Cancel();
            _timer.Dispose();
            _timer = null;

            _logger.LogInformation("Reminder notification service stopped");
        }
    }

    /// <summary>
    /// Performs an immediate check for reminders (useful for manual refresh)
    /// </summary>
    public async Task CheckNowAsync()
    {
        _logger.LogInformation("Manual reminder check triggered");
        // This path skips the _isProcessing guard, so it can run alongside a timer check; the set
        // of announced ids is kept under the lock.
        await CheckAndNotifyRemindersAsync(CancellationToken.None);
    }

    /// <summary>
    /// Timer callbacks run on thread-pool threads and can overlap if a check takes longer than the
    /// interval; async void is needed for the TimerCallback signature, so every exception must be
    /// caught inside.
    /// </summary>
    private async void CheckRemindersCallback(object? state)
    {
        // Prevent concurrent checks
        if (_isProcessing)
        {
            return;
        }

        using (_lock.EnterScope())
        {
            if (_isProcessing)
            {
                return;
            }
            _isProcessing = true;
        }

        try
        {
            await CheckAndNotifyRemindersAsync(_cts?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // Expected when service is stopping
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking reminders");
        }
        finally
        {
            // Reset in finally so a failed check does not block every later tick.
            _isProcessing = false;
        }
    }

    private async Task CheckAndNotifyRemindersAsync(CancellationToken cancellationToken)
    {
        // Get upcoming reminders (due today or earlier)
        var upcomingReminders = await _projectService.GetUpcomingRemindersAsync(daysAhead: 0, includeCompleted: false);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // A manual check can run alongside a timer check: the rest runs under the lock, so the set
        // stays whole and each reminder is announced once.
        using var notifiedScope = _lock.EnterScope();

        // Filter to only items that are actually due now (due today or overdue)
        var now = DateTime.Now;
        var dueReminders = upcomingReminders
            .Where(r => r.DueDate.HasValue && r.DueDate.Value.Date <= now.Date)
            .ToList();

        // Filter to only new reminders we haven't notified about yet
        var newReminders = dueReminders
            .Where(r => !_notifiedReminderIds.Contains(r.Id))
            .ToList();

        if (newReminders.Count > 0)
        {
            _logger.LogInformation("Found {Count} new reminder(s) to notify", newReminders.Count);
            
            foreach (var reminder in newReminders)
            {
                _logger.LogInformation("  - Reminder {Id}: {Title} (Due: {DueDate})", 
                    reminder.Id, reminder.Title, reminder.DueDate);
            }

            // Without the window and tray icon no balloon can show, so these stay unannounced
            // until a check that can show them.
            if (_mainForm == null || _notifyIcon == null) return;

            // Show a single grouped notification
            ShowGroupedNotification(newReminders);

            // Mark as notified
            foreach (var reminder in newReminders)
            {
                // Ids are recorded only after the balloon is queued, so a check cancelled before
                // this point will announce the same reminders again next time.
                _notifiedReminderIds.Add(reminder.Id);
            }
        }
        else
        {
            _logger.LogDebug("No new reminders to notify (Total due: {DueCount}, Already notified: {NotifiedCount})", 
                dueReminders.Count, _notifiedReminderIds.Count);
        }
    }

    private void ShowGroupedNotification(List<ProjectNote> reminders)
    {
        // Always use tray notification
        if (_mainForm == null || _notifyIcon == null)
        {
            _logger.LogWarning("Cannot show notification - MainForm={MainFormSet}, NotifyIcon={NotifyIconSet}", 
                _mainForm != null, _notifyIcon != null);
            return;
        }

        _logger.LogInformation("Preparing to show notification for {Count} reminders", reminders.Count);
        
        // The check runs off the UI thread, so the NotifyIcon must be updated through the form's
        // message loop.
        _mainForm.BeginInvoke(() =>
        {
            try
            {
                // Count overdue items
                var overdueCount = reminders.Count(r => 
                    r.DueDate.HasValue && r.DueDate.Value.Date < DateTime.Today);

                var dueTodayCount = reminders.Count(r => 
                    r.DueDate.HasValue && r.DueDate.Value.Date == DateTime.Today);

                string title;
                if (overdueCount > 0 && dueTodayCount > 0)
                {
                    title = $"Reminders: {overdueCount} Overdue, {dueTodayCount} Due Today";
                }
                else if (overdueCount > 0)
                {
                    title = $"{overdueCount} Overdue Reminder{(overdueCount > 1 ? "s" : "")}";
                }
                else
                {
                    title = $"{dueTodayCount} Reminder{(dueTodayCount > 1 ? "s" : "")} Due Today";
                }

                // Create notification text
                var notificationLines = new List<string>();
                // Caps the body at 3 lines; with 5 reminders the text shows 3 entries plus "...
                // and 2 more".
                var maxItems = Math.Min(3, reminders.Count); // Show up to 3 in list
                
                for (int i = 0; i < maxItems; i++)
                {
                    var reminder = reminders[i];
                    // Items without a project number get an empty prefix, leaving a leading space
                    // after the bullet.
                    var projectNum = !string.IsNullOrEmpty(reminder.ProjectNumber) 
                        ? $"[{reminder.ProjectNumber}]" 
                        : "";
                    notificationLines.Add($"• {projectNum} {reminder.Title}");
                }

                if (reminders.Count > 3)
                {
                    notificationLines.Add($"... and {reminders.Count - 3} more");
                }

                var notificationText = string.Join(Environment.NewLine, notificationLines);

                _notifyIcon.ShowBalloonTip(
                    10000, // 10 seconds
                    title,
                    notificationText,
                    ToolTipIcon.Info);

                _logger.LogInformation("Displayed notification for {Count} reminder(s)", reminders.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing balloon tip notification");
            }
        });
    }

    private void OnTrayIconDoubleClick(object? sender, EventArgs e)
    {
        RestoreMainWindow();
    }

    private void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("Balloon tip clicked - navigating to reminders page");
        
        RestoreMainWindow();
        // Navigation is requested right after queuing the restore, so it may run before the window
        // is shown again.
        _navigationService.NavigateTo("/reminders");
    }

    private void RestoreMainWindow()
    {
        if (_mainForm == null)
        {
            return;
        }

        // Restoring from Minimized first is required; Show alone would leave a minimized window
        // hidden in the taskbar.
        _mainForm.BeginInvoke(() =>
        {
            if (_mainForm.WindowState == FormWindowState.Minimized)
            {
                _mainForm.WindowState = FormWindowState.Normal;
            }
            _mainForm.Show();
            _mainForm.Activate();
            _mainForm.BringToFront();
        });
    }

    private void OnMainFormResize(object? sender, EventArgs e)
    {
        if (_mainForm == null || _notifyIcon == null)
        {
            return;
        }

        // Minimize to tray when minimized
        if (_minimizeToTray && _mainForm.WindowState == FormWindowState.Minimized)
        {
            _mainForm.Hide();
            _notifyIcon.Visible = true;
        }
    }

    private void OnMainFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Allow normal close behavior
    }

    /// <summary>
    /// Toggles minimize to tray behavior
    /// </summary>
    public void ToggleMinimizeToTray()
    {
        _minimizeToTray = !_minimizeToTray;
        _logger.LogInformation("Minimize to tray {Status}", _minimizeToTray ? "enabled" : "disabled");
    }

    /// <summary>
    /// Unsubscribing first stops the form and tray icon from holding this instance alive or calling
    /// it after disposal.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Unhook events
        if (_notifyIcon != null)
        {
            _notifyIcon.DoubleClick -= OnTrayIconDoubleClick;
            _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
        }

        if (_mainForm != null)
        {
            _mainForm.Resize -= OnMainFormResize;
            _mainForm.FormClosing -= OnMainFormClosing;
        }

        Stop();
        // Stop leaves _cts in place, so it is disposed here; Stop returns early if the timer was
        // never started.
        _cts?.Dispose();
    }
}
