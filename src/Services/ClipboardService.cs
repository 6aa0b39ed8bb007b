namespace DesktopPlanroom.Services;

/// <summary>The Windows clipboard, read on the main window's (STA) thread.</summary>
public class ClipboardService
{
    private Form? _mainForm;

    public void SetMainForm(Form form)
    {
        _mainForm = form;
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
