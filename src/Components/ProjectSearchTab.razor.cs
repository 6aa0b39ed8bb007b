/*
 * Renders a project search tab by hand-building its render tree, without Razor markup, and drives
 * full-text search, paging and index rebuilds through injected Core services. The query box,
 * search button and Enter key all lead to PerformSearch, which replaces the results; LoadMore
 * appends further pages to the same result set. A boolean field shows or hides each part of the
 * view, and the results area picks one of four states from results and hasSearched. A hit's open
 * button calls OpenFile, which either navigates to the in-app PDF viewer or hands the file to the
 * system's default application.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Services;
using CoreProjectFilesService = DesktopPlanroom.Core.Services.ProjectFilesService;
using SearchIndexingService = DesktopPlanroom.Core.Services.SearchIndexingService;
using CoreSearchService = DesktopPlanroom.Core.Services.SearchService;

namespace DesktopPlanroom.Components
{
    public class ProjectSearchTab : ComponentBase
    {
        // Scoped CSS attribute for this component's stylesheet
        private const string Scope = "b-zn73duubcw";

        /// <summary>
        /// Project whose documents are searched; it is passed to every search, file lookup and
        /// reindex call made here.
        /// </summary>
        [Parameter] public int ProjectId { get; set; }
        
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private DialogService DialogService { get; set; } = null!;
        [Inject] private PdfViewerService PdfViewerService { get; set; } = null!;
        /// <summary>
        /// The Core project-file, indexing and search services are reached through the aliases
        /// declared at the top of the file.
        /// </summary>
        [Inject] private CoreProjectFilesService ProjectFilesService { get; set; } = null!;
        [Inject] private SearchIndexingService IndexingService { get; set; } = null!;
        [Inject] private CoreSearchService SearchService { get; set; } = null!;

        /// <summary>
        /// Two-way bound to the query input, so it holds the text as typed, updated on every
        /// keystroke rather than only when a search runs.
        /// </summary>
        private string searchQuery = "";
        /// <summary>
        /// Null before the first search and again after a successful reindex; otherwise the last
        /// result set, which LoadMore extends in place.
        /// </summary>
        private SearchResultSet? results;
        private bool isSearching;
        /// <summary>
        /// Separates "searched and found nothing" from "not searched yet", which both leave the
        /// result list empty and pick different messages.
        /// </summary>
        private bool hasSearched;
        private bool showSyntaxHelp;
        private bool showReindexConfirm;
        /// <summary>
        /// True while a rebuild runs; it disables the dialog's rebuild button and shows its
        /// spinner.
        /// </summary>
        private bool isReindexing;
        /// <summary>
        /// Offset of the most recently requested page: reset to 0 by each new search and advanced
        /// by LoadMore.
        /// </summary>
        private int currentOffset = 0;

        /// <summary>
        /// Sequence numbers are fixed literals, unique across this method and its helpers, so
        /// Blazor's diff can match frames between renders; a new element needs its own unused
        /// literal, not a computed one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "search-tab");
            // Adds the scoped CSS attribute as a valueless attribute so the component's isolated
            // styles apply; markup strings repeat the same literal, so the two must stay equal.
            builder.AddAttribute(2, Scope);

            RenderToolbar(builder);

            builder.AddMarkupContent(43, " ");
            builder.AddMarkupContent(44,
                "<div class=\"syntax-bar\" b-zn73duubcw><span class=\"text-muted\" b-zn73duubcw>Supports: AND, OR, NOT, \"phrase search\", prefix*</span></div>");

            // The help panel sits between the syntax bar and the results and is removed entirely,
            // not hidden, when the flag is false.
            if (showSyntaxHelp)
            {
                RenderSyntaxHelp(builder);
            }

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "search-results-area");
            builder.AddAttribute(58, Scope);
            RenderResultsArea(builder);
            builder.CloseElement();

            // Rendered last inside the root so the modal overlay is drawn over the toolbar and
            // results.
            if (showReindexConfirm)
            {
                RenderReindexDialog(builder);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the left group (query box and search button) and the right group (help toggle and
        /// rebuild button); sequence numbers 3–42 belong to this method.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "search-toolbar");
            builder.AddAttribute(5, Scope);

            // Left side: query input and search button
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "toolbar-left");
            builder.AddAttribute(8, Scope);

            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "text");
            builder.AddAttribute(11, "class", "form-control form-control-sm search-input");
            builder.AddAttribute(12, "placeholder", "Search documents...");
            // Enter in the box triggers a search through HandleKeyPress; other keys only edit the
            // text.
            builder.AddAttribute(13, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
            builder.AddAttribute(14, "value", BindConverter.FormatValue(searchQuery));
            // The binder writes each input event's text into searchQuery, and
            // SetUpdatesAttributeName tells the renderer that this handler keeps the "value"
            // attribute in step with the DOM.
            builder.AddAttribute(15, "oninput", EventCallback.Factory.CreateBinder(this, value => searchQuery = value, searchQuery));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(16, Scope);
            builder.CloseElement();

            builder.AddMarkupContent(17, " ");

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn btn-sm btn-primary d-flex align-items-center");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PerformSearch));
            // Disabled while a search or load-more is in flight, so a click cannot start a second
            // request.
            builder.AddAttribute(21, "disabled", isSearching);
            builder.AddAttribute(22, Scope);
            // The spinner replaces the magnifier icon while isSearching is true; the label stays
            // the same.
            if (isSearching)
            {
                builder.AddMarkupContent(23, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\" b-zn73duubcw></span>");
            }
            else
            {
                builder.AddMarkupContent(24, "<span class=\"oi oi-magnifying-glass me-1\" b-zn73duubcw></span>");
            }
            builder.AddMarkupContent(25, " Search ");
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(26, " ");

            // Right side: syntax help and index rebuild
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "toolbar-right");
            builder.AddAttribute(29, Scope);

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSyntaxHelp));
            builder.AddAttribute(33, "title", "Search syntax help");
            builder.AddAttribute(34, Scope);
            builder.AddMarkupContent(35, "<span class=\"oi oi-question-mark\" b-zn73duubcw></span>");
            builder.CloseElement();

            builder.AddMarkupContent(36, " ");

            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "btn btn-sm btn-outline-warning");
            // Only opens the confirmation dialog; the rebuild starts from the dialog's own button.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowReindexConfirm));
            builder.AddAttribute(40, "title", "Rebuild search index");
            builder.AddAttribute(41, Scope);
            builder.AddMarkupContent(42, "<span class=\"oi oi-reload\" b-zn73duubcw></span> Rebuild Index ");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderSyntaxHelp(RenderTreeBuilder builder)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "alert alert-info alert-dismissible fade show mx-2 mt-2 mb-0");
            builder.AddAttribute(47, "role", "alert");
            builder.AddAttribute(48, Scope);
            builder.AddMarkupContent(49, "<strong b-zn73duubcw>Search Syntax:</strong> ");
            builder.AddMarkupContent(50,
                "<ul class=\"mb-0 mt-2\" b-zn73duubcw>" +
                "<li b-zn73duubcw><code b-zn73duubcw>word1 word2</code> - Find documents with both words</li>" +
                "<li b-zn73duubcw><code b-zn73duubcw>\"exact phrase\"</code> - Find exact phrase</li>" +
                "<li b-zn73duubcw><code b-zn73duubcw>word1 OR word2</code> - Find documents with either word</li>" +
                "<li b-zn73duubcw><code b-zn73duubcw>word1 NOT word2</code> - Find documents with word1 but not word2</li>" +
                "<li b-zn73duubcw><code b-zn73duubcw>concre*</code> - Prefix search (matches concrete, etc.)</li>" +
                "</ul> ");

            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "type", "button");
            builder.AddAttribute(53, "class", "btn-close");
            // The close button just clears the flag; ToggleSyntaxHelp opens it again.
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showSyntaxHelp = false));
            builder.AddAttribute(55, Scope);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Picks one of four states in order: an error, hits, an empty result after a search, or
        /// the starting prompt. If hasSearched is true but results is null, the starting prompt is
        /// shown.
        /// </summary>
        private void RenderResultsArea(RenderTreeBuilder builder)
        {
            if (results != null && results.HasError)
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "error-message");
                builder.AddAttribute(61, Scope);
                builder.AddMarkupContent(62, "<span class=\"oi oi-warning\" b-zn73duubcw></span> ");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, Scope);
                builder.AddMarkupContent(65, "<strong b-zn73duubcw>Search Error</strong> ");
                builder.OpenElement(66, "p");
                builder.AddAttribute(67, "class", "mb-0");
                builder.AddAttribute(68, Scope);
                // AddContent encodes the error text, so it is shown literally and never read as
                // markup.
                builder.AddContent(69, results.ErrorMessage);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (results != null && results.Hits.Any())
            {
                // Reached only when results is non-null, has no error and holds at least one hit.
                RenderResultsTable(builder, results);
            }
            else if (hasSearched && results != null && !results.Hits.Any())
            {
                // Shown after a search that returned no hits and no error; it echoes the current
                // contents of the query box.
                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "empty-results");
                builder.AddAttribute(137, Scope);
                builder.AddMarkupContent(138, "<span class=\"oi oi-magnifying-glass\" b-zn73duubcw></span> ");
                builder.OpenElement(139, "p");
                builder.AddAttribute(140, Scope);
                builder.AddContent(141, "No results found for \"");
                builder.OpenElement(142, "strong");
                builder.AddAttribute(143, Scope);
                builder.AddContent(144, searchQuery);
                builder.CloseElement();
                builder.AddContent(145, "\"");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Initial state, also reached after a reindex clears results and hasSearched.
                builder.AddMarkupContent(146,
                    "<div class=\"empty-results\" b-zn73duubcw><span class=\"oi oi-magnifying-glass\" b-zn73duubcw></span> " +
                    "<p b-zn73duubcw>Search project documents</p> " +
                    "<small class=\"text-muted\" b-zn73duubcw>Enter keywords above to search through files in this project</small></div>");
            }
        }

        private void RenderResultsTable(RenderTreeBuilder builder, SearchResultSet resultSet)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "results-header");
            builder.AddAttribute(72, Scope);
            builder.OpenElement(73, "strong");
            builder.AddAttribute(74, Scope);
            // TotalHits comes from the search service and can exceed the number of rows present
            // when more pages exist.
            builder.AddContent(75, resultSet.TotalHits);
            builder.AddContent(76, " result(s)");
            builder.CloseElement();
            // The note shows resultSet.Limit, the page size of the first search; LoadMore does not
            // change it.
            if (resultSet.HasMore)
            {
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "text-muted ms-2");
                builder.AddAttribute(79, Scope);
                builder.AddContent(80, "(showing first ");
                builder.AddContent(81, resultSet.Limit);
                builder.AddContent(82, ")");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(83, "table");
            builder.AddAttribute(84, "class", "table table-hover results-table");
            builder.AddAttribute(85, Scope);
            builder.AddMarkupContent(86,
                "<thead b-zn73duubcw><tr b-zn73duubcw><th b-zn73duubcw>Source</th> " +
                "<th b-zn73duubcw>Match</th> " +
                "<th style=\"width: 60px;\" b-zn73duubcw>Actions</th></tr></thead> ");
            builder.OpenElement(87, "tbody");
            builder.AddAttribute(88, Scope);
            // One row per hit in service order; pages appended by LoadMore follow the earlier
            // rows.
            foreach (var hit in resultSet.Hits)
            {
                RenderHitRow(builder, hit);
            }
            builder.CloseElement();
            builder.CloseElement();

            // The button appears only while the service reports more pages, and it is disabled
            // during any pending request.
            if (resultSet.HasMore)
            {
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "text-center py-2");
                builder.AddAttribute(128, Scope);
                builder.OpenElement(129, "button");
                builder.AddAttribute(130, "class", "btn btn-sm btn-outline-secondary");
                builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMore));
                builder.AddAttribute(132, "disabled", isSearching);
                builder.AddAttribute(133, Scope);
                builder.AddMarkupContent(134, " Load More ");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void RenderHitRow(RenderTreeBuilder builder, SearchHit hit)
        {
            builder.OpenElement(89, "tr");
            builder.AddAttribute(90, Scope);

            // Source column
            builder.OpenElement(91, "td");
            builder.AddAttribute(92, "class", "source-cell");
            builder.AddAttribute(93, Scope);
            // Project-info hits get a badge only; every other source type shows the file name and,
            // if there is one, the page number.
            if (hit.SourceType == SearchSourceType.ProjectInfo)
            {
                builder.AddMarkupContent(94, "<span class=\"badge bg-primary\" b-zn73duubcw>Project Info</span>");
            }
            else
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "file-source");
                builder.AddAttribute(97, Scope);
                builder.AddMarkupContent(98, "<span class=\"oi oi-file me-1\" b-zn73duubcw></span> ");
                builder.OpenElement(99, "span");
                builder.AddAttribute(100, "class", "file-name");
                builder.AddAttribute(101, Scope);
                builder.AddContent(102, hit.FileName);
                builder.CloseElement();
                if (hit.PageNumber.HasValue)
                {
                    builder.OpenElement(103, "span");
                    builder.AddAttribute(104, "class", "badge bg-light text-dark ms-1");
                    builder.AddAttribute(105, Scope);
                    builder.AddContent(106, "Page ");
                    builder.AddContent(107, hit.PageNumber);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(108, " ");

            // Snippet column
            builder.OpenElement(109, "td");
            builder.AddAttribute(110, "class", "snippet-cell");
            builder.AddAttribute(111, Scope);
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "hit-snippet");
            builder.AddAttribute(114, Scope);
            // Cast to MarkupString, so any HTML in the snippet is rendered as elements instead of
            // being shown as text.
            builder.AddContent(115, (MarkupString)hit.Snippet);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(116, " ");

            // Actions column
            builder.OpenElement(117, "td");
            builder.AddAttribute(118, "class", "actions-cell");
            builder.AddAttribute(119, Scope);
            // Only document hits that have a path get an open button; the cell stays empty for
            // everything else so the table keeps three columns.
            if (hit.SourceType == SearchSourceType.Document && !string.IsNullOrEmpty(hit.FilePath))
            {
                builder.OpenElement(120, "button");
                builder.AddAttribute(121, "class", "btn btn-sm btn-outline-primary");
                // Each row's lambda captures its own hit, so each button opens that row's file and
                // page.
                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFile(hit.FilePath, hit.PageNumber)));
                builder.AddAttribute(123, "title", "Open file");
                builder.AddAttribute(124, Scope);
                builder.AddMarkupContent(125, "<span class=\"oi oi-external-link\" b-zn73duubcw></span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderReindexDialog(RenderTreeBuilder builder)
        {
            // "show d-block" plus the inline translucent background display the modal directly
            // from render state; no script call opens or closes it.
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "modal fade show d-block");
            builder.AddAttribute(149, "tabindex", "-1");
            builder.AddAttribute(150, "style", "background-color: rgba(0,0,0,0.5);");
            builder.AddAttribute(151, Scope);

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "modal-dialog");
            builder.AddAttribute(154, Scope);

            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "modal-content");
            builder.AddAttribute(157, Scope);

            // Header
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "modal-header");
            builder.AddAttribute(160, Scope);
            builder.AddMarkupContent(161,
                "<h5 class=\"modal-title\" b-zn73duubcw><span class=\"oi oi-warning text-warning me-2\" b-zn73duubcw></span> Rebuild Search Index </h5> ");
            builder.OpenElement(162, "button");
            builder.AddAttribute(163, "type", "button");
            builder.AddAttribute(164, "class", "btn-close");
            // Dismissing only hides the dialog; nothing is reindexed.
            builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showReindexConfirm = false));
            builder.AddAttribute(166, Scope);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(167, " ");

            // Body
            builder.AddMarkupContent(168,
                "<div class=\"modal-body\" b-zn73duubcw><p b-zn73duubcw>This will rebuild the search index for this project by:</p> " +
                "<ol b-zn73duubcw><li b-zn73duubcw>Removing all existing index entries for this project</li> " +
                "<li b-zn73duubcw>Re-scanning and indexing all PDF and text files</li></ol> " +
                "<p class=\"text-warning\" b-zn73duubcw><strong b-zn73duubcw>Note:</strong> This process may take several minutes depending on the number and size of files. " +
                "The application will remain responsive during indexing. </p></div> ");

            // Footer
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "modal-footer");
            builder.AddAttribute(171, Scope);

            builder.OpenElement(172, "button");
            builder.AddAttribute(173, "class", "btn btn-secondary");
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showReindexConfirm = false));
            builder.AddAttribute(175, Scope);
            builder.AddContent(176, "Cancel");
            builder.CloseElement();

            builder.AddMarkupContent(177, " ");

            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "class", "btn btn-warning");
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PerformReindex));
            // Disabled while reindexing so the rebuild cannot start twice from the same dialog.
            builder.AddAttribute(181, "disabled", isReindexing);
            builder.AddAttribute(182, Scope);
            if (isReindexing)
            {
                builder.AddMarkupContent(183, "<span class=\"spinner-border spinner-border-sm me-1\" b-zn73duubcw></span>");
            }
            builder.AddMarkupContent(184, " Rebuild Index ");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Checks only the key name; for "Enter" it runs the same search as the button.
        /// </summary>
        private async Task HandleKeyPress(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await PerformSearch();
            }
        }

        /// <summary>
        /// Starts a new search from offset 0 and replaces any earlier results, including pages
        /// added by LoadMore.
        /// </summary>
        private async Task PerformSearch()
        {
            // An empty or whitespace-only query returns at once and leaves all state and the shown
            // results unchanged.
            if (string.IsNullOrWhiteSpace(searchQuery))
                return;

            // The event callback re-renders the component when the awaited call first yields, so
            // the spinner and disabled button appear during the search.
            isSearching = true;
            hasSearched = true;
            currentOffset = 0;

            try
            {
                // Requests up to 500 hits; the service's HasMore and Limit on the returned set
                // then drive the Load More button and its note.
                results = await SearchService.SearchProjectAsync(ProjectId, searchQuery, limit: 500, offset: currentOffset);
            }
            finally
            {
                // Cleared in finally so the button re-enables even if the search throws; the
                // exception still propagates.
                isSearching = false;
            }
        }

        /// <summary>
        /// Fetches the next page of the current query and appends it to the existing result set
        /// instead of replacing it.
        /// </summary>
        private async Task LoadMore()
        {
            // Does nothing before any search, once the last page is reached, or while another
            // request is pending.
            if (results == null || !results.HasMore || isSearching)
                return;

            isSearching = true;
            // Advances by the first page's Limit; with Limit 500, successive calls request offsets
            // 500, 1000 and so on.
            currentOffset += results.Limit;
            // The page joins the results it was asked for, even if a new search replaced them.
            var current = results;

            try
            {
                var moreResults = await SearchService.SearchProjectAsync(
                    ProjectId, searchQuery, limit: 500, offset: currentOffset);
                
                // Hits are appended to the same list the table renders, and HasMore is taken from
                // the newest page, so the button disappears once the last page arrives.
                current.Hits.AddRange(moreResults.Hits);
                current.HasMore = moreResults.HasMore;
            }
            finally
            {
                isSearching = false;
            }
        }

        private void ToggleSyntaxHelp()
        {
            showSyntaxHelp = !showSyntaxHelp;
        }

        private void ShowReindexConfirm()
        {
            showReindexConfirm = true;
        }

        /// <summary>
        /// Rebuilds the project's index from the files the project service reports as indexable,
        /// then resets the view to the starting prompt.
        /// </summary>
        private async Task PerformReindex()
        {
            isReindexing = true;

            try
            {
                // The file list must be fetched first because ReindexProjectAsync is given the
                // files rather than looking them up itself.
                var files = await ProjectFilesService.GetAllIndexableFilesAsync(ProjectId);
                await IndexingService.ReindexProjectAsync(ProjectId, files);
                
                // Reached only if both calls succeed; if either throws, the dialog stays open and
                // the old results remain.
                showReindexConfirm = false;
                
                // Clear current results and prompt user to search again
                results = null;
                hasSearched = false;
            }
            finally
            {
                // Always cleared so the rebuild button works again after a failure.
                isReindexing = false;
            }
        }

        /// <summary>
        /// PDFs small enough for the viewer open in-app at the given page; an oversized PDF shows a
        /// notice and then falls through, and non-PDF files go straight to the default application.
        /// </summary>
        private void OpenFile(string filePath, int? pageNumber = null)
        {
            // Check if it's a PDF file
            if (PdfViewerService.IsPdfFile(filePath))
            {
                // Try to open in embedded viewer if small enough
                if (PdfViewerService.CanOpenInViewer(filePath))
                {
                    // The path is escaped so separators, colons and spaces survive as one query
                    // value; for example "C:\Plans\A 1.pdf" with page 3 gives
                    // "/pdfviewer?FilePath=C%3A%5CPlans%5CA%201.pdf&Page=3".
                    var encodedPath = Uri.EscapeDataString(filePath);
                    var viewerUrl = $"/pdfviewer?FilePath={encodedPath}";
                    // A null page, or a page of 0 or less, leaves out the Page parameter.
                    if (pageNumber.HasValue && pageNumber.Value > 0)
                    {
                        viewerUrl += $"&Page={pageNumber.Value}";
                    }
                    // Returning here skips the default-application fallback below.
                    NavigationManager.NavigateTo(viewerUrl);
                    return;
                }
                else
                {
                    // File too large for embedded viewer
                    var fileSizeMB = PdfViewerService.GetFileSizeMB(filePath);
                    // The size uses one decimal place (12.345 MB shows as 12.3); after this dialog
                    // the method continues to the system viewer.
                    DialogService.ShowInfo(
                        $"The PDF file is too large ({fileSizeMB:F1} MB) to open in the embedded viewer. " +
                        $"Maximum allowed size is {PdfViewerService.MaxFileSizeMB} MB. " +
                        $"Opening with system default viewer instead.",
                        "Large PDF File");
                }
            }
            
            // Fallback to system default
            ProjectFilesService.OpenFileWithDefaultApp(filePath);
        }
    }
}
