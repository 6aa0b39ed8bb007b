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

    /// <summary>The text the user pastes into the browser's prompt; empty when cancelled. No images here.</summary>
    public async Task<ClipboardContent> GetContentAsync()
    {
        return new ClipboardContent { Text = await _jsRuntime.InvokeAsync<string?>("prompt", "Paste the clipboard text here:", "") };
    }
}
