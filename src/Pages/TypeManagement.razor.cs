/*
 * Renders a settings page that lists, adds, edits and deletes the lookup entries of one category,
 * chosen by the route segment and read and written through SettingsService. OnParametersSetAsync
 * maps the segment to a category, clears any edit or pending delete and loads the list.
 * BuildRenderTree then draws an alert banner, a header, an add or edit form, a table of entries
 * and, while a delete is pending, a confirmation dialog. The form and table buttons change shared
 * fields (editingType, formModel, deletingType, the busy flags and the alert text) through event
 * handlers, and the next render shows those changes. Saving and deleting reload the list from the
 * service when they succeed.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;

namespace DesktopPlanroom.Pages;

[Route("/settings/types/{TypeName}")]
public class TypeManagement : ComponentBase
{
    /// <summary>
    /// Scope attribute added to the elements this component builds and written literally inside the
    /// raw markup strings, so styles scoped with the same attribute match them. Changing it means
    /// changing the constant and every literal copy in the markup together.
    /// </summary>
    private const string ScopeId = "b-z5clhq60wy";

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private SettingsService SettingsService { get; set; } = null!;

    [Parameter]
    public string TypeName { get; set; } = string.Empty;

    /// <summary>
    /// Category selected by the route segment. Every service call on this page passes it.
    /// </summary>
    private LookupTypeCategory category;
    private string categoryDisplayName = string.Empty;
    /// <summary>
    /// Entries of the current category as last loaded. A failed load leaves this list unchanged.
    /// </summary>
    private List<LookupType> types = new();
    /// <summary>
    /// Entry chosen for editing, taken from types. While it is non-null the form is in edit mode.
    /// This switches the heading and icon, shows the cancel button, highlights the row and makes
    /// saving call UpdateAsync instead of CreateAsync.
    /// </summary>
    private LookupType? editingType;
    /// <summary>
    /// Object bound to the form inputs. It is a separate copy, so typing changes a table row only
    /// after a save and reload.
    /// </summary>
    private LookupType formModel = new();
    /// <summary>
    /// Starts true, so the spinner shows in place of the page until the first load finishes.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set while a save request runs. It disables the submit button and swaps its check icon for a
    /// spinner.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Set while a delete request runs. It disables the dialog's Delete button and adds a spinner
    /// to it.
    /// </summary>
    private bool isDeleting;
    /// <summary>
    /// Entry awaiting confirmation. The delete dialog is rendered only while this is non-null.
    /// </summary>
    private LookupType? deletingType;
    /// <summary>
    /// Text of the dismissible banner; null or empty hides it. alertSuccess picks the green check
    /// style or the red warning style.
    /// </summary>
    private string? alertMessage;
    private bool alertSuccess;

    /// <summary>
    /// Builds the page directly with the render tree builder. The first argument of each call is a
    /// sequence number that Blazor uses to match nodes between renders, so each call site keeps a
    /// fixed number; inside the row loop the same numbers repeat for every row. Elements close in
    /// reverse order of opening, and each OpenElement needs a matching CloseElement.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The banner sits above the page container and is drawn only while alertMessage has text.
        if (!string.IsNullOrEmpty(alertMessage))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"alert {(alertSuccess ? "alert-success" : "alert-danger")} alert-dismissible fade show");
            builder.AddAttribute(2, "role", "alert");
            builder.AddAttribute(3, ScopeId);
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", $"oi {(alertSuccess ? "oi-check" : "oi-warning")} me-2");
            builder.AddAttribute(6, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n");
            builder.AddContent(8, alertMessage);
            builder.AddMarkupContent(9, "\n");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn-close");
            // The close button clears the message. Because the callback's receiver is this
            // component, Blazor re-renders after it runs, which removes the banner.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { alertMessage = null; }));
            builder.AddAttribute(14, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "type-management-container");
        builder.AddAttribute(17, ScopeId);

        // While loading, only the spinner is drawn inside the container. The header, form and
        // table are skipped.
        if (isLoading)
        {
            builder.AddMarkupContent(18, "<div class=\"loading-spinner\" b-z5clhq60wy><div class=\"spinner-border text-primary\" role=\"status\" b-z5clhq60wy><span class=\"visually-hidden\" b-z5clhq60wy>Loading...</span></div></div>");
        }
        else
        {
            // Adds a plural s to headings only when the display name ends in Type. A name like
            // 'Phase Type' gives 'Manage Phase Types'; any other name is used as is.
            var pluralSuffix = categoryDisplayName.EndsWith("Type") ? "s" : "";

            // Header
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "page-header");
            builder.AddAttribute(21, ScopeId);
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "header-info");
            builder.AddAttribute(24, ScopeId);
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "header-title");
            builder.AddAttribute(27, ScopeId);
            builder.OpenElement(28, "h2");
            builder.AddAttribute(29, ScopeId);
            builder.AddContent(30, "Manage ");
            builder.AddContent(31, categoryDisplayName);
            builder.AddContent(32, pluralSuffix);
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "header-meta");
            builder.AddAttribute(36, ScopeId);
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, ScopeId);
            builder.AddMarkupContent(39, "<span class=\"oi oi-list\" b-z5clhq60wy></span>\n");
            // The item count has its own plural: 0 gives '0 items', 1 gives '1 item' and 3 gives
            // '3 items'.
            builder.AddContent(40, types.Count);
            builder.AddContent(41, " item");
            builder.AddContent(42, types.Count != 1 ? "s" : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "header-actions");
            builder.AddAttribute(46, ScopeId);
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "btn btn-secondary");
            // Back leaves the page through GoBack.
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(51, ScopeId);
            builder.AddMarkupContent(52, "<span class=\"oi oi-arrow-left\" b-z5clhq60wy></span> Back\n");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "form-content");
            builder.AddAttribute(55, ScopeId);

            // Add / edit form
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "form-section");
            builder.AddAttribute(58, ScopeId);
            builder.OpenElement(59, "h3");
            builder.AddAttribute(60, ScopeId);
            builder.OpenElement(61, "span");
            // The heading icon and verb follow editingType: pencil and Edit while editing, plus
            // and Add New otherwise.
            builder.AddAttribute(62, "class", "oi oi-" + (editingType != null ? "pencil" : "plus"));
            builder.AddAttribute(63, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n");
            builder.AddContent(65, editingType != null ? "Edit" : "Add New");
            builder.AddContent(66, " ");
            builder.AddContent(67, categoryDisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n");

            // EditForm wraps the inputs around formModel. It calls SaveTypeAsync only after
            // DataAnnotationsValidator accepts the model's annotations; an invalid submit shows
            // messages and never reaches the handler.
            builder.OpenComponent<EditForm>(69);
            builder.AddComponentParameter(70, "Model", formModel);
            builder.AddComponentParameter(71, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveTypeAsync));
            // Child content is a template that receives the form's EditContext. The lambda draws
            // the inputs into the builder that EditForm supplies.
            builder.AddAttribute(72, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
            {
                formBuilder.OpenComponent<DataAnnotationsValidator>(73);
                formBuilder.CloseComponent();
                formBuilder.AddMarkupContent(74, "\n");
                formBuilder.OpenElement(75, "div");
                formBuilder.AddAttribute(76, "class", "row");
                formBuilder.AddAttribute(77, ScopeId);

                // Name
                formBuilder.OpenElement(78, "div");
                formBuilder.AddAttribute(79, "class", "col-md-4");
                formBuilder.AddAttribute(80, ScopeId);
                formBuilder.OpenElement(81, "div");
                formBuilder.AddAttribute(82, "class", "mb-3");
                formBuilder.AddAttribute(83, ScopeId);
                formBuilder.AddMarkupContent(84, "<label class=\"form-label required\" b-z5clhq60wy>Type Name</label>\n");
                formBuilder.OpenComponent<InputText>(85);
                formBuilder.AddComponentParameter(86, "class", "form-control");
                formBuilder.AddComponentParameter(87, "placeholder", "Enter type name");
                // Each input gets Value, ValueChanged and ValueExpression together, which is the
                // expanded form of two-way binding. Value shows the model field, ValueChanged
                // writes edits back into formModel, and ValueExpression tells validation which
                // field the input belongs to.
                formBuilder.AddComponentParameter(88, "Value", formModel.Name);
                formBuilder.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { formModel.Name = value; }));
                formBuilder.AddComponentParameter(90, "ValueExpression", (Expression<Func<string>>)(() => formModel.Name));
                formBuilder.CloseComponent();
                formBuilder.AddMarkupContent(91, "\n");
                formBuilder.OpenComponent<ValidationMessage<string>>(92);
                // Shows only the errors attached to Name, linked by the same expression the input
                // uses.
                formBuilder.AddComponentParameter(93, "For", (Expression<Func<string>>)(() => formModel.Name));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(94, "\n");

                // Description
                formBuilder.OpenElement(95, "div");
                formBuilder.AddAttribute(96, "class", "col-md-5");
                formBuilder.AddAttribute(97, ScopeId);
                formBuilder.OpenElement(98, "div");
                formBuilder.AddAttribute(99, "class", "mb-3");
                formBuilder.AddAttribute(100, ScopeId);
                formBuilder.AddMarkupContent(101, "<label class=\"form-label\" b-z5clhq60wy>Description</label>\n");
                formBuilder.OpenComponent<InputText>(102);
                formBuilder.AddComponentParameter(103, "class", "form-control");
                formBuilder.AddComponentParameter(104, "placeholder", "Optional description");
                formBuilder.AddComponentParameter(105, "Value", formModel.Description);
                formBuilder.AddComponentParameter(106, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { formModel.Description = value; }));
                formBuilder.AddComponentParameter(107, "ValueExpression", (Expression<Func<string?>>)(() => formModel.Description));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(108, "\n");

                // Sort order
                formBuilder.OpenElement(109, "div");
                formBuilder.AddAttribute(110, "class", "col-md-2");
                formBuilder.AddAttribute(111, ScopeId);
                formBuilder.OpenElement(112, "div");
                formBuilder.AddAttribute(113, "class", "mb-3");
                formBuilder.AddAttribute(114, ScopeId);
                formBuilder.AddMarkupContent(115, "<label class=\"form-label\" b-z5clhq60wy>Sort Order</label>\n");
                // InputNumber<int> converts the typed text to an int before ValueChanged runs.
                // Text that does not parse is not written to SortOrder.
                formBuilder.OpenComponent<InputNumber<int>>(116);
                formBuilder.AddComponentParameter(117, "class", "form-control");
                formBuilder.AddComponentParameter(118, "Value", formModel.SortOrder);
                formBuilder.AddComponentParameter(119, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { formModel.SortOrder = value; }));
                formBuilder.AddComponentParameter(120, "ValueExpression", (Expression<Func<int>>)(() => formModel.SortOrder));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(121, "\n");

                // Buttons
                formBuilder.OpenElement(122, "div");
                formBuilder.AddAttribute(123, "class", "col-md-1 d-flex align-items-end");
                formBuilder.AddAttribute(124, ScopeId);
                formBuilder.OpenElement(125, "div");
                formBuilder.AddAttribute(126, "class", "mb-3 w-100");
                formBuilder.AddAttribute(127, ScopeId);
                formBuilder.OpenElement(128, "div");
                formBuilder.AddAttribute(129, "class", "btn-group w-100");
                formBuilder.AddAttribute(130, ScopeId);
                formBuilder.OpenElement(131, "button");
                formBuilder.AddAttribute(132, "type", "submit");
                formBuilder.AddAttribute(133, "class", "btn btn-primary");
                // The submit button stays disabled while isSaving is set, so a second submit
                // cannot start while a save request is still waiting.
                formBuilder.AddAttribute(134, "disabled", isSaving);
                formBuilder.AddAttribute(135, ScopeId);
                if (isSaving)
                {
                    formBuilder.AddMarkupContent(136, "<span class=\"spinner-border spinner-border-sm\" b-z5clhq60wy></span>");
                }
                else
                {
                    formBuilder.AddMarkupContent(137, "<span class=\"oi oi-check\" b-z5clhq60wy></span>");
                }
                formBuilder.CloseElement();
                // Cancel appears only in edit mode and returns the form to adding a new entry.
                if (editingType != null)
                {
                    formBuilder.OpenElement(138, "button");
                    formBuilder.AddAttribute(139, "type", "button");
                    formBuilder.AddAttribute(140, "class", "btn btn-secondary");
                    formBuilder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                    formBuilder.AddAttribute(142, ScopeId);
                    formBuilder.AddMarkupContent(143, "<span class=\"oi oi-x\" b-z5clhq60wy></span>");
                    formBuilder.CloseElement();
                }
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(144, "\n");

            // Current entries
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "form-section");
            builder.AddAttribute(147, ScopeId);
            builder.OpenElement(148, "h3");
            builder.AddAttribute(149, ScopeId);
            builder.AddMarkupContent(150, "<span class=\"oi oi-list\" b-z5clhq60wy></span>\n                    Current ");
            builder.AddContent(151, categoryDisplayName);
            builder.AddContent(152, pluralSuffix);
            builder.CloseElement();

            // With no entries, a short notice replaces the table. It lowercases the display name
            // and appends 's', so a name such as 'Phase Type' reads 'No phase types defined yet.'
            if (types.Count == 0)
            {
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "text-muted text-center py-4");
                builder.AddAttribute(155, ScopeId);
                builder.AddMarkupContent(156, "<span class=\"oi oi-info me-1\" b-z5clhq60wy></span>\n                        No ");
                builder.AddContent(157, categoryDisplayName.ToLower());
                builder.AddMarkupContent(158, "s defined yet. Use the form above to add one.\n");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(159, "table");
                builder.AddAttribute(160, "class", "table table-bordered types-table");
                builder.AddAttribute(161, ScopeId);
                builder.AddMarkupContent(162, "<thead b-z5clhq60wy><tr b-z5clhq60wy><th style=\"width: 30%\" b-z5clhq60wy>Type Name</th>\n"
                    + "<th style=\"width: 35%\" b-z5clhq60wy>Description</th>\n"
                    + "<th style=\"width: 10%\" class=\"text-center\" b-z5clhq60wy>Sort</th>\n"
                    + "<th style=\"width: 10%\" class=\"text-center\" b-z5clhq60wy>Usage</th>\n"
                    + "<th style=\"width: 15%\" class=\"text-center\" b-z5clhq60wy>Actions</th></tr></thead>\n");
                builder.OpenElement(163, "tbody");
                builder.AddAttribute(164, ScopeId);

                // Draws one row per loaded entry, in the order the service returned them. No
                // sorting happens here.
                foreach (var type in types)
                {
                    builder.OpenElement(165, "tr");
                    // Compares by Id to highlight the entry being edited. With no edit in
                    // progress, editingType is null, the comparison fails and the class is empty.
                    builder.AddAttribute(166, "class", editingType?.Id == type.Id ? "table-primary" : "");
                    builder.AddAttribute(167, ScopeId);

                    builder.OpenElement(168, "td");
                    builder.AddAttribute(169, ScopeId);
                    builder.OpenElement(170, "span");
                    // Entries with a usage count above zero get a heavier name weight. The Usage
                    // column below uses the same test.
                    builder.AddAttribute(171, "class", type.UsageCount > 0 ? "fw-medium" : "");
                    builder.AddAttribute(172, ScopeId);
                    builder.AddContent(173, type.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(174, "\n");

                    builder.OpenElement(175, "td");
                    builder.AddAttribute(176, "class", "text-muted");
                    builder.AddAttribute(177, ScopeId);
                    // A null description shows a dash. An empty string shows as an empty cell,
                    // because only null is replaced.
                    builder.AddContent(178, type.Description ?? "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(179, "\n");

                    builder.OpenElement(180, "td");
                    builder.AddAttribute(181, "class", "text-center");
                    builder.AddAttribute(182, ScopeId);
                    builder.AddContent(183, type.SortOrder);
                    builder.CloseElement();
                    builder.AddMarkupContent(184, "\n");

                    builder.OpenElement(185, "td");
                    builder.AddAttribute(186, "class", "text-center");
                    builder.AddAttribute(187, ScopeId);
                    // A count above zero shows as a badge with hover text such as 'Used in 4
                    // record(s)'. Zero shows as plain muted text.
                    if (type.UsageCount > 0)
                    {
                        builder.OpenElement(188, "span");
                        builder.AddAttribute(189, "class", "badge bg-info");
                        builder.AddAttribute(190, "title", $"Used in {type.UsageCount} record(s)");
                        builder.AddAttribute(191, ScopeId);
                        builder.AddContent(192, type.UsageCount);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(193, "<span class=\"text-muted\" b-z5clhq60wy>0</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(194, "\n");

                    builder.OpenElement(195, "td");
                    builder.AddAttribute(196, "class", "text-center");
                    builder.AddAttribute(197, ScopeId);
                    builder.OpenElement(198, "button");
                    builder.AddAttribute(199, "class", "btn btn-sm btn-outline-primary me-1");
                    // Each loop pass has its own type variable, so each row's button passes its
                    // own entry to EditType, not the last entry in the list.
                    builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditType(type)));
                    builder.AddAttribute(201, "title", "Edit");
                    builder.AddAttribute(202, ScopeId);
                    builder.AddMarkupContent(203, "<span class=\"oi oi-pencil\" b-z5clhq60wy></span>");
                    builder.CloseElement();
                    // CanDelete comes from the entry itself. When it is false, a disabled lock
                    // button with no handler is drawn, so ConfirmDelete cannot be reached from
                    // that row.
                    if (type.CanDelete)
                    {
                        builder.OpenElement(204, "button");
                        builder.AddAttribute(205, "class", "btn btn-sm btn-outline-danger");
                        builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(type)));
                        builder.AddAttribute(207, "title", "Delete");
                        builder.AddAttribute(208, ScopeId);
                        builder.AddMarkupContent(209, "<span class=\"oi oi-trash\" b-z5clhq60wy></span>");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(210, "<button class=\"btn btn-sm btn-outline-secondary\" disabled title=\"Cannot delete - type is in use\" b-z5clhq60wy><span class=\"oi oi-lock-locked\" b-z5clhq60wy></span></button>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The delete dialog is drawn after the page container whenever deletingType is set, using
        // show and d-block classes and a dark backdrop style. Its visibility therefore follows the
        // field alone, and clearing the field removes it on the next render.
        if (deletingType != null)
        {
            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "modal fade show d-block");
            builder.AddAttribute(213, "tabindex", "-1");
            builder.AddAttribute(214, "style", "background-color: rgba(0,0,0,0.5);");
            builder.AddAttribute(215, ScopeId);
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "modal-dialog");
            builder.AddAttribute(218, ScopeId);
            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "modal-content");
            builder.AddAttribute(221, ScopeId);

            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "modal-header bg-danger text-white");
            builder.AddAttribute(224, ScopeId);
            builder.AddMarkupContent(225, "<h5 class=\"modal-title\" b-z5clhq60wy><span class=\"oi oi-warning me-2\" b-z5clhq60wy></span>\n                        Confirm Delete\n                    </h5>\n");
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "type", "button");
            builder.AddAttribute(228, "class", "btn-close btn-close-white");
            // The close icon and Cancel both only clear deletingType. This closes the dialog
            // without calling the service.
            builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deletingType = null; }));
            builder.AddAttribute(230, ScopeId);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(231, "\n");

            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "modal-body");
            builder.AddAttribute(234, ScopeId);
            builder.OpenElement(235, "p");
            builder.AddAttribute(236, ScopeId);
            builder.AddContent(237, "Are you sure you want to delete ");
            builder.OpenElement(238, "strong");
            builder.AddAttribute(239, ScopeId);
            builder.AddContent(240, deletingType.Name);
            builder.CloseElement();
            builder.AddContent(241, "?");
            builder.CloseElement();
            builder.AddMarkupContent(242, "\n");
            builder.AddMarkupContent(243, "<p class=\"text-muted mb-0\" b-z5clhq60wy>This action cannot be undone.</p>");
            builder.CloseElement();
            builder.AddMarkupContent(244, "\n");

            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "modal-footer");
            builder.AddAttribute(247, ScopeId);
            builder.OpenElement(248, "button");
            builder.AddAttribute(249, "type", "button");
            builder.AddAttribute(250, "class", "btn btn-secondary");
            builder.AddAttribute(251, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deletingType = null; }));
            builder.AddAttribute(252, ScopeId);
            builder.AddMarkupContent(253, "<span class=\"oi oi-x\" b-z5clhq60wy></span> Cancel\n");
            builder.CloseElement();
            builder.AddMarkupContent(254, "\n");
            builder.OpenElement(255, "button");
            builder.AddAttribute(256, "type", "button");
            builder.AddAttribute(257, "class", "btn btn-danger");
            // Confirm runs DeleteTypeAsync. The button is disabled while isDeleting is set, so a
            // second delete request cannot start during the first.
            builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteTypeAsync));
            builder.AddAttribute(259, "disabled", isDeleting);
            builder.AddAttribute(260, ScopeId);
            if (isDeleting)
            {
                builder.AddMarkupContent(261, "<span class=\"spinner-border spinner-border-sm me-1\" b-z5clhq60wy></span>");
            }
            builder.AddMarkupContent(262, "<span class=\"oi oi-trash\" b-z5clhq60wy></span> Delete\n");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Runs on first load and again whenever the route parameter changes while the page stays open.
    /// The segment is lowercased before matching, so 'Plans-Status' selects PlansStatus. A null
    /// segment or any unknown value falls back to Phase instead of failing.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Map URL parameter to enum
        category = TypeName?.ToLower() switch
        {
            "phase" => LookupTypeCategory.Phase,
            "status" => LookupTypeCategory.Status,
            "project" => LookupTypeCategory.Project,
            "plans-status" => LookupTypeCategory.PlansStatus,
            "addenda" => LookupTypeCategory.Addenda,
            "bidder" => LookupTypeCategory.Bidder,
            "project-contact" => LookupTypeCategory.ProjectContact,
            "document" => LookupTypeCategory.Document,
            _ => LookupTypeCategory.Phase
        };

        // An edit or delete begun on another category holds that category's row Id, so a new
        // category starts without either.
        editingType = null;
        // A fresh model gives EditForm a new object, so the inputs start empty for the new
        // category.
        formModel = new LookupType();
        deletingType = null;

        // The display name is read before loading, so headings and messages match the category
        // even when the load fails.
        categoryDisplayName = SettingsService.GetCategoryDisplayName(category);
        // Blazor renders once when this method first awaits and again after it completes, so the
        // spinner shows while the load runs.
        await LoadTypesAsync();
    }

    /// <summary>
    /// Replaces types with the category's entries from the service. A failure keeps the previous
    /// list and reports the error in the banner. isLoading is cleared in finally on every path, so
    /// the page never stays stuck on the spinner.
    /// </summary>
    private async Task LoadTypesAsync()
    {
        isLoading = true;
        try
        {
            types = await SettingsService.GetAllAsync(category);
        }
        catch (Exception ex)
        {
            alertSuccess = false;
            alertMessage = $"Error loading types: {ex.Message}";
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Starts editing by copying the entry's Id, Name, Description and SortOrder into a new
    /// formModel, so UpdateAsync receives only these copied values. editingType keeps the original
    /// entry for the heading and row highlight, and any banner is cleared.
    /// </summary>
    private void EditType(LookupType type)
    {
        editingType = type;
        formModel = new LookupType
        {
            Id = type.Id,
            Name = type.Name,
            Description = type.Description,
            SortOrder = type.SortOrder
        };
        alertMessage = null;
    }

    /// <summary>
    /// Leaves edit mode by dropping the edited entry and giving the form a blank model. Nothing is
    /// sent to the service.
    /// </summary>
    private void CancelEdit()
    {
        editingType = null;
        formModel = new LookupType();
        alertMessage = null;
    }

    /// <summary>
    /// The form calls this only after validation passes. It rejects blank names, asks the service
    /// whether the name is taken, then updates when editingType is set or creates otherwise. On
    /// success it clears the form and reloads.
    /// </summary>
    private async Task SaveTypeAsync()
    {
        // Blank or whitespace-only names stop here before any service call. isSaving is not set
        // yet, so returning needs no reset.
        if (string.IsNullOrWhiteSpace(formModel.Name))
        {
            alertSuccess = false;
            alertMessage = "Type name is required.";
            return;
        }

        // isSaving is set before the first await, so the render Blazor does at that await already
        // shows the disabled, spinning submit button.
        isSaving = true;
        alertMessage = null;

        // The name check passes the Id of the entry being edited, or null when adding. On a clash
        // the method returns from inside try, so finally still clears isSaving, and the form keeps
        // its values for correction.
        try
        {
            // Check if name exists
            var exists = await SettingsService.NameExistsAsync(category, formModel.Name, editingType?.Id);
            if (exists)
            {
                alertSuccess = false;
                alertMessage = $"A {categoryDisplayName.ToLower()} with this name already exists.";
                return;
            }

            if (editingType != null)
            {
                await SettingsService.UpdateAsync(category, formModel);
                alertSuccess = true;
                alertMessage = $"{categoryDisplayName} '{formModel.Name}' updated successfully.";
            }
            else
            {
                await SettingsService.CreateAsync(category, formModel);
                alertSuccess = true;
                alertMessage = $"{categoryDisplayName} '{formModel.Name}' created successfully.";
            }

            // Only a successful save resets the form and leaves edit mode. After an exception both
            // stay as they were, so the user can retry.
            formModel = new LookupType();
            editingType = null;
            // Reloading sets isLoading, so the spinner briefly replaces the form and table. The
            // success banner stays visible because it is drawn outside the container.
            await LoadTypesAsync();
        }
        catch (Exception ex)
        {
            alertSuccess = false;
            alertMessage = $"Error saving: {ex.Message}";
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// Opens the confirmation dialog for the given entry. Nothing is deleted until the dialog's
    /// Delete button runs DeleteTypeAsync.
    /// </summary>
    private void ConfirmDelete(LookupType type)
    {
        deletingType = type;
        alertMessage = null;
    }

    /// <summary>
    /// Deletes the entry held in deletingType once the dialog is confirmed. Every outcome clears
    /// deletingType, which closes the dialog. Success shows a green banner and reloads; a refusal
    /// shows the service's message; an exception shows its text.
    /// </summary>
    private async Task DeleteTypeAsync()
    {
        // Ignores a click that arrives after the dialog has already been closed.
        if (deletingType == null) return;

        isDeleting = true;
        alertMessage = null;

        try
        {
            // The service reports refusal with a result rather than an exception, for example when
            // the entry is in use. Both paths are handled below.
            // The entry is held here, since Cancel or the close icon may clear deletingType while
            // the request runs.
            var type = deletingType;
            // Deletion is by Id only. The Name kept in type is used just for the success message.
            var (success, message) = await SettingsService.DeleteAsync(category, type.Id);

            if (success)
            {
                alertSuccess = true;
                alertMessage = $"{categoryDisplayName} '{type.Name}' deleted successfully.";
                deletingType = null;
                // Only success reloads. After a refusal or an exception the table keeps its
                // current rows.
                await LoadTypesAsync();
            }
            else
            {
                alertSuccess = false;
                // A refusal with no message falls back to a generic text.
                alertMessage = message ?? "Failed to delete.";
                deletingType = null;
            }
        }
        catch (Exception ex)
        {
            alertSuccess = false;
            alertMessage = $"Error deleting: {ex.Message}";
            deletingType = null;
        }
        finally
        {
            // finally clears isDeleting on every path, so the Delete button is enabled again the
            // next time the dialog opens.
            isDeleting = false;
        }
    }

    /// <summary>
    /// Leaves the settings page for the root route. forceLoad false keeps navigation inside the
    /// running app, and replace false adds a history entry, so the browser back button returns
    /// here.
    /// </summary>
    private void GoBack()
    {
        Navigation.NavigateTo("/", forceLoad: false, replace: false);
    }
}
