/*
 * Renders the project list at /projects: a search box, bid-status and lookup filters, an optional
 * published-only filter, a paged results table and a delete confirmation dialog. Each filter,
 * paging or search handler updates fields, usually sets currentPage back to 1, and then calls
 * SearchAsync, which reloads projects and totalCount from ProjectService. The next render reads
 * those fields. OnInitializedAsync loads the lookup lists before the first search, so the selects
 * have options when results first appear. The published filter fetches project numbers from
 * WebPublishService when its cached set is empty and then filters rows in memory. Deleting takes
 * two steps: DeleteProjectAsync opens the dialog and ConfirmDeleteAsync performs the delete.
 */
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Services;
using System.Globalization;

namespace DesktopPlanroom.Pages;

/// <summary>
/// The page is served at /projects. All of its markup comes from BuildRenderTree, which reads the
/// fields below and runs again after each event handler and after each explicit StateHasChanged
/// call.
/// </summary>
[Route("/projects")]
public class Projects : ComponentBase
{
    /// <summary>
    /// This value is written as a bare attribute on every element, including inside every literal
    /// markup string, so styles scoped by this attribute match all of the page's elements. An
    /// element added without it would not receive those styles.
    /// </summary>
    private const string ScopeId = "b-iwh5jodp5e";

    /// <summary>
    /// The framework injects these services before OnInitializedAsync runs. The default!
    /// initializers only silence nullable warnings, so none of the services can be used from a
    /// constructor.
    /// </summary>
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private WebPublishService WebPublishService { get; set; } = default!;
    [Inject] private AppSettingsService AppSettingsService { get; set; } = default!;
    [Inject] private ProjectFilesService ProjectFilesService { get; set; } = default!;
    [Inject] private ProjectService ProjectService { get; set; } = default!;

    /// <summary>
    /// Holds the rows of the current page only. SearchAsync replaces the whole list,
    /// DeleteProjectAsync looks up the row to delete in it, and ConfirmDeleteAsync reads its count.
    /// </summary>
    private List<ProjectSearchResult> projects = new();
    /// <summary>
    /// These lookup lists are loaded once by LoadLookupDataAsync and feed the filter selects.
    /// </summary>
    private List<PhaseType> phases = new();
    private List<StatusType> statuses = new();
    private List<ProjectType> projectTypes = new();
    private List<State> states = new();
    /// <summary>
    /// Filled only by OnStateChanged for the chosen state and emptied when the state is cleared.
    /// The county select therefore has no options until a state is picked.
    /// </summary>
    private List<County> counties = new();

    /// <summary>
    /// The oninput binder updates this on every keystroke, but a search runs only on Enter, the
    /// Search button or Clear.
    /// </summary>
    private string searchTerm = "";
    /// <summary>
    /// A null value means no filter. The empty first option of each select binds back to null.
    /// </summary>
    private int? selectedPhaseId;
    private int? selectedStatusId;
    private int? selectedProjectTypeId;
    private int? selectedStateId;
    private int? selectedCountyId;
    /// <summary>
    /// Starts at Bidding rather than All, so the first load lists only projects in that bid state.
    /// </summary>
    private BidStatus selectedBidStatus = BidStatus.Bidding;
    /// <summary>
    /// Starts as true so the spinner shows until the first search in OnInitializedAsync completes.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// True while ConfirmDeleteAsync runs. It disables the dialog's Delete button and shows its
    /// spinner.
    /// </summary>
    private bool isDeleting;
    private bool isAiConfigured;
    /// <summary>
    /// Switches SearchAsync from server-side paging to the in-memory published path.
    /// </summary>
    private bool showPublishedOnly;
    private bool isLoadingPublished;
    /// <summary>
    /// Compared case-insensitively. An empty set is treated as not loaded, so TogglePublishedFilter
    /// fetches again each time the filter is turned on while the set is empty.
    /// </summary>
    private HashSet<string> publishedProjectNumbers = new();
    /// <summary>
    /// A non-null value means the confirmation dialog is open, and it holds the row that dialog
    /// will delete.
    /// </summary>
    private ProjectSearchResult? deletingProject;
    /// <summary>
    /// Set when the dialog opens. The delete-files checkbox is rendered only when this is above
    /// zero.
    /// </summary>
    private int deletingProjectFileCount;
    /// <summary>
    /// Reset to false every time the dialog opens or closes, so the files checkbox always starts
    /// unchecked.
    /// </summary>
    private bool deleteProjectFiles;

    // Pagination
    private int currentPage = 1;
    /// <summary>
    /// Always one of the select's options 25, 50, 100 or 200, so the division in totalPages never
    /// divides by zero.
    /// </summary>
    private int pageSize = 50;
    private int totalCount;
    /// <summary>
    /// Rounds up: 120 rows at 50 per page gives 2.4, which becomes 3 pages. Zero rows give 0 pages,
    /// which keeps the pager hidden.
    /// </summary>
    private int totalPages => (int)Math.Ceiling((double)totalCount / pageSize);
    /// <summary>
    /// Bound to the go-to-page box. SearchAsync copies currentPage into it after each successful
    /// search.
    /// </summary>
    private int jumpToPage = 1;

    /// <summary>
    /// Each sequence number is a fixed literal tied to its place in the code. The renderer uses
    /// these numbers to match old and new output when diffing. Conditional blocks keep their
    /// numbers whether or not they render, and loops reuse the same numbers for every row. Moving a
    /// number to another spot or reusing it elsewhere can make diffs match the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, $"<h1 {ScopeId}>Projects</h1>\n\n");

