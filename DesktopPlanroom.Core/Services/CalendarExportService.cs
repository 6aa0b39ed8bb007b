/*
 * Turns a list of calendar events into either an iCalendar text file or a one-sheet Excel
 * workbook. Both exports first pass the list through Included, which drops completed events only
 * when excludeCompleted is set. The iCalendar path builds the whole file in a StringBuilder
 * through the local Line helper, which folds and ends every line, and writes the file once at the
 * end. The Excel path builds rows in memory and saves the workbook on a thread-pool thread.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

/// <summary>Writes calendar events to .ics and .xlsx files.</summary>
public class CalendarExportService
{
    /// <summary>
    /// Writes an iCalendar (RFC 5545) file: events with an "HH:mm" time start at that local time,
    /// the others are all-day events.
    /// </summary>
    public async Task ExportToIcsAsync(List<CalendarEvent> events, string filePath, bool excludeCompleted)
    {
        var ics = new StringBuilder();
        void Line(string line)
        {
            // Lines longer than 75 octets are folded: CRLF and a space, never inside a character.
            var octets = 0;
            // Runes are walked rather than chars so a surrogate pair is never split by a fold.
            // Each rune's UTF-8 length is counted because the limit is in octets, not characters.
            foreach (var rune in line.EnumerateRunes())
            {
                if (octets + rune.Utf8SequenceLength > 75)
                {
                    ics.Append("\r\n ");
                    // The continuation line starts with the inserted space, which already uses one
                    // octet. For example, a 100-octet ASCII line becomes 75 octets, then a space
                    // plus the remaining 25.
                    octets = 1;
                }
                ics.Append(rune.ToString());
                octets += rune.Utf8SequenceLength;
            }
            ics.Append("\r\n");
        }

        // One UTC stamp is taken for the whole file, so every event in one export carries the same
        // DTSTAMP.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        Line("BEGIN:VCALENDAR");
        Line("VERSION:2.0");
        Line("PRODID:-//Desktop Planroom//Bid Calendar//EN");
        Line("CALSCALE:GREGORIAN");
        foreach (var e in Included(events, excludeCompleted))
        {
            // When EventTime parses as hours and minutes the event is timed. A null or unparsable
            // EventTime makes it an all-day event.
            var timed = TimeSpan.TryParseExact(e.EventTime, @"hh\:mm", CultureInfo.InvariantCulture, out var time);
            var day = e.EventDate.Date;
            // A non-null Location wins even when it is empty. Otherwise city and state are joined,
            // skipping blanks, e.g. "Austin, TX". When both are blank the result is "", which
            // suppresses the LOCATION line below.
            var place = e.Location ?? string.Join(", ", new[] { e.City, e.StateName }.Where(s => !string.IsNullOrEmpty(s)));
            // Each bound uses the current culture's currency format without decimals. One bound
            // alone gives just that value; both give "low - high", e.g. "$1,000 - $5,000" under
            // en-US.
            var estimate = string.Join(" - ", new[] { e.EstimateLow, e.EstimateHigh }.Where(v => v.HasValue).Select(v => v!.Value.ToString("C0")));
            // A time that failed to parse is kept as text in the description, so it survives the
            // all-day fallback. Null and empty entries are dropped when the description is joined.
            string?[] details =
            [
                $"Project: {e.ProjectName}" + (string.IsNullOrEmpty(e.ProjectNumber) ? "" : $" ({e.ProjectNumber})"),
                timed || e.EventTime == null ? null : $"Time: {e.EventTime}",
                estimate == "" ? null : $"Estimate: {estimate}",
                e.PhaseName == null ? null : $"Phase: {e.PhaseName}",
                e.IsCompleted ? "Completed" : null,
                e.NoteContent,
            ];

            Line("BEGIN:VEVENT");
            // The UID comes from the note id or project id, so exporting again gives the same
            // event the same UID. The prefix keeps a project's bid date and pre-bid meeting apart.
            Line(e.EventType == CalendarEventType.Reminder
                ? $"UID:note-{e.NoteId}@desktop-planroom"
                : $"UID:{(e.EventType == CalendarEventType.BidDate ? "bid" : "prebid")}-{e.ProjectId}@desktop-planroom");
            Line($"DTSTAMP:{stamp}");
            if (timed)
            {
                // The time is written with no Z and no TZID, i.e. as floating local time.
                Line($"DTSTART:{day.Add(time).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)}");
            }
            else
            {
                Line($"DTSTART;VALUE=DATE:{day.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}");
                // An all-day DTEND is exclusive, so it is the following day.
                Line($"DTEND;VALUE=DATE:{day.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture)}");
            }
            Line("SUMMARY:" + Escape(e.EventType switch
            {
                CalendarEventType.BidDate => $"Bid: {e.ProjectName}",
                CalendarEventType.PreBidMeeting => $"Pre-Bid Meeting: {e.ProjectName}",
                _ => $"Reminder: {e.NoteTitle ?? e.ProjectName}",
            }));
            if (place != "") Line("LOCATION:" + Escape(place));
            // Details are joined with newlines, which Escape turns into the literal \n sequence.
            Line("DESCRIPTION:" + Escape(string.Join("\n", details.Where(d => !string.IsNullOrEmpty(d)))));
            Line("END:VEVENT");
        }
        Line("END:VCALENDAR");
        // The file is written as UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(filePath, ics.ToString(), new UTF8Encoding(false));
    }

    /// <summary>Writes one worksheet with a row per event under a header row.</summary>
    public Task ExportToExcelAsync(List<CalendarEvent> events, string filePath, bool excludeCompleted)
    {
        return Task.Run(() =>
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Calendar Events");
            object?[] headers = ["Date", "Time", "Type", "Project", "Project Number", "Title", "Location", "City", "State", "Estimate Low", "Estimate High", "Phase", "Completed", "Notes"];
            var rows = Included(events, excludeCompleted).Select(e => new object?[]
            {
                e.EventDate.Date, e.EventTime,
                e.EventType switch { CalendarEventType.BidDate => "Bid Date", CalendarEventType.PreBidMeeting => "Pre-Bid Meeting", _ => "Reminder" },
                e.ProjectName, e.ProjectNumber, e.NoteTitle, e.Location, e.City, e.StateName, e.EstimateLow, e.EstimateHigh, e.PhaseName,
                e.EventType == CalendarEventType.Reminder ? (e.IsCompleted ? "Yes" : "No") : null,
                e.NoteContent,
            });
            var r = 1;
            // The header row goes through the same loop, so it lands in row 1 and events start at
            // row 2.
            foreach (var row in rows.Prepend(headers))
            {
                for (var c = 0; c < row.Length; c++)
                {
                    // FromObject gives DateTime, number and string values typed cells; null
                    // entries become blank cells.
                    sheet.Cell(r, c + 1).Value = XLCellValue.FromObject(row[c]);
                }
                r++;
            }
            sheet.Row(1).Style.Font.Bold = true;
            // Only column 1 holds dates, taken from EventDate.Date.
            sheet.Column(1).Style.DateFormat.Format = "yyyy-mm-dd";
            // Widths are fitted for columns 1 through 13. The 14th column, Notes, keeps its
            // default width.
            sheet.Columns(1, headers.Length - 1).AdjustToContents();
            workbook.SaveAs(filePath);
        });
    }

    /// <summary>
    /// Every event is kept unless excludeCompleted is set; then those with IsCompleted are dropped.
    /// </summary>
    private static IEnumerable<CalendarEvent> Included(List<CalendarEvent> events, bool excludeCompleted) =>
        events.Where(e => !(excludeCompleted && e.IsCompleted));

    /// <summary>RFC 5545 TEXT: backslash, semicolon and comma escaped, line breaks as \n.</summary>
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
}
