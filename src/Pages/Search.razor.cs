/*
 * Code-behind for a Blazor search page that sends the typed query to SearchService in pages of 500
 * hits and appends later pages to the same result set. The isSearching flag is held around each
 * awaited call, and LoadMore will not start while it is set. hasSearched separates "no search yet"
 * from "no hits". Hits open in the default app, in the in-app PDF viewer at a page, or on their
 * project's edit page.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using System.Threading.Tasks;

namespace DesktopPlanroom.Pages
{
    public partial class Search : ComponentBase
    {
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private ProjectFilesService ProjectFilesService { get; set; } = null!;
        [Inject] private SearchService SearchService { get; set; } = null!;

        private string searchQuery = "";
        private SearchResultSet? results;
        private bool isSearching = false;
        private bool hasSearched = false;
        private bool showSyntaxHelp = false;

        private async Task HandleKeyPress(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await PerformSearch();
            }
        }

        private async Task PerformSearch()
        {
            // A blank query returns early, leaving both results and hasSearched as they were.
            if (string.IsNullOrWhiteSpace(searchQuery))
                return;

            isSearching = true;
            hasSearched = true;

            try
            {
                // Offset 0 means each new search replaces any earlier results.
                results = await SearchService.SearchAllAsync(searchQuery, 500, 0);
            }
            finally
            {
                isSearching = false;
            }
        }

        private async Task LoadMore()
        {
            if (results == null || !results.HasMore || isSearching)
                return;

            isSearching = true;
            // The count of hits already held becomes the offset. After one full page of 500, the
            // next request starts at 500.
            var currentCount = results.Hits.Count;

            try
            {
                var moreResults = await SearchService.SearchAllAsync(searchQuery, 500, currentCount);
                // Appends to the existing list, so the earlier hits stay in place.
                results.Hits.AddRange(moreResults.Hits);
                results.HasMore = moreResults.HasMore;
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

        private void NavigateToProject(int projectId)
        {
            NavigationManager.NavigateTo($"/projects/{projectId}/edit");
        }

        private void OpenFile(string filePath)
        {
            ProjectFilesService.OpenFileWithDefaultApp(filePath);
        }

        private void OpenInPdfViewer(string filePath, int? pageNumber)
        {
            // Escaping stops spaces, slashes or '&' in the path from breaking the query string.
            var encodedPath = Uri.EscapeDataString(filePath);
            var url = $"/pdfviewer?FilePath={encodedPath}";
            // A null page or a page of 0 or less opens the viewer without a Page parameter.
            if (pageNumber.HasValue && pageNumber.Value > 0)
            {
                url += $"&Page={pageNumber.Value}";
            }
            NavigationManager.NavigateTo(url);
        }

        private bool IsPdfFile(string filePath)
        {
            return !string.IsNullOrEmpty(filePath) && 
                   filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
