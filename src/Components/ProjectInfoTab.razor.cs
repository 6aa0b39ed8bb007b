/*
 * Builds an editable form for a Project by writing the Blazor render tree by hand, in eight
 * sections running from basic details to settings. Most fields bind both ways: the current
 * property value is formatted with BindConverter into the control's value attribute, and an
 * onchange binder parses what the user enters and writes it back onto the Project parameter. The
 * private helpers open and close nested regions and elements, so each Open call must be matched by
 * its Close call in reverse order, or the tree is unbalanced. The state select does not bind
 * directly. HandleStateChange parses the chosen id, stores it on Project and passes it to the
 * parent through OnStateChange, and the county select stays disabled while no state is set.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;

namespace DesktopPlanroom.Components;

public class ProjectInfoTab : ComponentBase
{
    /// <summary>
    /// Used both to format and to parse the two date inputs, so values round-trip in the yyyy-MM-dd
    /// form that HTML date inputs read and send.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// The binders assign straight onto this object's properties, so edits land in whatever
    /// instance the parent passes in, not in a copy held here.
    /// </summary>
    [Parameter]
    public Project Project { get; set; } = new();

    /// <summary>
    /// Each of these lists only supplies option elements for a select; with the default empty list
    /// the select shows nothing but its prompt.
    /// </summary>
    [Parameter]
    public List<PhaseType> Phases { get; set; } = [];

    [Parameter]
    public List<StatusType> Statuses { get; set; } = [];

    [Parameter]
    public List<ProjectType> ProjectTypes { get; set; } = [];

    [Parameter]
    public List<PlansStatusType> PlansStatuses { get; set; } = [];

    [Parameter]
    public List<State> States { get; set; } = [];

    /// <summary>
    /// Options are rendered exactly as supplied, with no filtering by StateId in this component.
    /// </summary>
    [Parameter]
    public List<County> Counties { get; set; } = [];

    /// <summary>
    /// Receives the StateId that HandleStateChange has just stored, which is null when the prompt
    /// or a non-numeric value was chosen.
    /// </summary>
    [Parameter]
    public EventCallback<int?> OnStateChange { get; set; }

    [Inject]
    private ProjectService ProjectService { get; set; } = null!;

    /// <summary>
    /// Runs on every render and rebuilds the whole form from the current Project values, so
    /// anything changed by a binder shows up on the next pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Dates and numbers are formatted and parsed with the invariant culture, so the decimal
        // separator is always "." and does not follow the machine's culture, which number inputs
        // require.
        var invariant = CultureInfo.InvariantCulture;

        // This wrapper div stays open across all sections and is closed by the final CloseElement
        // at the end of the method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-content-panel");

        // Basic information
        OpenSection(builder, 10, "oi-folder", "Basic Information");

        // Row sequence numbers restart at 10 inside each section because OpenSection opened a
        // region, and sequence numbers only need to be unique and increasing within their
        // enclosing region.
        OpenRow(builder, 10);
        OpenField(builder, 10, "col-12", "Project Name", required: true);
        RenderInput(builder, "text", BindConverter.FormatValue(Project.ProjectName),
            EventCallback.Factory.CreateBinder(this, value => Project.ProjectName = value, Project.ProjectName));
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 11);
        OpenField(builder, 10, "col-md-4", "Project Number");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.ProjectNumber),
            EventCallback.Factory.CreateBinder(this, value => Project.ProjectNumber = value, Project.ProjectNumber),
            "Auto-generated if blank");
        CloseField(builder);
        OpenField(builder, 11, "col-md-4", "Project Type");
        // getId supplies each option's value, so the selected option's id text is what the binder
        // parses back into ProjectTypeId.
        RenderSelect(builder, BindConverter.FormatValue(Project.ProjectTypeId),
            EventCallback.Factory.CreateBinder(this, value => Project.ProjectTypeId = value, Project.ProjectTypeId),
            "Select Type...", ProjectTypes, type => type.Id, type => type.Name);
        CloseField(builder);
        OpenField(builder, 12, "col-md-4", "Phase");
        RenderSelect(builder, BindConverter.FormatValue(Project.PhaseTypeId),
            EventCallback.Factory.CreateBinder(this, value => Project.PhaseTypeId = value, Project.PhaseTypeId),
            "Select Phase...", Phases, phase => phase.Id, phase => phase.Name);
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 12);
        OpenField(builder, 10, "col-md-4", "Status");
        RenderSelect(builder, BindConverter.FormatValue(Project.StatusTypeId),
            EventCallback.Factory.CreateBinder(this, value => Project.StatusTypeId = value, Project.StatusTypeId),
            "Select Status...", Statuses, status => status.Id, status => status.Name);
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 13);
        OpenField(builder, 10, "col-12", "Description");
        RenderTextArea(builder, BindConverter.FormatValue(Project.Description),
            EventCallback.Factory.CreateBinder(this, value => Project.Description = value, Project.Description));
        CloseField(builder);
        CloseBlock(builder);

        CloseBlock(builder);

        // Location
        OpenSection(builder, 11, "oi-map-marker", "Location");

        OpenRow(builder, 10);
        OpenField(builder, 10, "col-12", "Address");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.Address),
            EventCallback.Factory.CreateBinder(this, value => Project.Address = value, Project.Address));
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 11);
        OpenField(builder, 10, "col-12", "Address 2");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.Address2),
            EventCallback.Factory.CreateBinder(this, value => Project.Address2 = value, Project.Address2));
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 12);
        OpenField(builder, 10, "col-md-4", "City");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.City),
            EventCallback.Factory.CreateBinder(this, value => Project.City = value, Project.City));
        CloseField(builder);
        OpenField(builder, 11, "col-md-4", "State");
        // Takes the raw StateId and a plain change handler instead of a binder, with bindsValue
        // false, so a selection goes through HandleStateChange, which also notifies the parent.
        RenderSelect(builder, Project.StateId,
            EventCallback.Factory.Create<ChangeEventArgs>(this, HandleStateChange),
            "Select State...", States, state => state.Id, state => state.Name, bindsValue: false);
        CloseField(builder);
        OpenField(builder, 12, "col-md-4", "Zip Code");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.ZipCode),
            EventCallback.Factory.CreateBinder(this, value => Project.ZipCode = value, Project.ZipCode));
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 13);
        OpenField(builder, 10, "col-md-4", "County");
        // Passes disabled as a bool every time, so the attribute is always considered; Blazor
        // drops a boolean attribute whose value is false, leaving the select enabled once StateId
        // has a value.
        RenderSelect(builder, BindConverter.FormatValue(Project.CountyId),
            EventCallback.Factory.CreateBinder(this, value => Project.CountyId = value, Project.CountyId),
            "Select County...", Counties, county => county.Id, county => county.Name,
            disabled: !Project.StateId.HasValue);
        CloseField(builder);
        CloseBlock(builder);

        CloseBlock(builder);

        // Bid information
        OpenSection(builder, 12, "oi-calendar", "Bid Information");

        OpenRow(builder, 10);
        OpenField(builder, 10, "col-md-4", "Bid Date");
        // The format and culture given to FormatValue must match those given to the binder, or a
        // value written by the date input would not parse back.
        RenderInput(builder, "date", BindConverter.FormatValue(Project.BidDate, DateFormat, invariant),
            EventCallback.Factory.CreateBinder(this, value => Project.BidDate = value, Project.BidDate, DateFormat, invariant));
        CloseField(builder);
        OpenField(builder, 11, "col-md-4", "Bid Time");
        // Bid times are kept as free text and are never parsed; the placeholder only hints at a
        // layout.
        RenderInput(builder, "text", BindConverter.FormatValue(Project.BidTime),
            EventCallback.Factory.CreateBinder(this, value => Project.BidTime = value, Project.BidTime),
            "e.g., 2:00 PM");
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 11);
        OpenField(builder, 10, "col-12", "Bid Location");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.BidLocation),
            EventCallback.Factory.CreateBinder(this, value => Project.BidLocation = value, Project.BidLocation));
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 12);
        OpenField(builder, 10, "col-md-4", "Pre-Bid Date");
        RenderInput(builder, "date", BindConverter.FormatValue(Project.PreBidDate, DateFormat, invariant),
            EventCallback.Factory.CreateBinder(this, value => Project.PreBidDate = value, Project.PreBidDate, DateFormat, invariant));
        CloseField(builder);
        OpenField(builder, 11, "col-md-4", "Pre-Bid Time");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.PreBidTime),
            EventCallback.Factory.CreateBinder(this, value => Project.PreBidTime = value, Project.PreBidTime),
            "e.g., 10:00 AM");
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 13);
        OpenField(builder, 10, "col-12", "Pre-Bid Location");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.PreBidLocation),
            EventCallback.Factory.CreateBinder(this, value => Project.PreBidLocation = value, Project.PreBidLocation));
        CloseField(builder);
        CloseBlock(builder);

        CloseBlock(builder);

        // Estimates
        OpenSection(builder, 13, "oi-dollar", "Estimates");

        OpenRow(builder, 10);
        OpenField(builder, 10, "col-md-4", "Estimate Low");
        // With the invariant culture a value such as 1250.5 is written as "1250.5" rather than
        // "1250,5", which a number input would reject in a comma-decimal culture.
        RenderInput(builder, "number", BindConverter.FormatValue(Project.EstimateLow, invariant),
            EventCallback.Factory.CreateBinder(this, value => Project.EstimateLow = value, Project.EstimateLow, invariant));
        CloseField(builder);
        OpenField(builder, 11, "col-md-4", "Estimate High");
        RenderInput(builder, "number", BindConverter.FormatValue(Project.EstimateHigh, invariant),
            EventCallback.Factory.CreateBinder(this, value => Project.EstimateHigh = value, Project.EstimateHigh, invariant));
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 11);
        OpenField(builder, 10, "col-12", "Estimate Description");
        RenderInput(builder, "text", BindConverter.FormatValue(Project.EstimateDescription),
            EventCallback.Factory.CreateBinder(this, value => Project.EstimateDescription = value, Project.EstimateDescription));
        CloseField(builder);
        CloseBlock(builder);

        CloseBlock(builder);

        // Document counts
        OpenSection(builder, 14, "oi-document", "Document Counts");

        OpenRow(builder, 10);
        OpenField(builder, 10, "col-md-4", "Plans Status");
        RenderSelect(builder, BindConverter.FormatValue(Project.PlansStatusTypeId),
            EventCallback.Factory.CreateBinder(this, value => Project.PlansStatusTypeId = value, Project.PlansStatusTypeId),
            "Select Status...", PlansStatuses, status => status.Id, status => status.Name);
        CloseField(builder);
        OpenField(builder, 11, "col-md-4", "Plans Count");
        RenderInput(builder, "number", BindConverter.FormatValue(Project.PlansCount, invariant),
            EventCallback.Factory.CreateBinder(this, value => Project.PlansCount = value, Project.PlansCount, invariant));
        CloseField(builder);
        OpenField(builder, 12, "col-md-4", "Specs Count");
        RenderInput(builder, "number", BindConverter.FormatValue(Project.SpecsCount, invariant),
            EventCallback.Factory.CreateBinder(this, value => Project.SpecsCount = value, Project.SpecsCount, invariant));
        CloseField(builder);
        CloseBlock(builder);

        CloseBlock(builder);

        // Project link
        OpenSection(builder, 15, "oi-link-intact", "Project URL");

        OpenRow(builder, 10);
        OpenField(builder, 10, "col-12", "Project URL");
        // Type "url" only lets the browser check the format; this code stores whatever text the
        // binder receives.
        RenderInput(builder, "url", BindConverter.FormatValue(Project.ProjectUrl),
            EventCallback.Factory.CreateBinder(this, value => Project.ProjectUrl = value, Project.ProjectUrl),
            "https://");
        CloseField(builder);
        CloseBlock(builder);

        CloseBlock(builder);

        // Notes
        OpenSection(builder, 16, "oi-comment-square", "Quick Notes");

        OpenRow(builder, 10);
        OpenField(builder, 10, "col-12", "Public Notes");
        RenderTextArea(builder, BindConverter.FormatValue(Project.Notes),
            EventCallback.Factory.CreateBinder(this, value => Project.Notes = value, Project.Notes));
        CloseField(builder);
        CloseBlock(builder);

        OpenRow(builder, 11);
        OpenField(builder, 10, "col-12", "Internal Notes");
        RenderTextArea(builder, BindConverter.FormatValue(Project.InternalNotes),
            EventCallback.Factory.CreateBinder(this, value => Project.InternalNotes = value, Project.InternalNotes));
        CloseField(builder);
        CloseBlock(builder);

        CloseBlock(builder);

        // Settings
        OpenSection(builder, 17, "oi-cog", "Settings");

        OpenRow(builder, 10);
        // Checkbox sequence numbers 10 and 11 are scoped to this row's region, and RenderCheckbox
        // opens a region of its own for the markup inside.
        RenderCheckbox(builder, 10, "isPublic", "Public Project", BindConverter.FormatValue(Project.IsPublic),
            EventCallback.Factory.CreateBinder(this, value => Project.IsPublic = value, Project.IsPublic));
        RenderCheckbox(builder, 11, "isFeatured", "Featured Project", BindConverter.FormatValue(Project.IsFeatured),
            EventCallback.Factory.CreateBinder(this, value => Project.IsFeatured = value, Project.IsFeatured));
        CloseBlock(builder);

        CloseBlock(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Opens a region at the caller's sequence number, then the section div and its heading;
    /// CloseBlock must be called later to close the div first and then the region.
    /// </summary>
    private static void OpenSection(RenderTreeBuilder builder, int sequence, string icon, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-section");
        builder.AddMarkupContent(2, $"<h4><span class=\"oi {icon}\"></span> {title}</h4>");
    }

    /// <summary>
    /// Same pattern as OpenSection but without a heading, and it is closed with the same CloseBlock
    /// call.
    /// </summary>
    private static void OpenRow(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
    }

    /// <summary>
    /// Closes one element and then one region, in the reverse of the order OpenSection and OpenRow
    /// open them, so it serves both.
    /// </summary>
    private static void CloseBlock(RenderTreeBuilder builder)
    {
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Opens a region and two nested divs, a column div and an mb-3 wrapper, plus the label, using
    /// sequences 0 to 4; the control helpers then use 10 and up, so their numbers stay higher than
    /// the label's within this region.
    /// </summary>
    private static void OpenField(RenderTreeBuilder builder, int sequence, string columnClass, string label, bool required = false)
    {
        // A required field only gets the extra "required" class on its label; nothing here
        // enforces a value.
        var labelClass = required ? "form-label required" : "form-label";

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mb-3");
        builder.AddMarkupContent(4, $"<label class=\"{labelClass}\">{label}</label>");
    }

    /// <summary>
    /// Must follow exactly one OpenField: it closes the inner div, then the column div, then the
    /// region that OpenField opened.
    /// </summary>
    private static void CloseField(RenderTreeBuilder builder)
    {
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes one input element under the region that OpenField opened; the onchange callback is
    /// the binder that parses the text and assigns it to the Project property.
    /// </summary>
    private static void RenderInput(RenderTreeBuilder builder, string type, string? value,
        EventCallback<ChangeEventArgs> onChange, string? placeholder = null)
    {
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", type);
        builder.AddAttribute(12, "class", "form-control");
        // Sequence 13 appears only when a placeholder is given; skipping a number is fine because
        // sequence numbers only need to increase.
        if (placeholder != null)
        {
            builder.AddAttribute(13, "placeholder", placeholder);
        }
        builder.AddAttribute(14, "value", value);
        builder.AddAttribute(15, "onchange", onChange);
        // Applies to the attribute frame just added, so it must come straight after the onchange
        // attribute; it marks that handler as updating "value", the same way @bind does, so
        // re-rendering does not overwrite what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Same binding pattern as RenderInput, but writes a textarea with a fixed height of three
    /// rows.
    /// </summary>
    private static void RenderTextArea(RenderTreeBuilder builder, string? value, EventCallback<ChangeEventArgs> onChange)
    {
        builder.OpenElement(10, "textarea");
        builder.AddAttribute(11, "class", "form-control");
        builder.AddAttribute(12, "rows", "3");
        builder.AddAttribute(13, "value", value);
        builder.AddAttribute(14, "onchange", onChange);
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Writes a select with a prompt option first and then one option per item, taking its value
    /// from getId and its text from getName; for items with ids 3 and 7, the option values are the
    /// prompt's, "3" and "7".
    /// </summary>
    private static void RenderSelect<TItem>(RenderTreeBuilder builder, object? value,
        EventCallback<ChangeEventArgs> onChange, string prompt, IEnumerable<TItem> items,
        Func<TItem, object?> getId, Func<TItem, string?> getName,
        bool bindsValue = true, bool? disabled = null)
    {
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "class", "form-control");
        // The disabled attribute is written only when the caller passes a value; a null leaves it
        // out entirely.
        if (disabled.HasValue)
        {
            builder.AddAttribute(12, "disabled", disabled.Value);
        }
        builder.AddAttribute(13, "value", value);
        builder.AddAttribute(14, "onchange", onChange);
        // Only controls driven by a binder mark "value" as updated by onchange; the state select
        // leaves this off and relies on HandleStateChange.
        if (bindsValue)
        {
            builder.SetUpdatesAttributeName("value");
        }

        builder.OpenElement(15, "option");
        // AddAttribute with no value adds a boolean true attribute, so the prompt option carries
        // an empty value; picking it sends an empty string, which HandleStateChange turns into
        // null.
        builder.AddAttribute(16, "value");
        builder.AddContent(17, prompt);
        builder.CloseElement();

        // Every option reuses sequences 18 to 20, so the diff matches options by position and uses
        // no keys; a reordered list is updated option by option.
        foreach (var item in items)
        {
            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "value", getId(item));
            builder.AddContent(20, getName(item));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the checkbox and its label in a region, a column div and a form-check div; the label's
    /// for attribute points to the id, so each id must be unique on the page.
    /// </summary>
    private static void RenderCheckbox(RenderTreeBuilder builder, int sequence, string id, string label,
        bool value, EventCallback<ChangeEventArgs> onChange)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-4");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-check");

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        builder.AddAttribute(6, "class", "form-check-input");
        builder.AddAttribute(7, "id", id);
        builder.AddAttribute(8, "checked", value);
        builder.AddAttribute(9, "onchange", onChange);
        // Uses "checked" rather than "value" because a checkbox's change event reports its checked
        // state, which the bool binder reads.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();

        // Places a newline between the input and the label, giving the same whitespace as markup
        // written on separate lines.
        builder.AddMarkupContent(10, "\n");
        builder.AddMarkupContent(11, $"<label class=\"form-check-label\" for=\"{id}\">{label}</label>");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Turns the selected option's value into StateId and then awaits OnStateChange with it; only
    /// StateId is changed here, and CountyId keeps whatever value it had.
    /// </summary>
    private async Task HandleStateChange(ChangeEventArgs e)
    {
        // A null value, an empty string from the prompt or any non-numeric text fails TryParse and
        // clears StateId to null; "12" stores 12.
        if (int.TryParse(e.Value?.ToString(), out var stateId))
        {
            Project.StateId = stateId;
        }
        else
        {
            Project.StateId = null;
        }

        // Invoke callback to notify parent component
        await OnStateChange.InvokeAsync(Project.StateId);
    }
}
