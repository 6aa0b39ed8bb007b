/*
 * Blazor email-recipient picker: selected recipients show as removable chips beside a text input,
 * and a dropdown below lists candidates grouped by source. The project's recipients are fetched
 * once per ProjectId and serve as the default list. Typing runs a contact search whose results are
 * merged with matching project recipients, and a valid address with no matches can be added with
 * Enter as a manual entry. Every selection change edits SelectedRecipients in place, then raises
 * SelectedRecipientsChanged with that same list. Focus, blur, mouse-press flags and Escape open
 * and close the dropdown, and keyboard indices refer to GetShownRecipients, the same grouped and
 * capped order the rows are drawn in.
 */
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.RegularExpressions;

namespace DesktopPlanroom.Components;

public class RecipientPicker : ComponentBase, IDisposable
{
    private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    /// <summary>
    /// Written as a bare attribute on every element, including elements inside raw markup strings,
    /// so that styles scoped to this attribute match them.
    /// </summary>
    private const string ScopeId = "b-kz28pva7zc";

    [Inject] private MessagingService MessagingService { get; set; } = null!;

    [Parameter] public int ProjectId { get; set; }
    /// <summary>
    /// Owned by the parent and changed in place here: adds and removes go straight into this list
    /// before SelectedRecipientsChanged is raised with the same instance.
    /// </summary>
    [Parameter] public List<MessagingService.EmailRecipient> SelectedRecipients { get; set; } = new();
    [Parameter] public EventCallback<List<MessagingService.EmailRecipient>> SelectedRecipientsChanged { get; set; }
    [Parameter] public string Placeholder { get; set; } = "Search contacts...";
    [Parameter] public bool ShowQuickSelect { get; set; } = true;

