/*
 * Implements the Blazor page at /reminders, building its markup by hand in BuildRenderTree instead
 * of from a Razor template. On first load, and again after every user action, LoadRemindersAsync
 * fetches due-dated project notes for all projects from ProjectService. It then splits them into
 * four lists by urgency, and the render methods read those lists to draw the counts and the card
 * sections. The "Show completed" checkbox and each card's completion button change state through
 * the service and then reload everything, so the lists are always rebuilt together from one fetch.
 */
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Pages;

[Route("/reminders")]
public class Reminders : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ProjectService ProjectService { get; set; } = default!;

    /// <summary>
    /// Holds the full result of the last fetch; the render code shows the empty-state message only
    /// when this whole list is empty.
    /// </summary>
    private List<ProjectNote> reminders = new();
    /// <summary>
    /// Starts as true so the first render, which happens before OnInitializedAsync finishes, shows
    /// the spinner rather than empty sections.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Passed to the service on each load, so toggling it refetches rather than filtering in
    /// memory.
    /// </summary>
    private bool showCompleted = false;

    // Grouped reminders
    private List<ProjectNote> overdueReminders = new();
    private List<ProjectNote> todayReminders = new();
    private List<ProjectNote> thisWeekReminders = new();
    private List<ProjectNote> laterReminders = new();

    /// <summary>
    /// The summary counts skip completed notes even when completed ones are shown, so the stats
    /// always reflect open work only.
    /// </summary>
    private int overdueCount => overdueReminders.Count(r => !r.IsCompleted);
    private int todayCount => todayReminders.Count(r => !r.IsCompleted);
    /// <summary>
    /// "Upcoming" is the open items in the this-week and later lists combined.
    /// </summary>
    private int upcomingCount => thisWeekReminders.Count(r => !r.IsCompleted) + laterReminders.Count(r => !r.IsCompleted);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per source position, which Blazor's diffing relies on;
        // branches use distinct numbers so the loading and loaded layouts never share one.
        builder.AddMarkupContent(0, "<h1><span class=\"oi oi-bell\"></span> Reminders</h1>");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "reminders-page");

        if (isLoading)
        {
            builder.AddMarkupContent(3, "<div class=\"loading-container\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div><p>Loading reminders...</p></div>");
        }
        else
        {
            // Toolbar
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "reminders-toolbar");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "filter-options");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "form-check form-check-inline");

            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "class", "form-check-input");
            builder.AddAttribute(12, "type", "checkbox");
            builder.AddAttribute(13, "id", "showCompleted");
            // The checkbox reflects the field one way; changes come back only through the onchange
            // callback below.
            builder.AddAttribute(14, "checked", showCompleted);
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnShowCompletedChanged));
            builder.CloseElement(); // input

            builder.AddMarkupContent(16, "<label class=\"form-check-label\" for=\"showCompleted\">Show completed</label>");

            builder.CloseElement(); // div.form-check
            builder.CloseElement(); // div.filter-options

            // Summary
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "summary-stats");
            builder.AddContent(19, RenderStat("stat-item overdue", "oi oi-warning", overdueCount, "overdue"));
            builder.AddContent(20, RenderStat("stat-item today", "oi oi-sun", todayCount, "today"));
            builder.AddContent(21, RenderStat("stat-item upcoming", "oi oi-calendar", upcomingCount, "upcoming"));
            builder.CloseElement(); // div.summary-stats

            builder.CloseElement(); // div.reminders-toolbar

            if (reminders.Count == 0)
            {
                builder.AddMarkupContent(22, "<div class=\"empty-state\"><span class=\"oi oi-bell\"></span><h4>No reminders found</h4><p>Create reminders by adding due dates to project notes.</p></div>");
            }
            else
            {
                // Sections appear in urgency order and only when their list is non-empty.
                if (overdueReminders.Any())
                    builder.AddContent(23, RenderSection("reminder-section overdue-section", "oi oi-warning text-danger", "Overdue", "overdue", overdueReminders));

                if (todayReminders.Any())
                    builder.AddContent(24, RenderSection("reminder-section today-section", "oi oi-sun text-warning", "Today", "today", todayReminders));

                if (thisWeekReminders.Any())
                    builder.AddContent(25, RenderSection("reminder-section this-week-section", "oi oi-calendar text-info", "This Week", "this-week", thisWeekReminders));

                if (laterReminders.Any())
                    builder.AddContent(26, RenderSection("reminder-section later-section", "oi oi-clock text-secondary", "Later", "later", laterReminders));
            }
        }

        builder.CloseElement(); // div.reminders-page
    }

    /// <summary>
    /// Each fragment renders in its own scope, so its sequence numbers restart at 0 without
    /// clashing with the caller's.
    /// </summary>
    private RenderFragment RenderStat(string cssClass, string iconClass, int count, string label) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", $"{iconClass} me-1");
        builder.CloseElement();

        builder.OpenElement(4, "strong");
        builder.AddContent(5, count);
        builder.CloseElement();

        // The label is inserted as raw markup so the &nbsp; entity renders as a space; every
        // caller passes a fixed word.
        builder.AddMarkupContent(6, "&nbsp;" + label);
        builder.CloseElement(); // span
    };

    /// <summary>
    /// Unlike the summary stats, the header count uses items.Count and so includes completed notes
    /// when they are shown.
    /// </summary>
    private RenderFragment RenderSection(string sectionClass, string iconClass, string title, string cardClass, List<ProjectNote> items) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", sectionClass);

        builder.OpenElement(2, "h5");
        builder.AddAttribute(3, "class", "section-header");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", $"{iconClass} me-2");
        builder.CloseElement();
        builder.AddContent(6, $" {title} (");
        builder.AddContent(7, items.Count);
        builder.AddContent(8, ")");
        builder.CloseElement(); // h5

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "reminder-list");
        foreach (var item in items)
        {
            builder.OpenElement(11, "div");
            // Completed cards get an extra "completed" class next to the section-specific class.
            builder.AddAttribute(12, "class", $"reminder-card {cardClass} {(item.IsCompleted ? "completed" : "")}");
            builder.AddContent(13, RenderReminderCard(item));
            builder.CloseElement();
        }
        builder.CloseElement(); // div.reminder-list

        builder.CloseElement(); // div.reminder-section
    };

    protected override async Task OnInitializedAsync()
    {
        await LoadRemindersAsync();
    }

    /// <summary>
    /// Runs as the checkbox's onchange handler; a null value is treated as unchecked.
    /// </summary>
    private async Task OnShowCompletedChanged(ChangeEventArgs e)
    {
        showCompleted = (bool)(e.Value ?? false);
        await LoadRemindersAsync();
    }

    private async Task LoadRemindersAsync()
    {
        // Showing the spinner before the await gives feedback while the service call is in flight;
        // Blazor re-renders again once the calling handler or OnInitializedAsync completes.
        isLoading = true;
        StateHasChanged();

        // The finally clears the loading flag even if the service call throws, though the
        // exception still propagates to the caller.
        try
        {
            // null = all projects
            reminders = await ProjectService.GetUpcomingRemindersAsync(null, showCompleted);

            var today = DateTime.Today;
            // DayOfWeek runs from Sunday = 0 to Saturday = 6, so this lands on the coming Sunday:
            // on a Wednesday (3) it is today + 4, while on a Sunday (0) it is today + 7, the
            // following Sunday.
            var endOfWeek = today.AddDays(7 - (int)today.DayOfWeek);

            // Group by urgency
            overdueReminders = reminders
                .Where(r => r.DueDate.HasValue && r.DueDate.Value.Date < today)
                .OrderBy(r => r.DueDate)
                .ToList();

            // All of today's items share one date, so they are ordered by project name instead.
            todayReminders = reminders
                .Where(r => r.DueDate.HasValue && r.DueDate.Value.Date == today)
                .OrderBy(r => r.ProjectName)
                .ToList();

            // Strictly after today and up to and including endOfWeek, so today's items never
            // appear here twice.
            thisWeekReminders = reminders
                .Where(r => r.DueDate.HasValue && r.DueDate.Value.Date > today && r.DueDate.Value.Date <= endOfWeek)
                .OrderBy(r => r.DueDate)
                .ToList();

            // Anything past endOfWeek; the four date filters do not overlap.
            laterReminders = reminders
                .Where(r => r.DueDate.HasValue && r.DueDate.Value.Date > endOfWeek)
                .OrderBy(r => r.DueDate)
                .ToList();
        }
        finally
        {
            isLoading = false;
        }
    }

    private RenderFragment RenderReminderCard(ProjectNote reminder) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "reminder-content");

        // Completion checkbox
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "reminder-checkbox");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", $"btn btn-sm {(reminder.IsCompleted ? "btn-success" : "btn-outline-secondary")} completion-toggle");
        // The lambda captures this card's note, so each button toggles only its own reminder.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleComplete(reminder)));
        builder.AddAttribute(7, "title", reminder.IsCompleted ? "Mark incomplete" : "Mark complete");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", $"oi {(reminder.IsCompleted ? "oi-check" : "oi-circle-check")}");
        builder.CloseElement(); // span

        builder.CloseElement(); // button
        builder.CloseElement(); // div.reminder-checkbox

        // Main content
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "reminder-details");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", $"reminder-title {(reminder.IsCompleted ? "completed-text" : "")}");
        // A blank or whitespace-only title shows a placeholder so the card never has an empty
        // heading.
        builder.AddContent(14, string.IsNullOrWhiteSpace(reminder.Title) ? "(No title)" : reminder.Title);
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "reminder-project");
        builder.AddMarkupContent(17, "<span class=\"oi oi-folder me-1\"></span> ");
        builder.AddContent(18, reminder.ProjectName);
        if (!string.IsNullOrEmpty(reminder.ProjectNumber))
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "text-muted ms-1");
            builder.AddContent(21, "(");
            builder.AddContent(22, reminder.ProjectNumber);
            builder.AddContent(23, ")");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(reminder.Content))
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "reminder-preview text-muted");
            // Previews are capped at 100 characters; for example, a 150-character note shows its
            // first 100 characters followed by "...".
            builder.AddContent(26, reminder.Content.Length > 100 ? reminder.Content.Substring(0, 100) + "..." : reminder.Content);
            builder.CloseElement();
        }

        builder.CloseElement(); // div.reminder-details

        // Action buttons
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "reminder-meta");

        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", $"due-date badge {GetDueDateBadgeClass(reminder)}");
        builder.AddContent(31, GetDueDateDisplay(reminder));
        builder.CloseElement();

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewProject(reminder.ProjectId)));
        builder.AddAttribute(35, "title", "View Project");
        builder.AddMarkupContent(36, "<span class=\"oi oi-external-link\"></span>");
        builder.CloseElement(); // button

        builder.CloseElement(); // div.reminder-meta

        builder.CloseElement(); // div.reminder-content
    };

    /// <summary>
    /// Stores the flipped completion state, then reloads; with "Show completed" off, a note just
    /// marked complete disappears from the list.
    /// </summary>
    private async Task ToggleComplete(ProjectNote reminder)
    {
        await ProjectService.MarkNoteCompletedAsync(reminder.Id, !reminder.IsCompleted);
        await LoadRemindersAsync();
    }

    private void ViewProject(int projectId)
    {
        // Opens the project's edit page using the note's project id.
        Navigation.NavigateTo($"/projects/{projectId}/edit");
    }

    /// <summary>
    /// Completion is checked first, so a completed note is green whatever its date.
    /// </summary>
    private string GetDueDateBadgeClass(ProjectNote item)
    {
        if (item.IsCompleted)
            return "bg-success";
        
        if (!item.DueDate.HasValue)
            return "bg-secondary";

        var dueDate = item.DueDate.Value.Date;
        var today = DateTime.Today;

        if (dueDate < today)
            return "bg-danger"; // Overdue
        if (dueDate == today)
            return "bg-warning text-dark"; // Due today
        // This is a rolling window from tomorrow through today plus seven days; dates after that
        // fall through to the neutral class.
        if (dueDate <= today.AddDays(7))
            return "bg-info"; // This week

        return "bg-secondary";
    }

    /// <summary>
    /// The missing-date check comes before the completed check, so a completed note with no due
    /// date shows an empty badge.
    /// </summary>
    private string GetDueDateDisplay(ProjectNote item)
    {
        if (!item.DueDate.HasValue)
            return "";

        if (item.IsCompleted)
            return "Completed";

        var dueDate = item.DueDate.Value.Date;
        var today = DateTime.Today;

        if (dueDate < today)
        {
            // Whole days between the dates; for example, a note due three days ago reads "3 days
            // overdue", and one due yesterday reads "1 day overdue".
            var daysOverdue = (today - dueDate).Days;
            return $"{daysOverdue} day{(daysOverdue == 1 ? "" : "s")} overdue";
        }
        if (dueDate == today)
            return "Due today";
        if (dueDate == today.AddDays(1))
            return "Due tomorrow";

        // Dates after tomorrow show month and day only, formatted with the current culture.
        return $"Due {dueDate:MMM d}";
    }
}
