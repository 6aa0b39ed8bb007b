namespace DesktopPlanroom.Services;

/// <summary>Windows common dialogs and message boxes, shown over the main window.</summary>
public class DialogService
{
    private Form? _mainForm;

    public void SetMainForm(Form form)
    {
        _mainForm = form;
    }

    /// <summary>Asks for a folder; null when cancelled.</summary>
    public Task<string?> ShowFolderBrowserDialogAsync(string description, string? initialPath)
    {
        return OnUiThreadAsync(() =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = description,
                UseDescriptionForTitle = true,
                SelectedPath = initialPath ?? "",
            };
            return dialog.ShowDialog(_mainForm) == DialogResult.OK ? dialog.SelectedPath : null;
        });
    }

    /// <summary>Asks where to save a file; null when cancelled. The filter is "Name (*.ext)|*.ext".</summary>
    public Task<string?> ShowSaveFileDialogAsync(string title, string filter, string defaultFileName)
    {
        return OnUiThreadAsync(() =>
        {
            using var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultFileName };
            return dialog.ShowDialog(_mainForm) == DialogResult.OK ? dialog.FileName : null;
        });
    }

    public void ShowInfo(string message, string title) => ShowMessage(message, title, MessageBoxIcon.Information);

    public void ShowWarning(string message, string title) => ShowMessage(message, title, MessageBoxIcon.Warning);

    public void ShowError(string message, string title) => ShowMessage(message, title, MessageBoxIcon.Error);

    private void ShowMessage(string message, string title, MessageBoxIcon icon)
    {
        _ = OnUiThreadAsync(() => MessageBox.Show(_mainForm, message, title, MessageBoxButtons.OK, icon));
    }

    /// <summary>Runs a dialog on the main window's thread, since the UI calls from the web view's.</summary>
    private Task<T> OnUiThreadAsync<T>(Func<T> show)
    {
        if (_mainForm == null || !_mainForm.InvokeRequired)
        {
            return Task.FromResult(show());
        }
        var completion = new TaskCompletionSource<T>();
        _mainForm.BeginInvoke(() =>
        {
            try
            {
                completion.SetResult(show());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }
}
