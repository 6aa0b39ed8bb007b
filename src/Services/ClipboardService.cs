using System.Drawing.Imaging;

namespace DesktopPlanroom.Services;

/// <summary>The Windows clipboard, read on the main window's (STA) thread.</summary>
public class ClipboardService
{
    private Form? _mainForm;

    public void SetMainForm(Form form)
    {
        _mainForm = form;
    }

    /// <summary>The clipboard's text and image (as PNG).</summary>
    public Task<ClipboardContent> GetContentAsync()
    {
        var completion = new TaskCompletionSource<ClipboardContent>();
        void Read()
        {
            try
            {
                var content = new ClipboardContent { Text = Clipboard.ContainsText() ? Clipboard.GetText() : null };
                if (Clipboard.ContainsImage())
                {
                    using var image = Clipboard.GetImage()!;
                    using var png = new MemoryStream();
                    image.Save(png, ImageFormat.Png);
                    content.ImageBytes = png.ToArray();
                }
                completion.SetResult(content);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        }

        if (_mainForm != null && _mainForm.InvokeRequired)
        {
            _mainForm.BeginInvoke(Read);
        }
        else
        {
            Read();
        }
        return completion.Task;
    }
}
