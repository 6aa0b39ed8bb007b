using Microsoft.AspNetCore.Components;

namespace DesktopPlanroom.Services;

/// <summary>
/// Lets code outside the Blazor UI (tray menu, reminder balloons) open a page. A request made
/// before the layout has handed over its NavigationManager is kept and carried out then.
/// </summary>
public class BlazorNavigationService
{
    private readonly object _lock = new();
    private NavigationManager? _navigationManager;
    private string? _pendingUri;

    public void SetNavigationManager(NavigationManager navigationManager)
    {
        string? pending;
        lock (_lock)
        {
            _navigationManager = navigationManager;
            pending = _pendingUri;
            _pendingUri = null;
        }
        if (pending != null)
        {
            navigationManager.NavigateTo(pending);
        }
    }

    public void NavigateTo(string uri)
    {
        NavigationManager? navigationManager;
        lock (_lock)
        {
            navigationManager = _navigationManager;
            if (navigationManager == null)
            {
                _pendingUri = uri;
                return;
            }
        }
        navigationManager.NavigateTo(uri);
    }
}
