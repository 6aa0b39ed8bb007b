namespace DesktopPlanroom.Services;

/// <summary>The Windows clipboard, read on the main window's (STA) thread.</summary>
public class ClipboardService
{
    private Form? _mainForm;

    public void SetMainForm(Form form)
    {
        _mainForm = form;
    }
}
