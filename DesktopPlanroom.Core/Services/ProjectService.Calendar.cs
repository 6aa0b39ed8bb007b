/*
 * Builds the calendar's event list from project bid dates, pre-bid meetings and note due dates in
 * one SQL query, then maps and sorts the events in memory. Typed bid and pre-bid times are
 * normalized to "HH:mm" through NormalizeTime and TimeFormats, so the ordinal time sort orders
 * them correctly. Reminders take their time from the due date instead.
 */
using System.Globalization;
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>
    /// TryParseExact tries each of these in turn: "14:30" fits "H:mm", "9:00 AM" fits "h:mm tt" and
    /// "9AM" fits "htt". AM/PM designators are the invariant culture's.
    /// </summary>
    private static readonly string[] TimeFormats = ["H:mm", "h:mm tt", "h:mmtt", "h tt", "htt"];

    /// <summary>
    /// Bid dates, pre-bid meetings and note reminders from the day of <paramref name="startDate"/>
    /// through the whole day of <paramref name="endDate"/>, by date, time and type.
    /// </summary>
    public async Task<List<CalendarEvent>> GetCalendarEventsAsync(DateTime startDate, DateTime endDate)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Each project gives one bid row (type 0) and one pre-bid row (type 1), and each of its
        // notes gives one row (type 2). Rows with no date are dropped before the range test.
        command.CommandText = """
            WITH p AS (
                SELECT p.Id, p.ProjectName, p.ProjectNumber, p.City, s.Name AS StateName, p.EstimateLow, p.EstimateHigh, ph.Name AS PhaseName,
                       p.BidDate, p.BidTime, p.BidLocation, p.PreBidDate, p.PreBidTime, p.PreBidLocation
                FROM Projects p LEFT JOIN States s ON s.Id = p.StateId LEFT JOIN PhaseTypes ph ON ph.Id = p.PhaseTypeId),
            e AS (
                SELECT 0 AS Type, BidDate AS At, BidTime AS Time, BidLocation AS Location, NULL AS NoteId, NULL AS Title, NULL AS Content, 0 AS Done, p.* FROM p
                UNION ALL
                SELECT 1, PreBidDate, PreBidTime, PreBidLocation, NULL, NULL, NULL, 0, p.* FROM p
                UNION ALL
                SELECT 2, n.DueDate, NULL, NULL, n.Id, n.Title, n.Content, n.IsCompleted, p.* FROM ProjectNotes n JOIN p ON p.Id = n.ProjectId)
            SELECT Type, At, Time, Location, NoteId, Title, Content, Done,
                   Id, ProjectName, ProjectNumber, City, StateName, EstimateLow, EstimateHigh, PhaseName
            FROM e WHERE At IS NOT NULL AND date(At) BETWEEN date($start) AND date($end)
            """;
        // date() on both sides drops the time of day, so an endDate at midnight still keeps a bid
        // at 15:00 that day.
        command.Parameters.AddWithValue("$start", startDate);
        command.Parameters.AddWithValue("$end", endDate);

        var events = new List<CalendarEvent>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
            decimal? Number(int i) => reader.IsDBNull(i) ? null : reader.GetDecimal(i);
            // The cast needs CalendarEventType's numbers to match the query's 0, 1 and 2, with the
            // note rows (2) being Reminder.
            var type = (CalendarEventType)reader.GetInt32(0);
            // A reminder due exactly at midnight counts as having no time, so it sorts after the
            // day's "HH:mm" times.
            var at = reader.GetDateTime(1);
            events.Add(new CalendarEvent
            {
                EventType = type,
                EventDate = at,
                // A reminder's time is its due time, when it has one.
                EventTime = type == CalendarEventType.Reminder
                    ? (at.TimeOfDay == TimeSpan.Zero ? null : at.ToString("HH:mm"))
                    : NormalizeTime(Text(2)),
                Location = Text(3),
                NoteId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                NoteTitle = Text(5),
                NoteContent = Text(6),
                IsCompleted = reader.GetBoolean(7),
                ProjectId = reader.GetInt32(8),
                ProjectName = reader.GetString(9),
                ProjectNumber = Text(10),
                City = Text(11),
                StateName = Text(12),
                EstimateLow = Number(13),
                EstimateHigh = Number(14),
                PhaseName = Text(15),
            });
        }
        // The page and the exports compare times as text, so "9:00 AM" is made "09:00".
        return events.OrderBy(e => e.EventDate.Date).ThenBy(e => e.EventTime ?? "99:99", StringComparer.Ordinal).ThenBy(e => e.EventType).ToList();
    }

    /// <summary>A typed time as "HH:mm" when it parses; otherwise as typed, or null when blank.</summary>
    private static string? NormalizeTime(string? time)
    {
        // Blank or whitespace-only input gives null, which the final sort treats as "99:99".
        if (string.IsNullOrWhiteSpace(time)) return null;
        // Text that fits no format comes back trimmed but unconverted, such as "TBD", and is then
        // compared ordinally with the "HH:mm" values.
        return DateTime.TryParseExact(time.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowInnerWhite, out var parsed)
            ? parsed.ToString("HH:mm")
            : time.Trim();
    }
}
