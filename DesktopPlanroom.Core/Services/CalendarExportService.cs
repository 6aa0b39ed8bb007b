namespace DesktopPlanroom.Core.Services;

/// <summary>Writes calendar events to .ics and .xlsx files.</summary>
public class CalendarExportService
{
}
