/*
 * Drives the BidCalendar page and the calendar services through a TestApp, seeding projects and
 * notes with raw SQL and then checking the month grid, event popups, day lists and exports. Most
 * events are placed relative to the first of the current month, so the seeded days fall inside the
 * month the page opens on. The export test answers the JS prompt for file paths through bUnit's
 * JSInterop setups and reads alert texts back from the recorded invocations. The last two tests
 * call ProjectService and CalendarExportService directly, with nothing rendered.
 */
using System.Text;
using Bunit;
using ClosedXML.Excel;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using Microsoft.AspNetCore.Components;

namespace DesktopPlanroom.Tests;

public class CalendarTests
{
    /// <summary>
    /// First day of the current month, computed once per test run; Month.AddDays(14) is the 15th,
    /// which is why those events are looked up with day(15).
    /// </summary>
    private static readonly DateTime Month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// Inserts a project in Columbus, OH with a fixed number, a 100,000–250,000 estimate and the
    /// Bidding phase, binding name, bid date/time and pre-bid date/time as $p0..$p4; callers use
    /// the returned value as the project id. A null bidTime leaves the bid without a time.
    /// </summary>
    private static long AddBid(TestApp app, string name, DateTime? bidDate, string? bidTime, DateTime? preBidDate = null, string? preBidTime = null) =>
        app.Sql("""
            INSERT INTO Projects (ProjectName, ProjectNumber, BidDate, BidTime, BidLocation, PreBidDate, PreBidTime, City, StateId, EstimateLow, EstimateHigh, PhaseTypeId)
            VALUES ($p0, 'P-1', $p1, $p2, 'City Hall', $p3, $p4, 'Columbus', (SELECT Id FROM States WHERE Code = 'OH'), 100000, 250000, (SELECT Id FROM PhaseTypes WHERE Name = 'Bidding'))
            """, name, bidDate, bidTime, preBidDate, preBidTime);

    /// <summary>
    /// The day lookup is 1-based and skips cells marked other-month, so day(15) is the 15th of the
    /// shown month however many padding days of the previous month open the grid.
    /// </summary>
    private static IRenderedComponent<BidCalendar> Open(TestApp app, out Func<int, AngleSharp.Dom.IElement> day)
    {
        var page = app.Render<BidCalendar>();
        day = d => page.FindAll(".calendar-day:not(.other-month)")[d - 1];
        return page;
    }

    [Fact]
    public void Month_grid_shows_events_more_link_popup_day_list_and_moves_between_months()
    {
        using var app = new TestApp();
        var library = AddBid(app, "Library", Month.AddDays(14), "2:00 PM", Month.AddDays(14), "10:30");
        AddBid(app, "Fire Station", Month.AddDays(14), null);
        app.AddNote(library, "Call the architect", Month.AddDays(14));
        AddBid(app, "Next Month School", Month.AddMonths(1).AddDays(19), "9:00");
        var page = Open(app, out var day);

        // 42 cells are six rows of seven days, counting the padding days of the neighbouring
        // months.
        Assert.Equal(42, page.FindAll(".calendar-day").Count);
        // Day 15 holds four events (Library's pre-bid and bid, Fire Station's bid and the note),
        // but only three are drawn and the fourth becomes the "+1 more" link.
        Assert.Equal(3, day(15).QuerySelectorAll(".calendar-event").Length);
        Assert.Equal("+1 more", day(15).QuerySelector(".more-events")!.TextContent);
        Assert.DoesNotContain("Next Month School", page.Markup);

        // The first drawn event is Library's pre-bid meeting; its popup shows the city with the
        // state's full name, the low estimate and the phase.
        day(15).QuerySelectorAll(".calendar-event")[0].Click();
        var popup = page.Find(".event-popup").TextContent;
        Assert.Contains("Pre-Bid Meeting", popup);
        Assert.Contains("Columbus, Ohio", popup);
        Assert.Contains("100,000", popup);
        Assert.Contains("Bidding", popup);
        page.Find(".event-popup .btn-close").Click();
        Assert.Empty(page.FindAll(".event-popup"));

        day(15).QuerySelector(".more-events")!.Click();
        // The more link opens the full list of all four events, with the reminder fourth.
        Assert.Equal(4, page.FindAll(".all-events-modal .event-list-item").Count);
        page.FindAll(".all-events-modal .event-list-item")[3].Click();
        Assert.Contains("Call the architect", page.Find(".event-popup h4").TextContent);

        // The navigation buttons are used as previous [0], current month [1] and next [2]: one
        // step forward, two back, then a jump home.
        page.FindAll(".calendar-nav button")[2].Click();
        Assert.Equal(Month.AddMonths(1).ToString("MMMM yyyy"), page.Find(".current-month").TextContent);
        Assert.Contains("Next Month School", page.Markup);
        page.FindAll(".calendar-nav button")[0].Click();
        page.FindAll(".calendar-nav button")[0].Click();
        Assert.Equal(Month.AddMonths(-1).ToString("MMMM yyyy"), page.Find(".current-month").TextContent);
        page.FindAll(".calendar-nav button")[1].Click();
        Assert.Equal(Month.ToString("MMMM yyyy"), page.Find(".current-month").TextContent);
    }