        // Toolbar: search and actions
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "projects-toolbar");
        builder.AddAttribute(3, ScopeId);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "search-section");
        builder.AddAttribute(6, ScopeId);
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "text");
        builder.AddAttribute(9, "class", "form-control search-input");
        builder.AddAttribute(10, "placeholder", "Search by project name, number, or city...");
        // HandleKeyUp searches only on Enter. By the time the Enter keyup arrives, the oninput
        // binder below has already stored the full text in searchTerm.
        builder.AddAttribute(11, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyUp));
        builder.AddAttribute(12, "value", BindConverter.FormatValue(searchTerm));
        // The binder writes the box's text into searchTerm on each input event, without searching.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, value => searchTerm = value, searchTerm));
        // Marks value as the attribute the browser changes, so the renderer keeps the input's
        // value in step with searchTerm.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(14, ScopeId);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-primary");
        // Goes through OnFiltersChanged, so a new search always starts on page 1.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFiltersChanged));
        builder.AddAttribute(19, ScopeId);
        builder.AddMarkupContent(20, $"<span class=\"oi oi-magnifying-glass\" {ScopeId}></span> Search\n");
        builder.CloseElement();
        // The Clear button appears only when the text is not blank. Whitespace alone counts as
        // blank.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn btn-secondary");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
            builder.AddAttribute(24, ScopeId);
            builder.AddMarkupContent(25, $"<span class=\"oi oi-x\" {ScopeId}></span> Clear\n");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "actions-section");
        builder.AddAttribute(29, ScopeId);
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn btn-outline-secondary");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo("/projects/import")));
        builder.AddAttribute(33, ScopeId);
        builder.AddMarkupContent(34, $"<span class=\"oi oi-data-transfer-upload\" {ScopeId}></span> Import\n");
        builder.CloseElement();
        // isAiConfigured is set only after the first search in OnInitializedAsync, so this button
        // appears once that check has returned true.
        if (isAiConfigured)
        {
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "btn btn-info");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo("/projects/new-ai")));
            builder.AddAttribute(38, ScopeId);
            builder.AddMarkupContent(39, $"<span class=\"oi oi-bolt\" {ScopeId}></span> New Project (AI)\n");
            builder.CloseElement();
        }
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "class", "btn btn-success");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo("/projects/new")));
        builder.AddAttribute(43, ScopeId);
        builder.AddMarkupContent(44, $"<span class=\"oi oi-plus\" {ScopeId}></span> Add Project\n");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Filters
        builder.AddMarkupContent(45, "\n\n");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "filter-controls");
        builder.AddAttribute(48, ScopeId);

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "bid-status-filter");
        builder.AddAttribute(51, ScopeId);
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "btn-group");
        builder.AddAttribute(54, "role", "group");
        builder.AddAttribute(55, "aria-label", "Bid status filter");
        builder.AddAttribute(56, ScopeId);
        // Each helper call takes one sequence number for its region, and numbering restarts at 0
        // inside the helper. That is why the calls can use consecutive numbers here.
        RenderBidStatusButton(builder, 57, BidStatus.All, "All");
        RenderBidStatusButton(builder, 58, BidStatus.Bidding, "Bidding");
        RenderBidStatusButton(builder, 59, BidStatus.Today, "Today");
        RenderBidStatusButton(builder, 60, BidStatus.Archived, "Archived");
        RenderBidStatusButton(builder, 61, BidStatus.Tbd, "TBD");
        builder.CloseElement();

        // IsLoggedIn is read on every render, so the published toggle appears or disappears with
        // the service's login state.
        if (WebPublishService.IsLoggedIn)
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "btn-group ms-3");
            builder.AddAttribute(93, "role", "group");
            builder.AddAttribute(94, "aria-label", "Published filter");
            builder.AddAttribute(95, ScopeId);
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "type", "button");
            // The filled style marks the filter as on, and the outline style marks it as off.
            builder.AddAttribute(98, "class", "btn btn-sm " + (showPublishedOnly ? "btn-info" : "btn-outline-info"));
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePublishedFilter));
            // Disabled while project numbers are being fetched, so the toggle cannot be flipped
            // again mid-fetch.
            builder.AddAttribute(100, "disabled", isLoadingPublished);
            builder.AddAttribute(101, ScopeId);
            if (isLoadingPublished)
            {
                builder.AddMarkupContent(102, $"<span class=\"spinner-border spinner-border-sm me-1\" {ScopeId}></span>");
            }
            else
            {
                builder.AddMarkupContent(103, $"<span class=\"oi oi-cloud-upload me-1\" {ScopeId}></span>");
            }
            builder.AddMarkupContent(104, " Published\n");
            // The badge counts the cached published numbers, not the rows currently shown.
            if (publishedProjectNumbers.Count > 0)
            {
                builder.OpenElement(105, "span");
                builder.AddAttribute(106, "class", "badge bg-light text-dark ms-1");
                builder.AddAttribute(107, ScopeId);
                builder.AddContent(108, publishedProjectNumbers.Count);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(109, "\n");
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "filter-section");
        builder.AddAttribute(112, ScopeId);
        // Each lookup change stores the picked id and then searches from page 1 through
        // OnFiltersChanged.
        RenderLookupSelect(builder, 113, selectedPhaseId,
            async value => { selectedPhaseId = value; await OnFiltersChanged(); },
            "All Phases", phases, p => p.Id, p => p.Name);
        builder.AddMarkupContent(126, "\n");
        RenderLookupSelect(builder, 127, selectedStatusId,
            async value => { selectedStatusId = value; await OnFiltersChanged(); },
            "All Statuses", statuses, s => s.Id, s => s.Name);
        builder.AddMarkupContent(140, "\n");
        RenderLookupSelect(builder, 141, selectedProjectTypeId,
            async value => { selectedProjectTypeId = value; await OnFiltersChanged(); },
            "All Types", projectTypes, t => t.Id, t => t.Name);
        builder.AddMarkupContent(154, "\n");
        // The state select goes through OnStateChanged instead, which also reloads counties and
        // clears the county choice.
        RenderLookupSelect(builder, 155, selectedStateId,
            async value => { selectedStateId = value; await OnStateChanged(); },
            "All States", states, s => s.Id, s => s.Name);
        builder.AddMarkupContent(168, "\n");
        // The county select is disabled while no state is selected, because counties load per
        // state.
        RenderLookupSelect(builder, 169, selectedCountyId,
            async value => { selectedCountyId = value; await OnFiltersChanged(); },
            "All Counties", counties, c => c.Id, c => c.Name, !selectedStateId.HasValue);
        builder.CloseElement();
        builder.CloseElement();

        // Page size and result summary
        builder.AddMarkupContent(183, "\n\n");
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "pagination-controls");
        builder.AddAttribute(186, ScopeId);
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "page-size-selector");
        builder.AddAttribute(189, ScopeId);
        builder.AddMarkupContent(190, $"<label {ScopeId}>Show:</label>\n");
        builder.OpenElement(191, "select");
        builder.AddAttribute(192, "class", "form-select form-select-sm");
        // The page-size select binds as an int. Each option value below is an invariant-culture
        // number, so parsing back to int does not depend on the user's culture.
        builder.AddAttribute(193, "value", BindConverter.FormatValue(pageSize));
        // A new size can leave the old page number past the end, so OnPageSizeChanged restarts at
        // page 1 before searching.
        builder.AddAttribute(194, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            pageSize = value;
            await OnPageSizeChanged();
        }, pageSize));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(195, ScopeId);
        foreach (var size in new[] { 25, 50, 100, 200 })
        {
            builder.OpenElement(196, "option");
            builder.AddAttribute(197, "value", size.ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(198, ScopeId);
            builder.AddContent(199, size);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(200, $"\n<span {ScopeId}>per page</span>");
        builder.CloseElement();
        builder.AddMarkupContent(201, "\n");
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "page-info");
        builder.AddAttribute(204, ScopeId);
        builder.OpenElement(205, "span");
        builder.AddAttribute(206, ScopeId);
        builder.AddContent(207, "Showing ");
        // Example: page 3 with 50 per page and 120 rows shows "101 - 120 of 120". Math.Min caps
        // the upper bound at the last row; no rows show "0 - 0 of 0".
        builder.AddContent(208, totalCount == 0 ? 0 : (currentPage - 1) * pageSize + 1);
        builder.AddContent(209, " - ");
        builder.AddContent(210, Math.Min(currentPage * pageSize, totalCount));
        builder.AddContent(211, " of ");
        builder.AddContent(212, totalCount);
        builder.AddContent(213, " projects");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Results
        if (isLoading)
        {
            // The spinner replaces the whole results area during every search, not just the first
            // load.
            builder.AddMarkupContent(230,
                $"<div class=\"loading-spinner\" {ScopeId}><div class=\"spinner-border text-primary\" role=\"status\" {ScopeId}>" +
                $"<span class=\"visually-hidden\" {ScopeId}>Loading...</span></div>\n" +
                $"<p {ScopeId}>Loading projects...</p></div>");
        }
        else if (projects.Count == 0)
        {
            // Shown when a search completes with no rows, including when the published filter
            // leaves nothing.
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "no-results");
            builder.AddAttribute(233, ScopeId);
            builder.AddMarkupContent(234, $"<span class=\"oi oi-folder\" {ScopeId}></span>\n");
            builder.AddMarkupContent(235, $"<p {ScopeId}>No projects found.</p>");
            // County is not tested separately because a county can only be chosen while a state is
            // set. The bid-status buttons and the published toggle are not part of this check.
            if (!string.IsNullOrWhiteSpace(searchTerm) || selectedPhaseId.HasValue || selectedStatusId.HasValue
                || selectedProjectTypeId.HasValue || selectedStateId.HasValue)
            {
                builder.AddMarkupContent(236, $"<p {ScopeId}>Try adjusting your search criteria or filters.</p>");
            }
            else
            {
                builder.AddMarkupContent(237, $"<p {ScopeId}>Click \"Add Project\" to create your first project.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            // Only the rows of the current page are rendered here. Paging happens in SearchAsync.
            builder.OpenElement(238, "table");
            builder.AddAttribute(239, "class", "table table-hover projects-table");
            builder.AddAttribute(240, ScopeId);
            builder.AddMarkupContent(241,
                $"<thead {ScopeId}><tr {ScopeId}><th {ScopeId}>Project Number</th>\n" +
                $"<th {ScopeId}>Project Name</th>\n" +
                $"<th {ScopeId}>Location</th>\n" +
                $"<th {ScopeId}>Phase / Status</th>\n" +
                $"<th {ScopeId}>Type</th>\n" +
                $"<th style=\"white-space: nowrap;\" {ScopeId}>Bid Date</th>\n" +
                $"<th class=\"text-center\" {ScopeId}>Actions</th></tr></thead>\n");
            builder.OpenElement(242, "tbody");
            builder.AddAttribute(243, ScopeId);
            // Each loop pass has its own project variable, so every row's button lambdas act on
            // that row's project.
            foreach (var project in projects)
            {
                builder.OpenElement(244, "tr");
                builder.AddAttribute(245, ScopeId);

                builder.OpenElement(246, "td");
                builder.AddAttribute(247, "class", "project-number");
                builder.AddAttribute(248, ScopeId);
                builder.AddContent(249, project.ProjectNumber);
                builder.CloseElement();

                builder.OpenElement(251, "td");
                builder.AddAttribute(252, "class", "project-name");
                builder.AddAttribute(253, ScopeId);
                builder.OpenElement(254, "a");
                // The name links to the same edit route that the row's Edit button navigates to.
                builder.AddAttribute(255, "href", "/projects/" + project.Id.ToString() + "/edit");
                builder.AddAttribute(256, "class", "project-link");
                builder.AddAttribute(257, ScopeId);
                builder.AddContent(258, project.ProjectName);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(260, "td");
                builder.AddAttribute(261, ScopeId);
                // City and state are joined with a comma only when both are present. For example,
                // "Austin" and "TX" give "Austin, TX", "Austin" alone gives "Austin", and neither
                // gives a muted dash.
                if (!string.IsNullOrEmpty(project.City) || !string.IsNullOrEmpty(project.StateName))
                {
                    builder.AddContent(262, project.City ?? "");
                    builder.AddContent(263, !string.IsNullOrEmpty(project.City) && !string.IsNullOrEmpty(project.StateName) ? ", " : "");
                    builder.AddContent(264, project.StateName ?? "");
                }
                else
                {
                    builder.AddMarkupContent(265, $"<span class=\"text-muted\" {ScopeId}>-</span>");
                }
                builder.CloseElement();

                builder.OpenElement(267, "td");
                builder.AddAttribute(268, ScopeId);
                if (!string.IsNullOrEmpty(project.PhaseName))
                {
                    builder.OpenElement(269, "span");
                    // The badge class is built from the phase name: it is lowercased and spaces
                    // become hyphens, so "Pre Bid" gives "phase-pre-bid". ToLower uses the current
                    // culture.
                    builder.AddAttribute(270, "class", "badge phase-" + project.PhaseName.ToLower().Replace(" ", "-"));
                    builder.AddAttribute(271, ScopeId);
                    builder.AddContent(272, project.PhaseName);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(project.StatusName))
                {
                    builder.OpenElement(273, "span");
                    // The status name is only lowercased here and spaces are kept. A two-word
                    // status such as "On Hold" therefore yields the two classes "status-on" and
                    // "hold".
                    builder.AddAttribute(274, "class", "badge status-" + project.StatusName.ToLower());
                    builder.AddAttribute(275, ScopeId);
                    builder.AddContent(276, project.StatusName);
                    builder.CloseElement();
                }
                // The dash appears only when both phase and status are empty.
                if (string.IsNullOrEmpty(project.PhaseName) && string.IsNullOrEmpty(project.StatusName))
                {
                    builder.AddMarkupContent(277, $"<span class=\"text-muted\" {ScopeId}>-</span>");
                }
                builder.CloseElement();

                builder.OpenElement(279, "td");
                builder.AddAttribute(280, ScopeId);
                // Only null falls back to a dash. An empty type name renders an empty cell.
                builder.AddContent(281, project.ProjectTypeName ?? "-");
                builder.CloseElement();

                builder.OpenElement(283, "td");
                builder.AddAttribute(284, "style", "white-space: nowrap;");
                builder.AddAttribute(285, ScopeId);
                // With no bid date the cell shows a TBD badge, whatever BidStatus says. In the
                // format, "/" is the culture's date separator, so the slashes can differ under
                // other cultures.
                if (project.BidDate.HasValue)
                {
                    builder.OpenElement(286, "span");
                    // GetBidDateClass styles the date by the row's BidStatus: bold warning for
                    // Today, muted for Archived.
                    builder.AddAttribute(287, "class", GetBidDateClass(project));
                    builder.AddAttribute(288, ScopeId);
                    builder.AddContent(289, project.BidDate.Value.ToString("MM/dd/yyyy"));
                    if (!string.IsNullOrEmpty(project.BidTime))
                    {
                        builder.OpenElement(290, "small");
                        builder.AddAttribute(291, "class", "text-muted ms-1");
                        builder.AddAttribute(292, ScopeId);
                        builder.AddContent(293, project.BidTime);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    // The Today badge comes from the row's BidStatus value, not from comparing the
                    // date here.
                    if (project.BidStatus == BidStatus.Today)
                    {
                        builder.AddMarkupContent(294, $"<span class=\"badge bg-warning text-dark ms-1\" {ScopeId}>Today!</span>");
                    }
                }
                else
                {
                    builder.AddMarkupContent(295, $"<span class=\"badge bg-secondary\" {ScopeId}>TBD</span>");
                }
                builder.CloseElement();

                builder.OpenElement(297, "td");
                builder.AddAttribute(298, "class", "text-center actions-cell");
                builder.AddAttribute(299, ScopeId);
                builder.OpenElement(300, "button");
                builder.AddAttribute(301, "class", "btn btn-sm btn-outline-secondary");
                builder.AddAttribute(302, "title", "Export");
                // Export and Edit only navigate. Neither changes any state on this page.
                builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo($"/projects/{project.Id}/export")));
                builder.AddAttribute(304, ScopeId);
                builder.AddMarkupContent(305, $"<span class=\"oi oi-data-transfer-download\" {ScopeId}></span>");
                builder.CloseElement();
                builder.AddMarkupContent(306, "\n");
                builder.OpenElement(307, "button");
                builder.AddAttribute(308, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(309, "title", "Edit");
                builder.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo($"/projects/{project.Id}/edit")));
                builder.AddAttribute(311, ScopeId);
                builder.AddMarkupContent(312, $"<span class=\"oi oi-pencil\" {ScopeId}></span>");
                builder.CloseElement();
                builder.AddMarkupContent(313, "\n");
                builder.OpenElement(314, "button");
                builder.AddAttribute(315, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(316, "title", "Delete");
                // This only opens the confirmation dialog through DeleteProjectAsync. Nothing is
                // deleted until ConfirmDeleteAsync.
                builder.AddAttribute(317, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteProjectAsync(project.Id)));
                builder.AddAttribute(318, ScopeId);
                builder.AddMarkupContent(319, $"<span class=\"oi oi-trash\" {ScopeId}></span>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The pager renders only when there is more than one page, and only when rows exist,
            // because it sits inside the non-empty branch.
            if (totalPages > 1)
            {
                builder.OpenElement(320, "nav");
                builder.AddAttribute(321, "class", "pagination-nav");
                builder.AddAttribute(322, ScopeId);
                builder.OpenElement(323, "ul");
                builder.AddAttribute(324, "class", "pagination justify-content-center");
                builder.AddAttribute(325, ScopeId);

                // The first and previous buttons are disabled on page 1. RenderPageButton applies
                // this to both the list item's class and the button itself.
                RenderPageButton(builder, 326, currentPage <= 1, GoToFirstPage, "oi-media-step-backward");
                RenderPageButton(builder, 327, currentPage <= 1, PreviousPage, "oi-chevron-left");

                // At most five page links are shown around the current page. See
                // GetVisiblePageNumbers.
                foreach (var pageNum in GetVisiblePageNumbers())
                {
                    builder.OpenElement(345, "li");
                    builder.AddAttribute(346, "class", "page-item " + (pageNum == currentPage ? "active" : ""));
                    builder.AddAttribute(347, ScopeId);
                    builder.OpenElement(348, "button");
                    builder.AddAttribute(349, "class", "page-link");
                    // pageNum is a fresh variable on each pass, so each link goes to its own page.
                    builder.AddAttribute(350, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(pageNum)));
                    builder.AddAttribute(351, ScopeId);
                    builder.AddContent(352, pageNum);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The next and last buttons are disabled on the final page.
                RenderPageButton(builder, 353, currentPage >= totalPages, NextPage, "oi-chevron-right");
                RenderPageButton(builder, 354, currentPage >= totalPages, GoToLastPage, "oi-media-step-forward");
                builder.CloseElement();

                builder.AddMarkupContent(372, "\n");
                builder.OpenElement(373, "div");
                builder.AddAttribute(374, "class", "page-jump");
                builder.AddAttribute(375, ScopeId);
                builder.AddMarkupContent(376, $"<span {ScopeId}>Go to page:</span>\n");
                builder.OpenElement(377, "input");
                builder.AddAttribute(378, "type", "number");
                builder.AddAttribute(379, "class", "form-control form-control-sm");
                builder.AddAttribute(380, "min", "1");
                // The min and max attributes only guide the browser's number input. JumpToPage
                // checks the range again before searching.
                builder.AddAttribute(381, "max", totalPages);
                builder.AddAttribute(382, "value", BindConverter.FormatValue(jumpToPage, CultureInfo.InvariantCulture));
                // A change updates jumpToPage only. Nothing loads until Go is clicked.
                builder.AddAttribute(383, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => jumpToPage = value, jumpToPage, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(384, ScopeId);
                builder.CloseElement();
                builder.AddMarkupContent(385, "\n");
                builder.OpenElement(386, "button");
                builder.AddAttribute(387, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(388, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JumpToPage));
                builder.AddAttribute(389, ScopeId);
                builder.AddContent(390, "Go");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Delete confirmation dialog
        if (deletingProject != null)
        {
            // The dialog is shown purely through the show classes and an inline display:block,
            // with a backdrop element added at the end. Setting deletingProject to null removes
            // both.
            builder.OpenElement(391, "div");
            builder.AddAttribute(392, "class", "modal fade show");
            builder.AddAttribute(393, "style", "display: block;");
            builder.AddAttribute(394, "tabindex", "-1");
            builder.AddAttribute(395, ScopeId);
            builder.OpenElement(396, "div");
            builder.AddAttribute(397, "class", "modal-dialog");
            builder.AddAttribute(398, ScopeId);
            builder.OpenElement(399, "div");
            builder.AddAttribute(400, "class", "modal-content");
            builder.AddAttribute(401, ScopeId);

            builder.OpenElement(402, "div");
            builder.AddAttribute(403, "class", "modal-header bg-danger text-white");
            builder.AddAttribute(404, ScopeId);
            builder.AddMarkupContent(405, $"<h5 class=\"modal-title\" {ScopeId}><span class=\"oi oi-warning me-2\" {ScopeId}></span>Confirm Delete</h5>\n");
            builder.OpenElement(406, "button");
            builder.AddAttribute(407, "type", "button");
            builder.AddAttribute(408, "class", "btn-close btn-close-white");
            builder.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.AddAttribute(410, ScopeId);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(411, "\n");
            builder.OpenElement(412, "div");
            builder.AddAttribute(413, "class", "modal-body");
            builder.AddAttribute(414, ScopeId);
            builder.AddMarkupContent(415, $"<p {ScopeId}>Are you sure you want to delete this project?</p>\n");
            builder.OpenElement(416, "p");
            builder.AddAttribute(417, "class", "fw-bold");
            builder.AddAttribute(418, ScopeId);
            // The name and number come from the row captured in DeleteProjectAsync, not from a
            // fresh lookup.
            builder.AddContent(419, deletingProject.ProjectName);
            builder.CloseElement();
            builder.AddMarkupContent(420, "\n");
            builder.OpenElement(421, "p");
            builder.AddAttribute(422, "class", "text-muted mb-0");
            builder.AddAttribute(423, ScopeId);
            builder.AddContent(424, deletingProject.ProjectNumber);
            builder.CloseElement();
            builder.AddMarkupContent(426,
                $"\n<div class=\"alert alert-warning mt-3 mb-0\" {ScopeId}><span class=\"oi oi-warning me-2\" {ScopeId}></span>\n" +
                "This will also delete all related bidders, contacts, notes, addenda, and bid packages.\n</div>");
            // The file-deletion checkbox is offered only when the project folder had at least one
            // file when the dialog opened.
            if (deletingProjectFileCount > 0)
            {
                builder.OpenElement(427, "div");
                builder.AddAttribute(428, "class", "form-check mt-3");
                builder.AddAttribute(429, ScopeId);
                builder.OpenElement(430, "input");
                builder.AddAttribute(431, "type", "checkbox");
                builder.AddAttribute(432, "class", "form-check-input");
                builder.AddAttribute(433, "id", "deleteFiles");
                builder.AddAttribute(434, "checked", BindConverter.FormatValue(deleteProjectFiles));
                // Checking the box only sets deleteProjectFiles. ConfirmDeleteAsync acts on it.
                builder.AddAttribute(435, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => deleteProjectFiles = value, deleteProjectFiles));
                builder.SetUpdatesAttributeName("checked");
                builder.AddAttribute(436, ScopeId);
                builder.CloseElement();
                builder.AddMarkupContent(437, "\n");
                builder.OpenElement(438, "label");
                builder.AddAttribute(439, "class", "form-check-label");
                builder.AddAttribute(440, "for", "deleteFiles");
                builder.AddAttribute(441, ScopeId);
                builder.AddMarkupContent(442, "\nAlso delete ");
                builder.OpenElement(443, "strong");
                builder.AddAttribute(444, ScopeId);
                builder.AddContent(445, deletingProjectFileCount);
                builder.AddContent(446, " file(s)");
                builder.CloseElement();
                builder.AddMarkupContent(447, " from project folder\n");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(448, "\n");
            builder.OpenElement(449, "div");
            builder.AddAttribute(450, "class", "modal-footer");
            builder.AddAttribute(451, ScopeId);
            builder.OpenElement(452, "button");
            builder.AddAttribute(453, "type", "button");
            builder.AddAttribute(454, "class", "btn btn-secondary");
            // Both the header close button and Cancel go through CancelDelete, which clears all
            // three delete fields.
            builder.AddAttribute(455, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.AddAttribute(456, ScopeId);
            builder.AddContent(457, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(458, "\n");
            builder.OpenElement(459, "button");
            builder.AddAttribute(460, "type", "button");
            builder.AddAttribute(461, "class", "btn btn-danger");
            // Disabled while isDeleting is true, so a second click cannot start another delete
            // during the first.
            builder.AddAttribute(462, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
            builder.AddAttribute(463, "disabled", isDeleting);
            builder.AddAttribute(464, ScopeId);
            if (isDeleting)
            {
                builder.AddMarkupContent(465, $"<span class=\"spinner-border spinner-border-sm me-1\" {ScopeId}></span>");
            }
            builder.AddMarkupContent(466, " Delete Project\n");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(467, $"\n<div class=\"modal-backdrop fade show\" {ScopeId}></div>");
        }
    }

    /// <summary>
    /// Renders one bid-status button inside its own region, so local sequence numbers start at 0.
    /// The button for the selected status gets the solid style. The lambda captures status, so each
    /// button sets its own value.
    /// </summary>
    private void RenderBidStatusButton(RenderTreeBuilder builder, int sequence, BidStatus status, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-sm " + (selectedBidStatus == status ? "btn-primary" : "btn-outline-primary"));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetBidStatusAsync(status)));
        builder.AddAttribute(4, ScopeId);
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a lookup select inside its own region. The first option has an empty value, which
    /// the int? binder turns into null to mean no filter. getId returns object, so any id type can
    /// fill the option values. onChange receives the parsed id, and the disabled flag greys out the
    /// whole select.
    /// </summary>
    private void RenderLookupSelect<TItem>(RenderTreeBuilder builder, int sequence, int? value, Func<int?, Task> onChange,
        string allLabel, IEnumerable<TItem> items, Func<TItem, object> getId, Func<TItem, string?> getName, bool disabled = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "form-select form-select-sm");
        builder.AddAttribute(2, "disabled", disabled);
        builder.AddAttribute(3, "value", BindConverter.FormatValue(value));
        // The binder parses the chosen option's value into int? and passes it to onChange. For
        // example, picking an option with value "7" calls onChange(7).
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, onChange, value));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(5, ScopeId);
        builder.OpenElement(6, "option");
        builder.AddAttribute(7, "value");
        builder.AddAttribute(8, ScopeId);
        builder.AddContent(9, allLabel);
        builder.CloseElement();
        foreach (var item in items)
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", getId(item));
            builder.AddAttribute(12, ScopeId);
            builder.AddContent(13, getName(item));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one pager arrow inside its own region. The disabled flag both marks the list item
    /// disabled and disables the button. icon is inserted into the span's class list.
    /// </summary>
    private void RenderPageButton(RenderTreeBuilder builder, int sequence, bool disabled, Func<Task> onClick, string icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "page-item " + (disabled ? "disabled" : ""));
        builder.AddAttribute(2, ScopeId);
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "page-link");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(6, "disabled", disabled);
        builder.AddAttribute(7, ScopeId);
        builder.AddMarkupContent(8, $"<span class=\"oi {icon}\" {ScopeId}></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lookups load first so the selects have options, and then the first page is searched. The AI
    /// check runs last, so the AI button can appear after the results do.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadLookupDataAsync();
        await SearchAsync();
        isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();
    }

    /// <summary>
    /// The four lists load one after another. If any call throws, the exception ends initialization
    /// before the first search.
    /// </summary>
    private async Task LoadLookupDataAsync()
    {
        phases = await ProjectService.GetPhaseTypesAsync();
        statuses = await ProjectService.GetStatusTypesAsync();
        projectTypes = await ProjectService.GetProjectTypesAsync();
        states = await ProjectService.GetStatesAsync();
    }

    /// <summary>
    /// Clears the county first because the old county belongs to the previous state. Counties are
    /// then reloaded for the new state, or emptied when the state is cleared.
    /// </summary>
    private async Task OnStateChanged()
    {
        selectedCountyId = null;
        if (selectedStateId.HasValue)
        {
            counties = await ProjectService.GetCountiesByStateAsync(selectedStateId.Value);
        }
        else
        {
            counties = new List<County>();
        }
        currentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Shared by the Search button, Enter and most selects. Filters change which rows exist, so
    /// paging restarts at 1.
    /// </summary>
    private async Task OnFiltersChanged()
    {
        currentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Only the Enter key searches. Other keys just leave the bound text in searchTerm.
    /// </summary>
    private async Task HandleKeyUp(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await OnFiltersChanged();
        }
    }

    /// <summary>
    /// Empties the text and searches from page 1. The other filters stay as they are.
    /// </summary>
    private async Task ClearSearch()
    {
        searchTerm = "";
        currentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Reloads projects and totalCount for the current filters and page. The StateHasChanged call
    /// shows the spinner before the service calls are awaited. The finally block clears isLoading
    /// even if a call throws. The exception still propagates, and projects and totalCount keep
    /// their earlier values.
    /// </summary>
    private async Task SearchAsync()
    {
        isLoading = true;
        StateHasChanged();

        try
        {
            // When the published filter is on, paging happens here in memory, and an empty
            // published set leaves no rows. The service is asked for page 1 with a size of 10000,
            // the rows are kept only if their ProjectNumber is in the set, and then the current page
            // is cut out. Example: 120 matches with pageSize 50 on page 3 gives Skip(100).Take(50),
            // which is 20 rows. Rows past the first 10000 returned are never considered.
            if (showPublishedOnly)
            {
                // Load all results (up to a reasonable limit) and filter to published ones
                var allResults = await ProjectService.SearchProjectsAsync(
                    searchTerm, selectedPhaseId, selectedStatusId, selectedProjectTypeId,
                    selectedStateId, selectedCountyId, selectedBidStatus, 1, 10000);

                // Keeps only rows whose ProjectNumber is in the published set. The set ignores
                // case, so "ab-1" matches "AB-1".
                var publishedResults = allResults
                    .Where(p => publishedProjectNumbers.Contains(p.ProjectNumber))
                    .ToList();

                // totalCount comes from the filtered rows, so totalPages and the pager follow the
                // published rows, not the service's full count.
                totalCount = publishedResults.Count;
                projects = publishedResults.Skip((currentPage - 1) * pageSize).Take(pageSize).ToList();
            }
            else
            {
                // Get total count for pagination
                totalCount = await ProjectService.GetProjectCountAsync(
                    searchTerm, selectedPhaseId, selectedStatusId, selectedProjectTypeId, selectedStateId, selectedCountyId, selectedBidStatus);

                // Get paginated results
                projects = await ProjectService.SearchProjectsAsync(
                    searchTerm, selectedPhaseId, selectedStatusId, selectedProjectTypeId, selectedStateId, selectedCountyId, selectedBidStatus, currentPage, pageSize);
            }

            // Keeps the go-to-page box showing the page just loaded.
            jumpToPage = currentPage;
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Called after the page-size binder has already stored the new size, so the search uses it.
    /// </summary>
    private async Task OnPageSizeChanged()
    {
        currentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Each bid-status button calls this. The new status filters rows differently, so paging
    /// restarts at 1.
    /// </summary>
    private async Task SetBidStatusAsync(BidStatus status)
    {
        selectedBidStatus = status;
        currentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Flips the published filter and searches from page 1. When turning it on with an empty cache,
    /// published numbers are fetched first. Turning it off keeps the cache for the next time.
    /// </summary>
    private async Task TogglePublishedFilter()
    {
        showPublishedOnly = !showPublishedOnly;

        // Load published projects if we don't have them yet
        if (showPublishedOnly && publishedProjectNumbers.Count == 0)
        {
            // StateHasChanged lets the button show its spinner and disabled state before the fetch
            // is awaited.
            isLoadingPublished = true;
            StateHasChanged();

            try
            {
                var publishedProjects = await WebPublishService.GetPublishedProjectsAsync();
                // Null and empty numbers are dropped, and duplicates collapse into one entry. The
                // set ignores case, which is why the filter in SearchAsync does too.
                publishedProjectNumbers = publishedProjects
                    .Select(p => p.ProjectNumber)
                    .Where(pn => !string.IsNullOrEmpty(pn))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                // Reset even when the fetch throws. The exception then leaves the method before
                // the search below.
                isLoadingPublished = false;
            }
        }

        currentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// Maps the row's BidStatus to the CSS class for its bid date. Statuses other than Today and
    /// Archived get no extra class.
    /// </summary>
    private string GetBidDateClass(ProjectSearchResult project)
    {
        return project.BidStatus switch
        {
            BidStatus.Today => "fw-bold text-warning",
            BidStatus.Archived => "text-muted",
            _ => ""
        };
    }

    /// <summary>
    /// The pager buttons search even when the page number does not change.
    /// </summary>
    private async Task GoToFirstPage()
    {
        currentPage = 1;
        await SearchAsync();
    }

    /// <summary>
    /// The guard prevents going below page 1 if the disabled button is somehow triggered.
    /// </summary>
    private async Task PreviousPage()
    {
        if (currentPage > 1)
        {
            currentPage--;
            await SearchAsync();
        }
    }

    /// <summary>
    /// The guard prevents going past totalPages, which is based on the last search's count.
    /// </summary>
    private async Task NextPage()
    {
        if (currentPage < totalPages)
        {
            currentPage++;
            await SearchAsync();
        }
    }

    /// <summary>
    /// This is reachable only from the pager, which renders only when totalPages exceeds 1. From
    /// there it never sets page 0.
    /// </summary>
    private async Task GoToLastPage()
    {
        currentPage = totalPages;
        await SearchAsync();
    }

    /// <summary>
    /// The page comes from a rendered link, so it is already within 1 to totalPages.
    /// </summary>
    private async Task GoToPage(int page)
    {
        currentPage = page;
        await SearchAsync();
    }

    /// <summary>
    /// Out-of-range values are ignored without a message. For example, 12 with 10 pages does
    /// nothing and leaves the current page in place.
    /// </summary>
    private async Task JumpToPage()
    {
        if (jumpToPage >= 1 && jumpToPage <= totalPages)
        {
            currentPage = jumpToPage;
            await SearchAsync();
        }
    }

    /// <summary>
    /// Yields at most five page numbers around currentPage, shifting the window at either end. With
    /// 10 pages: page 1 gives 1 to 3, widened to 1 to 5; page 9 gives 7 to 10, shifted to 6 to 10;
    /// page 5 gives 3 to 7. With 3 pages, page 2 gives 1 to 3.
    /// </summary>
    private IEnumerable<int> GetVisiblePageNumbers()
    {
        // Show up to 5 page numbers centered on current page
        int start = Math.Max(1, currentPage - 2);
        // The window is clamped to totalPages, so it never lists a page that does not exist.
        int end = Math.Min(totalPages, currentPage + 2);

        // Adjust if we're near the start or end
        if (end - start < 4)
        {
            if (start == 1)
            {
                end = Math.Min(totalPages, start + 4);
            }
            else if (end == totalPages)
            {
                start = Math.Max(1, end - 4);
            }
        }

        for (int i = start; i <= end; i++)
        {
            yield return i;
        }
    }

    /// <summary>
    /// Opens the dialog for a row on the current page. If the id is not on this page,
    /// deletingProject stays null and nothing is shown.
    /// </summary>
    private async Task DeleteProjectAsync(int id)
    {
        deletingProject = projects.FirstOrDefault(p => p.Id == id);
        if (deletingProject != null)
        {
            // Check if project has files
            deletingProjectFileCount = await ProjectFilesService.GetProjectFileCountAsync(id);
            // The checkbox always starts unchecked, even when the same project is opened twice.
            deleteProjectFiles = false;
        }
    }

    /// <summary>
    /// Closes the dialog and clears its state. No service is called.
    /// </summary>
    private void CancelDelete()
    {
        deletingProject = null;
        deletingProjectFileCount = 0;
        deleteProjectFiles = false;
    }

    /// <summary>
    /// Deletes the project folder first when the box was checked, and then the project, then
    /// refreshes the list. If either call throws, the remaining steps are skipped and the dialog
    /// stays open, because deletingProject is still set. The finally block re-enables the button.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        if (deletingProject == null) return;

        isDeleting = true;
        // StateHasChanged lets the Delete button show its spinner and disabled state before the
        // service calls are awaited.
        StateHasChanged();

        try
        {
            // Delete files folder if checkbox was checked
            if (deleteProjectFiles && deletingProjectFileCount > 0)
            {
                await ProjectFilesService.DeleteProjectFolderAsync(deletingProject.Id);
            }

            // This call runs only after the folder deletion, if any, has finished without
            // throwing.
            await ProjectService.DeleteProjectAsync(deletingProject.Id);
            // Clearing these closes the dialog before the list reloads.
            deletingProject = null;
            deletingProjectFileCount = 0;
            deleteProjectFiles = false;
            // The only row of the last page is gone, so the page before it is shown.
            if (projects.Count == 1 && currentPage > 1)
            {
                currentPage--;
            }
            // Reloads rows and counts for the current page after the deletion.
            await SearchAsync();
        }
        finally
        {
            // Runs whether the delete succeeded or threw, so the button never stays disabled.
            isDeleting = false;
        }
    }
}
