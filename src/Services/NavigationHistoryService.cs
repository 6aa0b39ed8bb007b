/*
 * Keeps the visited page addresses and an index to the current one. Initialize seeds the list and
 * subscribes to location changes; GoBack and GoForward set a pending index before navigating, so
 * the handler treats the resulting change as a move rather than a new visit. StateChanged fires
 * after every change so the buttons can refresh.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace DesktopPlanroom.Services;

/// <summary>The pages visited in this window, for the header's back and forward buttons.</summary>
public class NavigationHistoryService : IDisposable
{
    private readonly NavigationManager _navigationManager;
    private readonly List<string> _history = [];
    private int _index = -1;
    /// <summary>
    /// Set only by MoveTo and cleared by the next location change, whether or not it matched.
    /// </summary>
    private int? _pendingIndex;
    private bool _initialized;

    public NavigationHistoryService(NavigationManager navigationManager)
    {
        _navigationManager = navigationManager;
    }

    public event Action? StateChanged;

    public bool CanGoBack => _index > 0;

    public bool CanGoForward => _index < _history.Count - 1;

    /// <summary>Starts recording from the current page; later calls do nothing.</summary>
    public void Initialize()
    {
        if (_initialized)
        {
            return;
        }
        _initialized = true;
        // The handler assumes _index points into the list, which holds from here on.
        _history.Add(_navigationManager.Uri);
        _index = 0;
        _navigationManager.LocationChanged += OnLocationChanged;
    }

    public void GoBack()
    {
        if (CanGoBack)
        {
            MoveTo(_index - 1);
        }
    }

    public void GoForward()
    {
        if (CanGoForward)
        {
            MoveTo(_index + 1);
        }
    }

    private void MoveTo(int index)
    {
        _pendingIndex = index;
        _navigationManager.NavigateTo(_history[index]);
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // With [A, B, C] at index 2, GoBack navigates to B; B matches the pending index 1, so C
        // stays available for forward.
        if (_pendingIndex is int index && _history[index] == e.Location)
        {
            _index = index;
        }
        else if (_history[_index] != e.Location)
        {
            // A new page drops the pages that were ahead of the current one.
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(e.Location);
            _index++;
        }
        _pendingIndex = null;
        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        _navigationManager.LocationChanged -= OnLocationChanged;
    }
}
