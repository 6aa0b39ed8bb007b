/*
 * Shows a month grid of bid dates, pre-bid meetings and reminders, and lets the user export a
 * filtered set of those events to a file. Changing the displayed month rebuilds a fixed 42-cell
 * grid and fetches that span's events from ProjectService; each render then groups those events
 * per cell. Three overlays hang off shared fields: the single-event popup (selectedEvent), the
 * per-day list (showAllEventsModal and its date and list), and the export dialog (showExportModal
 * and the export option fields). Clicking events only changes those fields, and Blazor re-renders
 * after each handler finishes. Export fetches its own events for the chosen range, filters them
 * and hands them to CalendarExportService after a save dialog.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Pages
{
    /// <summary>
    /// Routed at /calendar through the attribute rather than a Razor directive, and renders by
    /// overriding BuildRenderTree directly, so all markup below is built in code with explicit
    /// sequence numbers.
    /// </summary>
    [Route("/calendar")]
    public class BidCalendar : ComponentBase
    {
        /// <summary>
        /// Filled by Blazor dependency injection before OnInitializedAsync runs, so no method here
        /// checks them for null.
        /// </summary>
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private DialogService DialogService { get; set; } = default!;
        [Inject] private CalendarExportService CalendarExportService { get; set; } = default!;
        [Inject] private ProjectService ProjectService { get; set; } = default!;

        /// <summary>
        /// Only its year and month matter to the grid and to the current-month and current-year
        /// export ranges. AddMonths clamps the day, so stepping from the 31st into a shorter month
        /// lands on that month's last day, which the grid ignores.
        /// </summary>
        private DateTime currentDate = DateTime.Today;
        /// <summary>
        /// Always holds exactly 42 cells after BuildCalendarDays, in Sunday-first week order;
        /// LoadCalendarData reads its first and last entries as the fetch range.
        /// </summary>
        private List<CalendarDay> calendarDays = new();
        /// <summary>
        /// Events for the whole visible grid, including leading and trailing days from the
        /// neighbouring months; GetEventsForDay filters this list on every render.
        /// </summary>
        private List<Core.Models.CalendarEvent> events = new();
        /// <summary>
        /// Non-null means the detail popup is open for this event; set by ShowEventPopup and
        /// cleared by ClosePopup and after a reminder is marked complete.
        /// </summary>
        private Core.Models.CalendarEvent? selectedEvent;
        /// <summary>
        /// Modal visibility is tracked apart from the list, so ShowEventPopup can hide the modal
        /// while leaving the date and list set until CloseAllEventsModal or the next ShowAllEvents.
        /// </summary>
        private bool showAllEventsModal;
        private DateTime? allEventsDate;
        private List<Core.Models.CalendarEvent>? allEventsList;
        /// <summary>
        /// Order matches DayOfWeek numbering with Sunday as 0, which BuildCalendarDays relies on
        /// when it backs up to the Sunday starting the first row.
        /// </summary>
        private readonly string[] dayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

        // Export modal state
        private bool showExportModal;
        /// <summary>
        /// Each flag selects one event type for export; CanExport disables the Export button when
        /// all three are false.
        /// </summary>
        private bool exportBidDates = true;
        private bool exportPreBids = true;
        private bool exportReminders = true;
        /// <summary>
        /// Only affects reminders. It is applied with the type filter, so the count and the
        /// empty check see it, and is also handed to the export service.
        /// </summary>
        private bool excludeCompleted;
        /// <summary>
        /// Holds one of "current-month", "current-year", "custom" or "all", set by the radio
        /// buttons and mapped to dates in GetExportDateRange.
        /// </summary>
        private string exportDateRange = "current-month";
        /// <summary>
        /// "ics" picks the iCalendar path in ExecuteExport; any other value, in practice "xlsx",
        /// takes the Excel path.
        /// </summary>
        private string exportFormat = "ics";
        /// <summary>
        /// Start and end of the custom export range, bound to date inputs; CanExport rejects a
        /// start after the end, while equal dates are allowed.
        /// </summary>
        private DateTime customStartDate = DateTime.Today;
        private DateTime customEndDate = DateTime.Today.AddMonths(1);

        /// <summary>
        /// Builds the header, navigation and legend inline, then delegates the grid and each open
        /// overlay to helper methods. Each helper is wrapped in its own region so it can number its
        /// frames from zero without clashing with the sequence numbers used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1>Bid Calendar</h1>");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "calendar-page");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "calendar-header");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "calendar-nav");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn btn-outline-primary btn-sm");
            // EventCallback created with this component as receiver, so Blazor re-renders the
            // component once the async month change and data load complete.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousMonth));
            builder.AddMarkupContent(10, "<span class=\"oi oi-chevron-left\"></span>");
            builder.CloseElement();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToToday));
            builder.AddContent(14, "Today");
            builder.CloseElement();
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "current-month");
            // Formatted with the current culture, so the month name follows the user's locale.
            builder.AddContent(17, currentDate.ToString("MMMM yyyy"));
            builder.CloseElement();
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn btn-outline-primary btn-sm");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextMonth));
            builder.AddMarkupContent(21, "<span class=\"oi oi-chevron-right\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "calendar-actions");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn btn-outline-success btn-sm");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowExportModal));
            builder.AddMarkupContent(27, "<span class=\"oi oi-data-transfer-download me-1\"></span>Export");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(28,
                "<div class=\"calendar-legend\">" +
                "<span class=\"legend-item bid-date\"><span class=\"legend-dot\"></span> Bid Date</span>" +
                "<span class=\"legend-item pre-bid\"><span class=\"legend-dot\"></span> Pre-Bid Meeting</span>" +
                "<span class=\"legend-item reminder\"><span class=\"legend-dot\"></span> Reminder</span>" +
                "</div>");
            builder.CloseElement();

            // The region gives RenderCalendarGrid its own sequence-number space; the overlays
            // below use regions 30 to 32 for the same reason.
            builder.OpenRegion(29);
            RenderCalendarGrid(builder);
            builder.CloseRegion();

            // Event Detail Popup
            if (selectedEvent != null)
            {
                builder.OpenRegion(30);
                RenderEventPopup(builder, selectedEvent);
                builder.CloseRegion();
            }

            // All Events Modal
            if (showAllEventsModal)
            {
                builder.OpenRegion(31);
                RenderAllEventsModal(builder);
                builder.CloseRegion();
            }

            // Export Modal
            if (showExportModal)
            {
                builder.OpenRegion(32);
                RenderExportModal(builder);
                builder.CloseRegion();
            }

            // Closes the calendar-page div opened at the top, so the grid and every overlay render
            // inside it.
            builder.CloseElement();
        }

        /// <summary>
        /// Writes seven weekday headers and then one cell per CalendarDay, each listing up to three
        /// events sorted by GetEventsForDay, plus a "+N more" link when the day has more.
        /// </summary>
        private void RenderCalendarGrid(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "calendar-grid");

            // Sequence numbers repeat on each loop pass, which is how Blazor expects loop bodies
            // to be numbered; the diff uses the source position, not uniqueness.
            foreach (var dayName in dayNames)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "calendar-day-header");
                builder.AddContent(4, dayName);
                builder.CloseElement();
            }

            // Cells are emitted in the order BuildCalendarDays produced them; the CSS grid is
            // expected to wrap them into seven columns, so six rows of seven.
            foreach (var day in calendarDays)
            {
                builder.OpenElement(5, "div");
                // Adds other-month to padding days from adjacent months and today to the cell
                // built for the current date; unused slots leave blank spaces in the class string.
                builder.AddAttribute(6, "class", $"calendar-day {(day.IsCurrentMonth ? "" : "other-month")} {(day.IsToday ? "today" : "")}");
                // Clicking anywhere in the cell goes to SelectDay, which opens the popup, the day
                // list or nothing depending on how many events the day has.
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectDay(day)));

                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "day-number");
                builder.AddContent(10, day.Date.Day);
                builder.CloseElement();

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "day-events");

                // Recomputed per cell on each render from the in-memory events list, so the grid
                // always reflects the last load without a separate per-day cache.
                var dayEvents = GetEventsForDay(day.Date);
                // Caps visible entries at three; for a day with five events, three are drawn and
                // the link below reads "+2 more".
                var displayCount = Math.Min(dayEvents.Count, 3);

                for (int i = 0; i < displayCount; i++)
                {
                    // Copied into a local declared inside the loop so each click lambda captures
                    // its own event; capturing the loop counter would make every handler see its
                    // final value.
                    var evt = dayEvents[i];
                    builder.OpenElement(13, "div");
                    builder.AddAttribute(14, "class", "calendar-event " + GetEventCssClass(evt));
                    builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEventPopup(evt)));
                    // Stops the click from bubbling to the cell, so selecting one event does not
                    // also run SelectDay for the whole day.
                    builder.AddEventStopPropagationAttribute(16, "onclick", true);
                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "event-time");
                    // An event with no time shows "TBD" for bid dates and pre-bid meetings, but an
                    // empty string for reminders.
                    builder.AddContent(19, evt.EventTime ?? (evt.EventType == Core.Models.CalendarEventType.Reminder ? "" : "TBD"));
                    builder.CloseElement();
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "class", "event-name");
                    // The full title goes in the tooltip, while the visible text is cut to at most
                    // 20 characters by TruncateName.
                    builder.AddAttribute(22, "title", GetEventTitle(evt));
                    builder.AddContent(23, TruncateName(GetEventTitle(evt), 20));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (dayEvents.Count > 3)
                {
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "more-events");
                    // The lambda captures this cell's sorted list, so the modal shows the same
                    // order as the grid.
                    builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAllEvents(day.Date, dayEvents)));
                    builder.AddEventStopPropagationAttribute(27, "onclick", true);
                    builder.AddContent(28, $"+{dayEvents.Count - 3} more");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Shows one event over a dimmed overlay. Reminders lead with the note title, project and
        /// an HTML-encoded note preview, while bid dates and pre-bid meetings lead with the project
        /// name and number. Shared detail rows are added only when their values are non-empty, and
        /// the footer offers completion for open reminders plus a link to the project.
        /// </summary>
        private void RenderEventPopup(RenderTreeBuilder builder, Core.Models.CalendarEvent evt)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "popup-overlay");
            // A click on the dim backdrop closes the popup; the inner panel below stops
            // propagation so clicks inside it do not reach this handler.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "event-popup");
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "popup-header " + GetPopupHeaderClass(evt));
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "popup-type");
            builder.AddContent(10, GetEventTypeLabel(evt));
            builder.CloseElement();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn-close btn-close-white");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "popup-body");

            // Reminder popups lead with the note title and put the project on a secondary line;
            // the other event types lead with the project name.
            if (evt.EventType == Core.Models.CalendarEventType.Reminder)
            {
                builder.OpenElement(16, "h4");
                builder.AddContent(17, evt.NoteTitle);
                builder.CloseElement();
                builder.OpenElement(18, "p");
                builder.AddAttribute(19, "class", "project-number");
                builder.AddContent(20, $"{evt.ProjectName} ({evt.ProjectNumber})");
                builder.CloseElement();
                if (!string.IsNullOrEmpty(evt.NoteContent))
                {
                    // Encodes before inserting <br /> so only the added tags become markup;
                    // cutting the raw text first means an encoded entity is never split. A
                    // 250-character note shows its first 200 characters followed by "...".
                    var preview = evt.NoteContent.Length > 200
                        ? WebUtility.HtmlEncode(evt.NoteContent.Substring(0, 200)).Replace("\n", "<br />") + "..."
                        : WebUtility.HtmlEncode(evt.NoteContent).Replace("\n", "<br />");
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "note-content-preview mb-3");
                    // Passed as MarkupString so the inserted line breaks render as HTML rather
                    // than as literal text.
                    builder.AddContent(23, (MarkupString)preview);
                    builder.CloseElement();
                }
                if (evt.IsCompleted)
                {
                    builder.AddMarkupContent(24, "<div class=\"alert alert-success py-2 mb-3\"><span class=\"oi oi-check me-1\"></span> Completed</div>");
                }
            }
            else
            {
                // Non-reminder branch: title is the project name and the subtitle the bare project
                // number.
                builder.OpenElement(25, "h4");
                builder.AddContent(26, evt.ProjectName);
                builder.CloseElement();
                builder.OpenElement(27, "p");
                builder.AddAttribute(28, "class", "project-number");
                builder.AddContent(29, evt.ProjectNumber);
                builder.CloseElement();
            }

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "popup-details");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "detail-row");
            builder.AddMarkupContent(34, "<span class=\"oi oi-calendar\"></span>");
            builder.OpenElement(35, "span");
            // Long date in the current culture, for example a weekday name, month name, day and
            // year.
            builder.AddContent(36, evt.EventDate.ToString("dddd, MMMM d, yyyy"));
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(evt.EventTime))
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "detail-row");
                builder.AddMarkupContent(39, "<span class=\"oi oi-clock\"></span>");
                builder.OpenElement(40, "span");
                builder.AddContent(41, evt.EventTime);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(evt.Location))
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "detail-row");
                builder.AddMarkupContent(44, "<span class=\"oi oi-map-marker\"></span>");
                builder.OpenElement(45, "span");
                builder.AddContent(46, evt.Location);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Shown when either part exists; the separator line adds ", " only when both are
            // present, so a city alone or a state alone renders without a stray comma.
            if (!string.IsNullOrEmpty(evt.City) || !string.IsNullOrEmpty(evt.StateName))
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "detail-row");
                builder.AddMarkupContent(49, "<span class=\"oi oi-location\"></span>");
                builder.OpenElement(50, "span");
                builder.AddContent(51, evt.City);
                builder.AddContent(52, !string.IsNullOrEmpty(evt.City) && !string.IsNullOrEmpty(evt.StateName) ? ", " : "");
                builder.AddContent(53, evt.StateName);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Estimates are never shown for reminders, even if the event carries estimate values.
            if (evt.EventType != Core.Models.CalendarEventType.Reminder)
            {
                if (evt.EstimateLow.HasValue || evt.EstimateHigh.HasValue)
                {
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "detail-row");
                    builder.AddMarkupContent(56, "<span class=\"oi oi-dollar\"></span>");
                    builder.OpenElement(57, "span");
                    builder.AddContent(58, FormatEstimate(evt.EstimateLow, evt.EstimateHigh));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            if (!string.IsNullOrEmpty(evt.PhaseName))
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "detail-row");
                builder.AddMarkupContent(61, "<span class=\"oi oi-flag\"></span>");
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "badge bg-secondary");
                builder.AddContent(64, evt.PhaseName);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "popup-footer");
            // The completion button appears only for reminders not yet completed; completed ones
            // show the success banner in the body instead.
            if (evt.EventType == Core.Models.CalendarEventType.Reminder && !evt.IsCompleted)
            {
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "class", "btn btn-success me-2");
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkReminderComplete(evt)));
                builder.AddMarkupContent(70, "<span class=\"oi oi-check\"></span> Mark Complete");
                builder.CloseElement();
            }
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "btn btn-primary");
            // Navigates away using the event's project id, leaving this page and its popup state
            // behind.
            builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewProject(evt.ProjectId)));
            builder.AddMarkupContent(74, "<span class=\"oi oi-external-link\"></span> View Project");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Lists every event for one day in the order captured by ShowAllEvents; clicking an entry
        /// hands off to ShowEventPopup, which hides this modal.
        /// </summary>
        private void RenderAllEventsModal(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "popup-overlay");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAllEventsModal));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "all-events-modal");
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-header");
            builder.OpenElement(8, "h5");
            // With a null date the null-conditional yields null and the heading renders empty
            // rather than throwing.
            builder.AddContent(9, allEventsDate?.ToString("dddd, MMMM d, yyyy"));
            builder.CloseElement();
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn-close");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAllEventsModal));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "modal-body");
            // Guards against a render after CloseAllEventsModal has cleared the list while the
            // flag is still being read.
            if (allEventsList != null)
            {
                foreach (var evt in allEventsList)
                {
                    builder.OpenElement(15, "div");
                    builder.AddAttribute(16, "class", "event-list-item " + GetEventListItemClass(evt));
                    // No stopPropagation is needed here because the enclosing panel already stops
                    // clicks from reaching the overlay's close handler.
                    builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEventPopup(evt)));
                    builder.OpenElement(18, "span");
                    builder.AddAttribute(19, "class", "event-type-badge");
                    builder.AddContent(20, GetEventTypeBadge(evt));
                    builder.CloseElement();
                    builder.OpenElement(21, "span");
                    builder.AddAttribute(22, "class", "event-time");
                    builder.AddContent(23, evt.EventTime ?? "");
                    builder.CloseElement();
                    builder.OpenElement(24, "span");
                    builder.AddAttribute(25, "class", "event-name");
                    builder.AddContent(26, GetEventTitle(evt));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the export options as form controls bound to the export fields: three type
        /// checkboxes with a dependent exclude-completed option, four date-range radios with date
        /// inputs for the custom choice, and two format radios. The Export button is disabled
        /// whenever CanExport fails and runs ExecuteExport when clicked.
        /// </summary>
        private void RenderExportModal(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "popup-overlay");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseExportModal));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "export-modal");
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-header");
            builder.AddMarkupContent(8, "<h5>Export Calendar Events</h5>");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn-close");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseExportModal));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "modal-body");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "export-options");

            // Event types
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "form-section");
            builder.AddMarkupContent(18, "<h6>Event Types</h6>");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "form-check");
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "class", "form-check-input");
            builder.AddAttribute(23, "type", "checkbox");
            builder.AddAttribute(24, "id", "exportBidDates");
            // FormatValue, CreateBinder and SetUpdatesAttributeName together form the hand-written
            // equivalent of a checked binding: render the current bool, write back on change, and
            // tell the diff which attribute the browser updates.
            builder.AddAttribute(25, "checked", BindConverter.FormatValue(exportBidDates));
            builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => exportBidDates = value, exportBidDates));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(27, "<label class=\"form-check-label\" for=\"exportBidDates\">Bid Dates</label>");
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "form-check");
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "class", "form-check-input");
            builder.AddAttribute(32, "type", "checkbox");
            builder.AddAttribute(33, "id", "exportPreBids");
            builder.AddAttribute(34, "checked", BindConverter.FormatValue(exportPreBids));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => exportPreBids = value, exportPreBids));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(36, "<label class=\"form-check-label\" for=\"exportPreBids\">Pre-Bid Meetings</label>");
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "form-check");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "class", "form-check-input");
            builder.AddAttribute(41, "type", "checkbox");
            builder.AddAttribute(42, "id", "exportReminders");
            builder.AddAttribute(43, "checked", BindConverter.FormatValue(exportReminders));
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => exportReminders = value, exportReminders));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(45, "<label class=\"form-check-label\" for=\"exportReminders\">Reminders</label>");
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "form-check ms-4");
            // When reminders are off, the nested option is dimmed and made unclickable by style as
            // well as disabled; its checked value is kept, and ExecuteExport applies it only to
            // reminders.
            builder.AddAttribute(48, "style", exportReminders ? "" : "opacity: 0.5; pointer-events: none;");
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "class", "form-check-input");
            builder.AddAttribute(51, "type", "checkbox");
            builder.AddAttribute(52, "id", "excludeCompleted");
            // A false value makes Blazor omit the disabled attribute entirely, so the checkbox is
            // enabled whenever reminders are selected.
            builder.AddAttribute(53, "disabled", !exportReminders);
            builder.AddAttribute(54, "checked", BindConverter.FormatValue(excludeCompleted));
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => excludeCompleted = value, excludeCompleted));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(56, "<label class=\"form-check-label\" for=\"excludeCompleted\">Exclude completed reminders</label>");
            builder.CloseElement();

            builder.CloseElement();

            // Date range
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "form-section mt-3");
            builder.AddMarkupContent(59, "<h6>Date Range</h6>");

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "form-check");
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "class", "form-check-input");
            builder.AddAttribute(64, "type", "radio");
            builder.AddAttribute(65, "name", "dateRange");
            builder.AddAttribute(66, "id", "currentMonth");
            builder.AddAttribute(67, "value", "current-month");
            // Radios are not two-way bound; checked is derived from the string field and onclick
            // overwrites it, which triggers a re-render that moves the selection.
            builder.AddAttribute(68, "checked", exportDateRange == "current-month");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => exportDateRange = "current-month"));
            builder.CloseElement();
            builder.OpenElement(70, "label");
            builder.AddAttribute(71, "class", "form-check-label");
            builder.AddAttribute(72, "for", "currentMonth");
            // Label shows the displayed month, not today's month, because the export range uses
            // currentDate.
            builder.AddContent(73, $"Current Month ({currentDate.ToString("MMMM yyyy")})");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "form-check");
            builder.OpenElement(76, "input");
            builder.AddAttribute(77, "class", "form-check-input");
            builder.AddAttribute(78, "type", "radio");
            builder.AddAttribute(79, "name", "dateRange");
            builder.AddAttribute(80, "id", "currentYear");
            builder.AddAttribute(81, "value", "current-year");
            builder.AddAttribute(82, "checked", exportDateRange == "current-year");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => exportDateRange = "current-year"));
            builder.CloseElement();
            builder.OpenElement(84, "label");
            builder.AddAttribute(85, "class", "form-check-label");
            builder.AddAttribute(86, "for", "currentYear");
            builder.AddContent(87, $"Current Year ({currentDate.Year})");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "form-check");
            builder.OpenElement(90, "input");
            builder.AddAttribute(91, "class", "form-check-input");
            builder.AddAttribute(92, "type", "radio");
            builder.AddAttribute(93, "name", "dateRange");
            builder.AddAttribute(94, "id", "customRange");
            builder.AddAttribute(95, "value", "custom");
            builder.AddAttribute(96, "checked", exportDateRange == "custom");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => exportDateRange = "custom"));
            builder.CloseElement();
            builder.AddMarkupContent(98, "<label class=\"form-check-label\" for=\"customRange\">Custom Range</label>");
            builder.CloseElement();

            // Date inputs exist only while the custom range is chosen, placed under its radio; the
            // stored dates persist when another range is picked.
            if (exportDateRange == "custom")
            {
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "custom-range-inputs ms-4 mt-2");
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "row g-2");

                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "col-6");
                builder.AddMarkupContent(105, "<label class=\"form-label small\">Start Date</label>");
                builder.OpenElement(106, "input");
                builder.AddAttribute(107, "type", "date");
                builder.AddAttribute(108, "class", "form-control form-control-sm");
                // The yyyy-MM-dd invariant format is what HTML date inputs read and send, so
                // parsing does not depend on the user's culture.
                builder.AddAttribute(109, "value", BindConverter.FormatValue(customStartDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                builder.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, value => customStartDate = value, customStartDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "col-6");
                builder.AddMarkupContent(113, "<label class=\"form-label small\">End Date</label>");
                builder.OpenElement(114, "input");
                builder.AddAttribute(115, "type", "date");
                builder.AddAttribute(116, "class", "form-control form-control-sm");
                builder.AddAttribute(117, "value", BindConverter.FormatValue(customEndDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, value => customEndDate = value, customEndDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Placed after the custom inputs so those inputs appear directly under the Custom
            // Range option.
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "form-check");
            builder.OpenElement(121, "input");
            builder.AddAttribute(122, "class", "form-check-input");
            builder.AddAttribute(123, "type", "radio");
            builder.AddAttribute(124, "name", "dateRange");
            builder.AddAttribute(125, "id", "allEvents");
            builder.AddAttribute(126, "value", "all");
            builder.AddAttribute(127, "checked", exportDateRange == "all");
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => exportDateRange = "all"));
            builder.CloseElement();
            builder.AddMarkupContent(129, "<label class=\"form-check-label\" for=\"allEvents\">All Events</label>");
            builder.CloseElement();

            builder.CloseElement();

            // Export format
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "form-section mt-3");
            builder.AddMarkupContent(132, "<h6>Export Format</h6>");

            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "form-check");
            builder.OpenElement(135, "input");
            builder.AddAttribute(136, "class", "form-check-input");
            builder.AddAttribute(137, "type", "radio");
            builder.AddAttribute(138, "name", "exportFormat");
            builder.AddAttribute(139, "id", "formatIcs");
            builder.AddAttribute(140, "value", "ics");
            builder.AddAttribute(141, "checked", exportFormat == "ics");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => exportFormat = "ics"));
            builder.CloseElement();
            builder.AddMarkupContent(143, "<label class=\"form-check-label\" for=\"formatIcs\">iCalendar (.ics) - Import to Outlook, Google Calendar, etc.</label>");
            builder.CloseElement();

            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "form-check");
            builder.OpenElement(146, "input");
            builder.AddAttribute(147, "class", "form-check-input");
            builder.AddAttribute(148, "type", "radio");
            builder.AddAttribute(149, "name", "exportFormat");
            builder.AddAttribute(150, "id", "formatExcel");
            builder.AddAttribute(151, "value", "xlsx");
            builder.AddAttribute(152, "checked", exportFormat == "xlsx");
            builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => exportFormat = "xlsx"));
            builder.CloseElement();
            builder.AddMarkupContent(154, "<label class=\"form-check-label\" for=\"formatExcel\">Excel Spreadsheet (.xlsx)</label>");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "modal-footer");
            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "class", "btn btn-secondary");
            builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseExportModal));
            builder.AddContent(160, "Cancel");
            builder.CloseElement();
            builder.OpenElement(161, "button");
            builder.AddAttribute(162, "class", "btn btn-primary");
            builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteExport));
            // Recomputed on each render, so toggling a checkbox or editing a date immediately
            // enables or disables the button.
            builder.AddAttribute(164, "disabled", !CanExport());
            builder.AddMarkupContent(165, "<span class=\"oi oi-data-transfer-download me-1\"></span>Export");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// BuildCalendarDays runs synchronously before the first await inside LoadCalendarData, so
        /// the first render already shows the empty grid while events load.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadCalendarData();
        }

        /// <summary>
        /// Must build the days before reading them: First and Last need the 42-cell list, and the
        /// fetch spans from the first to the last visible cell so padding days also get their
        /// events.
        /// </summary>
        private async Task LoadCalendarData()
        {
            BuildCalendarDays();
            var startDate = calendarDays.First().Date;
            var endDate = calendarDays.Last().Date;

            events = await ProjectService.GetCalendarEventsAsync(startDate, endDate);
        }

        /// <summary>
        /// Starts from the Sunday on or before the first of the month and lays out 42 consecutive
        /// days. Any month needs at most 6 leading days plus 31 days, 37 cells, so the month always
        /// fits.
        /// </summary>
        private void BuildCalendarDays()
        {
            calendarDays.Clear();

            var firstDayOfMonth = new DateTime(currentDate.Year, currentDate.Month, 1);
            // DayOfWeek is 0 for Sunday, so a month starting on Wednesday (3) backs up three days
            // to the preceding Sunday; a month starting on Sunday starts the grid on the first
            // itself.
            var firstDayOfWeek = firstDayOfMonth.AddDays(-(int)firstDayOfMonth.DayOfWeek);

            // Build 6 weeks (42 days) for a consistent grid
            for (int i = 0; i < 42; i++)
            {
                // IsToday is fixed when the grid is built, so it only moves to a new date after
                // the next rebuild.
                var date = firstDayOfWeek.AddDays(i);
                calendarDays.Add(new CalendarDay
                {
                    Date = date,
                    IsCurrentMonth = date.Month == currentDate.Month,
                    IsToday = date.Date == DateTime.Today
                });
            }
        }

        private List<Core.Models.CalendarEvent> GetEventsForDay(DateTime date)
        {
            // Events without a time get the key "99:99" so they sort after most times starting
            // with a digit; ties on the time string are broken by EventType order.
            return events.Where(e => e.EventDate.Date == date.Date)
                         .OrderBy(e => e.EventTime ?? "99:99")
                         .ThenBy(e => e.EventType)
                         .ToList();
        }

        /// <summary>
        /// Month change rebuilds the grid and refetches; any open popup or modal keeps its state
        /// across the move.
        /// </summary>
        private async Task PreviousMonth()
        {
            currentDate = currentDate.AddMonths(-1);
            await LoadCalendarData();
        }

        private async Task NextMonth()
        {
            currentDate = currentDate.AddMonths(1);
            await LoadCalendarData();
        }

        private async Task GoToToday()
        {
            // Resets to today's date, which also puts the today highlight back into view.
            currentDate = DateTime.Today;
            await LoadCalendarData();
        }

        /// <summary>
        /// Zero events does nothing, one opens its popup directly, and two or more open the day
        /// list modal.
        /// </summary>
        private void SelectDay(CalendarDay day)
        {
            var dayEvents = GetEventsForDay(day.Date);
            if (dayEvents.Count == 1)
            {
                ShowEventPopup(dayEvents[0]);
            }
            else if (dayEvents.Count > 1)
            {
                ShowAllEvents(day.Date, dayEvents);
            }
        }

        private void ShowEventPopup(Core.Models.CalendarEvent evt)
        {
            // Hides the day list so the popup replaces it; the list data stays set until the modal
            // is closed or reopened.
            selectedEvent = evt;
            showAllEventsModal = false;
        }

        private void ClosePopup()
        {
            // Only clears the popup; the day list modal is not restored because ShowEventPopup
            // already turned its flag off.
            selectedEvent = null;
        }

        private void ShowAllEvents(DateTime date, List<Core.Models.CalendarEvent> dayEvents)
        {
            // Stores the list object passed in, which for grid clicks is the one GetEventsForDay
            // built for that cell.
            allEventsDate = date;
            allEventsList = dayEvents;
            showAllEventsModal = true;
        }

        private void CloseAllEventsModal()
        {
            // Clears date and list along with the flag, so a later open always starts from fresh
            // values.
            showAllEventsModal = false;
            allEventsDate = null;
            allEventsList = null;
        }

        private void ViewProject(int projectId)
        {
            // Opens the project's edit route for the event's ProjectId.
            Navigation.NavigateTo($"/projects/{projectId}/edit");
        }

        private string TruncateName(string name, int maxLength)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // maxLength must be at least 2 or the range throws. With 20, a 25-character name keeps
            // its first 18 characters and gains "..", giving exactly 20; names of 20 or fewer pass
            // unchanged.
            return name.Length <= maxLength ? name : name[..(maxLength - 2)] + "..";
        }

        /// <summary>
        /// Currency with no decimals in the current culture. Both values give a range such as
        /// "$100,000 - $250,000" in en-US; only low gives "$100,000+"; only high gives "Up to
        /// $250,000"; neither gives an empty string.
        /// </summary>
        private string FormatEstimate(decimal? low, decimal? high)
        {
            if (low.HasValue && high.HasValue)
                return $"{low:C0} - {high:C0}";
            if (low.HasValue)
                return $"{low:C0}+";
            if (high.HasValue)
                return $"Up to {high:C0}";
            return "";
        }

        private string GetEventCssClass(Core.Models.CalendarEvent evt)
        {
            // Completed reminders get an extra completed class; any unlisted event type falls back
            // to bid styling.
            return evt.EventType switch
            {
                Core.Models.CalendarEventType.BidDate => "bid-event",
                Core.Models.CalendarEventType.PreBidMeeting => "prebid-event",
                Core.Models.CalendarEventType.Reminder => evt.IsCompleted ? "reminder-event completed" : "reminder-event",
                _ => "bid-event"
            };
        }

        private string GetEventTitle(Core.Models.CalendarEvent evt)
        {
            // Reminders fall back to the project name when they have no note title; other types
            // always use the project name.
            return evt.EventType == Core.Models.CalendarEventType.Reminder
                ? evt.NoteTitle ?? evt.ProjectName
                : evt.ProjectName;
        }

        private string GetPopupHeaderClass(Core.Models.CalendarEvent evt)
        {
            // Same mapping pattern as the grid class, applied to the popup header, without a
            // completed variant.
            return evt.EventType switch
            {
                Core.Models.CalendarEventType.BidDate => "bid-header",
                Core.Models.CalendarEventType.PreBidMeeting => "prebid-header",
                Core.Models.CalendarEventType.Reminder => "reminder-header",
                _ => "bid-header"
            };
        }

        private string GetEventTypeLabel(Core.Models.CalendarEvent evt)
        {
            // Heading text in the popup; unknown types show a generic "Event" label.
            return evt.EventType switch
            {
                Core.Models.CalendarEventType.BidDate => "Bid Date",
                Core.Models.CalendarEventType.PreBidMeeting => "Pre-Bid Meeting",
                Core.Models.CalendarEventType.Reminder => "Reminder",
                _ => "Event"
            };
        }

        private string GetEventListItemClass(Core.Models.CalendarEvent evt)
        {
            // List-modal row classes, again marking completed reminders separately.
            return evt.EventType switch
            {
                Core.Models.CalendarEventType.BidDate => "bid-item",
                Core.Models.CalendarEventType.PreBidMeeting => "prebid-item",
                Core.Models.CalendarEventType.Reminder => evt.IsCompleted ? "reminder-item completed" : "reminder-item",
                _ => "bid-item"
            };
        }

        private string GetEventTypeBadge(Core.Models.CalendarEvent evt)
        {
            // Short badge for the list modal; completed reminders read as done instead of
            // "Reminder".
            return evt.EventType switch
            {
                Core.Models.CalendarEventType.BidDate => "Bid",
                Core.Models.CalendarEventType.PreBidMeeting => "Pre-Bid",
                Core.Models.CalendarEventType.Reminder => evt.IsCompleted ? "✓ Done" : "Reminder",
                _ => "Event"
            };
        }

        /// <summary>
        /// Does nothing for an event without a NoteId. Otherwise it saves completion, reloads the
        /// month so the grid and list reflect the new state, then closes the popup; a service
        /// failure throws before the popup closes.
        /// </summary>
        private async Task MarkReminderComplete(Core.Models.CalendarEvent evt)
        {
            if (evt.NoteId.HasValue)
            {
                await ProjectService.MarkNoteCompletedAsync(evt.NoteId.Value, true);
                await LoadCalendarData();
                ClosePopup();
            }
        }

        // Export methods
        private void ShowExportModal()
        {
            // Opening keeps all previous export choices, since nothing here resets the option
            // fields.
            showExportModal = true;
        }

        private void CloseExportModal()
        {
            showExportModal = false;
        }

        /// <summary>
        /// Gates the Export button: at least one event type, and for a custom range a start not
        /// after the end.
        /// </summary>
        private bool CanExport()
        {
            // At least one event type must be selected
            if (!exportBidDates && !exportPreBids && !exportReminders)
                return false;

            // Validate custom date range
            if (exportDateRange == "custom" && customStartDate > customEndDate)
                return false;

            // Reaching here means the current options are acceptable; preset ranges need no date
            // checks.
            return true;
        }

        /// <summary>
        /// Events are fetched again for the export range rather than taken from the grid data,
        /// which covers only the 42 visible days. Type filtering and excludeCompleted happen here;
        /// excludeCompleted is also handed to the export service.
        /// </summary>
        private async Task ExecuteExport()
        {
            // Any exception from the fetch, dialog or export service is reported in an error
            // dialog and leaves the export modal open.
            try
            {
                // Determine date range
                var (startDate, endDate) = GetExportDateRange();

                // Load events in range
                var allEvents = await ProjectService.GetCalendarEventsAsync(startDate, endDate);

                // Filter by selected event types
                var filteredEvents = allEvents.Where(e =>
                    (exportBidDates && e.EventType == Core.Models.CalendarEventType.BidDate) ||
                    (exportPreBids && e.EventType == Core.Models.CalendarEventType.PreBidMeeting) ||
                    (exportReminders && e.EventType == Core.Models.CalendarEventType.Reminder)
                ).Where(e => !(excludeCompleted && e.IsCompleted)).ToList();

                // An empty result warns and returns with the modal still open, so the user can
                // change the options.
                if (filteredEvents.Count == 0)
                {
                    DialogService.ShowWarning("No events found matching the selected criteria.", "Export Calendar");
                    return;
                }

                // Determine file filter and default name
                string filter = exportFormat == "ics" ? "iCalendar Format (*.ics)|*.ics" : "Excel Workbook (*.xlsx)|*.xlsx";
                // File filter and default name follow the same ics-or-other rule as the export
                // call below.
                string defaultFileName = exportFormat == "ics" ? "calendar-events.ics" : "calendar-events.xlsx";

                // Show save file dialog
                var savePath = await DialogService.ShowSaveFileDialogAsync(
                    "Export Calendar Events",
                    filter,
                    defaultFileName
                );

                // Cancelling the save dialog returns quietly without a message and keeps the modal
                // open.
                if (string.IsNullOrEmpty(savePath))
                    return; // User cancelled

                // Export based on format
                if (exportFormat == "ics")
                {
                    // The filtered list already reflects excludeCompleted; the flag is passed on
                    // as well for the service's own use.
                    await CalendarExportService.ExportToIcsAsync(filteredEvents, savePath, excludeCompleted);
                }
                else
                {
                    await CalendarExportService.ExportToExcelAsync(filteredEvents, savePath, excludeCompleted);
                }

                // Show success message
                DialogService.ShowInfo(
                    $"Successfully exported {filteredEvents.Count} event(s) to:\n{savePath}",
                    "Export Successful"
                );

                // Closed only after a successful export and success message; every early return
                // and the catch leave it open.
                CloseExportModal();
            }
            catch (Exception ex)
            {
                // Shows only the exception message to the user; the exception is not rethrown.
                DialogService.ShowError($"Error exporting calendar:\n{ex.Message}", "Export Failed");
            }
        }

        /// <summary>
        /// Maps the radio choice to a fetch range. Month and year ranges use the displayed
        /// currentDate rather than today, and only the custom range takes dates from user input.
        /// </summary>
        private (DateTime startDate, DateTime endDate) GetExportDateRange()
        {
            switch (exportDateRange)
            {
                case "current-month":
                    // First of the displayed month through the day before the next month's first;
                    // for a leap-year February this yields the 29th.
                    var firstDayOfMonth = new DateTime(currentDate.Year, currentDate.Month, 1);
                    var lastDayOfMonth = new DateTime(currentDate.Year, currentDate.Month, 1)
                        .AddMonths(1)
                        .AddDays(-1);
                    return (firstDayOfMonth, lastDayOfMonth);

                case "current-year":
                    // Whole calendar year of the displayed month, January 1 through December 31.
                    var firstDayOfYear = new DateTime(currentDate.Year, 1, 1);
                    var lastDayOfYear = new DateTime(currentDate.Year, 12, 31);
                    return (firstDayOfYear, lastDayOfYear);

                case "custom":
                    // Returned as entered; CanExport has already kept the start from being after
                    // the end.
                    return (customStartDate, customEndDate);

                case "all":
                    // Use a very wide range to get all events
                    var veryEarlyDate = new DateTime(2000, 1, 1);
                    // Events dated outside years 2000 to 2099 are not fetched by this option.
                    var veryLateDate = new DateTime(2099, 12, 31);
                    return (veryEarlyDate, veryLateDate);

                default:
                    // Default to the coming month
                    var defaultStart = DateTime.Today;
                    var defaultEnd = DateTime.Today.AddMonths(1);
                    return (defaultStart, defaultEnd);
            }
        }

        /// <summary>
        /// One grid cell's state, computed once by BuildCalendarDays and read during rendering and
        /// by SelectDay.
        /// </summary>
        private class CalendarDay
        {
            public DateTime Date { get; set; }
            public bool IsCurrentMonth { get; set; }
            public bool IsToday { get; set; }
        }
    }
}
