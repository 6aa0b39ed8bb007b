// Stands in for the Windows ClipboardService (src/Services/ClipboardService.cs) in the browser
// host: the same public members, answered by the browser.
using Microsoft.JSInterop;

namespace DesktopPlanroom.Services;

public class ClipboardService
{
    private readonly IJSRuntime _jsRuntime;

    public ClipboardService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>Puts text on the browser's clipboard.</summary>
    public async Task SetTextAsync(string text)
    {
        await _jsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
    }

    /// <summary>The text the user pastes into the browser's prompt; a cancelled prompt is an empty clipboard.</summary>
    public async Task<ClipboardContent> GetContentAsync()
    {
        var text = await _jsRuntime.InvokeAsync<string?>("prompt", "Paste the clipboard text here (Ctrl+V), then OK:", "");
        return new ClipboardContent { Text = text };
    }
}
