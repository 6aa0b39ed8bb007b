/*
 * Renders the contacts list page: a search box, sort headers, a page-size selector, a table of one
 * page of contacts and pager controls, all built by hand in BuildRenderTree. Every user action
 * (search, clear, sort, page-size change, page navigation) first changes the query fields
 * (searchTerm, sortColumn, sortAscending, currentPage, pageSize) and then calls LoadContacts.
 * LoadContacts passes those fields to ContactService.SearchContactsAsync and stores the result in
 * searchResult, which the next render reads. OnInitializedAsync runs once on entry. It shows a
 * save banner when the URL has saved=true, checks whether AI import is set up, and does the first
 * load. Add, edit and delete only navigate to other routes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace DesktopPlanroom.Pages;

[Route("/contacts")]
public class Contacts : ComponentBase
{
    // Scoped stylesheet attribute
    private const string Scope = "b-xu5z2kefvu";

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private AppSettingsService AppSettingsService { get; set; } = null!;

    [Inject]
    private ContactService ContactService { get; set; } = null!;

    /// <summary>
    /// Null until the first load completes. Render reads its Contacts, TotalCount, PageNumber,
    /// PageSize, TotalPages and the previous/next flags.
    /// </summary>
    private ContactSearchResult? searchResult;
    /// <summary>
    /// Bound to the search box on every keystroke, so it can differ from the term used for the rows
    /// shown until Search or Enter reloads.
    /// </summary>
    private string searchTerm = "";
    /// <summary>
    /// Passed to the service as text; SortBy only ever sets CompanyName, City or Phone1, matching
    /// the three sortable headers.
    /// </summary>
    private string sortColumn = "CompanyName";
    private bool sortAscending = true;
    /// <summary>
    /// One-based page requested from the service. It is reset to 1 whenever the search, sort or
    /// page size changes, so the user never lands on a page past the new end.
    /// </summary>
    private int currentPage = 1;
    /// <summary>
    /// Starts at 50, one of the four values the select offers.
    /// </summary>
    private int pageSize = 50;
    /// <summary>
    /// Holds what the user typed in the go-to box, and is reset to currentPage after each
    /// successful load.
    /// </summary>
    private int jumpToPage = 1;
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the spinner and
    /// not the no-results message.
    /// </summary>
    private bool isLoading = true;
    private bool isAiConfigured = false;
    private bool showSaveSuccessMessage = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers passed to the builder are fixed per call site, not per loop pass,
        // so the renderer can match elements between renders; keep each one unique and unchanged
        // when editing.
        builder.AddMarkupContent(0, "<h1 b-xu5z2kefvu>Contacts</h1>");

        // Save confirmation
        if (showSaveSuccessMessage)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert alert-success alert-dismissible fade show");
            builder.AddAttribute(3, "role", "alert");
            builder.AddAttribute(4, Scope);
            builder.AddMarkupContent(5, "<span class=\"oi oi-check me-2\" b-xu5z2kefvu></span>\n        Contact saved successfully!\n        ");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "btn-close");
            // Closing the banner only clears the flag; the handler's event callback triggers the
            // re-render that removes it.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showSaveSuccessMessage = false; }));
            builder.AddAttribute(10, Scope);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Toolbar: search and actions
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "contacts-toolbar");
        builder.AddAttribute(13, Scope);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "search-section");
        builder.AddAttribute(16, Scope);
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "text");
        builder.AddAttribute(19, "class", "form-control search-input");
        builder.AddAttribute(20, "placeholder", "Search by company, contact, city, or phone...");
        // Enter triggers a search from here. The oninput binder below has already copied the text
        // into searchTerm by the time keyup fires.
        builder.AddAttribute(21, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearchKeyUp));
        builder.AddAttribute(22, "value", BindConverter.FormatValue(searchTerm));
        // Updates searchTerm on each input event, so the Clear button appears or disappears as the
        // user types and not only after a search.
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => searchTerm = value, searchTerm));
        // Marks the binder above as the handler that updates the value attribute, which gives
        // two-way binding without overwriting what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(24, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n        ");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "btn btn-primary");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchContacts));
        builder.AddAttribute(29, Scope);
        builder.AddMarkupContent(30, "<span class=\"oi oi-magnifying-glass\" b-xu5z2kefvu></span> Search\n        ");
        builder.CloseElement();
        // Clear is offered only while the box holds non-whitespace text. ClearSearch empties the
        // term and reloads from page 1.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "btn btn-secondary");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
            builder.AddAttribute(34, Scope);
            builder.AddMarkupContent(35, "<span class=\"oi oi-x\" b-xu5z2kefvu></span> Clear\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n    ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "actions-section");
        builder.AddAttribute(39, Scope);
        // The AI import button appears only when the settings service reported AI as configured
        // during initialization; the flag is not re-read later.
        if (isAiConfigured)
        {
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "class", "btn btn-info");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Navigation.NavigateTo("/contacts/import-ai", forceLoad: false); }));
            builder.AddAttribute(43, Scope);
            builder.AddMarkupContent(44, "<span class=\"oi oi-bolt\" b-xu5z2kefvu></span> Import Contacts (AI)\n            ");
            builder.CloseElement();
        }
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-success");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewContact));
        builder.AddAttribute(48, Scope);
        builder.AddMarkupContent(49, "<span class=\"oi oi-plus\" b-xu5z2kefvu></span> Add Contact\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n\n");

        // Page size and range info
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "pagination-controls");
        builder.AddAttribute(53, Scope);

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "page-size-selector");
        builder.AddAttribute(56, Scope);
        builder.AddMarkupContent(57, "<label b-xu5z2kefvu>Show:</label>\n        ");
        builder.OpenElement(58, "select");
        builder.AddAttribute(59, "class", "form-select form-select-sm");
        builder.AddAttribute(60, "value", BindConverter.FormatValue(pageSize));
        // The binder parses the selected option into an int. The lambda stores it and then reloads
        // via OnPageSizeChanged, so the new size is in place before the service call.
        builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder<int>(this, async value =>
        {
            pageSize = value;
            await OnPageSizeChanged();
        }, pageSize));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(62, Scope);
        builder.OpenElement(63, "option");
        builder.AddAttribute(64, "value", "25");
        builder.AddAttribute(65, Scope);
        builder.AddContent(66, "25");
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n            ");
        builder.OpenElement(68, "option");
        builder.AddAttribute(69, "value", "50");
        builder.AddAttribute(70, Scope);
        builder.AddContent(71, "50");
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n            ");
        builder.OpenElement(73, "option");
        builder.AddAttribute(74, "value", "100");
        builder.AddAttribute(75, Scope);
        builder.AddContent(76, "100");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n            ");
        builder.OpenElement(78, "option");
        builder.AddAttribute(79, "value", "200");
        builder.AddAttribute(80, Scope);
        builder.AddContent(81, "200");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n        ");
        builder.AddMarkupContent(83, "<span b-xu5z2kefvu>per page</span>");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n    ");

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "page-info");
        builder.AddAttribute(87, Scope);
        // This range line renders before the loading check below, so during a reload it keeps
        // showing the previous result's numbers until the new one arrives.
        if (searchResult != null)
        {
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, Scope);
            builder.AddContent(90, "Showing ");
            // This is the first row number on the page. For example, page 3 with a page size of 50
            // starts at (3 - 1) * 50 + 1 = 101; no rows show "0 - 0 of 0".
            builder.AddContent(91, searchResult.TotalCount == 0 ? 0 : (searchResult.PageNumber - 1) * searchResult.PageSize + 1);
            builder.AddContent(92, " - ");
            // The last row number is capped at the total. For example, page 3 of 50 with 120
            // contacts gives min(150, 120) = 120, so the line reads "101 - 120 of 120".
            builder.AddContent(93, Math.Min(searchResult.PageNumber * searchResult.PageSize, searchResult.TotalCount));
            builder.AddContent(94, " of ");
            builder.AddContent(95, searchResult.TotalCount);
            builder.AddContent(96, " contacts");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Returning here skips the table and pager while a load is in flight; the toolbar and
        // range line above stay visible.
        if (isLoading)
        {
            builder.AddMarkupContent(97, "<div class=\"loading-spinner\" b-xu5z2kefvu><div class=\"spinner-border text-primary\" role=\"status\" b-xu5z2kefvu><span class=\"visually-hidden\" b-xu5z2kefvu>Loading...</span></div>\n        <p b-xu5z2kefvu>Loading contacts...</p></div>");
            return;
        }

        // Both a missing result and an empty page take this branch. The hint below depends on the
        // current box text, which may not be the term that was searched.
        if (searchResult == null || !searchResult.Contacts.Any())
        {
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "no-results");
            builder.AddAttribute(100, Scope);
            builder.AddMarkupContent(101, "<span class=\"oi oi-inbox\" b-xu5z2kefvu></span>\n        ");
            builder.AddMarkupContent(102, "<p b-xu5z2kefvu>No contacts found.</p>");
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                builder.AddMarkupContent(103, "<p b-xu5z2kefvu>Try adjusting your search criteria.</p>");
            }
            else
            {
                builder.AddMarkupContent(104, "<p b-xu5z2kefvu>Click \"Add Contact\" to create your first contact.</p>");
            }
            builder.CloseElement();
            return;
        }

        // Contacts table
        builder.OpenElement(105, "table");
        builder.AddAttribute(106, "class", "table table-hover contacts-table");
        builder.AddAttribute(107, Scope);

        builder.OpenElement(108, "thead");
        builder.AddAttribute(109, Scope);
        builder.OpenElement(110, "tr");
        builder.AddAttribute(111, Scope);
        builder.OpenElement(112, "th");
        // Only the active sort column gets sort-asc or sort-desc; the others keep just "sortable"
        // with a trailing space.
        builder.AddAttribute(113, "class", "sortable " + (sortColumn == "CompanyName" ? (sortAscending ? "sort-asc" : "sort-desc") : ""));
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("CompanyName")));
        builder.AddAttribute(115, Scope);
        builder.AddMarkupContent(116, "\n                    Company Name\n                    <span class=\"sort-icon\" b-xu5z2kefvu></span>");
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n                ");
        builder.AddMarkupContent(118, "<th b-xu5z2kefvu>Primary Contact</th>\n                ");
        builder.OpenElement(119, "th");
        builder.AddAttribute(120, "class", "sortable " + (sortColumn == "City" ? (sortAscending ? "sort-asc" : "sort-desc") : ""));
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("City")));
        builder.AddAttribute(122, Scope);
        builder.AddMarkupContent(123, "\n                    City\n                    <span class=\"sort-icon\" b-xu5z2kefvu></span>");
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n                ");
        builder.OpenElement(125, "th");
        builder.AddAttribute(126, "class", "sortable " + (sortColumn == "Phone1" ? (sortAscending ? "sort-asc" : "sort-desc") : ""));
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Phone1")));
        builder.AddAttribute(128, Scope);
        builder.AddMarkupContent(129, "\n                    Phone\n                    <span class=\"sort-icon\" b-xu5z2kefvu></span>");
        builder.CloseElement();
        builder.AddMarkupContent(130, "\n                ");
        builder.AddMarkupContent(131, "<th class=\"text-center\" b-xu5z2kefvu>Persons</th>\n                ");
        builder.AddMarkupContent(132, "<th class=\"text-center\" b-xu5z2kefvu>Actions</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n        ");

        builder.OpenElement(134, "tbody");
        builder.AddAttribute(135, Scope);
        // Each row's lambdas capture that iteration's contact, so the edit and delete buttons
        // carry their own row's id.
        foreach (var contact in searchResult.Contacts)
        {
            builder.OpenElement(136, "tr");
            builder.AddAttribute(137, Scope);

            builder.OpenElement(138, "td");
            builder.AddAttribute(139, "class", "company-name");
            builder.AddAttribute(140, Scope);
            builder.OpenElement(141, "a");
            // The company name links straight to the edit route, the same target as the pencil
            // button's EditContact.
            builder.AddAttribute(142, "href", "/contacts/edit/" + contact.ContactId.ToString());
            builder.AddAttribute(143, "class", "company-link");
            builder.AddAttribute(144, Scope);
            builder.AddContent(145, contact.CompanyName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n                    ");

            builder.OpenElement(147, "td");
            builder.AddAttribute(148, Scope);
            // Null name, city and phone show as a dash; the company name and person count have no
            // such fallback.
            builder.AddContent(149, contact.PrimaryContactName ?? "-");
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n                    ");

            builder.OpenElement(151, "td");
            builder.AddAttribute(152, Scope);
            builder.AddContent(153, contact.City ?? "-");
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                    ");

            builder.OpenElement(155, "td");
            builder.AddAttribute(156, Scope);
            builder.AddContent(157, contact.Phone1 ?? "-");
            builder.CloseElement();
            builder.AddMarkupContent(158, "\n                    ");

            builder.OpenElement(159, "td");
            builder.AddAttribute(160, "class", "text-center");
            builder.AddAttribute(161, Scope);
            builder.OpenElement(162, "span");
            builder.AddAttribute(163, "class", "badge bg-info");
            builder.AddAttribute(164, Scope);
            builder.AddContent(165, contact.PersonCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(166, "\n                    ");

            builder.OpenElement(167, "td");
            builder.AddAttribute(168, "class", "text-center actions-cell");
            builder.AddAttribute(169, Scope);
            builder.OpenElement(170, "button");
            builder.AddAttribute(171, "class", "btn btn-sm btn-outline-primary");
            builder.AddAttribute(172, "title", "Edit");
            builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditContact(contact.ContactId); }));
            builder.AddAttribute(174, Scope);
            builder.AddMarkupContent(175, "<span class=\"oi oi-pencil\" b-xu5z2kefvu></span>");
            builder.CloseElement();
            builder.AddMarkupContent(176, "\n                        ");
            builder.OpenElement(177, "button");
            builder.AddAttribute(178, "class", "btn btn-sm btn-outline-danger");
            builder.AddAttribute(179, "title", "Delete");
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DeleteContact(contact.ContactId); }));
            builder.AddAttribute(181, Scope);
            builder.AddMarkupContent(182, "<span class=\"oi oi-trash\" b-xu5z2kefvu></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Page navigation
        if (searchResult.TotalPages > 1)
        {
            builder.OpenElement(183, "nav");
            builder.AddAttribute(184, "class", "pagination-nav");
            builder.AddAttribute(185, Scope);

            builder.OpenElement(186, "ul");
            builder.AddAttribute(187, "class", "pagination justify-content-center");
            builder.AddAttribute(188, Scope);

            builder.OpenElement(189, "li");
            builder.AddAttribute(190, "class", "page-item " + (searchResult.HasPreviousPage ? "" : "disabled"));
            builder.AddAttribute(191, Scope);
            builder.OpenElement(192, "button");
            builder.AddAttribute(193, "class", "page-link");
            builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToFirstPage));
            // A false boolean makes Blazor drop the disabled attribute entirely, so the button is
            // enabled only when the result says a previous page exists.
            builder.AddAttribute(195, "disabled", !searchResult.HasPreviousPage);
            builder.AddAttribute(196, Scope);
            builder.AddMarkupContent(197, "<span class=\"oi oi-media-step-backward\" b-xu5z2kefvu></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(198, "\n                ");

            builder.OpenElement(199, "li");
            builder.AddAttribute(200, "class", "page-item " + (searchResult.HasPreviousPage ? "" : "disabled"));
            builder.AddAttribute(201, Scope);
            builder.OpenElement(202, "button");
            builder.AddAttribute(203, "class", "page-link");
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToPreviousPage));
            builder.AddAttribute(205, "disabled", !searchResult.HasPreviousPage);
            builder.AddAttribute(206, Scope);
            builder.AddMarkupContent(207, "<span class=\"oi oi-chevron-left\" b-xu5z2kefvu></span>");
            builder.CloseElement();
            builder.CloseElement();

            // Page buttons come from GetVisiblePageNumbers. The active highlight compares against
            // currentPage, not the result's PageNumber.
            foreach (var pageNum in GetVisiblePageNumbers())
            {
                builder.OpenElement(208, "li");
                builder.AddAttribute(209, "class", "page-item " + (pageNum == currentPage ? "active" : ""));
                builder.AddAttribute(210, Scope);
                builder.OpenElement(211, "button");
                builder.AddAttribute(212, "class", "page-link");
                // pageNum is the foreach variable, so each button captures its own number.
                // GoToPage uses it as given with no range check, which these buttons never need.
                builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(pageNum)));
                builder.AddAttribute(214, Scope);
                builder.AddContent(215, pageNum);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(216, "li");
            builder.AddAttribute(217, "class", "page-item " + (searchResult.HasNextPage ? "" : "disabled"));
            builder.AddAttribute(218, Scope);
            builder.OpenElement(219, "button");
            builder.AddAttribute(220, "class", "page-link");
            builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToNextPage));
            builder.AddAttribute(222, "disabled", !searchResult.HasNextPage);
            builder.AddAttribute(223, Scope);
            builder.AddMarkupContent(224, "<span class=\"oi oi-chevron-right\" b-xu5z2kefvu></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(225, "\n                ");

            builder.OpenElement(226, "li");
            builder.AddAttribute(227, "class", "page-item " + (searchResult.HasNextPage ? "" : "disabled"));
            builder.AddAttribute(228, Scope);
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "class", "page-link");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLastPage));
            builder.AddAttribute(232, "disabled", !searchResult.HasNextPage);
            builder.AddAttribute(233, Scope);
            builder.AddMarkupContent(234, "<span class=\"oi oi-media-step-forward\" b-xu5z2kefvu></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(235, "\n            ");

            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "page-jump");
            builder.AddAttribute(238, Scope);
            builder.AddMarkupContent(239, "<span b-xu5z2kefvu>Go to page:</span>\n                ");
            builder.OpenElement(240, "input");
            builder.AddAttribute(241, "type", "number");
            builder.AddAttribute(242, "class", "form-control form-control-sm");
            builder.AddAttribute(243, "min", "1");
            // The max attribute limits only the browser spinner; JumpToPage does its own range
            // check before loading.
            builder.AddAttribute(244, "max", searchResult.TotalPages);
            builder.AddAttribute(245, "value", BindConverter.FormatValue(jumpToPage, CultureInfo.InvariantCulture));
            // Parses with the invariant culture to match the formatting above. The value is
            // committed on change (blur or Enter), not on every keystroke, so Go must follow an
            // edit.
            builder.AddAttribute(246, "onchange", EventCallback.Factory.CreateBinder(this, value => jumpToPage = value, jumpToPage, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(247, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(248, "\n                ");
            builder.OpenElement(249, "button");
            builder.AddAttribute(250, "class", "btn btn-sm btn-outline-primary");
            builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JumpToPage));
            builder.AddAttribute(252, Scope);
            builder.AddContent(253, "Go");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs once when the component is first created. It reads the query string before the first
    /// load so the banner can show with the first list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Check if we arrived from a save operation
        var uri = new Uri(Navigation.Uri);
        // ParseQueryString returns null for a missing key, so only the exact text "true" turns the
        // banner on.
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (query["saved"] == "true")
        {
            showSaveSuccessMessage = true;
            // Navigate to clean URL without the query parameter
            Navigation.NavigateTo("/contacts", forceLoad: false, replace: true);
        }

        // Check if OpenAI API key is configured
        isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();
        // Awaited after the settings check, so the spinner stays up across both calls.
        await LoadContacts();
    }

    /// <summary>
    /// Single path for fetching a page. Every handler sets the query fields first and then calls
    /// this, and the following render reads searchResult and isLoading.
    /// </summary>
    private async Task LoadContacts()
    {
        // Setting the flag has a visible effect only if a render happens during the await, for
        // example between the steps of an event handler's async work.
        isLoading = true;
        try
        {
            // Sends the current term, sort column, direction, page and size. If the call throws,
            // searchResult keeps its previous value and the exception goes to the caller.
            searchResult = await ContactService.SearchContactsAsync(
                searchTerm,
                sortColumn,
                sortAscending,
                currentPage,
                pageSize);

            // Sync jump-to-page field with current page
            jumpToPage = currentPage;
        }
        finally
        {
            // In finally so the spinner clears even when the service throws, and the page does not
            // stay stuck on "Loading contacts".
            isLoading = false;
        }
    }

    private async Task SearchContacts()
    {
        // A new term may match fewer rows, so staying on, say, page 7 could ask for a page past
        // the end.
        currentPage = 1; // Reset to first page on new search
        await LoadContacts();
    }

    private async Task ClearSearch()
    {
        // Clears the box and the stored term together, since the input is bound to this field; the
        // reload then returns the unfiltered list from page 1.
        searchTerm = "";
        currentPage = 1;
        await LoadContacts();
    }

    private async Task HandleSearchKeyUp(KeyboardEventArgs e)
    {
        // Compares against the DOM key name, so only Enter searches; other keys just update the
        // text through the binder.
        if (e.Key == "Enter")
        {
            await SearchContacts();
        }
    }

    private async Task SortBy(string column)
    {
        // Clicking the active column flips the direction; clicking another column switches to it
        // ascending. For example, CompanyName asc, then City, gives City asc, and City again gives
        // City desc.
        if (sortColumn == column)
        {
            sortAscending = !sortAscending;
        }
        else
        {
            sortColumn = column;
            sortAscending = true;
        }
        // A new order changes which rows land on each page, so the view goes back to the first
        // page.
        currentPage = 1;
        await LoadContacts();
    }

    private async Task OnPageSizeChanged()
    {
        // With a new size the old page number maps to different rows, and may be past the last
        // page. For example, page 4 of 50 does not exist when 120 contacts are shown 200 per page.
        currentPage = 1;
        await LoadContacts();
    }

    /// <summary>
    /// Reloads even when already on page 1, which re-queries the service with the same arguments.
    /// </summary>
    private async Task GoToFirstPage()
    {
        currentPage = 1;
        await LoadContacts();
    }

    private async Task GoToPreviousPage()
    {
        // The guard stops the page from going below 1. The button is also disabled in that case,
        // but the handler does not rely on that.
        if (currentPage > 1)
        {
            currentPage--;
            await LoadContacts();
        }
    }

    private async Task GoToNextPage()
    {
        // Uses the last result's TotalPages, so the bound is as fresh as the last load; no request
        // is made once on the last page.
        if (searchResult != null && currentPage < searchResult.TotalPages)
        {
            currentPage++;
            await LoadContacts();
        }
    }

    private async Task GoToLastPage()
    {
        if (searchResult != null)
        {
            // With zero matches TotalPages may be 0, but the pager only renders when it is above
            // 1, so this button is not shown then.
            currentPage = searchResult.TotalPages;
            await LoadContacts();
        }
    }

    private async Task GoToPage(int page)
    {
        // Trusts the caller for the range; its only caller is the numbered buttons, whose values
        // come from GetVisiblePageNumbers.
        currentPage = page;
        await LoadContacts();
    }

    private async Task JumpToPage()
    {
        // Out-of-range or stale input does nothing: no reload and no message. For example, 12 with
        // 10 pages is ignored and the box keeps showing 12.
        if (searchResult != null && jumpToPage >= 1 && jumpToPage <= searchResult.TotalPages)
        {
            currentPage = jumpToPage;
            await LoadContacts();
        }
    }

    /// <summary>
    /// Returns a window of up to five page numbers around currentPage, shifted toward the middle
    /// when the current page is near either end.
    /// </summary>
    private IEnumerable<int> GetVisiblePageNumbers()
    {
        if (searchResult == null)
            yield break;

        int totalPages = searchResult.TotalPages;
        // Starts with two pages on each side, clamped to 1 and totalPages. For example, page 5 of
        // 10 gives 3 to 7.
        int start = Math.Max(1, currentPage - 2);
        int end = Math.Min(totalPages, currentPage + 2);

        // Ensure we show at least 5 pages if available
        if (end - start < 4)
        {
            if (start == 1)
            {
                end = Math.Min(totalPages, start + 4);
            }
            else if (end == totalPages)
            {
                // Page 10 of 10 first gives 8 to 10, and this moves start back to 6, so it shows 6
                // to 10. When both ends are clamped, as with page 2 of 3, start == 1 applies and
                // the window stays 1 to 3.
                start = Math.Max(1, end - 4);
            }
        }

        // Yields the numbers lazily, so render reads start and end from the searchResult present
        // at enumeration time.
        for (int i = start; i <= end; i++)
        {
            yield return i;
        }
    }

    private void AddNewContact()
    {
        // forceLoad: false keeps this a client-side route change within the app, not a full page
        // reload.
        Navigation.NavigateTo("/contacts/new", forceLoad: false);
    }

    private void EditContact(int contactId)
    {
        Navigation.NavigateTo($"/contacts/edit/{contactId}", forceLoad: false);
    }

    private void DeleteContact(int contactId)
    {
        // Only routes to the delete page with the id; nothing is removed here, and the list
        // reloads when the user returns to this page.
        Navigation.NavigateTo($"/contacts/delete/{contactId}", forceLoad: false);
    }
}
