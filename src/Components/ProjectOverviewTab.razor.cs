/*
 * Code-behind for a Blazor project overview tab. It loads the bid packages, addenda, notes,
 * contacts, bidders, files summary and web publish status for ProjectId into private lists, and
 * the markup reads them through the helper methods below. Loading runs on initialization and again
 * each time parameters are set with a positive id, so the first render loads twice. Bid status,
 * note grouping and due-date badges are all worked out against DateTime.Today when called, so they
 * shift at midnight without a reload. Tab switches go to the parent through OnTabChange, while
 * contact edits navigate away.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;

namespace DesktopPlanroom.Components;

public partial class ProjectOverviewTab : ComponentBase
{
    /// <summary>
    /// The getters below read Project with no null checks and rely on this default until the parent
    /// supplies one.
    /// </summary>
    [Parameter] public Project Project { get; set; } = new Project();
    
    /// <summary>
    /// All fetching keys off ProjectId, while the publish lookup and all display use Project, so
    /// the two must describe the same project.
    /// </summary>
    [Parameter] public int ProjectId { get; set; }
    
    [Parameter] public EventCallback<string> OnTabChange { get; set; }
    
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ProjectFilesService ProjectFilesService { get; set; } = null!;
    [Inject] private WebPublishService WebPublishService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    private List<ProjectBidPackage> bidPackages = new();
    private List<ProjectAddendum> addenda = new();
    private List<ProjectNote> notes = new();
    private List<ProjectContact> contacts = new();
    private List<ProjectBidder> bidders = new();
    private ProjectFilesSummary? filesSummary;
    private WebPublishedProject? publishedProject;
    /// <summary>
    /// Starts true so the first render shows loading; LoadDataAsync clears it on every exit,
    /// including the early return and exceptions.
    /// </summary>
    private bool isLoading = true;

    /// <summary>
    /// Joins the non-empty parts with spaces, using the state's code. For example, City "Austin",
    /// State code "TX" and ZipCode "78701" with no address give "Austin TX 78701". It returns null
    /// rather than an empty string when every part is missing.
    /// </summary>
    private string? LocationDisplay
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Project.Address)) parts.Add(Project.Address);
            if (!string.IsNullOrEmpty(Project.City)) parts.Add(Project.City);
            if (Project.State != null) parts.Add(Project.State.Code);
            if (!string.IsNullOrEmpty(Project.ZipCode)) parts.Add(Project.ZipCode);
            return parts.Any() ? string.Join(" ", parts) : null;
        }
    }
    
    protected override async Task OnInitializedAsync()
    {
        await LoadDataAsync();
    }
    
    /// <summary>
    /// Blazor also calls this right after OnInitializedAsync, which is why the initial load happens
    /// twice.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (ProjectId > 0)
        {
            await LoadDataAsync();
        }
    }
    
    private async Task LoadDataAsync()
    {
        // Returning here leaves the lists from any earlier load in place and only clears the
        // loading flag.
        if (ProjectId <= 0)
        {
            isLoading = false;
            return;
        }
        
        isLoading = true;
        try
        {
            // The fetches run one after another. If one throws, the exception propagates after
            // finally, and the lists assigned before it keep their new values.
            bidPackages = await ProjectService.GetProjectBidPackagesAsync(ProjectId);
            addenda = await ProjectService.GetProjectAddendaAsync(ProjectId);
            notes = await ProjectService.GetProjectNotesAsync(ProjectId);
            contacts = await ProjectService.GetProjectContactsAsync(ProjectId);
            bidders = await ProjectService.GetProjectBiddersAsync(ProjectId);
            filesSummary = await ProjectFilesService.GetProjectFilesSummaryAsync(ProjectId);
            
            // Check web publish status (only if logged in); cleared first, so another project
            // does not show this one's.
            publishedProject = null;
            // The lookup needs a login and a project number. Matching ignores case, and the first
            // match wins if several published projects share the number.
            if (WebPublishService.IsLoggedIn && !string.IsNullOrEmpty(Project.ProjectNumber))
            {
                var published = await WebPublishService.GetPublishedProjectsAsync();
                publishedProject = published.FirstOrDefault(p => 
                    string.Equals(p.ProjectNumber, Project.ProjectNumber, StringComparison.OrdinalIgnoreCase));
            }
        }
        finally
        {
            isLoading = false;
        }
    }
    
    /// <summary>
    /// Encoding comes before the replace, so the only raw markup in the result is the inserted
    /// &lt;br /&gt; tags.
    /// </summary>
    private static MarkupString FormatMultiline(string text)
    {
        return new MarkupString(WebUtility.HtmlEncode(text).Replace("\n", "<br />"));
    }
    
    /// <summary>
    /// The date uses the MM/dd/yyyy pattern, followed by BidTime as stored. If neither is set, the
    /// result is an empty string.
    /// </summary>
    private string FormatBidDateTime()
    {
        var parts = new List<string>();
        if (Project.BidDate.HasValue)
        {
            parts.Add(Project.BidDate.Value.ToString("MM/dd/yyyy"));
        }
        if (!string.IsNullOrEmpty(Project.BidTime))
        {
            parts.Add(Project.BidTime);
        }
        return string.Join(" ", parts);
    }
    
    private async Task GoToFilesTab()
    {
        await OnTabChange.InvokeAsync("files");
    }
    
    private async Task GoToSearchTab()
    {
        await OnTabChange.InvokeAsync("search");
    }
    
    private void OpenContactEdit(int contactId)
    {
        NavigationManager.NavigateTo($"/contacts/edit/{contactId}", forceLoad: false);
    }
    
    /// <summary>
    /// Only calendar days are compared, so a bid date with a morning time still counts as Today for
    /// the whole day.
    /// </summary>
    private BidStatus GetBidStatus()
    {
        if (!Project.BidDate.HasValue)
            return BidStatus.TBD;
            
        var bidDate = Project.BidDate.Value.Date;
        var today = DateTime.Today;
        
        if (bidDate == today)
            return BidStatus.Today;
        if (bidDate > today)
            return BidStatus.Upcoming;
        return BidStatus.Complete;
    }
    
    /// <summary>
    /// This switches on the same GetBidStatus result as GetBidStatusText, so the badge colour and
    /// the text stay paired.
    /// </summary>
    private string GetBidStatusBadgeClass()
    {
        return GetBidStatus() switch
        {
            BidStatus.Upcoming => "bg-success",
            BidStatus.Today => "bg-warning text-dark",
            BidStatus.Complete => "bg-secondary",
            BidStatus.TBD => "bg-info",
            _ => "bg-secondary"
        };
    }
    
    private string GetBidStatusText()
    {
        return GetBidStatus() switch
        {
            BidStatus.Upcoming => "Bidding",
            BidStatus.Today => "Bids Today!",
            BidStatus.Complete => "Bid Complete",
            BidStatus.TBD => "TBD",
            _ => "Unknown"
        };
    }
    
    /// <summary>
    /// This uses the same amount filter as GetBidResultsByPackage, so true here means that
    /// dictionary has at least one entry.
    /// </summary>
    private bool HasBidResults()
    {
        return bidders.Any(b => b.BidAmount.HasValue);
    }
    
    /// <summary>
    /// Only bidders with an amount are grouped. A package id with no loaded package falls back to a
    /// null id and the name "General", joining the bidders without a package. PackageKey is a
    /// record, so keys compare by value.
    /// </summary>
    private Dictionary<PackageKey, List<ProjectBidder>> GetBidResultsByPackage()
    {
        var biddersWithBids = bidders.Where(b => b.BidAmount.HasValue).ToList();
        
        var grouped = new Dictionary<PackageKey, List<ProjectBidder>>();
        
        // Group by BidPackageId
        foreach (var group in biddersWithBids.GroupBy(b => b.BidPackageId))
        {
            var pkg = group.Key.HasValue 
                ? bidPackages.FirstOrDefault(p => p.Id == group.Key.Value)
                : null;
            
            var key = new PackageKey(
                PackageId: pkg?.Id,
                PackageName: pkg?.Name ?? "General",
                PackageNumber: pkg?.PackageNumber
            );
            
            // Two groups can produce the same key, so the new bidders are appended to any existing
            // list instead of replacing it.
            grouped[key] = (grouped.GetValueOrDefault(key) ?? []).Concat(group).ToList();
        }
        
        return grouped;
    }
    
    /// <summary>
    /// BidderCount counts every bidder passed in, including any without an amount. LowBid is null
    /// when none has an amount, and only the first awarded bidder's name is reported.
    /// </summary>
    private PackageSummary GetPackageSummary(List<ProjectBidder> packageBidders)
    {
        var bidAmounts = packageBidders.Where(b => b.BidAmount.HasValue).Select(b => b.BidAmount!.Value).ToList();
        var awardedBidder = packageBidders.FirstOrDefault(b => b.IsAwarded);
        
        return new PackageSummary(
            BidderCount: packageBidders.Count,
            LowBid: bidAmounts.Any() ? bidAmounts.Min() : null,
            AwardedContractor: awardedBidder?.CompanyName
        );
    }
    
    private record PackageKey(int? PackageId, string PackageName, string? PackageNumber);
    private record PackageSummary(int BidderCount, decimal? LowBid, string? AwardedContractor);
    
    /// <summary>
    /// Priority notes are pinned notes plus open notes due within seven days, including overdue
    /// ones. They sort overdue first, then due today, then pinned, then by due date with undated
    /// last. For example, an open note due yesterday comes before a pinned note due today.
    /// </summary>
    private List<ProjectNote> GetPriorityNotes()
    {
        var today = DateTime.Today;
        
        return notes
            .Where(n => n.IsPinned || 
                       (n.DueDate.HasValue && !n.IsCompleted && 
                        n.DueDate.Value.Date <= today.AddDays(7)))
            .OrderByDescending(n => n.DueDate.HasValue && !n.IsCompleted && n.DueDate.Value.Date < today)
            .ThenByDescending(n => n.DueDate.HasValue && !n.IsCompleted && n.DueDate.Value.Date == today)
            .ThenByDescending(n => n.IsPinned)
            .ThenBy(n => n.DueDate ?? DateTime.MaxValue)
            .ToList();
    }
    
    /// <summary>
    /// This filter is the exact negation of the one in GetPriorityNotes, so every note lands in
    /// exactly one of the two lists. Newest created comes first.
    /// </summary>
    private List<ProjectNote> GetRegularNotes()
    {
        var today = DateTime.Today;
        
        return notes
            .Where(n => !n.IsPinned && 
                       (!n.DueDate.HasValue || n.IsCompleted || n.DueDate.Value.Date > today.AddDays(7)))
            .OrderByDescending(n => n.CreatedDate)
            .ToList();
    }
    
    /// <summary>
    /// Completion outranks any date. The seven-day window matches the one GetPriorityNotes uses.
    /// </summary>
    private string GetNoteDueDateBadgeClass(ProjectNote note)
    {
        if (note.IsCompleted)
            return "bg-success";
        
        if (!note.DueDate.HasValue)
            return "bg-secondary";
            
        var dueDate = note.DueDate.Value.Date;
        var today = DateTime.Today;
        
        if (dueDate < today)
            return "bg-danger";
        if (dueDate == today)
            return "bg-warning text-dark";
        if (dueDate <= today.AddDays(7))
            return "bg-info";
            
        return "bg-secondary";
    }
    
    /// <summary>
    /// The missing-date check comes first, so a completed note with no due date shows an empty
    /// string, not "Completed".
    /// </summary>
    private string GetNoteDueDateDisplay(ProjectNote note)
    {
        if (!note.DueDate.HasValue)
            return "";
            
        if (note.IsCompleted)
            return "Completed";
            
        var dueDate = note.DueDate.Value.Date;
        var today = DateTime.Today;
        
        if (dueDate < today)
        {
            // Due three days ago gives 3 and "3d overdue". Due yesterday gives 1, which shows
            // plain "Overdue".
            var daysOverdue = (today - dueDate).Days;
            return daysOverdue == 1 ? "Overdue" : $"{daysOverdue}d overdue";
        }
        if (dueDate == today)
            return "Today";
        if (dueDate == today.AddDays(1))
            return "Tomorrow";
            
        // Dates beyond tomorrow show an abbreviated month name and day in the current culture.
        return dueDate.ToString("MMM d");
    }
}