    [Fact]
    public void A_day_lists_its_events_by_time_with_typed_times_normalized()
    {
        using var app = new TestApp();
        // Times are typed in several styles; the day list must show them as 24-hour HH:mm and
        // order them by time.
        AddBid(app, "Afternoon", Month.AddDays(2), "2:00 PM");
        AddBid(app, "Undated time", Month.AddDays(2), null);
        AddBid(app, "Morning", Month.AddDays(2), "9:00 am");
        AddBid(app, "Noon", Month.AddDays(2), "12:00");
        var page = Open(app, out var day);

        day(3).Click();
        var times = page.FindAll(".all-events-modal .event-list-item").Select(e => e.QuerySelector(".event-time")!.TextContent + " " + e.QuerySelector(".event-name")!.TextContent);
        // "2:00 PM" becomes 14:00 and "9:00 am" becomes 09:00, while the event with no time sorts
        // last with empty time text, hence the leading space.
        Assert.Equal(["09:00 Morning", "12:00 Noon", "14:00 Afternoon", " Undated time"], times);
    }

    [Fact]
    public void A_reminder_is_marked_complete_from_its_popup_which_also_opens_the_project()
    {
        using var app = new TestApp();
        var projectId = app.AddProject("Library", "L-7");
        var noteId = app.AddNote(projectId, "Send RFI", Month.AddDays(4));
        var page = Open(app, out var day);

        // The note is the only event on day 5, so the first event there is the reminder.
        day(5).QuerySelector(".calendar-event")!.Click();
        // Completing from the popup sets IsCompleted to 1 and closes the popup.
        page.Find(".popup-footer .btn-success").Click();

        Assert.Equal(1, app.Sql("SELECT IsCompleted FROM ProjectNotes WHERE Id = $p0", noteId));
        Assert.Empty(page.FindAll(".event-popup"));
        // Once completed, the reminder is drawn with the completed class, and its popup keeps only
        // the open-project button.
        day(5).QuerySelector(".calendar-event.completed")!.Click();
        Assert.Contains("Completed", page.Find(".event-popup").TextContent);
        Assert.Single(page.FindAll(".popup-footer button"));
        page.Find(".popup-footer .btn-primary").Click();
        Assert.EndsWith($"/projects/{projectId}/edit", app.Get<NavigationManager>().Uri);
    }

