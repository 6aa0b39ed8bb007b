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
}
