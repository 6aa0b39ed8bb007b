namespace DesktopPlanroom.Core.Models;

/// <summary>
/// Where a project stands against its bid date. The projects list filters by All, Bidding (bid
/// date today or later), Today, Archived (bid date past) and Tbd (no bid date); the overview tab
/// names the same states TBD, Today, Upcoming (after today) and Complete (past).
/// </summary>
public enum BidStatus
{
    All,
    Bidding,
    Today,
    Archived,
    Tbd,
    TBD,
    Upcoming,
    Complete,
}