    [Fact]
    public void Export_writes_the_chosen_events_to_ics_and_xlsx_and_warns_when_none_match()
    {
        using var app = new TestApp();
        var projectId = AddBid(app, "Library", Month.AddDays(14), "2:00 PM");
        app.AddNote(projectId, "Done already", Month.AddDays(9), completed: true);
        app.AddNote(projectId, "Bond letter", Month.AddDays(19));
        app.AddNote(projectId, "Next year", Month.AddYears(1));
        var ics = Path.Combine(app.DataFolder, "out.ics");
        var xlsx = Path.Combine(app.DataFolder, "out.xlsx");
        // Each prompt is answered by the suggested file name in argument 1, so the .ics and .xlsx
        // exports write to separate files in the test's data folder.
        app.JSInterop.Setup<string?>("prompt", i => Equals(i.Arguments[1], "calendar-events.ics")).SetResult(ics);
        app.JSInterop.Setup<string?>("prompt", i => Equals(i.Arguments[1], "calendar-events.xlsx")).SetResult(xlsx);
        var wait = TimeSpan.FromSeconds(60); // the first .xlsx loads ClosedXML, slow on a busy machine
        // Collects every alert message shown so far, in order.
        var alerts = () => app.JSInterop.Invocations["alert"].Select(i => (string)i.Arguments[0]!).ToList();
        var page = app.Render<BidCalendar>();

        page.Find(".calendar-actions button").Click();
        page.Find(".modal-footer .btn-primary").Click();
        // The default choices export three events (the bid and both reminders this month, the
        // completed one included) and leave out the note a year ahead.
        page.WaitForAssertion(() => Assert.Contains("Successfully exported 3 event(s)", Assert.Single(alerts())), wait);
        var text = File.ReadAllText(ics);
        Assert.Contains("SUMMARY:Bid: Library", text);
        Assert.Contains("SUMMARY:Reminder: Done already", text);
        Assert.DoesNotContain("Next year", text);
        Assert.Empty(page.FindAll(".export-modal"));

        page.Find(".calendar-actions button").Click();
        // Second export: bid dates off, completed reminders left out, all dates, Excel format,
        // which leaves the two open reminders.
        page.Find("#exportBidDates").Change(false);
        page.Find("#excludeCompleted").Change(true);
        page.Find("#allEvents").Click();
        page.Find("#formatExcel").Click();
        page.Find(".modal-footer .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Successfully exported 2 event(s)", alerts().Last()), wait);
        using (var book = new XLWorkbook(xlsx))
        {
            // Column 6 holds the title; the header row comes first.
            var rows = book.Worksheet(1).RangeUsed()!.Rows().Select(r => r.Cell(6).GetString()).ToList();
            Assert.Equal(["Title", "Bond letter", "Next year"], rows);
        }

