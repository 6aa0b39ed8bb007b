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

    /// <summary>
    /// The page cannot read the clipboard unasked, so the user pastes the text into a prompt;
    /// images can't be pasted there.
    /// </summary>
    public async Task<ClipboardContent> GetContentAsync()
    {
        var text = await _jsRuntime.InvokeAsync<string?>("prompt", "Paste the text to read (Ctrl+V), then OK:", "");
        return new ClipboardContent { Text = text };
    }

    /// <summary>Puts text on the browser's clipboard.</summary>
    public async Task SetTextAsync(string text)
    {
        await _jsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
    }
}
