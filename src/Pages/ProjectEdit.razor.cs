/*
 * Routable Blazor page that creates a new project or edits an existing one, with its markup built
 * by hand in BuildRenderTree instead of a Razor template. OnInitializedAsync loads the lookup
 * lists first. When the route carries an Id, it then loads the project, the counties of its state
 * and its web-publish status. The render methods read these fields and wire buttons back to the
 * handler methods. Handlers call the services and change fields, and the next render turns those
 * fields into alerts, dialogs, tabs or the smart-paste preview modal. A new project shows only the
 * Project tab; the other tabs, and the chat, publish and export buttons, appear once an Id exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Components;
using DesktopPlanroom.Services;
using DesktopPlanroom.Core.Services;

namespace DesktopPlanroom.Pages;

/// <summary>
/// Page for creating and editing a project.
/// </summary>
[Route("/projects/new")]
[Route("/projects/{Id:int}/edit")]
public class ProjectEdit : ComponentBase
{
    /// <summary>
    /// The framework fills these injected services before OnInitializedAsync runs, so the
    /// null-forgiving defaults are not what the handlers see.
    /// </summary>
    [Inject] private DesktopPlanroom.Core.Services.AppSettingsService AppSettingsService { get; set; } = null!;
    [Inject] private DesktopPlanroom.Core.Services.AiService AiService { get; set; } = null!;
    [Inject] private ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private WebPublishService WebPublishService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private DesktopPlanroom.Core.Services.ProjectService ProjectService { get; set; } = null!;

    /// <summary>
    /// Set only by the edit route; null means the page is on /projects/new. The tabs, header
    /// buttons and save path all branch on this value, not on any id inside the project model.
    /// </summary>
    [Parameter] public int? Id { get; set; }

    /// <summary>
    /// Read from the query string, e.g. /projects/5/edit?tab=files. OnInitializedAsync copies it
    /// into activeTab only for existing projects, so a new project always opens on the Project tab.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabFromQuery { get; set; }

    /// <summary>
    /// The form model passed to ProjectInfoTab and the other child components. It starts as an
    /// empty Project for new-project mode and is replaced by the loaded project, or by the saved
    /// one after a create.
    /// </summary>
    private Project project = new();
    /// <summary>
    /// The lookup lists are filled once by LoadLookupDataAsync. They feed the ProjectInfoTab
    /// dropdowns and are the only candidates that AcceptSmartPasteAsync matches extracted names
    /// against.
    /// </summary>
    private List<PhaseType> phases = [];
    private List<StatusType> statuses = [];
    private List<ProjectType> projectTypes = [];
    private List<PlansStatusType> plansStatuses = [];
    private List<State> states = [];
    /// <summary>
    /// Holds only the counties of the currently chosen state. It is reloaded whenever the state
    /// changes and is emptied when the state is cleared.
    /// </summary>
    private List<County> counties = [];

    /// <summary>
    /// Starts true because Blazor renders once at the first await in OnInitializedAsync. Without
    /// it, that render would draw the header and tabs over empty lists.
    /// </summary>
    private bool isLoading = true;
    private bool isSaving = false;
    private string? errorMessage;
    /// <summary>
    /// Holds a tab key such as "overview" or "files". RenderTabs and RenderTabContent compare it
    /// with exact string equality, so a key that matches no tab highlights no button and leaves the
    /// content area empty.
    /// </summary>
    private string activeTab = "project";

    /// <summary>
    /// These two flags decide which of the web login and publish dialogs BuildRenderTree draws.
    /// PublishToWeb sets one of them and the dialog callbacks clear them.
    /// </summary>
    private bool showLoginDialog;
    private bool showPublishDialog;
    /// <summary>
    /// Recomputed by CheckPublishedStatusAsync. It switches the header button between Publish and
    /// Update.
    /// </summary>
    private bool isPublished;
    private WebPublishedProject? publishedProject;

    /// <summary>
    /// Read once at initialization. The Smart Paste button appears only when this is true and no Id
    /// is present.
    /// </summary>
    private bool isAiConfigured;
    private bool isSmartPasting;
    /// <summary>
    /// A non-null value is what opens the preview modal. CancelSmartPaste and a successful
    /// AcceptSmartPasteAsync set it back to null, which closes the modal.
    /// </summary>
    private ProjectSmartPasteResult? smartPasteResult;
    private string? smartPasteError;

    /// <summary>
    /// The lookup lists load before the project, so once isLoading turns false the header can
    /// resolve the project's state id to a code and the Project tab has its dropdown options.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Check if AI is configured
        isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();

        // Load lookup data
        await LoadLookupDataAsync();

        if (Id.HasValue)
        {
            // If tab specified in query, go directly to that tab
            if (!string.IsNullOrEmpty(TabFromQuery))
            {
                // The query value is used as it is, without checking it against the known tab
                // keys.
                activeTab = TabFromQuery;
            }
            else
            {
                // Default to Overview tab for existing projects
                activeTab = "overview";
            }

            // Load project
            var loadedProject = await ProjectService.GetProjectByIdAsync(Id.Value);
            // When no project exists for the Id, the page goes back to the list rather than showing
            // the existing-project tabs over an empty model.
            if (loadedProject != null)
            {
                // The loaded instance replaces the empty model, and from here on it is the object
                // the tabs edit and SaveAsync sends.
                project = loadedProject;

                // Load counties for the selected state
                if (project.StateId.HasValue)
                {
                    // Counties load for the stored state so the county dropdown can show the
                    // project's saved county on first render.
                    counties = await ProjectService.GetCountiesByStateAsync(project.StateId.Value);
                }

                // Check if this project is published on the web
                await CheckPublishedStatusAsync();
            }
            else
            {
                // Calling NavigateTo does not end this method. It carries on and clears isLoading
                // below.
                NavigationManager.NavigateTo("/projects");
            }
        }

        // Reached on every path, including the redirect and new-project mode, so the spinner
        // always gives way once loading finishes.
        isLoading = false;
    }

    /// <summary>
    /// The five lists load one after another, each awaited before the next call starts. A failure
    /// in any of them propagates out of OnInitializedAsync, and isLoading is not cleared.
    /// </summary>
    private async Task LoadLookupDataAsync()
    {
        phases = await ProjectService.GetPhaseTypesAsync();
        statuses = await ProjectService.GetStatusTypesAsync();
        projectTypes = await ProjectService.GetProjectTypesAsync();
        plansStatuses = await ProjectService.GetPlansStatusTypesAsync();
        states = await ProjectService.GetStatesAsync();
    }

    /// <summary>
    /// Used by the tab buttons and, through the OnTabChange parameter, by ProjectOverviewTab to
    /// move this page to another tab.
    /// </summary>
    private void SetActiveTab(string tab)
    {
        activeTab = tab;
    }

    /// <summary>
    /// Passed to ProjectInfoTab as OnStateChange. The county is cleared first because a county id
    /// belongs to one state. For example, clearing the state to none empties both the county and
    /// the county list.
    /// </summary>
    private async Task OnStateChanged(int? stateId)
    {
        project.CountyId = null;
        if (stateId.HasValue)
        {
            counties = await ProjectService.GetCountiesByStateAsync(stateId.Value);
        }
        else
        {
            counties = [];
        }
        // Renders again so the county dropdown shows the new list.
        StateHasChanged();
    }

    /// <summary>
    /// Validates the form, then updates or creates depending on Id. A name of "   " fails
    /// IsNullOrWhiteSpace: the error is set and the page switches to the Project tab, where the
    /// name field is, without calling the service.
    /// </summary>
    private async Task SaveAsync()
    {
        errorMessage = null;

        if (string.IsNullOrWhiteSpace(project.ProjectName))
        {
            errorMessage = "Project name is required.";
            activeTab = "project";
            return;
        }

        // Renders once before the service call, so the Save button shows its spinner and is
        // disabled while the call runs.
        isSaving = true;
        StateHasChanged();

        try
        {
            if (Id.HasValue)
            {
                // After a successful update, an existing project goes back to the list.
                await ProjectService.UpdateProjectAsync(project);
            }
            else
            {
                // After a create, the page moves to the new project's edit route, which shows the
                // full set of tabs.
                var newId = await ProjectService.CreateProjectAsync(project);
                // The router keeps this page for the new route without initializing it again, so
                // the saved project (number, created date, lookup names) is read back here.
                project = await ProjectService.GetProjectByIdAsync(newId) ?? project;
                // The return still runs the finally block, so isSaving is reset on this path too.
                NavigationManager.NavigateTo($"/projects/{newId}/edit");
                return;
            }

            NavigationManager.NavigateTo("/projects");
        }
        catch (Exception ex)
        {
            // Any service exception is shown in the dismissible danger alert. The form keeps the
            // user's edits, so the save can be tried again.
            errorMessage = $"Error saving project: {ex.Message}";
        }
        finally
        {
            // Runs on success, on failure and on the early return alike, and re-enables the Save
            // button.
            isSaving = false;
        }
    }

    private void Cancel()
    {
        NavigationManager.NavigateTo("/projects");
    }

    /// <summary>
    /// The Export and Chat buttons are rendered only when Id has a value, and this check repeats
    /// that rule before building the route.
    /// </summary>
    private void ExportProject()
    {
        if (Id.HasValue)
        {
            NavigationManager.NavigateTo($"/projects/{Id.Value}/export");
        }
    }

    private void OpenChat()
    {
        if (Id.HasValue)
        {
            NavigationManager.NavigateTo($"/chat?projectId={Id.Value}");
        }
    }

    /// <summary>
    /// With an existing web session, this opens the publish dialog directly. Otherwise it opens the
    /// login dialog first, and OnLoginSuccess then moves on to the publish dialog.
    /// </summary>
    private void PublishToWeb()
    {
        if (!Id.HasValue)
            return;

        // Check if already logged in to web service
        if (WebPublishService.IsLoggedIn)
        {
            showPublishDialog = true;
        }
        else
        {
            showLoginDialog = true;
        }
    }

    private void CloseLoginDialog()
    {
        showLoginDialog = false;
    }

    /// <summary>
    /// Only the dialog flags change here; the contents of the login result are not read.
    /// </summary>
    private void OnLoginSuccess(WebLoginResult result)
    {
        showLoginDialog = false;
        // After successful login, open publish dialog
        showPublishDialog = true;
    }

    private void ClosePublishDialog()
    {
        showPublishDialog = false;
    }

    /// <summary>
    /// This handler is async void and wrapped in an EventCallback, so the framework's automatic
    /// render runs at the first await, before the status refresh completes. The explicit
    /// StateHasChanged afterwards draws the refreshed state.
    /// </summary>
    private async void OnPublishComplete(WebPublishResult result)
    {
        if (result.Success)
        {
            // Update published status
            isPublished = true;
            // isPublished was just set to true, but this call recomputes it from the server list.
            // It ends false if the project number is not found there or the request throws.
            await CheckPublishedStatusAsync();
            StateHasChanged();
        }
    }

    /// <summary>
    /// Finds the current project among the account's published projects by project number, ignoring
    /// case, so "p-101" matches "P-101". Any exception from the web service is swallowed and
    /// treated as not published.
    /// </summary>
    private async Task CheckPublishedStatusAsync()
    {
        // Only check if logged in and we have a project number
        if (!WebPublishService.IsLoggedIn || string.IsNullOrEmpty(project.ProjectNumber))
        {
            isPublished = false;
            publishedProject = null;
            return;
        }

        try
        {
            var projects = await WebPublishService.GetPublishedProjectsAsync();
            // When several published entries share the number, only the first one is kept.
            publishedProject = projects.FirstOrDefault(p =>
                string.Equals(p.ProjectNumber, project.ProjectNumber, StringComparison.OrdinalIgnoreCase));
            isPublished = publishedProject != null;
        }
        catch
        {
            isPublished = false;
            publishedProject = null;
        }
    }

    #region Smart Paste

    /// <summary>
    /// Extracts project data from clipboard using AI.
    /// </summary>
    private async Task SmartPasteAsync()
    {
        // Setting the flag disables the button and swaps in a spinner. Any earlier error is
        // cleared so a stale message does not stay up while the new request runs.
        isSmartPasting = true;
        smartPasteError = null;
        StateHasChanged();

        try
        {
            // The clipboard content carries text and image bytes together, and both are handed to
            // the AI extraction call.
            var clipboardContent = await ClipboardService.GetContentAsync();

            if (clipboardContent.IsEmpty)
            {
                smartPasteError = "Clipboard is empty. Please copy some text or an image first.";
                // Returning here still runs the finally block, which clears isSmartPasting and
                // renders the warning.
                return;
            }

            smartPasteResult = await AiService.ExtractProjectDataAsync(
                clipboardContent.Text,
                clipboardContent.ImageBytes);

            // A null result shows a warning and opens no preview. A non-null result opens the
            // preview modal on the next render, and nothing is written to the project until the
            // user accepts.
            if (smartPasteResult == null)
            {
                smartPasteError = "No project data was extracted from the clipboard content.";
            }
        }
        catch (Exception ex)
        {
            // The exception message goes to the warning alert instead of propagating out of the
            // click handler.
            smartPasteError = $"Failed to extract project data: {ex.Message}";
        }
        finally
        {
            // Runs after every outcome, restoring the button and rendering either the preview or
            // the warning.
            isSmartPasting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Cancels the smart paste preview without applying changes.
    /// </summary>
    private void CancelSmartPaste()
    {
        // Clearing the result is what removes the modal; the project fields are not touched.
        smartPasteResult = null;
        smartPasteError = null;
    }

    /// <summary>
    /// Applies the extracted data from smart paste to the form.
    /// </summary>
    private async Task AcceptSmartPasteAsync()
    {
        // An extracted value overwrites a field only when it is not null. The ?? operator tests
        // only for null, so an empty string from the extraction still replaces an existing value.
        // Lookup fields are set only when a name matches, ignoring case, and an unmatched name
        // leaves the current id.
        if (smartPasteResult == null)
            return;

        try
        {
            // Apply text fields
            project.ProjectName = smartPasteResult.ProjectName ?? project.ProjectName;
            // Null-coalescing keeps the current value when the extraction left the field out.
            project.ProjectNumber = smartPasteResult.ProjectNumber ?? project.ProjectNumber;
            project.Description = smartPasteResult.Description ?? project.Description;

            // Apply project type lookup
            if (!string.IsNullOrEmpty(smartPasteResult.ProjectType))
            {
                // The whole string must match: an extracted type "commercial" matches a lookup
                // named "Commercial", but "Commercial Building" does not.
                var projectType = projectTypes.FirstOrDefault(t =>
                    t.Name.Equals(smartPasteResult.ProjectType, StringComparison.OrdinalIgnoreCase));
                if (projectType != null)
                {
                    project.ProjectTypeId = projectType.Id;
                }
            }

            // Apply phase lookup
            if (!string.IsNullOrEmpty(smartPasteResult.Phase))
            {
                var phase = phases.FirstOrDefault(p =>
                    p.Name.Equals(smartPasteResult.Phase, StringComparison.OrdinalIgnoreCase));
                if (phase != null)
                {
                    project.PhaseTypeId = phase.Id;
                }
            }

            // Apply status lookup
            if (!string.IsNullOrEmpty(smartPasteResult.Status))
            {
                var status = statuses.FirstOrDefault(s =>
                    s.Name.Equals(smartPasteResult.Status, StringComparison.OrdinalIgnoreCase));
                if (status != null)
                {
                    project.StatusTypeId = status.Id;
                }
            }

            // Apply address fields
            project.Address = smartPasteResult.Address ?? project.Address;
            project.Address2 = smartPasteResult.Address2 ?? project.Address2;
            project.City = smartPasteResult.City ?? project.City;
            project.ZipCode = smartPasteResult.ZipCode ?? project.ZipCode;

            // Apply state lookup (also need to reload counties)
            if (!string.IsNullOrEmpty(smartPasteResult.State))
            {
                // The extracted state may be either a full name or a code. For example, "ohio" and
                // "OH" both match a state whose Name is Ohio and whose Code is OH.
                var state = states.FirstOrDefault(s =>
                    s.Name.Equals(smartPasteResult.State, StringComparison.OrdinalIgnoreCase) ||
                    s.Code.Equals(smartPasteResult.State, StringComparison.OrdinalIgnoreCase));
                if (state != null)
                {
                    // As in OnStateChanged, a county of another state does not stay.
                    if (project.StateId != state.Id)
                    {
                        project.CountyId = null;
                    }
                    // The state is set even when it is unchanged. In that case the existing county
                    // stays unless a new county match replaces it.
                    project.StateId = state.Id;
                    // The county list must be reloaded before the county match, because the county
                    // has to be looked up among counties of the newly chosen state.
                    counties = await ProjectService.GetCountiesByStateAsync(state.Id);

                    // Apply county lookup
                    if (!string.IsNullOrEmpty(smartPasteResult.County))
                    {
                        // Searched in the counties just loaded for this state. If the state
                        // changed and no county matches, the county stays null.
                        var county = counties.FirstOrDefault(c =>
                            c.Name.Equals(smartPasteResult.County, StringComparison.OrdinalIgnoreCase));
                        if (county != null)
                        {
                            project.CountyId = county.Id;
                        }
                    }
                }
            }

            // Apply date fields
            project.BidDate = smartPasteResult.BidDate ?? project.BidDate;
            // The bid and pre-bid fields follow the same rule: each keeps its current value unless
            // the extraction supplied a non-null one.
            project.BidTime = smartPasteResult.BidTime ?? project.BidTime;
            project.BidLocation = smartPasteResult.BidLocation ?? project.BidLocation;
            project.PreBidDate = smartPasteResult.PreBidDate ?? project.PreBidDate;
            project.PreBidTime = smartPasteResult.PreBidTime ?? project.PreBidTime;
            project.PreBidLocation = smartPasteResult.PreBidLocation ?? project.PreBidLocation;

            // Apply estimate fields
            project.EstimateLow = smartPasteResult.EstimateLow ?? project.EstimateLow;
            // The estimate range fields are copied independently, so a result with only a low
            // value leaves the existing high value in place.
            project.EstimateHigh = smartPasteResult.EstimateHigh ?? project.EstimateHigh;
            project.EstimateDescription = smartPasteResult.EstimateDescription ?? project.EstimateDescription;

            // Apply plans status lookup
            if (!string.IsNullOrEmpty(smartPasteResult.PlansStatus))
            {
                // Plans status goes through the same whole-name, case-insensitive lookup as type,
                // phase and status.
                var plansStatus = plansStatuses.FirstOrDefault(ps =>
                    ps.Name.Equals(smartPasteResult.PlansStatus, StringComparison.OrdinalIgnoreCase));
                if (plansStatus != null)
                {
                    project.PlansStatusTypeId = plansStatus.Id;
                }
            }

            // Counts, URL and both note fields keep their values when the extraction returns null
            // for them.
            project.PlansCount = smartPasteResult.PlansCount ?? project.PlansCount;
            project.SpecsCount = smartPasteResult.SpecsCount ?? project.SpecsCount;
            project.ProjectUrl = smartPasteResult.ProjectUrl ?? project.ProjectUrl;
            project.Notes = smartPasteResult.Notes ?? project.Notes;
            project.InternalNotes = smartPasteResult.InternalNotes ?? project.InternalNotes;

            // Clear the preview
            smartPasteResult = null;
            smartPasteError = null;

            // Renders explicitly after the many field changes. The modal closes because
            // smartPasteResult is now null.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // An exception, for example from the county reload, keeps the fields already applied
            // and leaves the preview open with a warning.
            smartPasteError = $"Failed to apply project data: {ex.Message}";
        }
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Sequence numbers here are fixed literals, one per source position, which the Blazor diff
    /// uses to match frames between renders. Each helper wraps its output in a region so it can
    /// restart numbering at 0. The alerts come first, then the page container, then the dialogs and
    /// the preview.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderAlert(builder, 0, "alert alert-danger alert-dismissible fade show", errorMessage, () => errorMessage = null);
        RenderAlert(builder, 1, "alert alert-warning alert-dismissible fade show", smartPasteError, () => smartPasteError = null);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "project-edit-container");
        // While loading, only the spinner is emitted, so the header and tabs never render against
        // unloaded lists.
        if (isLoading)
        {
            builder.AddMarkupContent(4, "<div class=\"loading-spinner\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div></div>");
        }
        else
        {
            RenderHeader(builder, 5);
            RenderTabs(builder, 6);
            RenderTabContent(builder, 7);
        }
        builder.CloseElement();

        if (showLoginDialog)
        {
            builder.OpenComponent<WebLoginDialog>(8);
            builder.AddComponentParameter(9, "OnClose", EventCallback.Factory.Create(this, CloseLoginDialog));
            builder.AddComponentParameter(10, "OnLoginSuccess", EventCallback.Factory.Create<WebLoginResult>(this, OnLoginSuccess));
            builder.CloseComponent();
        }

        if (showPublishDialog)
        {
            builder.OpenComponent<PublishToWebDialog>(11);
            // Id is non-null here because showPublishDialog is set only by PublishToWeb after its
            // Id check, or by OnLoginSuccess from the login dialog that PublishToWeb opened.
            builder.AddComponentParameter(12, "ProjectId", Id!.Value);
            builder.AddComponentParameter(13, "Project", project);
            builder.AddComponentParameter(14, "OnClose", EventCallback.Factory.Create(this, ClosePublishDialog));
            builder.AddComponentParameter(15, "OnPublishComplete", EventCallback.Factory.Create<WebPublishResult>(this, OnPublishComplete));
            builder.CloseComponent();
        }

        if (smartPasteResult != null)
        {
            // The preview is emitted last, so its modal and backdrop follow all other page content
            // in the markup.
            RenderSmartPastePreview(builder, 16, smartPasteResult);
        }
    }

    /// <summary>
    /// Emits nothing for a null or empty message. The dismiss action only clears the message field;
    /// the EventCallback then renders the page again, and this method skips the alert.
    /// </summary>
    private void RenderAlert(RenderTreeBuilder builder, int sequence, string cssClass, string? message, Action dismiss)
    {
        if (string.IsNullOrEmpty(message))
            return;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "role", "alert");
        builder.AddMarkupContent(3, "<span class=\"oi oi-warning me-2\"></span>\r\n        ");
        builder.AddContent(4, message);
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "btn-close");
        // The receiver is this page, so clicking the close button triggers a render of the whole
        // page after dismiss runs.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, dismiss));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Existing projects show their name, number, an optional bid date and the city. New projects
    /// show fixed markup. Chat, Publish or Update, and Export appear only with an Id, and Smart
    /// Paste only without one. Save and Cancel always appear.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "project-header");

        // Title and meta information
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "project-header-info");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "project-title");
        if (Id.HasValue)
        {
            builder.OpenElement(6, "h2");
            builder.AddContent(7, project.ProjectName);
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "project-meta");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "project-number");
            builder.AddContent(12, project.ProjectNumber);
            builder.CloseElement();

            if (project.BidDate.HasValue)
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "bid-date");
                builder.AddMarkupContent(15, "<span class=\"oi oi-calendar\"></span>\r\n                                    Bid: ");
                // Formats as a three-letter month, a two-digit day and a four-digit year. The bid
                // time follows after a space even when it is empty.
                builder.AddContent(16, project.BidDate.Value.ToString("MMM dd, yyyy"));
                builder.AddContent(17, " ");
                builder.AddContent(18, project.BidTime);
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(project.City))
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "location");
                builder.AddMarkupContent(21, "<span class=\"oi oi-map-marker\"></span>\r\n                                    ");
                builder.AddContent(22, project.City);
                // The state code comes from the states lookup, so city "Dayton" with a state coded
                // "OH" gives "Dayton, OH". If StateId has no match in the list, only ", " is
                // appended.
                builder.AddContent(23, project.StateId.HasValue
                    ? ", " + states.FirstOrDefault(s => s.Id == project.StateId)?.Code
                    : "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(24, "<h2>New Project</h2>\r\n                        ");
            builder.AddMarkupContent(25, "<div class=\"project-meta\"><span class=\"text-muted\">Create a new project</span></div>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Action buttons
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "project-header-actions");
        if (Id.HasValue)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "btn btn-outline-info");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenChat));
            builder.AddAttribute(32, "title", "Chat about this project");
            builder.AddMarkupContent(33, "<span class=\"oi oi-chat\"></span>\r\n                        <span>Chat</span>");
            builder.CloseElement();

            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "btn btn-outline-info");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PublishToWeb));
            // The label follows isPublished, which reflects the last server check, not a local
            // guess.
            builder.AddAttribute(38, "title", isPublished ? "Update on Web" : "Publish to Web");
            builder.AddMarkupContent(39, "<span class=\"oi oi-globe\"></span>\r\n                        ");
            builder.OpenElement(40, "span");
            builder.AddContent(41, isPublished ? "Update" : "Publish");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "btn btn-outline-secondary");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportProject));
            builder.AddMarkupContent(46, "<span class=\"oi oi-data-transfer-download\"></span>\r\n                        <span>Export</span>");
            builder.CloseElement();
        }

        // Smart Paste is offered only in new-project mode, and only when AI was found configured
        // at initialization.
        if (!Id.HasValue && isAiConfigured)
        {
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "btn btn-outline-primary");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SmartPasteAsync));
            builder.AddAttribute(51, "disabled", isSmartPasting);
            if (isSmartPasting)
            {
                builder.AddMarkupContent(52, "<span class=\"spinner-border spinner-border-sm\"></span>");
            }
            else
            {
                builder.AddMarkupContent(53, "<span class=\"oi oi-clipboard\"></span>");
            }
            builder.AddMarkupContent(54, "                        Smart Paste\r\n                    ");
            builder.CloseElement();
        }

        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "btn btn-primary");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Binding disabled to isSaving stops a second click while SaveAsync is still awaiting the
        // service.
        builder.AddAttribute(59, "disabled", isSaving);
        if (isSaving)
        {
            builder.AddMarkupContent(60, "<span class=\"spinner-border spinner-border-sm\"></span>\r\n                        <span>Saving...</span>");
        }
        else
        {
            builder.AddMarkupContent(61, "<span class=\"oi oi-check\"></span>\r\n                        <span>Save</span>");
        }
        builder.CloseElement();

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "btn btn-secondary");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddMarkupContent(66, "<span class=\"oi oi-x\"></span> Cancel\r\n                ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Overview comes first, and only existing projects get it and the eight per-project tabs. A
    /// new project sees the Project tab alone.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "nav nav-tabs project-tabs");
        if (Id.HasValue)
        {
            RenderTabButton(builder, 2, "overview", "oi-eye", "Overview");
        }
        RenderTabButton(builder, 3, "project", "oi-folder", "Project");
        if (Id.HasValue)
        {
            // AddendaCount feeds the badge, and RenderTabButton draws it only when the count is
            // above zero.
            RenderTabButton(builder, 4, "addenda", "oi-file", "Addenda", project.AddendaCount);
            RenderTabButton(builder, 5, "bidpackages", "oi-box", "Bid Packages");
            RenderTabButton(builder, 6, "bidders", "oi-people", "Bidders");
            RenderTabButton(builder, 7, "contacts", "oi-person", "Contacts");
            RenderTabButton(builder, 8, "notes", "oi-comment-square", "Notes");
            RenderTabButton(builder, 9, "messaging", "oi-envelope-closed", "Messaging");
            RenderTabButton(builder, 10, "files", "oi-hard-drive", "Files");
            RenderTabButton(builder, 11, "search", "oi-magnifying-glass", "Search");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The lambda captures this call's tab key, so each button switches to its own tab. A null
    /// badgeCount makes the lifted comparison badgeCount &gt; 0 false, so leaving out the parameter
    /// draws no badge.
    /// </summary>
    private void RenderTabButton(RenderTreeBuilder builder, int sequence, string tab, string icon, string label, int? badgeCount = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "nav-link " + (activeTab == tab ? "active" : ""));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab(tab)));
        builder.AddMarkupContent(5, $"<span class=\"oi {icon}\"></span> {label}\r\n                    ");
        if (badgeCount > 0)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "badge bg-secondary ms-1");
            builder.AddContent(8, badgeCount.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders at most one child component for activeTab. The Project tab needs no Id, so a new
    /// project can be filled in, while Overview and the rest need one. A key that matches none of
    /// them renders an empty container.
    /// </summary>
    private void RenderTabContent(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-content project-tab-content");
        if (activeTab == "overview" && Id.HasValue)
        {
            // ProjectOverviewTab receives SetActiveTab, so it can switch this page's active tab.
            builder.OpenComponent<ProjectOverviewTab>(2);
            builder.AddComponentParameter(3, "Project", project);
            builder.AddComponentParameter(4, "ProjectId", Id.Value);
            builder.AddComponentParameter(5, "OnTabChange", EventCallback.Factory.Create<string>(this, SetActiveTab));
            builder.CloseComponent();
        }
        else if (activeTab == "project")
        {
            // The Project tab receives the same project object that SaveAsync sends, plus every
            // lookup list and the current counties.
            builder.OpenComponent<ProjectInfoTab>(6);
            builder.AddComponentParameter(7, "Project", project);
            builder.AddComponentParameter(8, "Phases", phases);
            builder.AddComponentParameter(9, "Statuses", statuses);
            builder.AddComponentParameter(10, "ProjectTypes", projectTypes);
            builder.AddComponentParameter(11, "PlansStatuses", plansStatuses);
            builder.AddComponentParameter(12, "States", states);
            builder.AddComponentParameter(13, "Counties", counties);
            // Routing the state change through OnStateChanged keeps the county list and the county
            // id in step with the chosen state.
            builder.AddComponentParameter(14, "OnStateChange", EventCallback.Factory.Create<int?>(this, OnStateChanged));
            builder.CloseComponent();
        }
        else if (Id.HasValue)
        {
            // Each case gets its own sequence number, so the diff treats switching between these
            // tabs as swapping one component for another.
            switch (activeTab)
            {
                case "addenda":
                    RenderProjectTab<ProjectAddendaTab>(builder, 15, Id.Value);
                    break;
                case "bidpackages":
                    RenderProjectTab<ProjectBidPackagesTab>(builder, 16, Id.Value);
                    break;
                case "bidders":
                    RenderProjectTab<ProjectBiddersTab>(builder, 17, Id.Value);
                    break;
                case "contacts":
                    RenderProjectTab<ProjectContactsTab>(builder, 18, Id.Value);
                    break;
                case "notes":
                    RenderProjectTab<ProjectNotesTab>(builder, 19, Id.Value);
                    break;
                case "messaging":
                    RenderProjectTab<ProjectMessagingTab>(builder, 20, Id.Value);
                    break;
                case "files":
                    RenderProjectTab<ProjectFilesTab>(builder, 21, Id.Value);
                    break;
                case "search":
                    RenderProjectTab<ProjectSearchTab>(builder, 22, Id.Value);
                    break;
            }
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared by the eight per-project tabs, which all take only a ProjectId parameter. The region
    /// lets its sequence numbers 0 and 1 repeat across callers without clashing.
    /// </summary>
    private static void RenderProjectTab<TComponent>(RenderTreeBuilder builder, int sequence, int projectId)
        where TComponent : notnull, IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TComponent>(0);
        builder.AddComponentParameter(1, "ProjectId", projectId);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws a Bootstrap-style modal without script: the "show" class and inline display:block make
    /// it visible, and a backdrop div is added as markup after it. Both the close icon and Cancel
    /// call CancelSmartPaste; Accept calls AcceptSmartPasteAsync.
    /// </summary>
    private void RenderSmartPastePreview(RenderTreeBuilder builder, int sequence, ProjectSmartPasteResult result)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade show");
        builder.AddAttribute(2, "style", "display: block;");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-xl");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        // Header
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddMarkupContent(10, "<h5 class=\"modal-title\"><span class=\"oi oi-clipboard me-2\"></span>Smart Paste Preview</h5>\r\n                    ");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn-close");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-body");
        builder.AddAttribute(17, "style", "max-height: 60vh; overflow-y: auto;");
        // The extraction's validation warning appears above the table, and only when it is
        // non-empty.
        if (!string.IsNullOrEmpty(result.ValidationWarning))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "alert alert-warning");
            builder.AddMarkupContent(20, "<span class=\"oi oi-warning me-2\"></span>");
            builder.AddContent(21, result.ValidationWarning);
            builder.CloseElement();
        }

        builder.OpenElement(22, "table");
        builder.AddAttribute(23, "class", "table table-bordered");
        builder.AddMarkupContent(24, "<thead><tr><th style=\"width: 30%\">Field</th>\r\n                                <th>Value</th></tr></thead>\r\n                        ");
        builder.OpenElement(25, "tbody");
        RenderPreviewRow(builder, 26, "Project Name", result.ProjectName);
        RenderPreviewRow(builder, 27, "Project Number", result.ProjectNumber);
        RenderPreviewRow(builder, 28, "Project Type", result.ProjectType);
        RenderPreviewRow(builder, 29, "Phase", result.Phase);
        RenderPreviewRow(builder, 30, "Status", result.Status);
        RenderPreviewRow(builder, 31, "Description", result.Description);
        RenderPreviewRow(builder, 32, "Address", result.Address);
        RenderPreviewRow(builder, 33, "Address 2", result.Address2);
        RenderPreviewRow(builder, 34, "City", result.City);
        RenderPreviewRow(builder, 35, "State", result.State);
        RenderPreviewRow(builder, 36, "County", result.County);
        RenderPreviewRow(builder, 37, "Zip Code", result.ZipCode);
        // Dates use the header's format, estimates use the current culture's "C" currency format,
        // and counts appear as plain numbers. Fields that are null become null strings, and
        // RenderPreviewRow skips them.
        RenderPreviewRow(builder, 38, "Bid Date", result.BidDate?.ToString("MMM dd, yyyy"));
        RenderPreviewRow(builder, 39, "Bid Time", result.BidTime);
        RenderPreviewRow(builder, 40, "Bid Location", result.BidLocation);
        RenderPreviewRow(builder, 41, "Pre-Bid Date", result.PreBidDate?.ToString("MMM dd, yyyy"));
        RenderPreviewRow(builder, 42, "Pre-Bid Time", result.PreBidTime);
        RenderPreviewRow(builder, 43, "Pre-Bid Location", result.PreBidLocation);
        RenderPreviewRow(builder, 44, "Estimate Low", result.EstimateLow?.ToString("C"));
        RenderPreviewRow(builder, 45, "Estimate High", result.EstimateHigh?.ToString("C"));
        RenderPreviewRow(builder, 46, "Estimate Description", result.EstimateDescription);
        RenderPreviewRow(builder, 47, "Plans Status", result.PlansStatus);
        RenderPreviewRow(builder, 48, "Plans Count", result.PlansCount?.ToString());
        RenderPreviewRow(builder, 49, "Specs Count", result.SpecsCount?.ToString());
        RenderPreviewRow(builder, 50, "Project URL", result.ProjectUrl);
        RenderPreviewRow(builder, 51, "Public Notes", result.Notes);
        RenderPreviewRow(builder, 52, "Internal Notes", result.InternalNotes);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Footer
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "modal-footer");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "btn btn-secondary");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
        builder.AddContent(59, "Cancel");
        builder.CloseElement();
        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "type", "button");
        builder.AddAttribute(62, "class", "btn btn-success");
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptSmartPasteAsync));
        builder.AddMarkupContent(64, "<span class=\"oi oi-check\"></span> Accept & Fill Form\r\n                    ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n    <div class=\"modal-backdrop fade show\"></div>");
        builder.CloseRegion();
    }

    /// <summary>
    /// Rows with null or empty values are left out, so the table lists only what was extracted.
    /// Each row has its own sequence number, which keeps the remaining rows matched correctly when
    /// others are skipped.
    /// </summary>
    private static void RenderPreviewRow(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(4, "td");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    #endregion
}
