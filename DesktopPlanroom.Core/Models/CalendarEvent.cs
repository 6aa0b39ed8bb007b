namespace DesktopPlanroom.Core.Models;

/// <summary>The kinds of calendar event; same-time events are shown in this order.</summary>
public enum CalendarEventType
{
    BidDate,
    PreBidMeeting,
    Reminder
}

/// <summary>A project's bid date or pre-bid meeting, or a note's reminder, on the Bid Calendar.</summary>
public class CalendarEvent
{
    public CalendarEventType EventType { get; set; }
    public DateTime EventDate { get; set; }

    /// <summary>"HH:mm" when the time parses, else the time as typed; null when there is none.</summary>
    public string? EventTime { get; set; }

    public int ProjectId { get; set; }
    public string ProjectName { get; set; } = "";
    public string? ProjectNumber { get; set; }

    /// <summary>The note's Id, for reminders.</summary>
    public int? NoteId { get; set; }
    public string? NoteTitle { get; set; }
    public string? NoteContent { get; set; }
    public bool IsCompleted { get; set; }

    public string? Location { get; set; }
    public string? City { get; set; }
    public string? StateName { get; set; }
    public decimal? EstimateLow { get; set; }
    public decimal? EstimateHigh { get; set; }
    public string? PhaseName { get; set; }
}
