/*
 * Renders one project's bidders tab in two views: plan holders, with an add form and a bidder
 * table, and bid results, which groups bidders that have amounts by bid package, ranks them and
 * totals their alternates. Lookup lists and bidders are loaded through ProjectService once per
 * project id, and every add, edit, delete or smart-paste accept is followed by a reload of the
 * whole bidder list. The edit, delete and smart-paste modals are driven only by nullable fields:
 * BuildRenderTree draws a modal while its field is set, and clearing the field closes it. Smart
 * paste sends clipboard text or an image to AiService and, on accept, matches each extracted row
 * against contacts, bidder types and bid packages.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;

namespace DesktopPlanroom.Components;

/// <summary>
/// Bidders tab component for project overview.
/// </summary>
public class ProjectBiddersTab : ComponentBase
{
    /// <summary>
    /// Written as a valueless attribute on every element and embedded in every raw markup string,
    /// including inside RenderCheckbox, so all output of this component carries the same marker
    /// attribute. Any new element or markup fragment needs it too, or styles keyed to that
    /// attribute will not reach it.
    /// </summary>
    private const string CssScope = "b-gl98n6c7o3";

    /// <summary>
    /// Injected properties are set by the framework after construction and before the first
    /// parameter set, so they are non-null by the time OnParametersSetAsync runs; the default!
    /// initializers only quiet nullable warnings.
    /// </summary>
    [Inject]
    private ProjectService ProjectService { get; set; } = default!;

    /// <summary>
    /// Used only by AcceptSmartPasteAsync, to look up contacts by the company name a smart-paste
    /// row carries.
    /// </summary>
    [Inject]
    private ContactService ContactService { get; set; } = default!;

    /// <summary>
    /// Queried once per loaded project to decide whether the Smart Paste button is drawn at all.
    /// </summary>
    [Inject]
    private AppSettingsService AppSettingsService { get; set; } = default!;

    /// <summary>
    /// Called only from SmartPasteAsync, which hands it the clipboard text and image bytes and gets
    /// back the preview rows.
    /// </summary>
    [Inject]
    private AiService AiService { get; set; } = default!;

    /// <summary>
    /// Read only from SmartPasteAsync; its IsEmpty result stops the paste before any AI call is
    /// made.
    /// </summary>
    [Inject]
    private ClipboardService ClipboardService { get; set; } = default!;

    /// <summary>
    /// Used only to leave this tab for the bid-results import page of the same project.
    /// </summary>
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// Values of zero or below count as no project: OnParametersSetAsync loads nothing and the
    /// lists stay empty.
    /// </summary>
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// Bidder list for the project exactly as last returned by the service. The results view and
    /// both filter helpers derive from it on every render, so it is replaced wholesale by
    /// RefreshBiddersAsync rather than edited in place.
    /// </summary>
    private List<ProjectBidder> bidders = new();
    /// <summary>
    /// Loaded once per project. Its first entry is the default type for the add form and the
    /// fallback type for smart-paste rows whose type text does not match.
    /// </summary>
    private List<BidderType> bidderTypes = new();
    /// <summary>
    /// Supplies the options of both package selects and the lookup list for smart-paste package
    /// names and numbers.
    /// </summary>
    private List<ProjectBidPackage> bidPackages = new();
    /// <summary>
    /// Backing object of the add form; the form's bindings write into it directly, and
    /// AddBidderAsync swaps in a fresh instance after a successful create.
    /// </summary>
    private ProjectBidder newBidder = new();
    /// <summary>
    /// Detached copy made by EditBidder. While it is non-null the edit modal is open, and the
    /// modal's bindings change only this copy until SaveEditAsync sends it.
    /// </summary>
    private ProjectBidder? editingBidder;
    /// <summary>
    /// The list item itself rather than a copy, since the delete modal only reads it. While it is
    /// non-null the delete modal is open.
    /// </summary>
    private ProjectBidder? deletingBidder;
    /// <summary>
    /// Set while AddBidderAsync or AcceptSmartPasteAsync runs. Both the Add Bidder and Accept
    /// buttons read this one flag, so either operation disables both.
    /// </summary>
    private bool isAdding;
    /// <summary>
    /// Disables the modal's Delete button and shows its spinner while the delete request and reload
    /// are in flight.
    /// </summary>
    private bool isDeleting;
    /// <summary>
    /// Project id whose data is currently loaded; zero until the first load completes, which makes
    /// the first real ProjectId always trigger a load.
    /// </summary>
    private int loadedProjectId;
    /// <summary>
    /// Cached per project load, so a change to AI settings only shows up once a different project
    /// id is loaded.
    /// </summary>
    private bool isAiConfigured;
    /// <summary>
    /// Disables the Smart Paste button and swaps its icon for a spinner while the clipboard read
    /// and AI call run.
    /// </summary>
    private bool isSmartPasting;
    /// <summary>
    /// Rows waiting in the preview modal; null or empty hides the modal. AcceptSmartPasteAsync
    /// removes the rows it creates and writes warnings onto the rest.
    /// </summary>
    private List<BidderSmartPasteResult>? smartPasteResults;
    /// <summary>
    /// Message for the dismissible warning alert at the top of the panel; null or empty hides the
    /// alert.
    /// </summary>
    private string? smartPasteError;
    /// <summary>
    /// Holds "planholders" or "results". BuildRenderTree tests only for "planholders", so any other
    /// value shows the results view.
    /// </summary>
    private string currentView = "planholders";

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Runs on every parameter set, including each parent re-render, so loadedProjectId keeps
        // loading to the first call with a real project id and to a later change of ProjectId.
        if (ProjectId > 0 && ProjectId != loadedProjectId)
        {
            // Check if AI is configured
            isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();

            // Loads before loadedProjectId is set, so the view choice below sees the bidder list
            // that was just fetched.
            await LoadDataAsync();
            // Recorded only after both awaits finish, so if a service call throws, the id stays
            // unrecorded and the next parameter set tries the load again.
            loadedProjectId = ProjectId;

            // Auto-select results view if there are bidders with amounts
            if (bidders.Any(b => b.BidAmount.HasValue))
            {
                // Applies only on a project's first load; later reloads after edits keep whatever
                // view the user picked, even if bidders gain or lose amounts.
                currentView = "results";
            }
        }
    }

    private void SetView(string view)
    {
        currentView = view;
    }

    /// <summary>
    /// Bound to the plan-holders toggle button; the event callback re-renders the component
    /// afterward, so no StateHasChanged call is needed.
    /// </summary>
    private void SetViewPlanholders()
    {
        currentView = "planholders";
    }

    /// <summary>
    /// Bound to the bid-results toggle button; as with the other toggle, the callback's automatic
    /// re-render switches the view.
    /// </summary>
    private void SetViewResults()
    {
        currentView = "results";
    }

    /// <summary>
    /// Refilters the list on each call; RenderBidResults calls it once to test for emptiness and
    /// again to build the package groups.
    /// </summary>
    private List<ProjectBidder> GetBiddersWithAmounts()
    {
        return bidders.Where(b => b.BidAmount.HasValue).ToList();
    }

    /// <summary>
    /// Exact complement of GetBiddersWithAmounts over the same list, so every bidder lands in one
    /// of the two, never both.
    /// </summary>
    private List<ProjectBidder> GetBiddersWithoutAmounts()
    {
        return bidders.Where(b => !b.BidAmount.HasValue).ToList();
    }

    private void ImportBidResults()
    {
        // Route is built from the current ProjectId; for example ProjectId 42 navigates to
        // /projects/42/import-bid-results.
        NavigationManager.NavigateTo($"/projects/{ProjectId}/import-bid-results");
    }

    private async Task LoadDataAsync()
    {
        // Types and packages are fetched before bidders so the selects and the default type are
        // ready when the list arrives.
        bidderTypes = await ProjectService.GetBidderTypesAsync();
        bidPackages = await ProjectService.GetProjectBidPackagesAsync(ProjectId);

        if (bidderTypes.Count > 0)
        {
            // Presets the add form to the first bidder type; with no types loaded the form's type
            // is left as it was.
            newBidder.BidderTypeId = bidderTypes[0].Id;
        }

        await RefreshBiddersAsync();
    }

    /// <summary>
    /// The only place bidders is assigned. Callers await it after every write so the tables show
    /// what the service holds, including display names such as CompanyName, which the add form
    /// never sets.
    /// </summary>
    private async Task RefreshBiddersAsync()
    {
        bidders = await ProjectService.GetProjectBiddersAsync(ProjectId);
    }

    private async Task AddBidderAsync()
    {
        // Mirrors the Add button's disabled rule: a bidder needs a contact, and 0 means the picker
        // has no selection.
        if (newBidder.ContactId == 0)
        {
            return;
        }

        isAdding = true;
        // Renders the spinner and disabled button before the first await, so the button cannot be
        // clicked again while the create runs.
        StateHasChanged();

        try
        {
            // The project id is stamped at create time, so the form object does not need it while
            // the user fills it in.
            newBidder.ProjectId = ProjectId;
            await ProjectService.CreateProjectBidderAsync(newBidder);
            // If the create or the refresh throws, the method leaves before the reset below, so
            // the form keeps what the user entered and only isAdding is restored.
            await RefreshBiddersAsync();

            // Reset form
            newBidder = new ProjectBidder
            {
                BidderTypeId = bidderTypes.Count > 0 ? bidderTypes[0].Id : 0
            };
        }
        finally
        {
            // No StateHasChanged here; the button's event callback re-renders after the returned
            // task completes, which redraws the restored button.
            isAdding = false;
        }
    }

    /// <summary>
    /// Only ids and editable fields are copied; display properties such as CompanyName are not. The
    /// modal does not show them, and the list is reloaded from the service after a save.
    /// </summary>
    private void EditBidder(ProjectBidder item)
    {
        // Create a copy for editing
        editingBidder = new ProjectBidder
        {
            Id = item.Id,
            ProjectId = item.ProjectId,
            ContactId = item.ContactId,
            BidPackageId = item.BidPackageId,
            BidderTypeId = item.BidderTypeId,
            BidAmount = item.BidAmount,
            BidderNote = item.BidderNote,
            IsPlanHolder = item.IsPlanHolder,
            IsConfirmed = item.IsConfirmed,
            IsMBEWMBE = item.IsMBEWMBE,
            IsAwarded = item.IsAwarded,
            IsResponsive = item.IsResponsive,
            IsDropped = item.IsDropped,
            RequireSubBond = item.RequireSubBond,
            AlternateBidsJson = item.AlternateBidsJson,
            BidSubmittedDate = item.BidSubmittedDate
        };
    }

    /// <summary>
    /// Sends the copy, reloads, then closes. With no try block, a failing update leaves
    /// editingBidder set, so the modal stays open with the user's edits still in it.
    /// </summary>
    private async Task SaveEditAsync()
    {
        if (editingBidder == null)
        {
            return;
        }

        await ProjectService.UpdateProjectBidderAsync(editingBidder);
        await RefreshBiddersAsync();
        editingBidder = null;
    }

    private void CancelEdit()
    {
        // Dropping the copy is enough to cancel, because the list item was never changed.
        editingBidder = null;
    }

    private void DeleteBidder(ProjectBidder item)
    {
        // Only records which row to confirm; nothing is deleted until ConfirmDeleteAsync runs.
        deletingBidder = item;
    }

    private void CancelDelete()
    {
        deletingBidder = null;
    }

    private async Task ConfirmDeleteAsync()
    {
        // Guards the case where the modal was already closed before the confirm handler ran.
        if (deletingBidder == null)
        {
            return;
        }

        // Forced render shows the spinner and disables Delete before the request starts.
        isDeleting = true;
        StateHasChanged();

        try
        {
            // Deletes by Id, then reloads. deletingBidder is cleared only after both succeed, so
            // on failure the modal stays open while the finally re-enables its button.
            await ProjectService.DeleteProjectBidderAsync(deletingBidder.Id);
            await RefreshBiddersAsync();
            deletingBidder = null;
        }
        finally
        {
            isDeleting = false;
        }
    }

    private async Task SmartPasteAsync()
    {
        // Any earlier error is cleared and a render forced, so the spinner appears during the
        // clipboard read and a stale alert does not linger.
        isSmartPasting = true;
        smartPasteError = null;
        StateHasChanged();

        try
        {
            var content = await ClipboardService.GetContentAsync();

            // IsEmpty means neither text nor image is available. The return still runs the finally
            // block, which resets the flag and renders the message.
            if (content.IsEmpty)
            {
                smartPasteError = "Clipboard is empty. Please copy some text or an image first.";
                return;
            }

            // Text and image go to the AI call together. The result replaces any earlier preview
            // list wholesale.
            smartPasteResults = await AiService.ExtractBiddersAsync(content.Text, content.ImageBytes);

            // A null or empty list never opens the modal, because BuildRenderTree needs at least
            // one row, so this message is the only feedback the user gets.
            if (smartPasteResults == null || !smartPasteResults.Any())
            {
                smartPasteError = "No bidders were extracted from the clipboard content.";
            }
        }
        catch (Exception ex)
        {
            // Failures in either the clipboard read or the AI call end up in the alert instead of
            // propagating out of the click handler.
            smartPasteError = $"Failed to extract bidders: {ex.Message}";
        }
        finally
        {
            isSmartPasting = false;
            // Re-renders at the end so the button and alert reflect the outcome, including after
            // the early return.
            StateHasChanged();
        }
    }

    private void CancelSmartPaste()
    {
        // Clearing both hides the preview modal and the alert. Rows already created by an earlier
        // accept stay created.
        smartPasteResults = null;
        smartPasteError = null;
    }

    /// <summary>
    /// Creates one bidder per preview row. Rows whose company cannot be matched to a contact are
    /// skipped and stay in the preview with their warnings. Created rows leave the preview, so if a
    /// create throws partway, accepting again does not create them twice.
    /// </summary>
    private async Task AcceptSmartPasteAsync()
    {
        // Nothing to accept once the preview is gone or empty.
        if (smartPasteResults == null || !smartPasteResults.Any())
        {
            return;
        }

        isAdding = true;
        StateHasChanged();

        try
        {
            // Iterates over a snapshot because rows are removed from smartPasteResults inside the
            // loop, which would otherwise break the running enumeration.
            foreach (var result in smartPasteResults.ToList())
            {
                // Try to find the contact by company name
                Contact? contact = null;
                if (!string.IsNullOrEmpty(result.CompanyName))
                {
                    // Searches on the CompanyName field. An exact name match, ignoring case, is
                    // preferred, and failing that the first hit is used: text "abc" picks a
                    // contact named "ABC" over other hits, and with no exact name a returned "ABC
                    // Ltd" is taken.
                    var contacts = await ContactService.SearchContactsAsync(result.CompanyName, "CompanyName", true);
                    contact = contacts.Contacts.FirstOrDefault(c =>
                        c.CompanyName.Equals(result.CompanyName, StringComparison.OrdinalIgnoreCase)) ??
                        contacts.Contacts.FirstOrDefault();

                    // Only a search with no results at all sets this warning; a loose first-hit
                    // match is accepted without one.
                    if (contact == null)
                    {
                        result.ValidationWarning = $"Company '{result.CompanyName}' not found";
                    }
                }

                // Try to find bidder type by name
                BidderType? bidderType = null;
                if (!string.IsNullOrEmpty(result.BidderType))
                {
                    // Matched by exact name, ignoring case. Each later check sets its warning only
                    // when none is set yet, so a row shows just its first problem in the order
                    // company, type, package.
                    bidderType = bidderTypes.FirstOrDefault(bt =>
                        bt.Name.Equals(result.BidderType, StringComparison.OrdinalIgnoreCase));

                    if (bidderType == null && string.IsNullOrEmpty(result.ValidationWarning))
                    {
                        result.ValidationWarning = $"Bidder type '{result.BidderType}' not found";
                    }
                }

                // Try to find bid package by name or number
                ProjectBidPackage? bidPackage = null;
                if (!string.IsNullOrEmpty(result.BidPackage))
                {
                    // A package matches on its Name or, when it has one, its PackageNumber, both
                    // ignoring case; the first match in load order wins.
                    bidPackage = bidPackages.FirstOrDefault(bp =>
                        bp.Name.Equals(result.BidPackage, StringComparison.OrdinalIgnoreCase) ||
                        (bp.PackageNumber != null && bp.PackageNumber.Equals(result.BidPackage, StringComparison.OrdinalIgnoreCase)));

                    if (bidPackage == null && string.IsNullOrEmpty(result.ValidationWarning))
                    {
                        result.ValidationWarning = $"Bid package '{result.BidPackage}' not found";
                    }
                }

                // Create the bidder
                var bidder = new ProjectBidder
                {
                    ProjectId = ProjectId,
                    ContactId = contact?.ContactId ?? 0,
                    BidderTypeId = bidderType?.Id ?? (bidderTypes.Any() ? bidderTypes[0].Id : 0),
                    BidPackageId = bidPackage?.Id,
                    BidAmount = result.BidAmount,
                    BidderNote = result.BidderNote,
                    IsPlanHolder = result.IsPlanHolder,
                    IsConfirmed = result.IsConfirmed,
                    IsMBEWMBE = result.IsMBEWMBE,
                    IsAwarded = result.IsAwarded,
                    IsResponsive = result.IsResponsive,
                    IsDropped = result.IsDropped,
                    RequireSubBond = result.RequireSubBond
                };

                // ContactId 0 means no contact matched, so the row is not created and stays shown.
                if (bidder.ContactId > 0)
                {
                    // An unmatched type falls back to the first loaded type, or 0 with none
                    // loaded, and an unmatched package leaves BidPackageId null, so such rows are
                    // still created under the default type or as general bidders.
                    await ProjectService.CreateProjectBidderAsync(bidder);
                    // A row with an empty CompanyName never gets a contact, so it is skipped and
                    // stays in the preview without a company warning.
                    smartPasteResults.Remove(result);
                }
            }

            // Reached only when every create succeeded; skipped rows do not stop the reload.
            await RefreshBiddersAsync();
            // Clearing the results closes the preview modal once every row is created. The next
            // render skips it because the list is null.
            if (smartPasteResults.Count == 0) smartPasteResults = null;
            // Clears any error left from the paste step; rows remaining in the preview carry their
            // own warnings instead.
            smartPasteError = null;
        }
        finally
        {
            // Re-enables the Accept and Add Bidder buttons whether the loop finished or threw.
            isAdding = false;
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each call site has its own fixed sequence number, increasing through the class from one
        // Render method to the next. New call sites should take unused numbers so the renderer's
        // diff keeps matching elements across renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-content-panel");
        builder.AddAttribute(2, CssScope);

        // The alert sits inside the panel above the view toggle, and only appears while there is a
        // message.
        if (!string.IsNullOrEmpty(smartPasteError))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert alert-warning alert-dismissible fade show");
            builder.AddAttribute(5, "role", "alert");
            builder.AddAttribute(6, CssScope);
            builder.AddMarkupContent(7, $"<span class=\"oi oi-warning me-2\" {CssScope}></span> ");
            builder.AddContent(8, smartPasteError);
            builder.AddMarkupContent(9, " ");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn-close");
            // The close button clears only the message; because the callback targets this
            // component, the assignment is followed by a re-render that removes the alert.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => smartPasteError = null));
            builder.AddAttribute(14, CssScope);
            builder.CloseElement();
            builder.CloseElement();
        }

        RenderViewToggle(builder);

        // Any value other than "planholders" falls through to the results view.
        if (currentView == "planholders")
        {
            RenderAddForm(builder);
            RenderBidderList(builder);
        }
        else
        {
            RenderBidResults(builder);
        }

        // Closes the panel before the modals, so each modal and its backdrop render as siblings of
        // the panel rather than inside it.
        builder.CloseElement();

        // The modal checks are independent, so more than one modal can be drawn at once if several
        // fields are set; each adds its own backdrop.
        if (editingBidder != null)
        {
            RenderEditModal(builder, editingBidder);
        }

        if (deletingBidder != null)
        {
            RenderDeleteModal(builder, deletingBidder);
        }

        // An empty but non-null list is treated like null here, so the modal hides without the
        // field being cleared.
        if (smartPasteResults != null && smartPasteResults.Any())
        {
            RenderSmartPasteModal(builder, smartPasteResults);
        }
    }

    private void RenderViewToggle(RenderTreeBuilder builder)
    {
        // Two toggle buttons share a button group; the one matching currentView gets the solid
        // style and the other the outline style. The import button beside the group navigates
        // away.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "view-toggle-section d-flex justify-content-between align-items-center mb-3");
        builder.AddAttribute(17, CssScope);

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "btn-group");
        builder.AddAttribute(20, "role", "group");
        builder.AddAttribute(21, CssScope);

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "btn " + (currentView == "planholders" ? "btn-primary" : "btn-outline-primary"));
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetViewPlanholders));
        builder.AddAttribute(26, CssScope);
        builder.AddMarkupContent(27, $"<span class=\"oi oi-people\" {CssScope}></span> Plan Holders ");
        builder.CloseElement();

        builder.AddMarkupContent(28, " ");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "btn " + (currentView == "results" ? "btn-primary" : "btn-outline-primary"));
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetViewResults));
        builder.AddAttribute(33, CssScope);
        builder.AddMarkupContent(34, $"<span class=\"oi oi-spreadsheet\" {CssScope}></span> Bid Results ");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(35, " ");

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-outline-success");
        // Same action as the empty-state button in the results view; it leaves this tab for the
        // import page.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportBidResults));
        builder.AddAttribute(39, "title", "Import bid results using AI");
        builder.AddAttribute(40, CssScope);
        builder.AddMarkupContent(41, $"<span class=\"oi oi-bolt\" {CssScope}></span> Import Results (AI) ");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderAddForm(RenderTreeBuilder builder)
    {
        // Every input writes straight into newBidder through binders; the form is submitted only
        // by the Add Bidder button, not by a form element.
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "add-form-section");
        builder.AddAttribute(44, CssScope);
        builder.AddMarkupContent(45, $"<h4 {CssScope}><span class=\"oi oi-plus\" {CssScope}></span> Add Bidder</h4> ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "row");
        builder.AddAttribute(48, CssScope);

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "col-md-5");
        builder.AddAttribute(51, CssScope);
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "mb-3");
        builder.AddAttribute(54, CssScope);
        builder.AddMarkupContent(55, $"<label class=\"form-label\" {CssScope}>Contact/Company</label> ");
        // Two-way binding written out by hand: the picker receives the current id and reports
        // changes through the callback, which also re-renders this component so the Add button's
        // disabled state follows the selection.
        builder.OpenComponent<ContactPicker>(56);
        builder.AddComponentParameter(57, "SelectedContactId", newBidder.ContactId);
        builder.AddComponentParameter(58, "SelectedContactIdChanged", EventCallback.Factory.Create<int>(this, (int value) => newBidder.ContactId = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(59, " ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "col-md-3");
        builder.AddAttribute(62, CssScope);
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "mb-3");
        builder.AddAttribute(65, CssScope);
        builder.AddMarkupContent(66, $"<label class=\"form-label\" {CssScope}>Bidder Type</label> ");
        builder.OpenElement(67, "select");
        builder.AddAttribute(68, "class", "form-control");
        // BindConverter turns the nullable id into the option's value string, and the binder
        // parses the chosen option back into an int?. SetUpdatesAttributeName tells the renderer
        // this change event updates the value property.
        builder.AddAttribute(69, "value", BindConverter.FormatValue(newBidder.BidderTypeId));
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => newBidder.BidderTypeId = value, newBidder.BidderTypeId));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(71, CssScope);
        foreach (var type in bidderTypes)
        {
            builder.OpenElement(72, "option");
            builder.AddAttribute(73, "value", type.Id);
            builder.AddAttribute(74, CssScope);
            builder.AddContent(75, type.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(76, " ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "col-md-2");
        builder.AddAttribute(79, CssScope);
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "mb-3");
        builder.AddAttribute(82, CssScope);
        builder.AddMarkupContent(83, $"<label class=\"form-label\" {CssScope}>Bid Package</label> ");
        builder.OpenElement(84, "select");
        builder.AddAttribute(85, "class", "form-control");
        builder.AddAttribute(86, "value", BindConverter.FormatValue(newBidder.BidPackageId));
        builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => newBidder.BidPackageId = value, newBidder.BidPackageId));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(88, CssScope);
        builder.OpenElement(89, "option");
        // This option has a value attribute with no value; the nullable binder reads its empty
        // string as null, which is how a bidder is put in no package and later shown as General.
        builder.AddAttribute(90, "value");
        builder.AddAttribute(91, CssScope);
        builder.AddContent(92, "All/General");
        builder.CloseElement();
        foreach (var package in bidPackages)
        {
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value", package.Id);
            builder.AddAttribute(95, CssScope);
            // PackageNumber may be null, in which case nothing is written for it and the option
            // reads " - " followed by the name.
            builder.AddContent(96, package.PackageNumber);
            builder.AddContent(97, " - ");
            builder.AddContent(98, package.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(99, " ");

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "col-md-2");
        builder.AddAttribute(102, CssScope);
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "mb-3");
        builder.AddAttribute(105, CssScope);
        builder.AddMarkupContent(106, $"<label class=\"form-label\" {CssScope}>Bid Amount</label> ");
        builder.OpenElement(107, "input");
        builder.AddAttribute(108, "type", "number");
        builder.AddAttribute(109, "class", "form-control");
        builder.AddAttribute(110, "placeholder", "0.00");
        // Invariant culture on both formatting and parsing keeps a dot as the decimal separator,
        // matching what a number input sends whatever the UI culture. An empty input binds to
        // null, meaning no bid amount.
        builder.AddAttribute(111, "value", BindConverter.FormatValue(newBidder.BidAmount, CultureInfo.InvariantCulture));
        builder.AddAttribute(112, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => newBidder.BidAmount = value, newBidder.BidAmount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(113, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(114, " ");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "row");
        builder.AddAttribute(117, CssScope);
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "col-md-8");
        builder.AddAttribute(120, CssScope);
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "mb-3");
        builder.AddAttribute(123, CssScope);
        builder.AddMarkupContent(124, $"<label class=\"form-label\" {CssScope}>Note</label> ");
        builder.OpenElement(125, "input");
        builder.AddAttribute(126, "type", "text");
        builder.AddAttribute(127, "class", "form-control");
        builder.AddAttribute(128, "placeholder", "Bidder notes");
        builder.AddAttribute(129, "value", BindConverter.FormatValue(newBidder.BidderNote));
        builder.AddAttribute(130, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newBidder.BidderNote = value, newBidder.BidderNote));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(131, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(132, " ");

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "row");
        builder.AddAttribute(135, CssScope);
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "col-12");
        builder.AddAttribute(138, CssScope);
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "mb-3");
        builder.AddAttribute(141, CssScope);
        // RenderCheckbox opens a region at the given sequence, so the numbers skipped between
        // calls are only reserved; inside the region numbering restarts at 0. The add form has no
        // Responsive or Dropped boxes, so new bidders keep the model's defaults for those.
        RenderCheckbox(builder, 142, "newIsPlanHolder", "Plan Holder", newBidder.IsPlanHolder,
            EventCallback.Factory.CreateBinder(this, (bool value) => newBidder.IsPlanHolder = value, newBidder.IsPlanHolder));
        builder.AddMarkupContent(154, " ");
        RenderCheckbox(builder, 155, "newIsConfirmed", "Confirmed", newBidder.IsConfirmed,
            EventCallback.Factory.CreateBinder(this, (bool value) => newBidder.IsConfirmed = value, newBidder.IsConfirmed));
        builder.AddMarkupContent(167, " ");
        RenderCheckbox(builder, 168, "newIsMBE", "MBE/WMBE", newBidder.IsMBEWMBE,
            EventCallback.Factory.CreateBinder(this, (bool value) => newBidder.IsMBEWMBE = value, newBidder.IsMBEWMBE));
        builder.AddMarkupContent(180, " ");
        RenderCheckbox(builder, 181, "newIsAwarded", "Awarded", newBidder.IsAwarded,
            EventCallback.Factory.CreateBinder(this, (bool value) => newBidder.IsAwarded = value, newBidder.IsAwarded));
        builder.AddMarkupContent(193, " ");
        RenderCheckbox(builder, 194, "newRequireSubBond", "Require Sub Bond", newBidder.RequireSubBond,
            EventCallback.Factory.CreateBinder(this, (bool value) => newBidder.RequireSubBond = value, newBidder.RequireSubBond));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(206, " ");

        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "row");
        builder.AddAttribute(209, CssScope);
        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "col-12");
        builder.AddAttribute(212, CssScope);

        builder.OpenElement(213, "button");
        builder.AddAttribute(214, "type", "button");
        builder.AddAttribute(215, "class", "btn btn-success");
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddBidderAsync));
        // Disabled while any add runs, including a smart-paste accept, and until a contact is
        // picked.
        builder.AddAttribute(217, "disabled", isAdding || newBidder.ContactId == 0);
        builder.AddAttribute(218, CssScope);
        if (isAdding)
        {
            builder.AddMarkupContent(219, $"<span class=\"spinner-border spinner-border-sm\" {CssScope}></span>");
        }
        else
        {
            builder.AddMarkupContent(220, $"<span class=\"oi oi-plus\" {CssScope}></span>");
        }
        builder.AddMarkupContent(221, " Add Bidder ");
        builder.CloseElement();

        // Drawn only when AI was reported configured at project load.
        if (isAiConfigured)
        {
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "type", "button");
            builder.AddAttribute(224, "class", "btn btn-outline-primary ms-2");
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SmartPasteAsync));
            builder.AddAttribute(226, "disabled", isSmartPasting);
            builder.AddAttribute(227, CssScope);
            if (isSmartPasting)
            {
                builder.AddMarkupContent(228, $"<span class=\"spinner-border spinner-border-sm\" {CssScope}></span>");
            }
            else
            {
                builder.AddMarkupContent(229, $"<span class=\"oi oi-clipboard\" {CssScope}></span>");
            }
            builder.AddMarkupContent(230, " Smart Paste ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBidderList(RenderTreeBuilder builder)
    {
        // Lists every bidder, with or without an amount, in the order the service returned them.
        builder.OpenElement(231, "div");
        builder.AddAttribute(232, "class", "list-section");
        builder.AddAttribute(233, CssScope);

        builder.OpenElement(234, "h4");
        builder.AddAttribute(235, CssScope);
        builder.AddMarkupContent(236, $"<span class=\"oi oi-list\" {CssScope}></span> Current Bidders (");
        builder.AddContent(237, bidders.Count);
        builder.AddContent(238, ")");
        builder.CloseElement();

        if (bidders.Count == 0)
        {
            builder.AddMarkupContent(239, $"<div class=\"empty-state\" {CssScope}><span class=\"oi oi-people\" {CssScope}></span> <p {CssScope}>No bidders have been added to this project yet.</p></div>");
        }
        else
        {
            builder.OpenElement(240, "table");
            builder.AddAttribute(241, "class", "table table-hover");
            builder.AddAttribute(242, CssScope);
            builder.AddMarkupContent(243,
                $"<thead {CssScope}><tr {CssScope}><th {CssScope}>Company</th> " +
                $"<th {CssScope}>Type</th> " +
                $"<th {CssScope}>Bid Package</th> " +
                $"<th style=\"text-align: right;\" {CssScope}>Bid Amount</th> " +
                $"<th style=\"text-align: center;\" {CssScope}>Status</th> " +
                $"<th style=\"width: 100px;\" {CssScope}>Actions</th></tr></thead> ");
            builder.OpenElement(244, "tbody");
            builder.AddAttribute(245, CssScope);

            foreach (var item in bidders)
            {
                builder.OpenElement(246, "tr");
                // Awarded takes precedence over dropped for the row color, so a row that is both
                // is shown as awarded.
                builder.AddAttribute(247, "class", item.IsAwarded ? "table-success" : item.IsDropped ? "table-secondary" : "");
                builder.AddAttribute(248, CssScope);

                builder.OpenElement(249, "td");
                builder.AddAttribute(250, CssScope);
                builder.AddContent(251, item.CompanyName);
                builder.CloseElement();
                builder.AddMarkupContent(252, " ");

                builder.OpenElement(253, "td");
                builder.AddAttribute(254, CssScope);
                builder.AddContent(255, item.BidderTypeName);
                builder.CloseElement();
                builder.AddMarkupContent(256, " ");

                builder.OpenElement(257, "td");
                builder.AddAttribute(258, CssScope);
                // A null package name means no package and reads as General, matching the grouping
                // in the results view.
                builder.AddContent(259, item.BidPackageName ?? "General");
                builder.CloseElement();
                builder.AddMarkupContent(260, " ");

                builder.OpenElement(261, "td");
                builder.AddAttribute(262, "style", "text-align: right;");
                builder.AddAttribute(263, CssScope);
                // The C format uses the current culture's currency with decimals; rows without an
                // amount show a dash.
                builder.AddContent(264, item.BidAmount?.ToString("C") ?? "-");
                builder.CloseElement();
                builder.AddMarkupContent(265, " ");

                builder.OpenElement(266, "td");
                builder.AddAttribute(267, "style", "text-align: center;");
                builder.AddAttribute(268, CssScope);
                // Badges are independent checks, so any combination of the five can appear in one
                // cell.
                if (item.IsPlanHolder)
                {
                    builder.AddMarkupContent(269, $"<span class=\"badge bg-info me-1\" title=\"Plan Holder\" {CssScope}>PH</span>");
                }
                if (item.IsConfirmed)
                {
                    builder.AddMarkupContent(270, $"<span class=\"badge bg-primary me-1\" title=\"Confirmed\" {CssScope}>C</span>");
                }
                if (item.IsMBEWMBE)
                {
                    builder.AddMarkupContent(271, $"<span class=\"badge bg-warning me-1\" title=\"MBE/WMBE\" {CssScope}>MBE</span>");
                }
                if (item.IsAwarded)
                {
                    builder.AddMarkupContent(272, $"<span class=\"badge bg-success me-1\" title=\"Awarded\" {CssScope}>A</span>");
                }
                if (item.IsDropped)
                {
                    builder.AddMarkupContent(273, $"<span class=\"badge bg-danger me-1\" title=\"Dropped\" {CssScope}>D</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(274, " ");

                builder.OpenElement(275, "td");
                builder.AddAttribute(276, CssScope);
                builder.OpenElement(277, "button");
                builder.AddAttribute(278, "class", "btn btn-sm btn-outline-primary");
                // Each foreach iteration has its own item variable, so each row's Edit and Delete
                // buttons act on that row's bidder.
                builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditBidder(item)));
                builder.AddAttribute(280, "title", "Edit");
                builder.AddAttribute(281, CssScope);
                builder.AddMarkupContent(282, $"<span class=\"oi oi-pencil\" {CssScope}></span>");
                builder.CloseElement();
                builder.AddMarkupContent(283, " ");
                builder.OpenElement(284, "button");
                builder.AddAttribute(285, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteBidder(item)));
                builder.AddAttribute(287, "title", "Delete");
                builder.AddAttribute(288, CssScope);
                builder.AddMarkupContent(289, $"<span class=\"oi oi-trash\" {CssScope}></span>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderBidResults(RenderTreeBuilder builder)
    {
        // Shows only bidders with amounts, one section per bid package, followed by the bidders
        // still waiting on amounts. When no bidder has an amount the empty state replaces both, so
        // pending bidders are not listed then.
        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "list-section bid-results-view");
        builder.AddAttribute(292, CssScope);
        builder.AddMarkupContent(293, $"<h4 {CssScope}><span class=\"oi oi-spreadsheet\" {CssScope}></span> Bid Results</h4>");

        if (GetBiddersWithAmounts().Count == 0)
        {
            builder.OpenElement(294, "div");
            builder.AddAttribute(295, "class", "empty-state");
            builder.AddAttribute(296, CssScope);
            builder.AddMarkupContent(297, $"<span class=\"oi oi-spreadsheet\" {CssScope}></span> ");
            builder.AddMarkupContent(298, $"<p {CssScope}>No bid results have been entered yet.</p> ");
            builder.OpenElement(299, "button");
            builder.AddAttribute(300, "class", "btn btn-primary");
            builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportBidResults));
            builder.AddAttribute(302, CssScope);
            builder.AddMarkupContent(303, $"<span class=\"oi oi-bolt\" {CssScope}></span> Import Results with AI ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Null package ids are grouped under 0, so all general bidders share one section.
            // Sections follow the order in which each package first appears in the bidder list.
            foreach (var packageGroup in GetBiddersWithAmounts().GroupBy(b => b.BidPackageId ?? 0))
            {
                // The section name comes from the group's first bidder, falling back to General
                // when it is null.
                var packageName = packageGroup.First().BidPackageName ?? "General";
                // Ascending by base bid only; alternates do not affect the order. OrderBy is
                // stable, so equal bids keep their list order.
                var packageBidders = packageGroup.OrderBy(b => b.BidAmount).ToList();
                // The cheapest responsive bidder, not the cheapest overall. Example: bids of 90
                // (non-responsive), 100 and 120 make the 100 bidder the low bid; with no
                // responsive bidder this is null and the whole summary is skipped.
                var lowBidder = packageBidders.Where(b => b.IsResponsive).FirstOrDefault();
                // The first awarded bidder in bid order; a second awarded bidder in the same
                // package is not summarized.
                var awardedBidder = packageBidders.FirstOrDefault(b => b.IsAwarded);

                builder.OpenElement(304, "div");
                builder.AddAttribute(305, "class", "package-results-group");
                builder.AddAttribute(306, CssScope);

                builder.OpenElement(307, "div");
                builder.AddAttribute(308, "class", "package-header");
                builder.AddAttribute(309, CssScope);
                builder.OpenElement(310, "h5");
                builder.AddAttribute(311, CssScope);
                builder.AddMarkupContent(312, $"<span class=\"oi oi-box\" {CssScope}></span> ");
                builder.AddContent(313, packageName);
                builder.AddMarkupContent(314, " ");
                builder.OpenElement(315, "span");
                builder.AddAttribute(316, "class", "badge bg-secondary ms-2");
                builder.AddAttribute(317, CssScope);
                builder.AddContent(318, packageBidders.Count);
                builder.AddContent(319, " bidder(s)");
                builder.CloseElement();
                builder.CloseElement();

                if (lowBidder != null)
                {
                    builder.OpenElement(320, "div");
                    builder.AddAttribute(321, "class", "package-summary");
                    builder.AddAttribute(322, CssScope);

                    builder.OpenElement(323, "span");
                    builder.AddAttribute(324, "class", "summary-item");
                    builder.AddAttribute(325, CssScope);
                    builder.AddMarkupContent(326, $"<span class=\"label\" {CssScope}>Low Bid:</span> ");
                    builder.OpenElement(327, "span");
                    builder.AddAttribute(328, "class", "value text-success");
                    builder.AddAttribute(329, CssScope);
                    builder.AddContent(330, lowBidder.BidAmount?.ToString("C0"));
                    builder.CloseElement();
                    builder.AddMarkupContent(331, " ");
                    builder.OpenElement(332, "span");
                    builder.AddAttribute(333, "class", "company");
                    builder.AddAttribute(334, CssScope);
                    builder.AddContent(335, "(");
                    builder.AddContent(336, lowBidder.CompanyName);
                    builder.AddContent(337, ")");
                    builder.CloseElement();
                    builder.CloseElement();

                    // Shown only when the award went to someone other than the low bidder, since
                    // otherwise it would repeat the Low Bid line.
                    if (awardedBidder != null && !ReferenceEquals(awardedBidder, lowBidder))
                    {
                        builder.OpenElement(338, "span");
                        builder.AddAttribute(339, "class", "summary-item");
                        builder.AddAttribute(340, CssScope);
                        builder.AddMarkupContent(341, $"<span class=\"label\" {CssScope}>Awarded:</span> ");
                        builder.OpenElement(342, "span");
                        builder.AddAttribute(343, "class", "value");
                        builder.AddAttribute(344, CssScope);
                        builder.AddContent(345, awardedBidder.BidAmount?.ToString("C0"));
                        builder.CloseElement();
                        builder.AddMarkupContent(346, " ");
                        builder.OpenElement(347, "span");
                        builder.AddAttribute(348, "class", "company");
                        builder.AddAttribute(349, CssScope);
                        builder.AddContent(350, "(");
                        builder.AddContent(351, awardedBidder.CompanyName);
                        builder.AddContent(352, ")");
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.AddMarkupContent(353, " ");

                builder.OpenElement(354, "table");
                builder.AddAttribute(355, "class", "table table-hover bid-results-table");
                builder.AddAttribute(356, CssScope);
                builder.AddMarkupContent(357,
                    $"<thead {CssScope}><tr {CssScope}><th style=\"width: 50px;\" {CssScope}>Rank</th> " +
                    $"<th {CssScope}>Company</th> " +
                    $"<th style=\"text-align: right;\" {CssScope}>Base Bid</th> " +
                    $"<th style=\"text-align: right;\" {CssScope}>Alternates</th> " +
                    $"<th style=\"text-align: right;\" {CssScope}>Total</th> " +
                    $"<th style=\"text-align: center;\" {CssScope}>Status</th> " +
                    $"<th style=\"width: 80px;\" {CssScope}>Actions</th></tr></thead> ");
                builder.OpenElement(358, "tbody");
                builder.AddAttribute(359, CssScope);

                // Counts responsive bidders only. With the example above, the 90 row shows NR, the
                // 100 row rank 1 and the 120 row rank 2.
                int rank = 1;
                foreach (var bidder in packageBidders)
                {
                    var isLowBid = ReferenceEquals(bidder, lowBidder);
                    var alternates = bidder.GetAlternateBids();
                    // A sum over no alternates is 0, so total equals the base bid when there are
                    // none.
                    var alternatesTotal = alternates.Sum(a => a.Amount);
                    // Nullable arithmetic, but BidAmount always has a value in this view, so total
                    // does too. Example: base 100000 with alternates of +5000 and -2000 gives
                    // alternatesTotal 3000 and total 103000.
                    var total = bidder.BidAmount + alternatesTotal;

                    builder.OpenElement(360, "tr");
                    // Awarded beats low bid for the color, and the non-responsive classes are
                    // appended on their own, so an awarded non-responsive row carries both sets.
                    builder.AddAttribute(361, "class", (bidder.IsAwarded ? "table-success" : isLowBid ? "table-info" : "") + " " + (!bidder.IsResponsive ? "table-secondary non-responsive" : ""));
                    builder.AddAttribute(362, CssScope);

                    builder.OpenElement(363, "td");
                    builder.AddAttribute(364, "class", "rank-cell");
                    builder.AddAttribute(365, CssScope);
                    if (bidder.IsResponsive)
                    {
                        builder.OpenElement(366, "span");
                        builder.AddAttribute(367, "class", "rank-badge " + (isLowBid ? "low-bid" : ""));
                        builder.AddAttribute(368, CssScope);
                        builder.AddContent(369, rank);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(370, $"<span class=\"rank-badge non-responsive\" {CssScope}>NR</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(371, " ");

                    builder.OpenElement(372, "td");
                    builder.AddAttribute(373, CssScope);
                    builder.OpenElement(374, "strong");
                    builder.AddAttribute(375, CssScope);
                    builder.AddContent(376, bidder.CompanyName);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(bidder.LocationDisplay))
                    {
                        builder.AddMarkupContent(377, $"<br {CssScope}>");
                        builder.OpenElement(378, "small");
                        builder.AddAttribute(379, "class", "text-muted");
                        builder.AddAttribute(380, CssScope);
                        builder.AddContent(381, bidder.LocationDisplay);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(382, " ");

                    builder.OpenElement(383, "td");
                    builder.AddAttribute(384, "style", "text-align: right;");
                    builder.AddAttribute(385, CssScope);
                    builder.OpenElement(386, "strong");
                    builder.AddAttribute(387, CssScope);
                    // C0 drops the cents in this view, unlike the C format of the plan-holder
                    // table.
                    builder.AddContent(388, bidder.BidAmount?.ToString("C0"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(389, " ");

                    builder.OpenElement(390, "td");
                    builder.AddAttribute(391, "style", "text-align: right;");
                    builder.AddAttribute(392, CssScope);
                    if (alternates.Any())
                    {
                        builder.OpenElement(393, "span");
                        // A zero or positive sum is green with a plus sign; a negative one is red
                        // and gets its minus from the currency format. The tooltip lists each
                        // alternate with its amount.
                        builder.AddAttribute(394, "class", alternatesTotal >= 0 ? "text-success" : "text-danger");
                        builder.AddAttribute(395, "title", string.Join(", ", alternates.Select(a => $"{a.Name}: {a.Amount:C0}")));
                        builder.AddAttribute(396, CssScope);
                        builder.AddContent(397, alternatesTotal >= 0 ? "+" : "");
                        builder.AddContent(398, alternatesTotal.ToString("C0"));
                        builder.AddMarkupContent(399, " ");
                        builder.OpenElement(400, "small");
                        builder.AddAttribute(401, CssScope);
                        builder.AddContent(402, "(");
                        builder.AddContent(403, alternates.Count);
                        builder.AddContent(404, ")");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(405, $"<span class=\"text-muted\" {CssScope}>—</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(406, " ");

                    builder.OpenElement(407, "td");
                    builder.AddAttribute(408, "style", "text-align: right;");
                    builder.AddAttribute(409, CssScope);
                    builder.OpenElement(410, "strong");
                    builder.AddAttribute(411, CssScope);
                    builder.AddContent(412, total?.ToString("C0"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(413, " ");

                    builder.OpenElement(414, "td");
                    builder.AddAttribute(415, "style", "text-align: center;");
                    builder.AddAttribute(416, CssScope);
                    if (bidder.IsAwarded)
                    {
                        // The Awarded badge replaces the Low badge for the same row; the NR and
                        // MBE badges below are added independently.
                        builder.AddMarkupContent(417, $"<span class=\"badge bg-success\" title=\"Awarded\" {CssScope}><span class=\"oi oi-star\" {CssScope}></span> Awarded </span>");
                    }
                    else if (isLowBid)
                    {
                        builder.AddMarkupContent(418, $"<span class=\"badge bg-info\" title=\"Low Bid\" {CssScope}>Low</span>");
                    }
                    if (!bidder.IsResponsive)
                    {
                        builder.AddMarkupContent(419, $"<span class=\"badge bg-danger\" title=\"Non-Responsive\" {CssScope}>NR</span>");
                    }
                    if (bidder.IsMBEWMBE)
                    {
                        builder.AddMarkupContent(420, $"<span class=\"badge bg-warning\" title=\"MBE/WMBE\" {CssScope}>MBE</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(421, " ");

                    builder.OpenElement(422, "td");
                    builder.AddAttribute(423, CssScope);
                    builder.OpenElement(424, "button");
                    builder.AddAttribute(425, "class", "btn btn-sm btn-outline-primary");
                    builder.AddAttribute(426, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditBidder(bidder)));
                    builder.AddAttribute(427, "title", "Edit");
                    builder.AddAttribute(428, CssScope);
                    builder.AddMarkupContent(429, $"<span class=\"oi oi-pencil\" {CssScope}></span>");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();

                    // Extra rows follow the bidder row: an empty cell under Rank and one cell
                    // spanning the other six columns of the seven-column table.
                    if (alternates.Any())
                    {
                        builder.OpenElement(430, "tr");
                        builder.AddAttribute(431, "class", "alternate-details-row");
                        builder.AddAttribute(432, CssScope);
                        builder.AddMarkupContent(433, $"<td {CssScope}></td> ");
                        builder.OpenElement(434, "td");
                        builder.AddAttribute(435, "colspan", "6");
                        builder.AddAttribute(436, CssScope);
                        builder.OpenElement(437, "small");
                        builder.AddAttribute(438, "class", "text-muted");
                        builder.AddAttribute(439, CssScope);
                        foreach (var alternate in alternates)
                        {
                            builder.OpenElement(440, "span");
                            builder.AddAttribute(441, "class", "badge " + (alternate.Amount >= 0 ? "bg-success" : "bg-danger") + " me-1");
                            builder.AddAttribute(442, CssScope);
                            builder.AddContent(443, alternate.Name);
                            builder.AddContent(444, ": ");
                            builder.AddContent(445, alternate.Amount >= 0 ? "+" : "");
                            builder.AddContent(446, alternate.Amount.ToString("C0"));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    // Notes get their own full-width row under the bidder, laid out like the
                    // alternates row.
                    if (!string.IsNullOrEmpty(bidder.BidderNote))
                    {
                        builder.OpenElement(447, "tr");
                        builder.AddAttribute(448, "class", "notes-row");
                        builder.AddAttribute(449, CssScope);
                        builder.AddMarkupContent(450, $"<td {CssScope}></td> ");
                        builder.OpenElement(451, "td");
                        builder.AddAttribute(452, "colspan", "6");
                        builder.AddAttribute(453, CssScope);
                        builder.OpenElement(454, "small");
                        builder.AddAttribute(455, "class", "text-muted");
                        builder.AddAttribute(456, CssScope);
                        builder.AddMarkupContent(457, $"<span class=\"oi oi-comment-square\" {CssScope}></span> ");
                        builder.AddContent(458, bidder.BidderNote);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    // Incremented after the row is drawn, so the next responsive bidder gets the
                    // next number and non-responsive rows use none.
                    if (bidder.IsResponsive)
                    {
                        rank++;
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Evaluated again for the count and the loop below; each call refilters the same list.
            if (GetBiddersWithoutAmounts().Any())
            {
                builder.OpenElement(459, "div");
                builder.AddAttribute(460, "class", "pending-bidders mt-4");
                builder.AddAttribute(461, CssScope);
                builder.OpenElement(462, "h5");
                builder.AddAttribute(463, "class", "text-muted");
                builder.AddAttribute(464, CssScope);
                builder.AddMarkupContent(465, $"<span class=\"oi oi-clock\" {CssScope}></span> Bidders Without Results (");
                builder.AddContent(466, GetBiddersWithoutAmounts().Count);
                builder.AddMarkupContent(467, ") ");
                builder.CloseElement();
                builder.AddMarkupContent(468, " ");
                builder.OpenElement(469, "div");
                builder.AddAttribute(470, "class", "pending-bidders-list");
                builder.AddAttribute(471, CssScope);
                foreach (var pending in GetBiddersWithoutAmounts())
                {
                    builder.OpenElement(472, "span");
                    builder.AddAttribute(473, "class", "badge bg-secondary me-1");
                    builder.AddAttribute(474, CssScope);
                    builder.AddContent(475, pending.CompanyName);
                    if (pending.IsPlanHolder)
                    {
                        // Plan holders are marked inside their badge, since these bidders have no
                        // amount to show.
                        builder.AddMarkupContent(476, $"<span title=\"Plan Holder\" {CssScope}>(PH)</span>");
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderEditModal(RenderTreeBuilder builder, ProjectBidder bidder)
    {
        // Draws an always-visible modal by hand: the show classes with display:block, and a
        // backdrop added as separate markup after the dialog. Every binding targets the bidder
        // argument, which is editingBidder, so edits touch only the copy.
        builder.OpenElement(477, "div");
        builder.AddAttribute(478, "class", "modal fade show");
        builder.AddAttribute(479, "style", "display: block;");
        builder.AddAttribute(480, "tabindex", "-1");
        builder.AddAttribute(481, CssScope);
        builder.OpenElement(482, "div");
        builder.AddAttribute(483, "class", "modal-dialog modal-lg");
        builder.AddAttribute(484, CssScope);
        builder.OpenElement(485, "div");
        builder.AddAttribute(486, "class", "modal-content");
        builder.AddAttribute(487, CssScope);

        builder.OpenElement(488, "div");
        builder.AddAttribute(489, "class", "modal-header");
        builder.AddAttribute(490, CssScope);
        builder.AddMarkupContent(491, $"<h5 class=\"modal-title\" {CssScope}>Edit Bidder</h5> ");
        builder.OpenElement(492, "button");
        builder.AddAttribute(493, "type", "button");
        builder.AddAttribute(494, "class", "btn-close");
        // The header close button and the Cancel button both call CancelEdit, which discards the
        // copy.
        builder.AddAttribute(495, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
        builder.AddAttribute(496, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(497, " ");

        builder.OpenElement(498, "div");
        builder.AddAttribute(499, "class", "modal-body");
        builder.AddAttribute(500, CssScope);

        builder.OpenElement(501, "div");
        builder.AddAttribute(502, "class", "row");
        builder.AddAttribute(503, CssScope);
        builder.OpenElement(504, "div");
        builder.AddAttribute(505, "class", "col-md-6");
        builder.AddAttribute(506, CssScope);
        builder.OpenElement(507, "div");
        builder.AddAttribute(508, "class", "mb-3");
        builder.AddAttribute(509, CssScope);
        builder.AddMarkupContent(510, $"<label class=\"form-label\" {CssScope}>Contact/Company</label> ");
        builder.OpenComponent<ContactPicker>(511);
        builder.AddComponentParameter(512, "SelectedContactId", bidder.ContactId);
        // The picker writes into the copy, so changing the contact here takes effect only on save.
        builder.AddComponentParameter(513, "SelectedContactIdChanged", EventCallback.Factory.Create<int>(this, (int value) => bidder.ContactId = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(514, " ");
        builder.OpenElement(515, "div");
        builder.AddAttribute(516, "class", "col-md-6");
        builder.AddAttribute(517, CssScope);
        builder.OpenElement(518, "div");
        builder.AddAttribute(519, "class", "mb-3");
        builder.AddAttribute(520, CssScope);
        builder.AddMarkupContent(521, $"<label class=\"form-label\" {CssScope}>Bidder Type</label> ");
        builder.OpenElement(522, "select");
        builder.AddAttribute(523, "class", "form-control");
        builder.AddAttribute(524, "value", BindConverter.FormatValue(bidder.BidderTypeId));
        builder.AddAttribute(525, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => bidder.BidderTypeId = value, bidder.BidderTypeId));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(526, CssScope);
        foreach (var type in bidderTypes)
        {
            builder.OpenElement(527, "option");
            builder.AddAttribute(528, "value", type.Id);
            builder.AddAttribute(529, CssScope);
            builder.AddContent(530, type.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(531, " ");

        builder.OpenElement(532, "div");
        builder.AddAttribute(533, "class", "row");
        builder.AddAttribute(534, CssScope);
        builder.OpenElement(535, "div");
        builder.AddAttribute(536, "class", "col-md-6");
        builder.AddAttribute(537, CssScope);
        builder.OpenElement(538, "div");
        builder.AddAttribute(539, "class", "mb-3");
        builder.AddAttribute(540, CssScope);
        builder.AddMarkupContent(541, $"<label class=\"form-label\" {CssScope}>Bid Package</label> ");
        builder.OpenElement(542, "select");
        builder.AddAttribute(543, "class", "form-control");
        builder.AddAttribute(544, "value", BindConverter.FormatValue(bidder.BidPackageId));
        // The same empty-value General option as the add form lets an edit move a bidder out of
        // any package.
        builder.AddAttribute(545, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => bidder.BidPackageId = value, bidder.BidPackageId));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(546, CssScope);
        builder.OpenElement(547, "option");
        builder.AddAttribute(548, "value");
        builder.AddAttribute(549, CssScope);
        builder.AddContent(550, "All/General");
        builder.CloseElement();
        foreach (var package in bidPackages)
        {
            builder.OpenElement(551, "option");
            builder.AddAttribute(552, "value", package.Id);
            builder.AddAttribute(553, CssScope);
            builder.AddContent(554, package.PackageNumber);
            builder.AddContent(555, " - ");
            builder.AddContent(556, package.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(557, " ");
        builder.OpenElement(558, "div");
        builder.AddAttribute(559, "class", "col-md-6");
        builder.AddAttribute(560, CssScope);
        builder.OpenElement(561, "div");
        builder.AddAttribute(562, "class", "mb-3");
        builder.AddAttribute(563, CssScope);
        builder.AddMarkupContent(564, $"<label class=\"form-label\" {CssScope}>Bid Amount</label> ");
        builder.OpenElement(565, "input");
        builder.AddAttribute(566, "type", "number");
        builder.AddAttribute(567, "class", "form-control");
        // Invariant culture again, so the amount round-trips with a dot separator; clearing the
        // field sets the amount to null, which moves the bidder to the pending list in the results
        // view.
        builder.AddAttribute(568, "value", BindConverter.FormatValue(bidder.BidAmount, CultureInfo.InvariantCulture));
        builder.AddAttribute(569, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => bidder.BidAmount = value, bidder.BidAmount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(570, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(571, " ");

        builder.OpenElement(572, "div");
        builder.AddAttribute(573, "class", "mb-3");
        builder.AddAttribute(574, CssScope);
        builder.AddMarkupContent(575, $"<label class=\"form-label\" {CssScope}>Note</label> ");
        builder.OpenElement(576, "textarea");
        builder.AddAttribute(577, "class", "form-control");
        builder.AddAttribute(578, "rows", "2");
        // A textarea here, where the add form has a single-line input; the string binding is the
        // same.
        builder.AddAttribute(579, "value", BindConverter.FormatValue(bidder.BidderNote));
        builder.AddAttribute(580, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => bidder.BidderNote = value, bidder.BidderNote));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(581, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(582, " ");

        builder.OpenElement(583, "div");
        builder.AddAttribute(584, "class", "row");
        builder.AddAttribute(585, CssScope);
        builder.OpenElement(586, "div");
        builder.AddAttribute(587, "class", "col-12");
        builder.AddAttribute(588, CssScope);
        RenderCheckbox(builder, 589, "editIsPlanHolder", "Plan Holder", bidder.IsPlanHolder,
            EventCallback.Factory.CreateBinder(this, (bool value) => bidder.IsPlanHolder = value, bidder.IsPlanHolder));
        builder.AddMarkupContent(601, " ");
        RenderCheckbox(builder, 602, "editIsConfirmed", "Confirmed", bidder.IsConfirmed,
            EventCallback.Factory.CreateBinder(this, (bool value) => bidder.IsConfirmed = value, bidder.IsConfirmed));
        builder.AddMarkupContent(614, " ");
        RenderCheckbox(builder, 615, "editIsMBE", "MBE/WMBE", bidder.IsMBEWMBE,
            EventCallback.Factory.CreateBinder(this, (bool value) => bidder.IsMBEWMBE = value, bidder.IsMBEWMBE));
        builder.AddMarkupContent(627, " ");
        RenderCheckbox(builder, 628, "editIsAwarded", "Awarded", bidder.IsAwarded,
            EventCallback.Factory.CreateBinder(this, (bool value) => bidder.IsAwarded = value, bidder.IsAwarded));
        builder.AddMarkupContent(640, " ");
        // Responsive and Dropped can only be changed here, since the add form has no boxes for
        // them; clearing Responsive makes the bidder NR and unranked in the results view.
        RenderCheckbox(builder, 641, "editIsResponsive", "Responsive", bidder.IsResponsive,
            EventCallback.Factory.CreateBinder(this, (bool value) => bidder.IsResponsive = value, bidder.IsResponsive));
        builder.AddMarkupContent(653, " ");
        RenderCheckbox(builder, 654, "editIsDropped", "Dropped", bidder.IsDropped,
            EventCallback.Factory.CreateBinder(this, (bool value) => bidder.IsDropped = value, bidder.IsDropped));
        builder.AddMarkupContent(666, " ");
        RenderCheckbox(builder, 667, "editRequireSubBond", "Require Sub Bond", bidder.RequireSubBond,
            EventCallback.Factory.CreateBinder(this, (bool value) => bidder.RequireSubBond = value, bidder.RequireSubBond));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(679, " ");

        builder.OpenElement(680, "div");
        builder.AddAttribute(681, "class", "modal-footer");
        builder.AddAttribute(682, CssScope);
        builder.OpenElement(683, "button");
        builder.AddAttribute(684, "type", "button");
        builder.AddAttribute(685, "class", "btn btn-secondary");
        builder.AddAttribute(686, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
        builder.AddAttribute(687, CssScope);
        builder.AddContent(688, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(689, " ");
        builder.OpenElement(690, "button");
        builder.AddAttribute(691, "type", "button");
        builder.AddAttribute(692, "class", "btn btn-primary");
        // Triggers SaveEditAsync, which closes the modal only after the update and reload both
        // finish.
        builder.AddAttribute(693, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
        builder.AddAttribute(694, CssScope);
        builder.AddContent(695, "Save Changes");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The backdrop is plain markup and disappears on the next render once editingBidder is
        // null.
        builder.AddMarkupContent(696, $" <div class=\"modal-backdrop fade show\" {CssScope}></div>");
    }

    private void RenderDeleteModal(RenderTreeBuilder builder, ProjectBidder bidder)
    {
        // Confirms against the list row itself, so the company name shown is the one from the last
        // reload.
        builder.OpenElement(697, "div");
        builder.AddAttribute(698, "class", "modal fade show");
        builder.AddAttribute(699, "style", "display: block;");
        builder.AddAttribute(700, "tabindex", "-1");
        builder.AddAttribute(701, CssScope);
        builder.OpenElement(702, "div");
        builder.AddAttribute(703, "class", "modal-dialog modal-sm");
        builder.AddAttribute(704, CssScope);
        builder.OpenElement(705, "div");
        builder.AddAttribute(706, "class", "modal-content");
        builder.AddAttribute(707, CssScope);

        builder.OpenElement(708, "div");
        builder.AddAttribute(709, "class", "modal-header bg-danger text-white");
        builder.AddAttribute(710, CssScope);
        builder.AddMarkupContent(711, $"<h5 class=\"modal-title\" {CssScope}><span class=\"oi oi-warning me-2\" {CssScope}></span>Confirm Delete</h5> ");
        builder.OpenElement(712, "button");
        builder.AddAttribute(713, "type", "button");
        builder.AddAttribute(714, "class", "btn-close btn-close-white");
        builder.AddAttribute(715, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
        builder.AddAttribute(716, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(717, " ");

        builder.OpenElement(718, "div");
        builder.AddAttribute(719, "class", "modal-body");
        builder.AddAttribute(720, CssScope);
        builder.AddMarkupContent(721, $"<p {CssScope}>Are you sure you want to delete this bidder?</p> ");
        builder.OpenElement(722, "p");
        builder.AddAttribute(723, "class", "fw-bold mb-0");
        builder.AddAttribute(724, CssScope);
        builder.AddContent(725, bidder.CompanyName);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(726, " ");

        builder.OpenElement(727, "div");
        builder.AddAttribute(728, "class", "modal-footer");
        builder.AddAttribute(729, CssScope);
        builder.OpenElement(730, "button");
        builder.AddAttribute(731, "type", "button");
        builder.AddAttribute(732, "class", "btn btn-secondary");
        builder.AddAttribute(733, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
        builder.AddAttribute(734, CssScope);
        builder.AddContent(735, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(736, " ");
        builder.OpenElement(737, "button");
        builder.AddAttribute(738, "type", "button");
        builder.AddAttribute(739, "class", "btn btn-danger");
        builder.AddAttribute(740, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
        // Only Delete is disabled during the request; Cancel stays clickable.
        builder.AddAttribute(741, "disabled", isDeleting);
        builder.AddAttribute(742, CssScope);
        if (isDeleting)
        {
            builder.AddMarkupContent(743, $"<span class=\"spinner-border spinner-border-sm me-1\" {CssScope}></span>");
        }
        builder.AddMarkupContent(744, " Delete ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(745, $" <div class=\"modal-backdrop fade show\" {CssScope}></div>");
    }

    private void RenderSmartPasteModal(RenderTreeBuilder builder, List<BidderSmartPasteResult> results)
    {
        // Shows the raw extracted text for company, type and package, not the matched records, so
        // a row can look right here and still be skipped on accept.
        builder.OpenElement(746, "div");
        builder.AddAttribute(747, "class", "modal fade show");
        builder.AddAttribute(748, "style", "display: block;");
        builder.AddAttribute(749, "tabindex", "-1");
        builder.AddAttribute(750, CssScope);
        builder.OpenElement(751, "div");
        builder.AddAttribute(752, "class", "modal-dialog modal-xl");
        builder.AddAttribute(753, CssScope);
        builder.OpenElement(754, "div");
        builder.AddAttribute(755, "class", "modal-content");
        builder.AddAttribute(756, CssScope);

        builder.OpenElement(757, "div");
        builder.AddAttribute(758, "class", "modal-header");
        builder.AddAttribute(759, CssScope);
        builder.OpenElement(760, "h5");
        builder.AddAttribute(761, "class", "modal-title");
        builder.AddAttribute(762, CssScope);
        builder.AddMarkupContent(763, $"<span class=\"oi oi-clipboard me-2\" {CssScope}></span>Smart Paste Preview (");
        // The count shrinks after a partial accept, because created rows leave the list.
        builder.AddContent(764, results.Count);
        builder.AddContent(765, " bidders)");
        builder.CloseElement();
        builder.AddMarkupContent(766, " ");
        builder.OpenElement(767, "button");
        builder.AddAttribute(768, "type", "button");
        builder.AddAttribute(769, "class", "btn-close");
        builder.AddAttribute(770, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
        builder.AddAttribute(771, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(772, " ");

        builder.OpenElement(773, "div");
        builder.AddAttribute(774, "class", "modal-body");
        builder.AddAttribute(775, "style", "max-height: 60vh; overflow-y: auto;");
        builder.AddAttribute(776, CssScope);
        builder.OpenElement(777, "table");
        builder.AddAttribute(778, "class", "table table-hover");
        builder.AddAttribute(779, CssScope);
        builder.AddMarkupContent(780,
            $"<thead {CssScope}><tr {CssScope}><th {CssScope}>Company Name</th> " +
            $"<th {CssScope}>Bidder Type</th> " +
            $"<th {CssScope}>Bid Package</th> " +
            $"<th style=\"text-align: right;\" {CssScope}>Bid Amount</th> " +
            $"<th style=\"text-align: center;\" {CssScope}>Flags</th> " +
            $"<th {CssScope}>Warning</th></tr></thead> ");
        builder.OpenElement(781, "tbody");
        builder.AddAttribute(782, CssScope);

        foreach (var result in results)
        {
            builder.OpenElement(783, "tr");
            builder.AddAttribute(784, CssScope);

            builder.OpenElement(785, "td");
            builder.AddAttribute(786, CssScope);
            builder.AddContent(787, result.CompanyName);
            builder.CloseElement();
            builder.AddMarkupContent(788, " ");

            builder.OpenElement(789, "td");
            builder.AddAttribute(790, CssScope);
            builder.AddContent(791, result.BidderType);
            builder.CloseElement();
            builder.AddMarkupContent(792, " ");

            builder.OpenElement(793, "td");
            builder.AddAttribute(794, CssScope);
            builder.AddContent(795, result.BidPackage);
            builder.CloseElement();
            builder.AddMarkupContent(796, " ");

            builder.OpenElement(797, "td");
            builder.AddAttribute(798, "style", "text-align: right;");
            builder.AddAttribute(799, CssScope);
            // Formatted like the plan-holder table, with decimals, and a dash when no amount was
            // extracted.
            builder.AddContent(800, result.BidAmount?.ToString("C") ?? "-");
            builder.CloseElement();
            builder.AddMarkupContent(801, " ");

            builder.OpenElement(802, "td");
            builder.AddAttribute(803, "style", "text-align: center;");
            builder.AddAttribute(804, CssScope);
            // Only three flags are shown, although accept also copies the confirmed, responsive,
            // dropped and sub-bond flags.
            if (result.IsPlanHolder)
            {
                builder.AddMarkupContent(805, $"<span class=\"badge bg-info me-1\" title=\"Plan Holder\" {CssScope}>PH</span>");
            }
            if (result.IsAwarded)
            {
                builder.AddMarkupContent(806, $"<span class=\"badge bg-success me-1\" title=\"Awarded\" {CssScope}>A</span>");
            }
            if (result.IsMBEWMBE)
            {
                builder.AddMarkupContent(807, $"<span class=\"badge bg-warning me-1\" title=\"MBE/WMBE\" {CssScope}>MBE</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(808, " ");

            builder.OpenElement(809, "td");
            builder.AddAttribute(810, CssScope);
            // Filled by AcceptSmartPasteAsync for rows it could not match; they stay visible
            // because those rows remain in the list.
            if (!string.IsNullOrEmpty(result.ValidationWarning))
            {
                builder.OpenElement(811, "span");
                builder.AddAttribute(812, "class", "badge bg-warning text-dark");
                builder.AddAttribute(813, CssScope);
                builder.AddMarkupContent(814, $"<span class=\"oi oi-warning me-1\" {CssScope}></span>");
                builder.AddContent(815, result.ValidationWarning);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(816, " ");

        builder.OpenElement(817, "div");
        builder.AddAttribute(818, "class", "modal-footer");
        builder.AddAttribute(819, CssScope);
        builder.OpenElement(820, "button");
        builder.AddAttribute(821, "type", "button");
        builder.AddAttribute(822, "class", "btn btn-secondary");
        builder.AddAttribute(823, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
        builder.AddAttribute(824, CssScope);
        builder.AddContent(825, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(826, " ");
        builder.OpenElement(827, "button");
        builder.AddAttribute(828, "type", "button");
        builder.AddAttribute(829, "class", "btn btn-success");
        builder.AddAttribute(830, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptSmartPasteAsync));
        // Shares isAdding with the add form, so an add in progress also blocks accepting.
        builder.AddAttribute(831, "disabled", isAdding);
        builder.AddAttribute(832, CssScope);
        if (isAdding)
        {
            builder.AddMarkupContent(833, $"<span class=\"spinner-border spinner-border-sm me-1\" {CssScope}></span>");
        }
        // The button offers all rows, but rows without a matched contact are kept back rather than
        // added.
        builder.AddMarkupContent(834, " Accept & Add All (");
        builder.AddContent(835, results.Count);
        builder.AddMarkupContent(836, ") ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(837, $" <div class=\"modal-backdrop fade show\" {CssScope}></div>");
    }

    /// <summary>
    /// Static and region-scoped: OpenRegion gives the children their own sequence space starting at
    /// 0, so one helper can serve many call sites without clashing numbers. The id must be unique
    /// on the page, because the label's for attribute points at it.
    /// </summary>
    private static void RenderCheckbox(RenderTreeBuilder builder, int sequence, string id, string label, bool value, EventCallback<ChangeEventArgs> onChange)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-check form-check-inline");
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "class", "form-check-input");
        builder.AddAttribute(6, "id", id);
        // Written from the current value, and SetUpdatesAttributeName marks checked as the
        // property the change event updates, so the box and the model field stay in step.
        builder.AddAttribute(7, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(8, "onchange", onChange);
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(9, CssScope);
        builder.CloseElement();
        // The label and id go straight into the markup string, and every caller passes constant
        // text for both.
        builder.AddMarkupContent(10, $" <label class=\"form-check-label\" for=\"{id}\" {CssScope}>{label}</label>");
        builder.CloseElement();
        builder.CloseRegion();
    }
}
