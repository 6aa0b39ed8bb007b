namespace DesktopPlanroom.Services;

/// <summary>The Windows clipboard, read on the main window's (STA) thread.</summary>
public class ClipboardService
{
    private Form? _mainForm;

    public void SetMainForm(Form form)
    {
        _mainForm = form;
    }

    /// <summary>Puts text on the clipboard.</summary>
    public Task SetTextAsync(string text) => OnUiThreadAsync(() =>
    {
        Clipboard.SetText(text);
        return true;
    });

    /// <summary>The clipboard's text and image (as PNG bytes), each when it holds one.</summary>
    public Task<ClipboardContent> GetContentAsync() => OnUiThreadAsync(() =>
    {
        var content = new ClipboardContent { Text = Clipboard.ContainsText() ? Clipboard.GetText() : null };
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
        {
            using (image)
            using (var stream = new MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                content.ImageBytes = stream.ToArray();
            }
        }
        return content;
    });

    /// <summary>Runs on the main window's thread, since the UI calls from the web view's.</summary>
    private Task<T> OnUiThreadAsync<T>(Func<T> action)
    {
        if (_mainForm == null || !_mainForm.InvokeRequired)
        {
            return Task.FromResult(action());
        }
        var completion = new TaskCompletionSource<T>();
        _mainForm.BeginInvoke(() =>
        {
            try
            {
                completion.SetResult(action());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }
}
