/*
 * Shows, for one contact, a table of the projects it is tied to, either as a project contact or as
 * a bidding contractor. The markup is built by hand with RenderTreeBuilder. The lifecycle hooks
 * call LoadUsageData, which fetches a ContactUsageResult from ContactService and flattens it into
 * unifiedUsage. BuildRenderTree then reads isLoading, usage and unifiedUsage to choose between a
 * spinner, an empty-state message and the table. RenderUsageRow emits one row per item, and
 * GetRowClass tints the rows of awarded or dropped bidders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;

namespace DesktopPlanroom.Components;

public class ContactUsageTab : ComponentBase
{
    /// <summary>
    /// Values of zero or less are treated as no contact: nothing is fetched and nothing is shown
    /// inside the container.
    /// </summary>
    [Parameter] public int ContactId { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ContactService ContactService { get; set; } = default!;

    /// <summary>
    /// Null when ContactId is zero or less or when the service returns null; in both cases
    /// BuildRenderTree renders only the empty outer div.
    /// </summary>
    private ContactUsageResult? usage;
    private List<ContactUnifiedUsage> unifiedUsage = new();
    /// <summary>
    /// Starts true so that the render before the first load finishes shows the spinner rather than
    /// an empty container.
    /// </summary>
    private bool isLoading = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "contact-usage-container");

        // Loading takes precedence over data, so stale usage from a previous contact stays hidden
        // while a reload is in progress.
        if (isLoading)
        {
            builder.AddMarkupContent(2,
                "<div class=\"loading-spinner\"><div class=\"spinner-border text-primary\" role=\"status\">" +
                "<span class=\"visually-hidden\">Loading...</span></div></div>");
        }
        else if (usage != null)
        {
            // The empty state depends on HasAnyUsage, while the badge count below comes from
            // unifiedUsage.
            if (!usage.HasAnyUsage)
            {
                builder.AddMarkupContent(3,
                    "<div class=\"empty-state\"><span class=\"oi oi-info\"></span>" +
                    "<h4>No Project Usage Found</h4>" +
                    "<p>This contact is not currently associated with any projects as a contact or bidder.</p></div>");
            }
            else
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "usage-section");

                builder.OpenElement(6, "h4");
                builder.AddMarkupContent(7, "<span class=\"oi oi-link-intact\"></span> Project Associations ");
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "badge bg-primary");
                builder.AddContent(10, unifiedUsage.Count);
                builder.CloseElement();
                // Closes the badge span first, then the h4.
                builder.CloseElement();

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "table-responsive");
                builder.OpenElement(13, "table");
                builder.AddAttribute(14, "class", "table table-hover usage-table");
                builder.AddMarkupContent(15,
                    "<thead><tr><th>Project</th><th>Type</th><th>Role</th>" +
                    "<th>Location</th><th>Bid Date</th><th>Status</th></tr></thead>");
                builder.OpenElement(16, "tbody");

                // RenderUsageRow reuses sequence numbers 20 to 65 for every row, and no key is
                // set, so Blazor diffs rows by their position in the list.
                foreach (var item in unifiedUsage)
                {
                    RenderUsageRow(builder, item);
                }

                // These four closes end tbody, table, the table-responsive div and the
                // usage-section div, in that order.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Closes the container opened at sequence 0; every branch reaches this point, so the tree
        // stays balanced.
        builder.CloseElement();
    }

    private void RenderUsageRow(RenderTreeBuilder builder, ContactUnifiedUsage item)
    {
        builder.OpenElement(20, "tr");
        builder.AddAttribute(21, "class", GetRowClass(item));

        builder.OpenElement(22, "td");
        builder.OpenElement(23, "a");
        // For ProjectId 42 this yields /projects/42/edit.
        builder.AddAttribute(24, "href", "/projects/" + item.ProjectId + "/edit");
        builder.AddAttribute(25, "class", "project-link");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "project-name");
        builder.AddContent(28, item.ProjectName);
        builder.CloseElement();
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "project-number");
        builder.AddContent(31, item.ProjectNumber);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "td");
        // Any UsageType other than ProjectContact is labelled Bidder.
        if (item.UsageType == ContactUsageType.ProjectContact)
        {
            builder.AddMarkupContent(33, "<span class=\"badge bg-info\">Project Contact</span>");
        }
        else
        {
            builder.AddMarkupContent(34, "<span class=\"badge bg-warning text-dark\">Bidder</span>");
        }
        builder.CloseElement();

        builder.OpenElement(35, "td");
        if (!string.IsNullOrEmpty(item.RoleName))
        {
            builder.OpenElement(36, "span");
            builder.AddContent(37, item.RoleName);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(item.BidPackageName))
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "text-muted small");
            builder.AddContent(40, item.BidPackageName);
            builder.CloseElement();
        }
        if (item.BidAmount.HasValue)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "bid-amount");
            // C0 formats as currency with no decimals in the current culture; for example,
            // 12500.75 shows as $12,501 under en-US.
            builder.AddContent(43, item.BidAmount.Value.ToString("C0"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(44, "td");
        if (!string.IsNullOrEmpty(item.City) || !string.IsNullOrEmpty(item.StateName))
        {
            builder.OpenElement(45, "span");
            builder.AddContent(46, item.City);
            // The comma appears only when both parts are present: Austin and TX give "Austin, TX",
            // while a state alone gives just "TX".
            builder.AddContent(47, !string.IsNullOrEmpty(item.City) && !string.IsNullOrEmpty(item.StateName) ? ", " : "");
            builder.AddContent(48, item.StateName);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(49, "<span class=\"text-muted\">—</span>");
        }
        builder.CloseElement();

        builder.OpenElement(50, "td");
        if (item.BidDate.HasValue)
        {
            builder.OpenElement(51, "span");
            // Bid dates whose date part is before today are greyed; today's date and later dates
            // get an empty class.
            builder.AddAttribute(52, "class", item.BidDate.Value.Date < DateTime.Today ? "text-muted" : "");
            builder.AddContent(53, item.BidDate.Value.ToString("MMM d, yyyy"));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(54, "<span class=\"text-muted\">TBD</span>");
        }
        builder.CloseElement();

        builder.OpenElement(55, "td");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "status-badges");
        if (!string.IsNullOrEmpty(item.PhaseName))
        {
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "badge bg-secondary");
            builder.AddContent(60, item.PhaseName);
            builder.CloseElement();
        }
        // The flag badges apply only to bidders, and several can show together; a project contact
        // gets at most the phase badge.
        if (item.UsageType == ContactUsageType.BiddingContractor)
        {
            if (item.IsAwarded)
            {
                builder.AddMarkupContent(61, "<span class=\"badge bg-success\">Awarded</span>");
            }
            if (item.IsPlanHolder)
            {
                builder.AddMarkupContent(62, "<span class=\"badge bg-info\">Plan Holder</span>");
            }
            if (item.IsConfirmed)
            {
                builder.AddMarkupContent(63, "<span class=\"badge bg-primary\">Confirmed</span>");
            }
            if (item.IsMBEWMBE)
            {
                builder.AddMarkupContent(64, "<span class=\"badge bg-warning text-dark\">MBE/WBE</span>");
            }
            if (item.IsDropped)
            {
                builder.AddMarkupContent(65, "<span class=\"badge bg-secondary\">Dropped</span>");
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadUsageData();
    }

    /// <summary>
    /// Refetches each time the parent supplies parameters, even when ContactId has not changed.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadUsageData();
    }

    /// <summary>
    /// Runs on both init and every parameter set, so the data loads twice on first render. A
    /// ContactId of zero or less skips the call and clears any earlier usage, so no table from a
    /// previous contact stays visible.
    /// </summary>
    private async Task LoadUsageData()
    {
        if (ContactId <= 0)
        {
            usage = null;
            unifiedUsage = new List<ContactUnifiedUsage>();
            isLoading = false;
            return;
        }

        // Set again here so that switching to another contact shows the spinner while the await
        // runs.
        isLoading = true;
        try
        {
            usage = await ContactService.GetContactProjectUsageAsync(ContactId);
            // A null result from the service becomes an empty list, so the render loop never sees
            // null.
            unifiedUsage = usage?.GetUnifiedUsage() ?? new List<ContactUnifiedUsage>();
        }
        finally
        {
            // Clears the spinner even if the service throws. The exception still propagates,
            // leaving usage and unifiedUsage at their previous values.
            isLoading = false;
        }
    }

    private string GetRowClass(ContactUnifiedUsage item)
    {
        // Awarded is checked first, so a bidder that is both awarded and dropped gets
        // table-success.
        if (item.UsageType == ContactUsageType.BiddingContractor)
        {
            if (item.IsAwarded) return "table-success";
            if (item.IsDropped) return "table-secondary";
        }
        return "";
    }
}
