using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Shared;

/// <summary>
/// Layout component that provides the overall application shell with header and navigation controls.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Scope attribute used by the layout's isolated stylesheet.
    /// </summary>
    private const string ScopeAttribute = "b-hnj8bagj1w";

    /// <summary>
    /// Gets or sets the Blazor navigation service for handling in-app page navigation requests.
    /// </summary>
    [Inject] private BlazorNavigationService BlazorNavigation { get; set; } = null!;

    /// <summary>
    /// Gets or sets the Blazor NavigationManager used for programmatic browser navigation.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Gets or sets the WebPublishService for managing web session state displayed in the header.
    /// </summary>
    [Inject] private WebPublishService WebPublishService { get; set; } = null!;

    /// <summary>
    /// Gets or sets the ProjectService for checking overdue reminders on startup.
    /// </summary>
    [Inject] private ProjectService ProjectService { get; set; } = null!;

    /// <summary>
    /// Gets or sets the NavigationHistoryService for back/forward navigation.
    /// </summary>
    [Inject] private NavigationHistoryService NavigationHistory { get; set; } = null!;

    #region Layout

    /// <summary>
    /// Renders the application shell: sidebar, header with navigation and account controls,
    /// the overdue reminders toast, the page body and the login dialog.
    /// </summary>
    /// <param name="builder">The render tree builder.</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        // Key presses anywhere inside the page bubble up to this handler, so Alt+Left and
        // Alt+Right work without a focused navigation button.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // A tabindex makes the div focusable, so it can receive keyboard events itself when no
        // inner control holds focus.
        builder.AddAttribute(3, "tabindex", "0");
        // Every element carries the scope attribute so the isolated stylesheet's rules match it;
        // an element added without it gets none of the layout's scoped styling.
        builder.AddAttribute(4, ScopeAttribute);

        // Sidebar
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sidebar");
        builder.AddAttribute(7, ScopeAttribute);
        builder.OpenComponent<NavMenu>(8);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n\r\n\t");

        builder.OpenElement(10, "main");
        builder.AddAttribute(11, ScopeAttribute);

        // Header row
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "top-row px-4");
        builder.AddAttribute(14, ScopeAttribute);

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "nav-controls");
        builder.AddAttribute(17, ScopeAttribute);

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "nav-btn");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        // The buttons are disabled from the history state read at render time, so they stay
        // current only while StateChanged triggers re-renders.
        builder.AddAttribute(21, "disabled", !NavigationHistory.CanGoBack);
        builder.AddAttribute(22, "title", "Go back (Alt+Left)");
        builder.AddAttribute(23, ScopeAttribute);
        builder.AddMarkupContent(24, "<span class=\"oi oi-arrow-left\" aria-hidden=\"true\" b-hnj8bagj1w></span>");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n\t\t\t\t");

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "nav-btn");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoForward));
        builder.AddAttribute(29, "disabled", !NavigationHistory.CanGoForward);
        builder.AddAttribute(30, "title", "Go forward (Alt+Right)");
        builder.AddAttribute(31, ScopeAttribute);
        builder.AddMarkupContent(32, "<span class=\"oi oi-arrow-right\" aria-hidden=\"true\" b-hnj8bagj1w></span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n\t\t\t");
        builder.AddMarkupContent(34, "<span class=\"app-title\" b-hnj8bagj1w>Desktop Planroom</span>\r\n\t\t\t");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "ms-auto d-flex align-items-center gap-3");
        builder.AddAttribute(37, ScopeAttribute);
        builder.OpenComponent<IndexStatusIndicator>(38);
        builder.CloseComponent();

        if (WebPublishService.IsLoggedIn)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "web-account-status d-flex align-items-center gap-2");
            builder.AddAttribute(41, ScopeAttribute);
            builder.AddMarkupContent(42, "<span class=\"oi oi-person text-success\" aria-hidden=\"true\" title=\"Logged in to Web Platform\" b-hnj8bagj1w></span>\r\n\t\t\t\t\t\t");

            builder.OpenElement(43, "a");
            builder.AddAttribute(44, "href", WebPublishService.WebBaseUrl.TrimEnd('/') + "/Account");
            builder.AddAttribute(45, "target", "_blank");
            builder.AddAttribute(46, "class", "user-email-link text-decoration-none");
            builder.AddAttribute(47, "title", "View your account on the web platform");
            builder.AddAttribute(48, ScopeAttribute);
            // The display name is preferred and the email is the fallback when no display name is
            // set.
            builder.AddContent(49, WebPublishService.CurrentUserDisplayName ?? WebPublishService.CurrentUserEmail);
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n\t\t\t\t\t\t");

            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "credits-badge");
            builder.AddAttribute(53, "title", "Web Publishing Credits");
            builder.AddAttribute(54, ScopeAttribute);
            // The format "N0" shows a whole number with group separators, for example 12345
            // becomes "12,345" under an English culture.
            builder.AddContent(55, WebPublishService.CachedCreditBalance.ToString("N0"));
            builder.AddMarkupContent(56, " credits\r\n\t\t\t\t\t\t");
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n\t\t\t\t\t\t");

            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogout));
            builder.AddAttribute(61, "title", "Sign out of Web Platform");
            builder.AddAttribute(62, ScopeAttribute);
            builder.AddMarkupContent(63, "<span class=\"oi oi-account-logout\" aria-hidden=\"true\" b-hnj8bagj1w></span>");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "class", "btn btn-sm btn-outline-primary");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowLoginDialog));
            builder.AddAttribute(67, "title", "Sign in to Web Platform");
            builder.AddAttribute(68, ScopeAttribute);
            builder.AddMarkupContent(69, "<span class=\"oi oi-account-login me-1\" aria-hidden=\"true\" b-hnj8bagj1w></span>\r\n\t\t\t\t\t\tSign In\r\n\t\t\t\t\t");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Overdue reminders toast
        if (showOverdueToast && overdueCount > 0)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "reminder-toast");
            builder.AddAttribute(72, ScopeAttribute);

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "alert alert-warning alert-dismissible mb-0");
            builder.AddAttribute(75, "role", "alert");
            builder.AddAttribute(76, ScopeAttribute);
            builder.AddMarkupContent(77, "<span class=\"oi oi-bell me-2\" b-hnj8bagj1w></span>\r\n\t\t\t\t\t");

            builder.OpenElement(78, "strong");
            builder.AddAttribute(79, ScopeAttribute);
            builder.AddContent(80, overdueCount);
            builder.AddContent(81, " overdue reminder");
            // The plural suffix is added only when the count is above one, giving "1 overdue
            // reminder" but "3 overdue reminders".
            builder.AddContent(82, overdueCount > 1 ? "s" : "");
            builder.CloseElement();
            builder.AddMarkupContent(83, "&nbsp;need your attention.\r\n\t\t\t\t\t");
            builder.AddMarkupContent(84, "<a href=\"reminders\" class=\"alert-link ms-2\" b-hnj8bagj1w>View Reminders</a>\r\n\t\t\t\t\t");

            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "type", "button");
            builder.AddAttribute(87, "class", "btn-close");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissToast));
            builder.AddAttribute(89, "aria-label", "Close");
            builder.AddAttribute(90, ScopeAttribute);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Page body
        builder.OpenElement(91, "article");
        builder.AddAttribute(92, "class", "content px-4");
        builder.AddAttribute(93, ScopeAttribute);
        builder.AddContent(94, Body);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Web login dialog
        if (showLoginDialog)
        {
            // The dialog is rendered after the main element and outside it, so it is a sibling of
            // the page content and not part of the article body.
            builder.OpenComponent<WebLoginDialog>(95);
            // Closing and a successful login both clear showLoginDialog, and that removes the
            // dialog from the tree.
            builder.AddComponentParameter(96, "OnClose", EventCallback.Factory.Create(this, HandleLoginDialogClose));
            builder.AddComponentParameter(97, "OnLoginSuccess", EventCallback.Factory.Create<WebLoginResult>(this, HandleLoginSuccess));
            builder.CloseComponent();
        }
    }

    #endregion

    #region Overdue Reminder Toast

    /// <summary>
    /// Whether to show the overdue reminders toast notification.
    /// </summary>
    private bool showOverdueToast;

    /// <summary>
    /// The number of overdue reminders found on startup.
    /// </summary>
    private int overdueCount;

    /// <summary>
    /// Checks for overdue reminders and shows a toast notification if any are found.
    /// </summary>
    private async Task CheckOverdueRemindersAsync()
    {
        // A failed count is swallowed, so startup never fails over reminders; in that case the
        // flags keep their defaults and no toast appears.
        try
        {
            overdueCount = await ProjectService.GetOverdueReminderCountAsync();
            showOverdueToast = overdueCount > 0;
        }
        catch
        {
            // Silently ignore errors during startup check
        }
    }

    /// <summary>
    /// Dismisses the overdue reminders toast notification.
    /// </summary>
    private void DismissToast()
    {
        // Only the flag is cleared, so overdueCount keeps its value and the toast does not return
        // until the check runs again.
        showOverdueToast = false;
    }

    #endregion
    #region Back/Forward Navigation

    /// <summary>
    /// Navigates back in the navigation history.
    /// </summary>
    private void GoBack()
    {
        NavigationHistory.GoBack();
    }

    /// <summary>
    /// Navigates forward in the navigation history.
    /// </summary>
    private void GoForward()
    {
        NavigationHistory.GoForward();
    }

    /// <summary>
    /// Handles keyboard shortcuts for navigation (Alt+Left/Alt+Right).
    /// </summary>
    /// <param name="e">The keyboard event arguments.</param>
    private void HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.AltKey && e.Key == "ArrowLeft")
        {
            // Both shortcuts require Alt, so plain arrow keys used for scrolling or in text fields
            // are left alone.
            GoBack();
        }
        else if (e.AltKey && e.Key == "ArrowRight")
        {
            GoForward();
        }
    }

    /// <summary>
    /// Handles navigation state changes from the history service.
    /// </summary>
    private void OnNavigationStateChanged()
    {
        // The history service may raise its event off the renderer's context, so the re-render is
        // marshalled through InvokeAsync; the task is discarded, so a failed render is not
        // observed here.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Handles login state changes from the web publish service.
    /// </summary>
    private void OnLoginStateChanged()
    {
        // Same marshalling as for navigation changes: login state can change outside a UI event,
        // and this makes the header switch between the account block and the Sign In button.
        _ = InvokeAsync(StateHasChanged);
    }

    #endregion

    #region Web Login Dialog

    /// <summary>
    /// Whether the login dialog is currently visible.
    /// </summary>
    private bool showLoginDialog;

    /// <summary>
    /// Shows the web login dialog.
    /// </summary>
    private void ShowLoginDialog()
    {
        showLoginDialog = true;
    }

    /// <summary>
    /// Handles the login dialog close event.
    /// </summary>
    private void HandleLoginDialogClose()
    {
        showLoginDialog = false;
    }

    /// <summary>
    /// Handles successful login from the dialog.
    /// </summary>
    /// <param name="result">The login result.</param>
    private void HandleLoginSuccess(WebLoginResult result)
    {
        showLoginDialog = false;
        // The explicit re-render makes the header show the account state at once, even if the
        // service's own LoginStateChanged notification comes later or not at all.
        StateHasChanged();
    }

    /// <summary>
    /// Handles the logout button click.
    /// </summary>
    private async Task HandleLogout()
    {
        // No local flag is reset here; the header only updates when the service raises
        // LoginStateChanged after logout.
        await WebPublishService.LogoutAsync();
    }

    #endregion

    /// <summary>
    /// Initializes the component, sets up the navigation manager reference,
    /// registers event handlers, and restores the web session if available.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Initialize navigation history
        NavigationHistory.Initialize();
        // The handler is attached after Initialize, so any state change raised while history is
        // being set up does not reach this layout.
        NavigationHistory.StateChanged += OnNavigationStateChanged;

        // Subscribe to login state changes
        WebPublishService.LoginStateChanged += OnLoginStateChanged;

        // Set the navigation manager for use in components
        BlazorNavigation.SetNavigationManager(Navigation);

        // Try to restore existing web session
        await WebPublishService.TryRestoreSessionAsync();

        // Check for overdue reminders
        await CheckOverdueRemindersAsync();
    }

    /// <summary>
    /// Disposes event subscriptions.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribing matters because the services would otherwise keep this disposed layout
        // reachable and keep calling StateHasChanged on it.
        NavigationHistory.StateChanged -= OnNavigationStateChanged;
        WebPublishService.LoginStateChanged -= OnLoginStateChanged;
    }
}