        page.Find(".calendar-actions button").Click();
        page.Find("#customRange").Click();
        // A one-day range on the 10th, whose only event is the completed reminder.
        page.Find(".custom-range-inputs input").Change(Month.AddDays(9).ToString("yyyy-MM-dd"));
        page.FindAll(".custom-range-inputs input")[1].Change(Month.AddDays(9).ToString("yyyy-MM-dd"));
        page.Find(".modal-footer .btn-primary").Click();
        // Nothing matches, so an alert is shown instead of a save prompt: the prompt count stays
        // at two and the export modal stays open.
        page.WaitForAssertion(() => Assert.StartsWith("Export Calendar\n\nNo events found", alerts().Last()), wait);
        Assert.Equal(2, app.JSInterop.Invocations["prompt"].Count);
        Assert.Single(page.FindAll(".export-modal"));
    }

    [Fact]
    public async Task A_range_covers_its_whole_first_and_last_day_and_nothing_beyond()
    {
        using var app = new TestApp();
        var start = new DateTime(2025, 3, 1);
        var end = new DateTime(2025, 3, 31);
        // The bid falls on the last day of the range and the pre-bid one minute before it begins,
        // so only the bid may be returned.
        var projectId = app.Sql("INSERT INTO Projects (ProjectName, BidDate, PreBidDate) VALUES ('Dates', '2025-03-31', '2025-02-28 23:59:00')");
        app.AddNote(projectId, "first", start);
        // A note at 23:30 on the last day must be included, and the one on the next day must not.
        var lastId = app.AddNote(projectId, "last", end.AddHours(23.5));
        app.AddNote(projectId, "after", end.AddDays(1));

        var events = await app.Get<ProjectService>().GetCalendarEventsAsync(start, end);

        // Within March 31 the timed note comes before the project's untimed bid date.
        Assert.Equal(["first", "last", "Dates"], events.Select(e => e.NoteTitle ?? e.ProjectName));
        Assert.Equal("23:30", events[1].EventTime);
        Assert.Equal((int)lastId, events[1].NoteId);
    }

    [Fact]
    public async Task Ics_is_crlf_text_with_escaped_folded_values_and_timed_or_all_day_starts()
    {
        var path = Path.GetTempFileName();
        // Non-ASCII letters, ';', ',' and '\' plus 60 more characters push the SUMMARY line past
        // 75 bytes, so it has to be both escaped and folded.
        var longName = "Ünïversity Hall; phase 2, \\ east wing " + new string('x', 60);
        List<CalendarEvent> events =
        [
            new() { EventType = CalendarEventType.BidDate, EventDate = new DateTime(2025, 3, 5), EventTime = "14:00", ProjectId = 4, ProjectName = longName, City = "Columbus", StateName = "Ohio" },
            new() { EventType = CalendarEventType.Reminder, EventDate = new DateTime(2025, 3, 6), ProjectId = 4, ProjectName = "Hall", NoteId = 9, NoteTitle = "Call", NoteContent = "line 1\nline 2" },
            new() { EventType = CalendarEventType.PreBidMeeting, EventDate = new DateTime(2025, 3, 7), EventTime = "TBD", ProjectId = 4, ProjectName = "Hall" },
        ];

        await new CalendarExportService().ExportToIcsAsync(events, path, excludeCompleted: false);

        var bytes = File.ReadAllBytes(path);
        var text = Encoding.UTF8.GetString(bytes);
        // No UTF-8 byte order mark before BEGIN:VCALENDAR.
        Assert.NotEqual(0xEF, bytes[0]);
        // Every line break is a CRLF pair.
        Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
        // Each physical line is at most 75 bytes, counted in UTF-8 and not in characters.
        Assert.All(text.Split("\r\n"), l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75));
        // Unfolds continuation lines, which begin with CRLF followed by a space, so whole
        // properties can be compared.
        var lines = text.Replace("\r\n ", "").Split("\r\n");
        Assert.Equal(["BEGIN:VCALENDAR", "VERSION:2.0"], lines[..2]);
        // The text ends with CRLF, so the final element of the split is empty and END:VCALENDAR is
        // second to last.
        Assert.Equal("END:VCALENDAR", lines[^2]);
        Assert.Equal(3, lines.Count(l => l == "BEGIN:VEVENT"));
        Assert.Equal(3, lines.Count(l => l.StartsWith("DTSTAMP:") && l.EndsWith('Z')));
        Assert.Contains(@"SUMMARY:Bid: Ünïversity Hall\; phase 2\, \\ east wing " + new string('x', 60), lines);
        // A timed event gets a local DTSTART with no Z, while the reminder is all-day with DTEND
        // on the following day.
        Assert.Contains("DTSTART:20250305T140000", lines);
        Assert.Contains(@"LOCATION:Columbus\, Ohio", lines);
        Assert.Contains("UID:note-9@desktop-planroom", lines);
        Assert.Contains("DTSTART;VALUE=DATE:20250306", lines);
        Assert.Contains("DTEND;VALUE=DATE:20250307", lines);
        // Newlines inside a description are written as the two characters \n.
        Assert.Contains(@"DESCRIPTION:Project: Hall\nline 1\nline 2", lines);
        Assert.Contains("DTSTART;VALUE=DATE:20250307", lines);
        // The pre-bid time "TBD" cannot be parsed, so the event is all-day and the time goes into
        // the description.
        Assert.Contains(@"DESCRIPTION:Project: Hall\nTime: TBD", lines);
    }
}
