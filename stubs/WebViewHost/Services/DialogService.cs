// Stands in for the Windows DialogService (src/Services/DialogService.cs) in the browser host:
// the same public members, answered by the browser, with paths typed into window.prompt.
using Microsoft.JSInterop;

namespace DesktopPlanroom.Services;

public class DialogService
{
    private readonly IJSRuntime _jsRuntime;

    public DialogService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>Asks for a folder path; null when cancelled.</summary>
    public async Task<string?> ShowFolderBrowserDialogAsync(string description, string? initialPath)
    {
        return await _jsRuntime.InvokeAsync<string?>("prompt", description, initialPath ?? "");
    }

    /// <summary>Asks for the path to save to; null when cancelled.</summary>
    public async Task<string?> ShowSaveFileDialogAsync(string title, string filter, string defaultFileName)
    {
        return await _jsRuntime.InvokeAsync<string?>("prompt", $"{title} ({filter.Split('|')[0]})", defaultFileName);
    }

    public void ShowInfo(string message, string title) => Alert(message, title);

    public void ShowWarning(string message, string title) => Alert(message, title);

    public void ShowError(string message, string title) => Alert(message, title);

    /// <summary>Like the message boxes, the caller goes on without waiting for the alert.</summary>
    private void Alert(string message, string title)
    {
        _ = _jsRuntime.InvokeVoidAsync("alert", $"{title}\n\n{message}").AsTask();
    }
}
