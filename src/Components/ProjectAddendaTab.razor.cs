/*
 * Renders a project's addenda tab directly with RenderTreeBuilder: an add form, a table of the
 * project's addenda, and three overlay dialogs for editing, confirming a delete and previewing
 * AI-extracted addenda. OnParametersSetAsync loads the addenda types and the addenda through
 * ProjectService whenever a positive ProjectId differs from the last one loaded, and successful
 * saves and deletes end by reloading the list from the service. Which dialog shows depends only on
 * fields: a non-null editingAddendum, a non-null deletingAddendum and a non-empty
 * smartPasteResults each open their own dialog, and clearing the field closes it. The busy flags
 * disable buttons and swap in spinners; handlers set them, force a render before awaiting, and
 * clear them in finally blocks. Smart paste reads the clipboard, asks AiService to extract
 * addenda, and on acceptance saves each result in turn, mapping its type name onto a loaded type.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;

namespace DesktopPlanroom.Components;

/// <summary>
/// Project Addenda Tab component for managing project addenda.
/// </summary>
public class ProjectAddendaTab : ComponentBase
{
    /// <summary>
    /// One backdrop markup string shared by all three dialogs; each dialog adds it after closing
    /// its own outer div, so the backdrop renders as a sibling of the dialog rather than inside it.
    /// </summary>
    private const string ModalBackdrop = "<div class=\"modal-backdrop fade show\"></div>";

    /// <summary>
    /// The framework injects these properties before parameters are set, so the null-forgiving
    /// initializers only silence nullable warnings and the services are available in
    /// OnParametersSetAsync.
    /// </summary>
    [Inject]
    private ProjectService ProjectService { get; set; } = null!;

    [Inject]
    private AppSettingsService AppSettingsService { get; set; } = null!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private AiService AiService { get; set; } = null!;

    /// <summary>
    /// The ID of the project.
    /// </summary>
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// The project's addenda as last returned by ProjectService, rendered in that order;
    /// RefreshAddendaAsync replaces the whole list rather than patching it.
    /// </summary>
    private List<ProjectAddendum> addenda = [];
    /// <summary>
    /// Loaded once per project; its first entry is the default type for the add form and the
    /// fallback for smart-paste results whose type name matches nothing.
    /// </summary>
    private List<AddendaType> addendaTypes = [];
    /// <summary>
    /// Backs the add form: the input setters write straight into this instance, and it is replaced
    /// by a fresh one after a successful add.
    /// </summary>
    private ProjectAddendum newAddendum = new();
    /// <summary>
    /// A detached copy of the row being edited; while it is non-null the edit dialog is rendered.
    /// </summary>
    private ProjectAddendum? editingAddendum;
    /// <summary>
    /// The list's own instance of the row chosen for deletion; while it is non-null the confirm
    /// dialog is rendered.
    /// </summary>
    private ProjectAddendum? deletingAddendum;
    /// <summary>
    /// Shared by the Add button and the smart-paste accept button, so while either operation runs
    /// both buttons are disabled.
    /// </summary>
    private bool isAdding;
    private bool isDeleting;
    /// <summary>
    /// Project whose data is currently loaded; it only changes after a load completes, so a load
    /// that throws is retried on the next parameter set.
    /// </summary>
    private int loadedProjectId;
    /// <summary>
    /// Read from settings on each project load; when false the Smart Paste button is not rendered
    /// at all.
    /// </summary>
    private bool isAiConfigured;
    private bool isSmartPasting;
    /// <summary>
    /// Null or empty keeps the preview dialog closed; AcceptSmartPasteAsync removes entries from
    /// this list as each one is saved.
    /// </summary>
    private List<AddendumSmartPasteResult>? smartPasteResults;
    private string? smartPasteError;

    /// <summary>
    /// Sequence numbers are fixed literals so the diffing engine can match frames between renders.
    /// Each block keeps its own numeric range (2–7, 10–84, 100–131, 150–184, 200–257), and a new
    /// element must take an unused number within its block's range. Rows inside foreach loops reuse
    /// the same numbers on every iteration, which is allowed because the numbers identify code
    /// positions, not instances.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The panel div closes before the dialogs are rendered, so the dialogs and their backdrops
        // end up as siblings of the panel, not children.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-content-panel");

        // The warning alert appears only while there is message text; its close button clears the
        // text, and the re-render after that handler removes the alert.
        if (!string.IsNullOrEmpty(smartPasteError))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "alert alert-warning alert-dismissible fade show");
            builder.AddAttribute(4, "role", "alert");
            builder.AddMarkupContent(5, "<span class=\"oi oi-warning me-2\"></span>");
            builder.AddContent(6, smartPasteError);
            // Sequence 7 becomes a region, so the helper's internal numbers starting at 0 cannot
            // clash with this block's numbers.
            RenderCloseButton(builder, 7, "btn-close", () => smartPasteError = null);
            builder.CloseElement();
        }

        // Add form
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "add-form-section");
        builder.AddMarkupContent(12, "<h4><span class=\"oi oi-plus\"></span> Add Addendum</h4>");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "row");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "col-md-2");
        // The setter lambdas write into the current newAddendum; after an add replaces that
        // instance, the next render binds the fields to the new one.
        RenderTypeField(builder, 17, newAddendum.AddendaTypeId, value => newAddendum.AddendaTypeId = value);
        builder.CloseElement();
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "col-md-2");
        RenderTextField(builder, 20, "Number", "e.g., 1", newAddendum.AddendaNumber, value => newAddendum.AddendaNumber = value);
        builder.CloseElement();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "col-md-4");
        RenderTextField(builder, 23, "Title", "Addendum title", newAddendum.Title, value => newAddendum.Title = value);
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "col-md-4");
        RenderTextField(builder, 26, "Description", "Brief description", newAddendum.Description, value => newAddendum.Description = value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "row");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-12");
        // The remarks box gets 2 rows here; the edit dialog renders the same helper with 3.
        RenderTextAreaField(builder, 31, "Remarks", 2, "Additional remarks", newAddendum.Remarks, value => newAddendum.Remarks = value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "row");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col-12");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", "btn btn-success");
        // The callback is created with this component as receiver, so the component re-renders
        // when AddAddendumAsync finishes, which is what removes the spinner after isAdding is
        // cleared.
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAddendumAsync));
        // A false boolean value makes Blazor omit the disabled attribute, so the button is enabled
        // whenever isAdding is false.
        builder.AddAttribute(40, "disabled", isAdding);
        if (isAdding)
        {
            builder.AddMarkupContent(41, "<span class=\"spinner-border spinner-border-sm\"></span>");
        }
        else
        {
            builder.AddMarkupContent(42, "<span class=\"oi oi-plus\"></span>");
        }
        builder.AddContent(43, " Add Addendum");
        builder.CloseElement();
        // The Smart Paste button exists only when AI is configured; without it no path opens the
        // preview dialog.
        if (isAiConfigured)
        {
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "btn btn-outline-primary ms-2");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SmartPasteAsync));
            builder.AddAttribute(48, "disabled", isSmartPasting);
            if (isSmartPasting)
            {
                builder.AddMarkupContent(49, "<span class=\"spinner-border spinner-border-sm\"></span>");
            }
            else
            {
                builder.AddMarkupContent(50, "<span class=\"oi oi-clipboard\"></span>");
            }
            builder.AddContent(51, " Smart Paste");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Addenda list
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "list-section");
        builder.OpenElement(54, "h4");
        builder.AddMarkupContent(55, "<span class=\"oi oi-list\"></span> Current Addenda (");
        // The count reflects the list as last loaded, so it updates only after a refresh.
        builder.AddContent(56, addenda.Count);
        builder.AddContent(57, ")");
        builder.CloseElement();
        // An empty list shows a placeholder message instead of an empty table.
        if (addenda.Count == 0)
        {
            builder.AddMarkupContent(58, "<div class=\"empty-state\"><span class=\"oi oi-file\"></span><p>No addenda have been added to this project yet.</p></div>");
        }
        else
        {
            builder.OpenElement(59, "table");
            builder.AddAttribute(60, "class", "table table-hover");
            builder.AddMarkupContent(61, "<thead><tr><th style=\"width: 80px;\">Number</th><th style=\"width: 100px;\">Type</th><th>Title</th><th>Description</th><th style=\"width: 150px;\">Date Added</th><th style=\"width: 100px;\">Actions</th></tr></thead>");
            builder.OpenElement(62, "tbody");
            // No keys are set, so rows are diffed by position: deleting a row updates the rows
            // after it in place instead of removing only that row's elements.
            foreach (var item in addenda)
            {
                builder.OpenElement(63, "tr");
                builder.OpenElement(64, "td");
                builder.AddContent(65, item.AddendaNumber);
                builder.CloseElement();
                builder.OpenElement(66, "td");
                builder.AddContent(67, item.AddendaTypeName);
                builder.CloseElement();
                builder.OpenElement(68, "td");
                builder.AddContent(69, item.Title);
                builder.CloseElement();
                builder.OpenElement(70, "td");
                builder.AddContent(71, item.Description);
                builder.CloseElement();
                builder.OpenElement(72, "td");
                // A slash in a custom format string is the current culture's date separator, so
                // the separator shown follows the culture.
                builder.AddContent(73, item.CreatedDate.ToString("MM/dd/yyyy"));
                builder.CloseElement();
                builder.OpenElement(74, "td");
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "class", "btn btn-sm btn-outline-primary");
                // Each foreach iteration captures its own item, so every row's Edit and Delete
                // buttons act on that row's addendum.
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAddendum(item)));
                builder.AddAttribute(78, "title", "Edit");
                builder.AddMarkupContent(79, "<span class=\"oi oi-pencil\"></span>");
                builder.CloseElement();
                builder.OpenElement(80, "button");
                builder.AddAttribute(81, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAddendum(item)));
                builder.AddAttribute(83, "title", "Delete");
                builder.AddMarkupContent(84, "<span class=\"oi oi-trash\"></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Edit modal
        if (editingAddendum != null)
        {
            // The dialog is made visible purely with the show class and inline display style, with
            // no script, and stays up until editingAddendum is set back to null.
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "modal fade show");
            builder.AddAttribute(102, "style", "display: block;");
            builder.AddAttribute(103, "tabindex", "-1");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "modal-dialog");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "modal-content");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "modal-header");
            builder.AddMarkupContent(110, "<h5 class=\"modal-title\">Edit Addendum</h5>");
            RenderCloseButton(builder, 111, "btn-close", CancelEdit);
            builder.CloseElement();
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "modal-body");
            // These setters run later on change events, when the compiler cannot see that
            // editingAddendum is still set; the null-forgiving operator only suppresses that
            // warning.
            RenderTypeField(builder, 114, editingAddendum.AddendaTypeId, value => editingAddendum!.AddendaTypeId = value);
            // A null placeholder makes RenderTextField skip the placeholder attribute, so the edit
            // fields show none.
            RenderTextField(builder, 115, "Number", null, editingAddendum.AddendaNumber, value => editingAddendum!.AddendaNumber = value);
            RenderTextField(builder, 116, "Title", null, editingAddendum.Title, value => editingAddendum!.Title = value);
            RenderTextField(builder, 117, "Description", null, editingAddendum.Description, value => editingAddendum!.Description = value);
            RenderTextAreaField(builder, 118, "Remarks", 3, null, editingAddendum.Remarks, value => editingAddendum!.Remarks = value);
            builder.CloseElement();
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "modal-footer");
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "type", "button");
            builder.AddAttribute(123, "class", "btn btn-secondary");
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(125, "Cancel");
            builder.CloseElement();
            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "type", "button");
            builder.AddAttribute(128, "class", "btn btn-primary");
            // Saving writes the copy through the service; the table row changes only after the
            // refresh that follows.
            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
            builder.AddContent(130, "Save Changes");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(131, ModalBackdrop);
        }

        // Delete confirmation modal
        if (deletingAddendum != null)
        {
            // The confirm dialog is shown while deletingAddendum is set; Cancel and the header
            // close button both just clear that field.
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "modal fade show");
            builder.AddAttribute(152, "style", "display: block;");
            builder.AddAttribute(153, "tabindex", "-1");
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "modal-dialog modal-sm");
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "modal-content");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "modal-header bg-danger text-white");
            builder.AddMarkupContent(160, "<h5 class=\"modal-title\"><span class=\"oi oi-warning me-2\"></span>Confirm Delete</h5>");
            RenderCloseButton(builder, 161, "btn-close btn-close-white", CancelDelete);
            builder.CloseElement();
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "modal-body");
            builder.AddMarkupContent(164, "<p>Are you sure you want to delete this addendum?</p>");
            builder.OpenElement(165, "p");
            builder.AddAttribute(166, "class", "fw-bold mb-0");
            // Type name and number are shown together so the user can tell which row is about to
            // be removed.
            builder.AddContent(167, deletingAddendum.AddendaTypeName);
            builder.AddContent(168, " ");
            builder.AddContent(169, deletingAddendum.AddendaNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "modal-footer");
            builder.OpenElement(172, "button");
            builder.AddAttribute(173, "type", "button");
            builder.AddAttribute(174, "class", "btn btn-secondary");
            builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.AddContent(176, "Cancel");
            builder.CloseElement();
            builder.OpenElement(177, "button");
            builder.AddAttribute(178, "type", "button");
            builder.AddAttribute(179, "class", "btn btn-danger");
            builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
            // The Delete button is disabled and shows a spinner while the delete call is in
            // flight, so a second click cannot start another delete.
            builder.AddAttribute(181, "disabled", isDeleting);
            if (isDeleting)
            {
                builder.AddMarkupContent(182, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            builder.AddContent(183, " Delete");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, ModalBackdrop);
        }

        // Smart paste preview modal
        if (smartPasteResults != null && smartPasteResults.Count > 0)
        {
            // Shown only when at least one result exists; an empty extraction leaves this closed
            // and SmartPasteAsync reports an error message instead.
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "modal fade show");
            builder.AddAttribute(202, "style", "display: block;");
            builder.AddAttribute(203, "tabindex", "-1");
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "modal-dialog modal-xl");
            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "modal-content");
            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "modal-header");
            builder.OpenElement(210, "h5");
            builder.AddAttribute(211, "class", "modal-title");
            builder.AddMarkupContent(212, "<span class=\"oi oi-clipboard me-2\"></span>Smart Paste Preview (");
            builder.AddContent(213, smartPasteResults.Count);
            builder.AddContent(214, " addenda)");
            builder.CloseElement();
            RenderCloseButton(builder, 215, "btn-close", CancelSmartPaste);
            builder.CloseElement();
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "modal-body");
            // The body scrolls once it passes 60 percent of the viewport height, so a long
            // extraction keeps the footer buttons reachable.
            builder.AddAttribute(218, "style", "max-height: 60vh; overflow-y: auto;");
            builder.OpenElement(219, "table");
            builder.AddAttribute(220, "class", "table table-hover");
            builder.AddMarkupContent(221, "<thead><tr><th>Type</th><th>Number</th><th>Title</th><th>Description</th><th>Remarks</th><th>Warning</th></tr></thead>");
            builder.OpenElement(222, "tbody");
            foreach (var result in smartPasteResults)
            {
                builder.OpenElement(223, "tr");
                builder.OpenElement(224, "td");
                builder.AddContent(225, result.AddendaType);
                builder.CloseElement();
                builder.OpenElement(226, "td");
                builder.AddContent(227, result.AddendaNumber);
                builder.CloseElement();
                builder.OpenElement(228, "td");
                builder.AddContent(229, result.Title);
                builder.CloseElement();
                builder.OpenElement(230, "td");
                builder.AddContent(231, result.Description);
                builder.CloseElement();
                builder.OpenElement(232, "td");
                builder.OpenElement(233, "div");
                // Long remarks are clipped to a 200 pixel cell so they do not stretch the table.
                builder.AddAttribute(234, "style", "max-width: 200px; overflow: hidden; text-overflow: ellipsis;");
                builder.AddContent(235, result.Remarks);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(236, "td");
                // The cell is always rendered, keeping columns aligned, but the badge appears only
                // for results carrying a warning.
                if (!string.IsNullOrEmpty(result.ValidationWarning))
                {
                    builder.OpenElement(237, "span");
                    builder.AddAttribute(238, "class", "badge bg-warning text-dark");
                    builder.AddMarkupContent(239, "<span class=\"oi oi-warning me-1\"></span>");
                    builder.AddContent(240, result.ValidationWarning);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "modal-footer");
            builder.OpenElement(243, "button");
            builder.AddAttribute(244, "type", "button");
            builder.AddAttribute(245, "class", "btn btn-secondary");
            builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
            builder.AddContent(247, "Cancel");
            builder.CloseElement();
            builder.OpenElement(248, "button");
            builder.AddAttribute(249, "type", "button");
            builder.AddAttribute(250, "class", "btn btn-success");
            builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptSmartPasteAsync));
            // Disabled while isAdding is set, so a second click during the save loop cannot start
            // another pass over the same results.
            builder.AddAttribute(252, "disabled", isAdding);
            if (isAdding)
            {
                builder.AddMarkupContent(253, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            builder.AddContent(254, " Accept & Add All (");
            builder.AddContent(255, smartPasteResults.Count);
            builder.AddContent(256, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(257, ModalBackdrop);
        }
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence space starting at 0, so each call site only
    /// needs one unused number of its own; the click Action is wrapped so the component re-renders
    /// afterwards.
    /// </summary>
    private void RenderCloseButton(RenderTreeBuilder builder, int sequence, string cssClass, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Options come from addendaTypes with each type id as the option value; the binder converts
    /// the chosen string back to an int? before calling setValue.
    /// </summary>
    private void RenderTypeField(RenderTreeBuilder builder, int sequence, int? value, Action<int?> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.AddMarkupContent(2, "<label class=\"form-label\">Type</label>");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "form-control");
        // FormatValue turns the nullable id into the string form the value attribute carries.
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        // Marks value as the attribute updated by onchange, the same pairing Razor emits for
        // @bind, so the renderer treats the browser's new value as already applied when diffing.
        builder.SetUpdatesAttributeName("value");
        foreach (var type in addendaTypes)
        {
            // Options reuse sequence numbers 7 to 9 on every iteration, which is valid because the
            // numbers identify code positions, not option instances.
            builder.OpenElement(7, "option");
            builder.AddAttribute(8, "value", type.Id);
            builder.AddContent(9, type.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binding uses onchange, so the setter runs when the browser commits the edit (typically on
    /// blur), not on every keystroke.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string label, string? placeholder, string? value, Action<string?> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "text");
        builder.AddAttribute(7, "class", "form-control");
        // With a null placeholder sequence 8 is simply skipped; gaps in sequence numbers are
        // allowed as long as order is kept.
        if (placeholder != null)
        {
            builder.AddAttribute(8, "placeholder", placeholder);
        }
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same binding pattern as RenderTextField, but on a textarea with a configurable row count.
    /// </summary>
    private void RenderTextAreaField(RenderTreeBuilder builder, int sequence, string label, int rows, string? placeholder, string? value, Action<string?> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "textarea");
        builder.AddAttribute(6, "class", "form-control");
        // The rows count is written as a string attribute value.
        builder.AddAttribute(7, "rows", rows.ToString());
        if (placeholder != null)
        {
            builder.AddAttribute(8, "placeholder", placeholder);
        }
        builder.AddAttribute(9, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Parameters can be set many times during the component's life. Data loads on the first
        // call with a positive ProjectId and again when ProjectId changes.
        if (ProjectId > 0 && ProjectId != loadedProjectId)
        {
            // AI availability is re-read on each project change, before the data load begins.
            isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();
            await LoadDataAsync();
            // Recorded only after the load succeeds, so an exception leaves the old id and the
            // next parameter set tries again.
            loadedProjectId = ProjectId;
        }
    }

    /// <summary>
    /// Types load before addenda so the add form's default type is in place by the time the list is
    /// shown.
    /// </summary>
    private async Task LoadDataAsync()
    {
        addendaTypes = await ProjectService.GetAddendaTypesAsync();
        if (addendaTypes.Count > 0)
        {
            // With no types the default is left untouched; the add form's select then has no
            // options.
            newAddendum.AddendaTypeId = addendaTypes[0].Id;
        }
        await RefreshAddendaAsync();
    }

    /// <summary>
    /// Replaces the list with the service's current data for the project, so every table change
    /// goes through this call.
    /// </summary>
    private async Task RefreshAddendaAsync()
    {
        addenda = await ProjectService.GetProjectAddendaAsync(ProjectId);
    }

    /// <summary>
    /// An addendum needs at least a number or a title; for example number "1" with a blank title is
    /// saved, while both blank or whitespace returns silently with no message.
    /// </summary>
    private async Task AddAddendumAsync()
    {
        if (string.IsNullOrWhiteSpace(newAddendum.AddendaNumber) &&
            string.IsNullOrWhiteSpace(newAddendum.Title))
        {
            return;
        }

        // The render before the await shows the spinner and disabled button while the service call
        // is running.
        isAdding = true;
        StateHasChanged();

        try
        {
            // The project id is stamped here rather than in the form, so the form never edits it.
            newAddendum.ProjectId = ProjectId;
            await ProjectService.CreateProjectAddendumAsync(newAddendum);
            await RefreshAddendaAsync();
            // A new instance clears every form field at once, keeping the first type as default,
            // or 0 when no types are loaded.
            newAddendum = new ProjectAddendum
            {
                AddendaTypeId = addendaTypes.Count > 0 ? addendaTypes[0].Id : 0
            };
        }
        finally
        {
            // Cleared even when the create throws; the exception then propagates and the form
            // keeps what the user typed.
            isAdding = false;
        }
    }

    /// <summary>
    /// The dialog edits a field-by-field copy, so typing in it does not alter the table row, and
    /// Cancel can discard changes by just dropping the copy.
    /// </summary>
    private void EditAddendum(ProjectAddendum item)
    {
        editingAddendum = new ProjectAddendum
        {
            Id = item.Id,
            ProjectId = item.ProjectId,
            AddendaTypeId = item.AddendaTypeId,
            AddendaNumber = item.AddendaNumber,
            Title = item.Title,
            Description = item.Description,
            Remarks = item.Remarks,
            FilePath = item.FilePath,
            FileSize = item.FileSize,
            CreatedDate = item.CreatedDate
        };
    }

    /// <summary>
    /// If the update throws, editingAddendum is never cleared and the dialog stays open with the
    /// user's changes.
    /// </summary>
    private async Task SaveEditAsync()
    {
        if (editingAddendum == null) return;

        await ProjectService.UpdateProjectAddendumAsync(editingAddendum);
        await RefreshAddendaAsync();
        editingAddendum = null;
    }

    /// <summary>
    /// Discards the copy; the table row was never touched.
    /// </summary>
    private void CancelEdit()
    {
        editingAddendum = null;
    }

    /// <summary>
    /// Only records the choice; nothing is deleted until the user confirms in the dialog.
    /// </summary>
    private void DeleteAddendum(ProjectAddendum item)
    {
        deletingAddendum = item;
    }

    private void CancelDelete()
    {
        deletingAddendum = null;
    }

    /// <summary>
    /// Deletes by id together with the project id; on failure the dialog stays open because
    /// deletingAddendum is cleared only after success.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        if (deletingAddendum == null) return;

        isDeleting = true;
        StateHasChanged();

        try
        {
            await ProjectService.DeleteProjectAddendumAsync(deletingAddendum.Id, ProjectId);
            await RefreshAddendaAsync();
            deletingAddendum = null;
        }
        finally
        {
            isDeleting = false;
        }
    }

    /// <summary>
    /// The early render shows the spinner and removes any previous error before the clipboard read
    /// and AI call start.
    /// </summary>
    private async Task SmartPasteAsync()
    {
        isSmartPasting = true;
        smartPasteError = null;
        StateHasChanged();

        try
        {
            var content = await ClipboardService.GetContentAsync();
            // Returning here still runs the finally block, so the button is re-enabled and the
            // message rendered.
            if (content.IsEmpty)
            {
                smartPasteError = "Clipboard is empty. Please copy some text or an image first.";
                return;
            }

            // Both the text and image parts of the clipboard are passed along, so either kind of
            // content can be used for extraction.
            smartPasteResults = await AiService.ExtractProjectAddendaAsync(content.Text, content.ImageBytes);
            
            // An empty extraction shows an error; since the preview requires at least one result
            // it stays closed.
            if (smartPasteResults == null || smartPasteResults.Count == 0)
            {
                smartPasteError = "No addenda were extracted from the clipboard content.";
            }
        }
        catch (Exception ex)
        {
            // Any failure from the clipboard or AI call becomes a visible message rather than an
            // unhandled exception.
            smartPasteError = $"Failed to extract addenda: {ex.Message}";
        }
        finally
        {
            // The explicit render makes the reset button state and any result or error appear as
            // soon as extraction ends.
            isSmartPasting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Closing the preview drops every remaining unsaved result and any message.
    /// </summary>
    private void CancelSmartPaste()
    {
        smartPasteResults = null;
        smartPasteError = null;
    }

    /// <summary>
    /// Saves results in the order the AI returned them, reusing isAdding so the Add button is
    /// disabled too.
    /// </summary>
    private async Task AcceptSmartPasteAsync()
    {
        if (smartPasteResults == null || smartPasteResults.Count == 0)
            return;

        isAdding = true;
        StateHasChanged();

        try
        {
            // Iterates over a snapshot because Remove below changes smartPasteResults, which would
            // invalidate an enumerator over the list itself.
            foreach (var result in smartPasteResults.ToList())
            {
                // Find the addenda type by name
                var addendaType = addendaTypes.FirstOrDefault(t => 
                    !string.IsNullOrEmpty(result.AddendaType) && 
                    t.Name.Equals(result.AddendaType, StringComparison.OrdinalIgnoreCase));

                // Type names match ignoring case, so a result type "bulletin" picks a type named
                // "Bulletin"; a blank or unknown name falls back to the first loaded type, or 0
                // when none are loaded.
                var addendum = new ProjectAddendum
                {
                    ProjectId = ProjectId,
                    AddendaTypeId = addendaType?.Id ?? (addendaTypes.Count > 0 ? addendaTypes[0].Id : 0),
                    AddendaNumber = result.AddendaNumber,
                    Title = result.Title,
                    Description = result.Description,
                    Remarks = result.Remarks
                };

                // Addenda are created one at a time in result order. If one fails, the earlier
                // ones are already saved and the preview stays open with the rest.
                await ProjectService.CreateProjectAddendumAsync(addendum);
                // Removed only after the create returns, so a failed item and everything after it
                // remain in the preview.
                smartPasteResults.Remove(result);
            }

            // The list is reloaded and the dialog closed only after every result was created; the
            // line is not reached if a create throws.
            await RefreshAddendaAsync();
            smartPasteResults = null;
            smartPasteError = null;
        }
        finally
        {
            // Always re-enables both buttons, including when a create throws and the exception
            // propagates.
            isAdding = false;
        }
    }
}
