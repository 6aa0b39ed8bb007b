/*
 * A Blazor tab for composing an email about one project and handing it to the system email client.
 * The render tree is built by hand: BuildRenderTree draws a spinner until project data is loaded,
 * then the compose and summary sections, plus either modal when its flag is set. All markup goes
 * through small helpers that share a sequence-offset scheme and attach the same scope attribute.
 * Subject, body and the three recipient lists are shared state that is read by the render code,
 * the preview and the send path. Placeholders are filled from the loaded project, state and county
 * when a template is picked, when previewing and again when the message is opened in the email
 * client.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;

namespace DesktopPlanroom.Components;

public class ProjectMessagingTab : ComponentBase
{
    /// <summary>
    /// Scope attribute stamped onto every element opened through OpenScoped; the literal markup
    /// strings repeat the same token by hand, so both must change together for the scoped styles to
    /// keep matching.
    /// </summary>
    private const string ScopeAttribute = "b-w8ut7xbmf9";

    [Parameter]
    public int ProjectId { get; set; }

    [Inject]
    private ProjectService ProjectService { get; set; } = null!;

    [Inject]
    private MessagingService MessagingService { get; set; } = null!;

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    /// <summary>
    /// Lookup data filled by LoadDataAsync; state and county stay null when the project has no
    /// matching ids, and placeholder replacement receives them as they are.
    /// </summary>
    private Project? project;
    private State? state;
    private County? county;
    private List<MessageTemplate> templates = new();

    /// <summary>
    /// Recipient lists are handed to RecipientPicker instances as parameters and replaced through
    /// their change callbacks, so these fields always hold the pickers' latest lists.
    /// </summary>
    private List<MessagingService.EmailRecipient> toRecipients = new();
    private List<MessagingService.EmailRecipient> ccRecipients = new();
    private List<MessagingService.EmailRecipient> bccRecipients = new();
    private string subject = "";
    private string body = "";

    /// <summary>
    /// Zero until the first successful pass of OnParametersSetAsync; isLoaded derives from it, so
    /// the spinner shows for any ProjectId of zero or below.
    /// </summary>
    private int loadedProjectId;
    private bool isLoaded => loadedProjectId > 0;
    private bool showPreview;
    private bool showPlaceholderHelp;
    private string previewSubject = "";
    private string previewBody = "";
    /// <summary>
    /// Id from the template dropdown; it becomes null when the blank option is chosen and when
    /// ClearForm runs.
    /// </summary>
    private int? selectedTemplateId;
    /// <summary>
    /// Captured only for the To picker, and only once it has rendered; the quick-add handlers do
    /// nothing while it is null.
    /// </summary>
    private RecipientPicker? toRecipientPicker;

    /// <summary>
    /// Sending needs at least one To address and a subject that is not blank; CC and BCC are
    /// optional.
    /// </summary>
    private bool CanSend => toRecipients.Any() && !string.IsNullOrWhiteSpace(subject);

    /// <summary>
    /// The modals are emitted after the panel's closing tag, so they render as siblings of the tab
    /// content rather than inside it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 0, "div", "tab-content-panel");
        if (!isLoaded)
        {
            // The literal markup must carry the scope token itself, since OpenScoped is not used
            // for it.
            builder.AddMarkupContent(3, "<div class=\"loading-spinner\" b-w8ut7xbmf9><span class=\"spinner-border text-primary\" b-w8ut7xbmf9></span> <span class=\"ms-2\" b-w8ut7xbmf9>Loading...</span></div>");
        }
        else
        {
            RenderComposeSection(builder);
            RenderSummarySection(builder);
        }
        builder.CloseElement();

        if (showPreview)
        {
            RenderPreviewModal(builder);
        }

        if (showPlaceholderHelp)
        {
            RenderPlaceholderHelpModal(builder);
        }
    }

    /// <summary>
    /// Sequence numbers step in tens for buttons and threes for scoped elements because each helper
    /// uses fixed offsets from the number it is given; an overlap would confuse the renderer's
    /// diffing between renders.
    /// </summary>
    private void RenderComposeSection(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 10, "div", "section-card");
        builder.AddMarkupContent(13, "<div class=\"section-title\" b-w8ut7xbmf9><span class=\"oi oi-envelope-closed me-2\" b-w8ut7xbmf9></span> Compose Message </div>");
        OpenScoped(builder, 14, "div", "section-content");

        // Template selection
        OpenScoped(builder, 20, "div", "row mb-3");
        OpenScoped(builder, 23, "div", "col-md-6");
        builder.AddMarkupContent(26, "<label class=\"form-label\" b-w8ut7xbmf9>Email Template</label>");
        OpenScoped(builder, 27, "select", "form-select");
        // A plain onchange handler rather than a two-way binding, so the select does not reflect
        // selectedTemplateId when the form is cleared.
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTemplateSelected));
        // The placeholder option's value attribute carries no number, so choosing it fails
        // int.TryParse in OnTemplateSelected and clears the selection.
        OpenScoped(builder, 31, "option", null);
        builder.AddAttribute(34, "value");
        builder.AddContent(35, "-- Select a template --");
        builder.CloseElement();
        // Every option reuses sequences 36 to 40; without keys the renderer matches options by
        // position when the template list changes.
        foreach (var template in templates)
        {
            OpenScoped(builder, 36, "option", null);
            builder.AddAttribute(39, "value", template.Id);
            builder.AddContent(40, template.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        OpenScoped(builder, 41, "div", "col-md-6 d-flex align-items-end");
        RenderButton(builder, 50, "btn btn-outline-secondary btn-sm", OnClick(ShowPlaceholderHelp),
            "<span class=\"oi oi-info me-1\" b-w8ut7xbmf9></span> View Available Placeholders");
        builder.CloseElement();
        builder.CloseElement();

        // To recipients
        OpenScoped(builder, 60, "div", "row mb-3");
        OpenScoped(builder, 63, "div", "col-12");
        OpenScoped(builder, 66, "div", "d-flex justify-content-between align-items-center mb-2");
        builder.AddMarkupContent(69, "<label class=\"form-label mb-0\" b-w8ut7xbmf9>To <span class=\"text-danger\" b-w8ut7xbmf9>*</span></label>");
        OpenScoped(builder, 70, "div", "quick-add-buttons");
        RenderButton(builder, 80, "btn btn-outline-secondary btn-sm", OnClick(AddAllProjectContacts),
            "<span class=\"oi oi-briefcase me-1\" b-w8ut7xbmf9></span> Project Contacts", "Add all project contacts");
        builder.AddMarkupContent(88, " ");
        RenderButton(builder, 90, "btn btn-outline-secondary btn-sm", OnClick(AddAllBidders),
            "<span class=\"oi oi-people me-1\" b-w8ut7xbmf9></span> Bidders", "Add all bidders and plan holders");
        builder.CloseElement();
        builder.CloseElement();
        // Only the To picker shows quick-select and has its reference captured, which is what
        // AddAllProjectContacts and AddAllBidders rely on.
        RenderRecipientPicker(builder, 100, "Search contacts or type email address...", true,
            toRecipients, value => toRecipients = value, picker => toRecipientPicker = picker);
        builder.CloseElement();
        builder.CloseElement();

        // CC and BCC recipients
        OpenScoped(builder, 110, "div", "row mb-3");
        OpenScoped(builder, 113, "div", "col-md-6");
        builder.AddMarkupContent(116, "<label class=\"form-label\" b-w8ut7xbmf9>CC</label>");
        RenderRecipientPicker(builder, 117, "Add CC recipients...", false,
            ccRecipients, value => ccRecipients = value);
        builder.CloseElement();
        OpenScoped(builder, 130, "div", "col-md-6");
        builder.AddMarkupContent(133, "<label class=\"form-label\" b-w8ut7xbmf9>BCC</label>");
        RenderRecipientPicker(builder, 134, "Add BCC recipients...", false,
            bccRecipients, value => bccRecipients = value);
        builder.CloseElement();
        builder.CloseElement();

        // Subject
        OpenScoped(builder, 140, "div", "row mb-3");
        OpenScoped(builder, 143, "div", "col-12");
        builder.AddMarkupContent(146, "<label class=\"form-label\" b-w8ut7xbmf9>Subject</label>");
        OpenScoped(builder, 147, "input", "form-control");
        builder.AddAttribute(150, "type", "text");
        builder.AddAttribute(151, "placeholder", "Email subject");
        // Value, oninput binder and SetUpdatesAttributeName together give input-event binding, so
        // subject updates on every keystroke and CanSend reacts immediately.
        builder.AddAttribute(152, "value", BindConverter.FormatValue(subject));
        builder.AddAttribute(153, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => subject = value!, subject));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Body
        OpenScoped(builder, 160, "div", "row mb-3");
        OpenScoped(builder, 163, "div", "col-12");
        builder.AddMarkupContent(166, "<label class=\"form-label\" b-w8ut7xbmf9>Message Body</label>");
        OpenScoped(builder, 167, "textarea", "form-control message-body");
        builder.AddAttribute(170, "rows", "12");
        builder.AddAttribute(171, "placeholder", "Compose your message...");
        builder.AddAttribute(172, "value", BindConverter.FormatValue(body));
        builder.AddAttribute(173, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => body = value!, body));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Actions
        OpenScoped(builder, 180, "div", "row");
        OpenScoped(builder, 183, "div", "col-12 d-flex gap-2");
        // Disabled is recomputed from CanSend on each render; OpenInEmailClient checks CanSend
        // again in case it is invoked anyway.
        RenderButton(builder, 190, "btn btn-primary", OnClick(OpenInEmailClient),
            "<span class=\"oi oi-envelope-open me-1\" b-w8ut7xbmf9></span> Open in Email Client", disabled: !CanSend);
        RenderButton(builder, 200, "btn btn-outline-secondary", OnClick(PreviewMessage),
            "<span class=\"oi oi-eye me-1\" b-w8ut7xbmf9></span> Preview");
        RenderButton(builder, 210, "btn btn-outline-danger ms-auto", OnClick(ClearForm),
            "<span class=\"oi oi-x me-1\" b-w8ut7xbmf9></span> Clear");
        builder.CloseElement();
        builder.CloseElement();

        // In practice this reduces to an empty To list, since an empty list already makes CanSend
        // false; a blank subject with recipients shows no alert.
        if (!CanSend && toRecipients.Count == 0)
        {
            builder.AddMarkupContent(220, "<div class=\"alert alert-info mt-3 mb-0\" b-w8ut7xbmf9><span class=\"oi oi-info me-2\" b-w8ut7xbmf9></span> Add at least one recipient to send the message. </div>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Counts are read at render time, so they follow picker changes because each change callback
    /// re-renders this component.
    /// </summary>
    private void RenderSummarySection(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 300, "div", "section-card mt-3");
        builder.AddMarkupContent(303, "<div class=\"section-title section-title-secondary\" b-w8ut7xbmf9><span class=\"oi oi-info me-2\" b-w8ut7xbmf9></span> Message Summary </div>");
        OpenScoped(builder, 304, "div", "section-content");
        OpenScoped(builder, 307, "div", "row");
        RenderStat(builder, 310, "To Recipients", toRecipients.Count);
        RenderStat(builder, 330, "CC Recipients", ccRecipients.Count);
        RenderStat(builder, 350, "BCC Recipients", bccRecipients.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses offsets 0 to 10 from sequence, for example 310 to 320 for the first stat, which is why
    /// callers space stats twenty apart.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, int sequence, string label, int count)
    {
        OpenScoped(builder, sequence, "div", "col-md-4");
        OpenScoped(builder, sequence + 3, "div", "stat-item");
        // Label is concatenated into raw markup without encoding; callers pass fixed strings.
        builder.AddMarkupContent(sequence + 6, "<span class=\"stat-label\" b-w8ut7xbmf9>" + label + "</span> ");
        OpenScoped(builder, sequence + 7, "span", "stat-value");
        builder.AddContent(sequence + 10, count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows previewSubject and previewBody, the placeholder-filled copies made by PreviewMessage,
    /// while the recipient lines read the live lists and can change while the modal is open.
    /// </summary>
    private void RenderPreviewModal(RenderTreeBuilder builder)
    {
        OpenModal(builder, 400, "modal-dialog modal-lg",
            "<h5 class=\"modal-title\" b-w8ut7xbmf9><span class=\"oi oi-eye me-2\" b-w8ut7xbmf9></span>Message Preview</h5>",
            ClosePreview);

        OpenScoped(builder, 430, "div", "modal-body");
        RenderPreviewLine(builder, 440, "To:", string.Join(", ", toRecipients.Select(r => r.Email)));
        if (ccRecipients.Any())
        {
            RenderPreviewLine(builder, 450, "CC:", string.Join(", ", ccRecipients.Select(r => r.Email)));
        }
        if (bccRecipients.Any())
        {
            RenderPreviewLine(builder, 460, "BCC:", string.Join(", ", bccRecipients.Select(r => r.Email)));
        }
        RenderPreviewLine(builder, 470, "Subject:", previewSubject);
        builder.AddMarkupContent(480, "<hr b-w8ut7xbmf9>");
        OpenScoped(builder, 481, "div", "preview-body");
        // A pre element keeps the body's line breaks and spacing as typed; AddContent encodes the
        // text.
        OpenScoped(builder, 484, "pre", null);
        builder.AddContent(487, previewBody);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        OpenScoped(builder, 490, "div", "modal-footer");
        RenderButton(builder, 500, "btn btn-secondary", OnClick(ClosePreview), "Close");
        RenderButton(builder, 510, "btn btn-primary", OnClick(OpenInEmailClient),
            "<span class=\"oi oi-envelope-open me-1\" b-w8ut7xbmf9></span> Open in Email Client", disabled: !CanSend);
        builder.CloseElement();

        CloseModal(builder, 520);
    }

    /// <summary>
    /// Uses offsets 0 to 7 from sequence, so callers space preview lines ten apart.
    /// </summary>
    private static void RenderPreviewLine(RenderTreeBuilder builder, int sequence, string label, string text)
    {
        OpenScoped(builder, sequence, "div", "preview-section");
        builder.AddMarkupContent(sequence + 3, "<strong b-w8ut7xbmf9>" + label + "</strong> ");
        OpenScoped(builder, sequence + 4, "span", null);
        builder.AddContent(sequence + 7, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Rows come from MessagingService.AvailablePlaceholders, read on every render while the modal
    /// is open.
    /// </summary>
    private void RenderPlaceholderHelpModal(RenderTreeBuilder builder)
    {
        OpenModal(builder, 600, "modal-dialog",
            "<h5 class=\"modal-title\" b-w8ut7xbmf9><span class=\"oi oi-code me-2\" b-w8ut7xbmf9></span>Available Placeholders</h5>",
            ClosePlaceholderHelp);

        OpenScoped(builder, 630, "div", "modal-body");
        builder.AddMarkupContent(633, "<p class=\"text-muted\" b-w8ut7xbmf9>Use these placeholders in your subject or body. They will be replaced with actual project values.</p>");
        OpenScoped(builder, 634, "table", "table table-sm");
        builder.AddMarkupContent(637, "<thead b-w8ut7xbmf9><tr b-w8ut7xbmf9><th b-w8ut7xbmf9>Placeholder</th> <th b-w8ut7xbmf9>Description</th></tr></thead>");
        OpenScoped(builder, 638, "tbody", null);
        // Each row reuses sequences 641 to 654, matched by position across renders.
        foreach (var placeholder in MessagingService.AvailablePlaceholders)
        {
            OpenScoped(builder, 641, "tr", null);
            OpenScoped(builder, 644, "td", null);
            OpenScoped(builder, 647, "code", null);
            builder.AddContent(650, placeholder.Key);
            builder.CloseElement();
            builder.CloseElement();
            OpenScoped(builder, 651, "td", null);
            builder.AddContent(654, placeholder.Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        OpenScoped(builder, 660, "p", "text-muted small mb-0");
        builder.AddMarkupContent(663, "<strong b-w8ut7xbmf9>Conditional blocks:</strong> Use ");
        OpenScoped(builder, 664, "code", null);
        builder.AddContent(667, "{{#if FieldName}}content{{/if}}");
        builder.CloseElement();
        builder.AddMarkupContent(668, " to include content only if a field has a value. ");
        builder.CloseElement();
        builder.CloseElement();

        OpenScoped(builder, 670, "div", "modal-footer");
        RenderButton(builder, 680, "btn btn-secondary", OnClick(ClosePlaceholderHelp), "Close");
        builder.CloseElement();

        CloseModal(builder, 690);
    }

    /// <summary>
    /// Opens the outer modal, dialog and content elements and leaves them open; only the header is
    /// closed here, so every call must be paired with CloseModal after the body and footer are
    /// added.
    /// </summary>
    private void OpenModal(RenderTreeBuilder builder, int sequence, string dialogClass, string titleMarkup, Action close)
    {
        OpenScoped(builder, sequence, "div", "modal fade show");
        // The modal is shown with an inline display style rather than a script, so it appears and
        // disappears purely with the boolean flag that guards its rendering.
        builder.AddAttribute(sequence + 3, "style", "display: block;");
        builder.AddAttribute(sequence + 4, "tabindex", "-1");
        OpenScoped(builder, sequence + 5, "div", dialogClass);
        OpenScoped(builder, sequence + 8, "div", "modal-content");
        OpenScoped(builder, sequence + 11, "div", "modal-header");
        builder.AddMarkupContent(sequence + 14, titleMarkup);
        // The header close button invokes the same callback as the footer Close button, so both
        // clear the same flag.
        RenderButton(builder, sequence + 15, "btn-close", OnClick(close), "");
        builder.CloseElement();
    }

    /// <summary>
    /// Closes the content, dialog and outer modal elements left open by OpenModal, then adds the
    /// backdrop as a sibling after them.
    /// </summary>
    private static void CloseModal(RenderTreeBuilder builder, int sequence)
    {
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(sequence, "<div class=\"modal-backdrop fade show\" b-w8ut7xbmf9></div>");
    }

    /// <summary>
    /// Uses offsets 0 to 6 from sequence; the reference-capture frame is added only when capture is
    /// supplied.
    /// </summary>
    private void RenderRecipientPicker(RenderTreeBuilder builder, int sequence, string placeholder, bool showQuickSelect,
        List<MessagingService.EmailRecipient> recipients, Action<List<MessagingService.EmailRecipient>> setRecipients,
        Action<RecipientPicker>? capture = null)
    {
        builder.OpenComponent<RecipientPicker>(sequence);
        builder.AddComponentParameter(sequence + 1, "ProjectId", ProjectId);
        builder.AddComponentParameter(sequence + 2, "Placeholder", placeholder);
        builder.AddComponentParameter(sequence + 3, "ShowQuickSelect", showQuickSelect);
        builder.AddComponentParameter(sequence + 4, "SelectedRecipients", recipients);
        // The callback is created with this component as receiver, so after the list field is
        // replaced this component re-renders and the summary counts and CanSend update.
        builder.AddComponentParameter(sequence + 5, "SelectedRecipientsChanged", EventCallback.Factory.Create(this, setRecipients));
        if (capture != null)
        {
            builder.AddComponentReferenceCapture(sequence + 6, picker => capture((RecipientPicker)picker));
        }
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses offsets 0 to 7 from sequence; contentMarkup is inserted as raw markup, so callers pass
    /// fixed HTML strings.
    /// </summary>
    private static void RenderButton(RenderTreeBuilder builder, int sequence, string cssClass,
        EventCallback<MouseEventArgs> onClick, string contentMarkup, string? title = null, bool disabled = false)
    {
        OpenScoped(builder, sequence, "button", cssClass);
        builder.AddAttribute(sequence + 3, "type", "button");
        builder.AddAttribute(sequence + 4, "onclick", onClick);
        // A null title and a false disabled value leave the attribute out of the rendered element.
        builder.AddAttribute(sequence + 5, "title", title);
        builder.AddAttribute(sequence + 6, "disabled", disabled);
        builder.AddMarkupContent(sequence + 7, contentMarkup);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses offset 0 for the element, 1 for the class attribute when one is given and 2 for the
    /// scope attribute, so every caller leaves at least three sequence numbers per element.
    /// </summary>
    private static void OpenScoped(RenderTreeBuilder builder, int sequence, string element, string? cssClass)
    {
        builder.OpenElement(sequence, element);
        if (cssClass != null)
        {
            builder.AddAttribute(sequence + 1, "class", cssClass);
        }
        builder.AddAttribute(sequence + 2, ScopeAttribute);
    }

    private EventCallback<MouseEventArgs> OnClick(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    private EventCallback<MouseEventArgs> OnClick(Func<Task> action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    protected override async Task OnParametersSetAsync()
    {
        // Loads once per project: later parameter sets reload only for a changed ProjectId. A
        // ProjectId of zero or below keeps the spinner shown.
        if (ProjectId > 0 && ProjectId != loadedProjectId)
        {
            // loadedProjectId is set after the load returns, and LoadDataAsync catches its own
            // errors, so a failed load still ends the spinner and is not retried for the same
            // ProjectId.
            await LoadDataAsync();
            loadedProjectId = ProjectId;
        }
    }

    /// <summary>
    /// Fetches the project first, then resolves state and county from lookup lists, then loads
    /// templates; templates still load when the project is not found.
    /// </summary>
    private async Task LoadDataAsync()
    {
        try
        {
            project = await ProjectService.GetProjectByIdAsync(ProjectId);
            if (project != null)
            {
                if (project.StateId.HasValue)
                {
                    var states = await ProjectService.GetStatesAsync();
                    state = states.FirstOrDefault(s => s.Id == project.StateId);
                }
                // Counties are fetched per state, so a county id is only resolved when a state id
                // is present as well.
                if (project.CountyId.HasValue && project.StateId.HasValue)
                {
                    var counties = await ProjectService.GetCountiesByStateAsync(project.StateId.Value);
                    county = counties.FirstOrDefault(c => c.Id == project.CountyId);
                }
            }

            templates = await MessagingService.GetAllTemplatesAsync();
        }
        catch (Exception ex)
        {
            // Errors are written to the console and shown in a dialog; fields already assigned
            // before the failure keep their values.
            Console.WriteLine($"Error loading messaging data: {ex.Message}");
            DialogService.ShowError($"Error loading messaging data: {ex.Message}", "Messaging");
        }
    }

    /// <summary>
    /// Picking a template overwrites subject and body with placeholder-filled text, discarding
    /// anything typed before; nothing changes when the project failed to load or the id matches no
    /// template.
    /// </summary>
    private void OnTemplateSelected(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int templateId))
        {
            selectedTemplateId = templateId;
            var template = templates.FirstOrDefault(t => t.Id == templateId);
            if (template != null && project != null)
            {
                subject = MessagingService.ReplacePlaceholders(template.Subject, project, state, county);
                body = MessagingService.ReplacePlaceholders(template.Body, project, state, county);
            }
        }
        else
        {
            selectedTemplateId = null;
        }
    }

    /// <summary>
    /// Fills placeholders into separate preview fields, leaving subject and body as typed; the
    /// modal shows only when a project is loaded.
    /// </summary>
    private void PreviewMessage()
    {
        if (project == null) return;

        // Process placeholders with project data
        previewSubject = MessagingService.ReplacePlaceholders(subject, project, state, county);
        previewBody = MessagingService.ReplacePlaceholders(body, project, state, county);
        showPreview = true;
    }

    private void ClosePreview()
    {
        showPreview = false;
    }

    private void ShowPlaceholderHelp()
    {
        showPlaceholderHelp = true;
    }

    private void ClosePlaceholderHelp()
    {
        showPlaceholderHelp = false;
    }

    /// <summary>
    /// Placeholders are filled again at send time, so text edited after choosing a template is
    /// processed too.
    /// </summary>
    private void OpenInEmailClient()
    {
        if (project == null || !CanSend) return;

        try
        {
            var processedSubject = MessagingService.ReplacePlaceholders(subject, project, state, county);
            var processedBody = MessagingService.ReplacePlaceholders(body, project, state, county);

            // Only the email addresses are passed on; any other recipient data from the pickers
            // does not reach the mailto URL.
            var mailtoUrl = MessagingService.GenerateMailtoUrl(
                toRecipients.Select(r => r.Email),
                ccRecipients.Select(r => r.Email),
                bccRecipients.Select(r => r.Email),
                processedSubject,
                processedBody);

            MessagingService.OpenEmailClient(mailtoUrl);
            // The preview closes only after the email client call returns; on an exception the
            // error dialog appears and the preview stays open.
            showPreview = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error opening email client: {ex.Message}");
            DialogService.ShowError($"Error opening email client: {ex.Message}", "Open in Email Client");
        }
    }

    /// <summary>
    /// The recipient lists are emptied in place, and they are the same list objects passed to the
    /// pickers as SelectedRecipients.
    /// </summary>
    private void ClearForm()
    {
        toRecipients.Clear();
        ccRecipients.Clear();
        bccRecipients.Clear();
        subject = "";
        body = "";
        selectedTemplateId = null;
    }

    /// <summary>
    /// Delegates to the To picker, which adds the contacts and reports its updated list back
    /// through the change callback.
    /// </summary>
    private async Task AddAllProjectContacts()
    {
        if (toRecipientPicker != null)
        {
            await toRecipientPicker.AddProjectContactsAsync();
        }
    }

    /// <summary>
    /// Same delegation as AddAllProjectContacts, using the picker's bidder list; does nothing
    /// before the To picker has rendered.
    /// </summary>
    private async Task AddAllBidders()
    {
        if (toRecipientPicker != null)
        {
            await toRecipientPicker.AddBiddersAsync();
        }
    }
}
