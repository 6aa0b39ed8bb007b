// Stands in for the Windows ClipboardService (src/Services/ClipboardService.cs) in the browser
// host: the same public members, answered by the browser.
namespace DesktopPlanroom.Services;

public class ClipboardService
{
}