    private string searchText = "";
    private bool showDropdown = false;
    private bool isSearching = false;
    /// <summary>
    /// Recipients for loadedProjectId; the fallback list whenever the search text is cleared, and
    /// the source the quick-select buttons draw from.
    /// </summary>
    private List<MessagingService.EmailRecipient> projectRecipients = new();
    /// <summary>
    /// Current candidates; always replaced by assignment from searches, focus and selections, never
    /// edited item by item.
    /// </summary>
    private List<MessagingService.EmailRecipient> filteredRecipients = new();
    /// <summary>
    /// Index into GetShownRecipients, with -1 meaning none; reset when typing or a selection
    /// changes the list.
    /// </summary>
    private int highlightedIndex = -1;
    /// <summary>
    /// Set by a mouse press anywhere in the picker's root element, and cleared on mouseup and by
    /// the select handlers.
    /// </summary>
    private bool isMouseDownInDropdown = false;
    /// <summary>
    /// Records a blur that arrived during such a press, so that OnDropdownMouseUp closes the
    /// dropdown instead.
    /// </summary>
    private bool blurredWhileMouseDown = false;
    /// <summary>
    /// Belongs to the latest search; cancelling it makes an older search discard its results.
    /// </summary>
    private CancellationTokenSource? searchCts;
    /// <summary>
    /// Stays 0 until the first load, so a ProjectId of 0 or less never triggers loading.
    /// </summary>
    private int loadedProjectId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recipient-picker");
        // The press handlers sit on the root, so a press on the chips, the input or the dropdown
        // all counts as inside the picker for OnBlur.
        builder.AddAttribute(2, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OnDropdownMouseDown));
        builder.AddAttribute(3, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, OnDropdownMouseUp));
        builder.AddAttribute(4, ScopeId);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "selected-recipients");
        builder.AddAttribute(7, ScopeId);

        foreach (var recipient in SelectedRecipients)
        {
            builder.OpenElement(8, "span");
            // ContactId 0 marks a manually typed address (see AddManualEmail), which gets the
            // manual-email style.
            builder.AddAttribute(9, "class", "recipient-chip " + (recipient.ContactId == 0 ? "manual-email" : ""));
            builder.AddAttribute(10, ScopeId);

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "recipient-name");
            builder.AddAttribute(13, "title", recipient.Email);
            builder.AddAttribute(14, ScopeId);
            builder.AddContent(15, recipient.DisplayName);
            builder.CloseElement();

            builder.AddMarkupContent(16, "\n");

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "chip-remove");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRecipient(recipient)));
            // Keeps the remove click from reaching click handlers on ancestor elements.
            builder.AddEventStopPropagationAttribute(21, "onclick", true);
            builder.AddAttribute(22, ScopeId);
            builder.AddMarkupContent(23, $"<span class=\"oi oi-x\" {ScopeId}></span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "search-input-wrapper");
        builder.AddAttribute(26, ScopeId);

        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "text");
        builder.AddAttribute(29, "class", "recipient-search-input");
        // Once any chip exists the hint becomes "Add more...", and the Placeholder parameter is no
        // longer shown.
        builder.AddAttribute(30, "placeholder", SelectedRecipients.Any() ? "Add more..." : Placeholder);
        builder.AddAttribute(31, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocus));
        builder.AddAttribute(32, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
        builder.AddAttribute(33, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(34, "value", BindConverter.FormatValue(searchText));
        // Binder path: the browser's text becomes searchText, with null treated as empty, and then
        // the search runs. SetUpdatesAttributeName below tells the renderer that this event
        // changes "value", so its diff agrees with the browser.
        builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            searchText = value ?? "";
            return OnSearchInputChanged();
        }, searchText));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(36, ScopeId);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Branches are checked in this order: spinner, current candidates, Enter hint for a valid
        // typed address with no matches, no-match message, project list, then a prompt.
        if (showDropdown)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "recipient-picker-dropdown");
            builder.AddAttribute(39, ScopeId);

            if (isSearching)
            {
                builder.AddMarkupContent(40, $"<div class=\"dropdown-loading\" {ScopeId}><span class=\"spinner-border spinner-border-sm me-2\" {ScopeId}></span>\n Searching...\n</div>");
            }
            else if (filteredRecipients.Any())
            {
                // Quick-select appears only while the search is empty, so any typed text hides it.
                if (ShowQuickSelect && projectRecipients.Any() && string.IsNullOrEmpty(searchText))
                {
                    RenderQuickSelect(builder);
                }
                // Only this call passes showHighlight true, because keyboard indices are computed
                // from filteredRecipients.
                RenderResults(builder, filteredRecipients, true);
            }
            else if (!string.IsNullOrEmpty(searchText) && IsValidEmail(searchText))
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "dropdown-section manual-email-section");
                builder.AddAttribute(43, ScopeId);

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "manual-email-hint");
                builder.AddAttribute(46, ScopeId);
                builder.AddMarkupContent(47, $"<span class=\"oi oi-plus me-2\" {ScopeId}></span>\n Press ");
                builder.AddMarkupContent(48, $"<kbd {ScopeId}>Enter</kbd> to add \"");
                builder.OpenElement(49, "strong");
                builder.AddAttribute(50, ScopeId);
                builder.AddContent(51, searchText);
                builder.CloseElement();
                builder.AddMarkupContent(52, "\" as a recipient\n");
                builder.CloseElement();

                builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(searchText))
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "dropdown-empty");
                builder.AddAttribute(55, ScopeId);
                builder.AddMarkupContent(56, $"<span class=\"oi oi-magnifying-glass\" {ScopeId}></span>\n");

                builder.OpenElement(57, "p");
                builder.AddAttribute(58, ScopeId);
                builder.AddContent(59, "No contacts found matching \"");
                builder.AddContent(60, searchText);
                builder.AddContent(61, "\"");
                builder.CloseElement();

                builder.AddMarkupContent(62, "\n");
                builder.AddMarkupContent(63, $"<p class=\"hint-text\" {ScopeId}>Type a full email address to add manually</p>");
                builder.CloseElement();
            }
            else if (projectRecipients.Any())
            {
                // Reached with an empty search and empty filteredRecipients. Rows here are not
                // highlighted, and OnKeyDown, which reads filteredRecipients, cannot reach them,
                // so they respond to the mouse only.
                if (ShowQuickSelect)
                {
                    RenderQuickSelect(builder);
                }
                RenderResults(builder, projectRecipients, false);
            }
            else
            {
                builder.AddMarkupContent(64, $"<div class=\"dropdown-empty\" {ScopeId}><span class=\"oi oi-info\" {ScopeId}></span>\n<p {ScopeId}>Type to search contacts or enter an email</p></div>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each button adds a group from projectRecipients chosen by Source text; see the SelectAll
    /// methods.
    /// </summary>
    private void RenderQuickSelect(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dropdown-section");
        builder.AddAttribute(2, ScopeId);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "quick-select-buttons");
        builder.AddAttribute(5, ScopeId);
        RenderQuickSelectButton(builder, SelectAllBidders, "oi-people", "All Bidders");
        builder.AddMarkupContent(6, "\n");
        RenderQuickSelectButton(builder, SelectAllPlanHolders, "oi-document", "All Plan Holders");
        builder.AddMarkupContent(7, "\n");
        RenderQuickSelectButton(builder, SelectAllProjectContacts, "oi-briefcase", "All Project Contacts");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderQuickSelectButton(RenderTreeBuilder builder, Func<Task> onSelect, string icon, string label)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-outline-primary btn-sm");
        // Acting on mousedown and cancelling its default keeps focus in the input, so no blur
        // closes the dropdown before the selection runs.
        builder.AddAttribute(3, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, onSelect));
        builder.AddEventPreventDefaultAttribute(4, "onmousedown", true);
        builder.AddAttribute(5, ScopeId);
        builder.AddMarkupContent(6, $"<span class=\"oi {icon} me-1\" {ScopeId}></span> {label}\n");
        builder.CloseElement();
    }

    private void RenderResults(RenderTreeBuilder builder, List<MessagingService.EmailRecipient> recipients, bool showHighlight)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dropdown-results");
        builder.AddAttribute(2, ScopeId);

        // Groups follow GetSourceOrder rank, and equal ranks (such as two unknown sources, both
        // 99) keep first-appearance order because OrderBy is stable. Each group shows at most its
        // first 10 rows: 14 Bidders show 10.
        foreach (var group in recipients.GroupBy(r => r.Source).OrderBy(g => GetSourceOrder(g.Key)))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "result-group");
            builder.AddAttribute(5, ScopeId);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "group-header");
            builder.AddAttribute(8, ScopeId);
            builder.AddContent(9, group.Key);
            builder.CloseElement();

            foreach (var recipient in group.Take(10))
            {
                // Selection is matched by email, ignoring case, so a result whose address equals a
                // chip's shows as checked even if it is a different object.
                var isSelected = SelectedRecipients.Any(r => r.Email.Equals(recipient.Email, StringComparison.OrdinalIgnoreCase));
                var itemClass = "result-item " + (isSelected ? "selected" : "");
                if (showHighlight)
                {
                    // highlightedIndex is a position in the results as shown. OnKeyDown steps
                    // through that same list and Enter selects from it.
                    itemClass += " " + (highlightedIndex == GetFlatIndex(recipient) ? "highlighted" : "");
                }

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", itemClass);
                // Uses mousedown with its default cancelled, as the quick-select buttons do, so
                // the input keeps focus.
                builder.AddAttribute(12, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRecipient(recipient)));
                builder.AddEventPreventDefaultAttribute(13, "onmousedown", true);
                builder.AddAttribute(14, ScopeId);

                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "result-checkbox");
                builder.AddAttribute(17, ScopeId);
                if (isSelected)
                {
                    builder.AddMarkupContent(18, $"<span class=\"oi oi-check text-success\" {ScopeId}></span>");
                }
                builder.CloseElement();

                builder.AddMarkupContent(19, "\n");

                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "result-info");
                builder.AddAttribute(22, ScopeId);

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "result-name");
                builder.AddAttribute(25, ScopeId);
                builder.AddContent(26, recipient.DisplayName);
                builder.CloseElement();

                builder.AddMarkupContent(27, "\n");

                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "result-email");
                builder.AddAttribute(30, ScopeId);
                builder.AddContent(31, recipient.Email);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Loads once per positive ProjectId. The id is recorded even when loading failed, so there
        // is no retry; a later ProjectId change loads again.
        if (ProjectId > 0 && ProjectId != loadedProjectId)
        {
            await LoadProjectRecipients();
            loadedProjectId = ProjectId;
        }
    }

    /// <summary>
    /// On failure the error is only written to the console, and both lists keep their previous
    /// contents.
    /// </summary>
    private async Task LoadProjectRecipients()
    {
        try
        {
            projectRecipients = await MessagingService.GetProjectRecipientsAsync(ProjectId);
            // A separate list object, so later reassignments of filteredRecipients leave
            // projectRecipients as it is.
            filteredRecipients = projectRecipients.ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading project recipients: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears a stale blur flag so that an earlier interrupted press cannot close the dropdown on
    /// the next mouseup. With no text, the list goes back to the project recipients.
    /// </summary>
    private void OnFocus()
    {
        showDropdown = true;
        blurredWhileMouseDown = false;
        if (string.IsNullOrEmpty(searchText))
        {
            filteredRecipients = projectRecipients.ToList();
        }
    }

    private async Task OnBlur()
    {
        if (isMouseDownInDropdown)
        {
            // Closed on mouseup instead, as no later blur comes while the input is unfocused.
            blurredWhileMouseDown = true;
            return;
        }
        
        // Waits 150 ms; if a press inside the picker is registered during the wait, the dropdown
        // stays open. StateHasChanged re-renders after the wait.
        await Task.Delay(150);
        
        if (!isMouseDownInDropdown)
        {
            showDropdown = false;
            StateHasChanged();
        }
    }

    private void OnDropdownMouseDown()
    {
        isMouseDownInDropdown = true;
    }

    /// <summary>
    /// Closes only if a blur was recorded during the press.
    /// </summary>
    private void OnDropdownMouseUp()
    {
        isMouseDownInDropdown = false;
        if (blurredWhileMouseDown)
        {
            blurredWhileMouseDown = false;
            showDropdown = false;
        }
    }

    private async Task OnSearchInputChanged()
    {
        // The rows change with the text, so an old highlight index would point at the wrong row.
        highlightedIndex = -1;
        showDropdown = true;
        
        // Marks the previous search as stale. Its service call is not given the token and still
        // finishes, but the checks after the await discard its result.
        searchCts?.Cancel();
        
        // Whitespace-only text counts as empty: no search runs, and the project list comes back.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            isSearching = false;
            filteredRecipients = projectRecipients.ToList();
            return;
        }
        
        searchCts = new CancellationTokenSource();
        var token = searchCts.Token;
        
        isSearching = true;
        // Renders the spinner before the search is awaited.
        StateHasChanged();
        
        try
        {
            if (token.IsCancellationRequested) return;
            
            // Requests at most 30 results.
            var allMatches = await MessagingService.SearchAllContactsAsync(searchText, 30);
            
            if (token.IsCancellationRequested) return;
            
            var combined = projectRecipients
                .Where(r => r.DisplayName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                           r.Email.Contains(searchText, StringComparison.OrdinalIgnoreCase))
                .ToList();
                
            foreach (var result in allMatches)
            {
                if (!combined.Any(r => r.Email.Equals(result.Email, StringComparison.OrdinalIgnoreCase)))
                {
                    combined.Add(result);
                }
            }
            
            filteredRecipients = combined;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The previous query's results are no matches for this text.
            filteredRecipients = new();
            Console.WriteLine($"Search error: {ex.Message}");
        }
        finally
        {
            // A superseded run leaves isSearching to the newer one. For example, when typing "jo"
            // then "joh", the "jo" run finds its token cancelled, returns and skips this block,
            // while the "joh" run clears the spinner.
            if (!token.IsCancellationRequested)
            {
                isSearching = false;
                StateHasChanged();
            }
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Uses the same order and cap as the highlighted rows, so index n is the nth visible row.
        var shownRecipients = GetShownRecipients();

        if (e.Key == "ArrowDown")
        {
            // Starts from -1, so the first press lands on 0, and it stops at the last row. With no
            // rows, Count - 1 is -1 and nothing moves.
            if (highlightedIndex < shownRecipients.Count - 1)
                highlightedIndex++;
        }
        else if (e.Key == "ArrowUp")
        {
            // Stops at 0; the arrow cannot return to -1.
            if (highlightedIndex > 0)
                highlightedIndex--;
        }
        else if (e.Key == "Enter")
        {
            // A highlighted row wins. Only with no highlight does Enter add the typed text as a
            // manual address, even when matching rows are listed.
            if (highlightedIndex >= 0 && highlightedIndex < shownRecipients.Count)
            {
                await SelectRecipient(shownRecipients[highlightedIndex]);
            }
            else if (!string.IsNullOrWhiteSpace(searchText) && IsValidEmail(searchText))
            {
                await AddManualEmail(searchText);
            }
        }
        else if (e.Key == "Escape")
        {
            // Only hides the list. The input keeps focus, and the next keystroke that changes the
            // text opens the list again.
            showDropdown = false;
        }
        else if (e.Key == "Backspace" && string.IsNullOrEmpty(searchText) && SelectedRecipients.Any())
        {
            // Backspace in an empty input removes the last chip.
            await RemoveRecipient(SelectedRecipients.Last());
        }
    }

    private bool IsValidEmail(string email)
    {
        return !string.IsNullOrWhiteSpace(email) && EmailRegex.IsMatch(email.Trim());
    }

    private async Task AddManualEmail(string email)
    {
        email = email.Trim();
        
        // If the address is already selected (ignoring case), only the text is cleared and no
        // change is raised.
        if (SelectedRecipients.Any(r => r.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
        {
            searchText = "";
            return;
        }
        
        // ContactId 0 drives the manual-email chip style, and the "Manual Entry" source ranks 4 in
        // GetSourceOrder.
        var manualRecipient = new MessagingService.EmailRecipient
        {
            ContactId = 0,
            Email = email,
            CompanyName = "",
            PersonName = "",
            DisplayName = email,
            Source = "Manual Entry"
        };
        
        SelectedRecipients.Add(manualRecipient);
        searchText = "";
        filteredRecipients = projectRecipients.ToList();
        await SelectedRecipientsChanged.InvokeAsync(SelectedRecipients);
    }

    private async Task SelectRecipient(MessagingService.EmailRecipient recipient)
    {
        // Cleared at once so a following blur is not held back waiting for mouseup. This also runs
        // on Enter, where no press happened.
        isMouseDownInDropdown = false;
        
        // A duplicate email is skipped, but the text is still cleared and the change is still
        // raised.
        if (!SelectedRecipients.Any(r => r.Email.Equals(recipient.Email, StringComparison.OrdinalIgnoreCase)))
        {
            SelectedRecipients.Add(recipient);
        }
        searchText = "";
        filteredRecipients = projectRecipients.ToList();
        highlightedIndex = -1;
        await SelectedRecipientsChanged.InvokeAsync(SelectedRecipients);
    }

    private async Task RemoveRecipient(MessagingService.EmailRecipient recipient)
    {
        // Removes the first item equal to the given object; chips pass the exact instance they
        // render.
        SelectedRecipients.Remove(recipient);
        await SelectedRecipientsChanged.InvokeAsync(SelectedRecipients);
    }

    private async Task SelectAllBidders()
    {
        isMouseDownInDropdown = false;
        
        // "All Bidders" takes sources containing "Bidder" or "Plan Holder", so it covers
        // everything the plan-holder button adds.
        var bidders = projectRecipients.Where(r => r.Source.Contains("Bidder") || r.Source.Contains("Plan Holder")).ToList();
        foreach (var bidder in bidders)
        {
            if (!SelectedRecipients.Any(r => r.Email.Equals(bidder.Email, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedRecipients.Add(bidder);
            }
        }
        // Raised even when nothing new was added.
        await SelectedRecipientsChanged.InvokeAsync(SelectedRecipients);
    }

    private async Task SelectAllPlanHolders()
    {
        isMouseDownInDropdown = false;
        
        // Matches any source containing "Plan Holder", duplicates by email ignoring case excluded.
        var holders = projectRecipients.Where(r => r.Source.Contains("Plan Holder")).ToList();
        foreach (var holder in holders)
        {
            if (!SelectedRecipients.Any(r => r.Email.Equals(holder.Email, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedRecipients.Add(holder);
            }
        }
        await SelectedRecipientsChanged.InvokeAsync(SelectedRecipients);
    }

    private async Task SelectAllProjectContacts()
    {
        isMouseDownInDropdown = false;
        
        // Matches any source containing "Project Contact"; emails already selected are skipped.
        var contacts = projectRecipients.Where(r => r.Source.Contains("Project Contact")).ToList();
        foreach (var contact in contacts)
        {
            if (!SelectedRecipients.Any(r => r.Email.Equals(contact.Email, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedRecipients.Add(contact);
            }
        }
        await SelectedRecipientsChanged.InvokeAsync(SelectedRecipients);
    }

    /// <summary>
    /// Public entry points for a parent that holds a reference. Before the project recipients load,
    /// the list is empty and these calls add nothing.
    /// </summary>
    public async Task AddProjectContactsAsync()
    {
        await SelectAllProjectContacts();
    }

    public async Task AddBiddersAsync()
    {
        await SelectAllBidders();
    }

    public async Task AddPlanHoldersAsync()
    {
        await SelectAllPlanHolders();
    }

    /// <summary>
    /// Checks run in order, so a source containing both "Plan Holder" and "Bidder" ranks 1. Only
    /// the exact "Manual Entry" ranks 4, and anything else ranks 99 and is shown last.
    /// </summary>
    private int GetSourceOrder(string source)
    {
        if (source.Contains("Plan Holder")) return 1;
        if (source.Contains("Bidder")) return 2;
        if (source.Contains("Project Contact")) return 3;
        if (source == "Manual Entry") return 4;
        return 99;
    }

    /// <summary>
    /// Rebuilds the shown list and returns the row's position, or -1 if the row is not among the
    /// shown rows.
    /// </summary>
    private int GetFlatIndex(MessagingService.EmailRecipient recipient)
    {
        return GetShownRecipients().IndexOf(recipient);
    }

    /// <summary>The results in the order RenderResults shows them: by source, at most 10 each.</summary>
    private List<MessagingService.EmailRecipient> GetShownRecipients() =>
        filteredRecipients.GroupBy(r => r.Source).OrderBy(g => GetSourceOrder(g.Key)).SelectMany(g => g.Take(10)).ToList();

    /// <summary>
    /// Cancelling makes a pending search return after its await without applying results; the
    /// service call itself is not stopped.
    /// </summary>
    public void Dispose()
    {
        searchCts?.Cancel();
        searchCts?.Dispose();
    }
}
