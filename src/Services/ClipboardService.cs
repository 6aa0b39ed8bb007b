namespace DesktopPlanroom.Services;

/// <summary>The Windows clipboard, read on the main window's (STA) thread.</summary>
public class ClipboardService
{
    private Form? _mainForm;

    public void SetMainForm(Form form)
    {
        _mainForm = form;
    }

    /// <summary>Reads the clipboard's text and image (as PNG), on the main window's thread.</summary>
    public Task<ClipboardContent> GetContentAsync()
    {
        ClipboardContent Read()
        {
            var content = new ClipboardContent { Text = Clipboard.ContainsText() ? Clipboard.GetText() : null };
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                using var png = new MemoryStream();
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                content.ImageBytes = png.ToArray();
            }
            return content;
        }
        if (_mainForm == null || !_mainForm.InvokeRequired)
        {
            return Task.FromResult(Read());
        }
        var completion = new TaskCompletionSource<ClipboardContent>();
        _mainForm.BeginInvoke(() =>
        {
            try
            {
                completion.SetResult(Read());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }

    /// <summary>Puts text on the clipboard, on the main window's thread since the UI calls from the web view's.</summary>
    public Task SetTextAsync(string text)
    {
        if (_mainForm == null || !_mainForm.InvokeRequired)
        {
            Clipboard.SetText(text);
            return Task.CompletedTask;
        }
        var completion = new TaskCompletionSource();
        _mainForm.BeginInvoke(() =>
        {
            try
            {
                Clipboard.SetText(text);
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }
}
