/*
 * Renders and drives one project's bid-package tab: an add form, a table of the project's
 * packages, and three modals for editing, delete confirmation and a smart-paste preview.
 * OnParametersSetAsync loads the category list and the package list for ProjectId. Each successful
 * create, update or delete goes through ProjectService and is followed by RefreshPackagesAsync, so
 * the table shows what the service returns rather than local edits. Which modal is visible depends
 * only on component fields: a non-null editingPackage, a non-null deletingPackage, or a non-empty
 * smartPasteResults. Smart paste reads the clipboard, asks AiService to extract packages and shows
 * them for review; it writes them only when the preview is accepted.
 */
using System.Globalization;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Components;

/// <summary>
/// Builds its markup directly in BuildRenderTree from the fields below. The event handlers only
/// change those fields and let the next render reflect them.
/// </summary>
public class ProjectBidPackagesTab : ComponentBase
{
    /// <summary>
    /// The project's packages as last returned by ProjectService. RefreshPackagesAsync replaces the
    /// whole list and rows are never edited in place, so the table and the header count both come
    /// from this list.
    /// </summary>
    private List<ProjectBidPackage> packages = new();
    /// <summary>
    /// Loaded once per project load. The list fills both category drop-downs and is the lookup
    /// table for matching smart-paste category text in AcceptSmartPasteAsync.
    /// </summary>
    private List<Category> categories = new();
    /// <summary>
    /// Backs the add form through two-way bindings. A fresh instance replaces it only after a
    /// successful create, so a failed create keeps what the user typed.
    /// </summary>
    private ProjectBidPackage newPackage = new();
    /// <summary>
    /// A detached copy of the row being edited; while it is non-null the edit modal is shown.
    /// Typing changes only this copy until SaveEditAsync sends it.
    /// </summary>
    private ProjectBidPackage? editingPackage;
    /// <summary>
    /// The row awaiting delete confirmation, held by reference to the list item itself; while it is
    /// non-null the confirmation modal is shown.
    /// </summary>
    private ProjectBidPackage? deletingPackage;
    /// <summary>
    /// Shared by AddPackageAsync and AcceptSmartPasteAsync. While either one runs, the Add Bid
    /// Package button and the preview's accept button are both disabled and show a spinner.
    /// </summary>
    private bool isAdding = false;
    /// <summary>
    /// True while ConfirmDeleteAsync awaits the delete; it disables the modal's Delete button so
    /// the button cannot be pressed again mid-delete.
    /// </summary>
    private bool isDeleting = false;
    /// <summary>
    /// Guards the load to once per project, since parameters can be set more than once over the
    /// component's life.
    /// </summary>
    private int loadedProjectId;
    /// <summary>
    /// Read from AppSettingsService on each project load; when false, the Smart Paste button is not
    /// rendered at all.
    /// </summary>
    private bool isAiConfigured;
    /// <summary>
    /// True while SmartPasteAsync reads the clipboard and waits on AiService; it disables the Smart
    /// Paste button and swaps its icon for a spinner.
    /// </summary>
    private bool isSmartPasting;
    /// <summary>
    /// Extracted rows awaiting review; null or empty hides the preview modal. AcceptSmartPasteAsync
    /// removes each row once it is saved and sets the field to null when every row succeeds.
    /// </summary>
    private List<BidPackageSmartPasteResult>? smartPasteResults = null;
    /// <summary>
    /// Text for the dismissible warning alert at the top of the panel, shown whenever it is
    /// non-empty. It is cleared by the alert's close button, a new paste, cancelling the preview,
    /// or a fully successful accept.
    /// </summary>
    private string? smartPasteError = null;

    /// <summary>
    /// The project whose packages are listed. A change to a different positive value triggers a
    /// fresh load in OnParametersSetAsync, while zero or a negative value loads nothing.
    /// </summary>
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// Used here only to fetch the category list.
    /// </summary>
    [Inject]
    private ContactService ContactService { get; set; } = null!;

    [Inject]
    private AppSettingsService AppSettingsService { get; set; } = null!;

    [Inject]
    private AiService AiService { get; set; } = null!;

    /// <summary>
    /// Read only by SmartPasteAsync.
    /// </summary>
    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private ProjectService ProjectService { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are literals that rise in code order, and the renderer's diff relies on
    /// them to match frames between renders. Inside the foreach loops the same numbers repeat for
    /// each item, as the diff expects for loop bodies.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-content-panel");

        // The alert renders only when smartPasteError has text; SmartPasteAsync is the only method
        // that sets it to a message.
        if (!string.IsNullOrEmpty(smartPasteError))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "alert alert-warning alert-dismissible fade show");
            builder.AddAttribute(4, "role", "alert");
            builder.AddMarkupContent(5, "<span class=\"oi oi-warning me-2\"></span>\r\n            ");
            builder.AddContent(6, smartPasteError);
            builder.AddMarkupContent(7, "\r\n            ");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "btn-close");
            // The close button clears the message inline. Because the callback's receiver is this
            // component, it re-renders after the lambda runs, which removes the alert.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { smartPasteError = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Add form
        builder.OpenElement(12, "div");
        // Every input in the add form binds to newPackage; nothing is saved until AddPackageAsync
        // runs.
        builder.AddAttribute(13, "class", "add-form-section");
        builder.AddMarkupContent(14, "<h4><span class=\"oi oi-plus\"></span> Add Bid Package</h4>\r\n        \r\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "row");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "col-md-3");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "mb-3");
        builder.AddMarkupContent(21, "<label class=\"form-label\">Package #</label>\r\n                    ");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "type", "text");
        builder.AddAttribute(24, "class", "form-control");
        builder.AddAttribute(25, "placeholder", "e.g., BP-01");
        // FormatValue writes the current value into the input and the binder writes it back on
        // change. SetUpdatesAttributeName tells the renderer that this onchange updates the value
        // attribute, so the browser's value and the render tree stay in step.
        builder.AddAttribute(26, "value", BindConverter.FormatValue(newPackage.PackageNumber, culture: null));
        builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { newPackage.PackageNumber = value; }, newPackage.PackageNumber, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\r\n            ");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-md-9");
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "mb-3");
        builder.AddMarkupContent(33, "<label class=\"form-label\">Name</label>\r\n                    ");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "text");
        builder.AddAttribute(36, "class", "form-control");
        builder.AddAttribute(37, "placeholder", "Package name");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(newPackage.Name, culture: null));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { newPackage.Name = value; }, newPackage.Name, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(40, "\r\n        \r\n        ");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "row");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "col-md-6");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "mb-3");
        builder.AddMarkupContent(47, "<label class=\"form-label\">Category</label>\r\n                    ");
        builder.OpenElement(48, "select");
        builder.AddAttribute(49, "class", "form-control");
        // The select binds the nullable CategoryId. The first option, with a bare value attribute,
        // stands for no category and binds back as null. Each other option carries a CategoryId
        // and shows Code - Name, for example "A1 - Sample".
        builder.AddAttribute(50, "value", BindConverter.FormatValue(newPackage.CategoryId, culture: null));
        builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { newPackage.CategoryId = value; }, newPackage.CategoryId, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value");
        builder.AddContent(54, "Select Category...");
        builder.CloseElement();
        // Options come straight from categories, so until LoadDataAsync finishes the drop-down
        // holds only the placeholder.
        foreach (var category in categories)
        {
            builder.OpenElement(55, "option");
            builder.AddAttribute(56, "value", category.CategoryId);
            builder.AddContent(57, category.Code);
            builder.AddContent(58, " - ");
            builder.AddContent(59, category.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(60, "\r\n            ");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "col-md-6");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "mb-3");
        builder.AddMarkupContent(65, "<label class=\"form-label\">Est. Value</label>\r\n                    ");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "type", "number");
        builder.AddAttribute(68, "class", "form-control");
        builder.AddAttribute(69, "placeholder", "0.00");
        // The decimal is formatted and parsed with the invariant culture, which is the format a
        // number input uses. For example, 1234.5 is written as "1234.5" even where the UI culture
        // would write "1234,5", and an empty field binds back as null.
        builder.AddAttribute(70, "value", BindConverter.FormatValue(newPackage.EstimatedValue, CultureInfo.InvariantCulture));
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => { newPackage.EstimatedValue = value; }, newPackage.EstimatedValue, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(72, "\r\n        \r\n        ");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "row");
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "col-12");
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "mb-3");
        builder.AddMarkupContent(79, "<label class=\"form-label\">Description</label>\r\n                    ");
        builder.OpenElement(80, "textarea");
        builder.AddAttribute(81, "class", "form-control");
        builder.AddAttribute(82, "rows", "2");
        builder.AddAttribute(83, "placeholder", "Package description");
        builder.AddAttribute(84, "value", BindConverter.FormatValue(newPackage.Description, culture: null));
        builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { newPackage.Description = value; }, newPackage.Description, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(86, "\r\n        \r\n        ");
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "row");
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "col-12");

        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "class", "btn btn-success");
        builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddPackageAsync));
        // The same isAdding flag also drives the preview modal's accept button, so neither action
        // can start while the other is running.
        builder.AddAttribute(95, "disabled", isAdding);
        if (isAdding)
            builder.AddMarkupContent(96, "<span class=\"spinner-border spinner-border-sm\"></span>");
        else
            builder.AddMarkupContent(97, "<span class=\"oi oi-plus\"></span>");
        builder.AddMarkupContent(98, "                    Add Bid Package\r\n                ");
        builder.CloseElement();

        // Smart Paste is offered only when AI is configured; otherwise this row holds just the add
        // button.
        if (isAiConfigured)
        {
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "type", "button");
            builder.AddAttribute(101, "class", "btn btn-outline-primary ms-2");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SmartPasteAsync));
            builder.AddAttribute(103, "disabled", isSmartPasting);
            if (isSmartPasting)
                builder.AddMarkupContent(104, "<span class=\"spinner-border spinner-border-sm\"></span>");
            else
                builder.AddMarkupContent(105, "<span class=\"oi oi-clipboard\"></span>");
            builder.AddMarkupContent(106, "                        Smart Paste\r\n                    ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Package list
        builder.AddMarkupContent(107, "\r\n\r\n    \r\n    ");
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "list-section");
        builder.OpenElement(110, "h4");
        builder.AddMarkupContent(111, "<span class=\"oi oi-list\"></span> Current Bid Packages (");
        // The count is taken from packages on each render, so it updates after every refresh.
        builder.AddContent(112, packages.Count);
        builder.AddContent(113, ")");
        builder.CloseElement();

        // With no packages, an empty-state message replaces the table. It also shows before the
        // first load completes, since packages starts as an empty list.
        if (packages.Count == 0)
        {
            builder.AddMarkupContent(114, "<div class=\"empty-state\"><span class=\"oi oi-box\"></span>\r\n                <p>No bid packages have been added to this project yet.</p></div>");
        }
        else
        {
            builder.OpenElement(115, "table");
            builder.AddAttribute(116, "class", "table table-hover");
            builder.AddMarkupContent(117, "<thead><tr><th style=\"width: 100px;\">Package #</th>\r\n                        <th>Name</th>\r\n                        <th>Category</th>\r\n                        <th>Description</th>\r\n                        <th style=\"text-align: right;\">Est. Value</th>\r\n                        <th style=\"width: 100px;\">Actions</th></tr></thead>\r\n                ");
            builder.OpenElement(118, "tbody");
            // Each row's buttons capture that iteration's item, so Edit and Delete act on the row
            // they sit in.
            foreach (var item in packages)
            {
                builder.OpenElement(119, "tr");
                builder.OpenElement(120, "td");
                builder.AddContent(121, item.PackageNumber);
                builder.CloseElement();
                builder.AddMarkupContent(122, "\r\n                            ");
                builder.OpenElement(123, "td");
                builder.AddContent(124, item.Name);
                builder.CloseElement();
                builder.AddMarkupContent(125, "\r\n                            ");
                builder.OpenElement(126, "td");
                // CategoryName comes from the loaded row, not from a lookup in categories, so it
                // reflects whatever the service returned.
                builder.AddContent(127, item.CategoryName);
                builder.CloseElement();
                builder.AddMarkupContent(128, "\r\n                            ");
                builder.OpenElement(129, "td");
                builder.AddContent(130, item.Description);
                builder.CloseElement();
                builder.AddMarkupContent(131, "\r\n                            ");
                builder.OpenElement(132, "td");
                builder.AddAttribute(133, "style", "text-align: right;");
                // A null estimate shows "-". Otherwise the decimal is formatted as currency in the
                // current culture, for example 1500 as $1,500.00 under en-US.
                builder.AddContent(134, item.EstimatedValue?.ToString("C") ?? "-");
                builder.CloseElement();
                builder.AddMarkupContent(135, "\r\n                            ");
                builder.OpenElement(136, "td");
                builder.OpenElement(137, "button");
                builder.AddAttribute(138, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditPackage(item); }));
                builder.AddAttribute(140, "title", "Edit");
                builder.AddMarkupContent(141, "<span class=\"oi oi-pencil\"></span>");
                builder.CloseElement();
                builder.AddMarkupContent(142, "\r\n                                ");
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "class", "btn btn-sm btn-outline-danger");
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DeletePackage(item); }));
                builder.AddAttribute(146, "title", "Delete");
                builder.AddMarkupContent(147, "<span class=\"oi oi-trash\"></span>");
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
        if (editingPackage != null)
        {
            // The edit modal is plain markup with Bootstrap's show classes, display:block and a
            // trailing backdrop div. It appears and disappears only as editingPackage turns
            // non-null or null; no JS interop is used.
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "modal fade show");
            builder.AddAttribute(150, "style", "display: block;");
            builder.AddAttribute(151, "tabindex", "-1");
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "modal-dialog modal-lg");
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "modal-content");

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "modal-header");
            builder.AddMarkupContent(158, "<h5 class=\"modal-title\">Edit Bid Package</h5>\r\n                    ");
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "type", "button");
            builder.AddAttribute(161, "class", "btn-close");
            // Both the header's close button and the footer's Cancel call CancelEdit, which
            // discards the copy.
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(163, "\r\n                ");
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "modal-body");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "row");

            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "col-md-4");
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "mb-3");
            builder.AddMarkupContent(172, "<label class=\"form-label\">Package #</label>\r\n                                ");
            builder.OpenElement(173, "input");
            builder.AddAttribute(174, "type", "text");
            builder.AddAttribute(175, "class", "form-control");
            // Every field in the modal binds to editingPackage, the copy, so the table row keeps
            // its old values until the save and refresh complete.
            builder.AddAttribute(176, "value", BindConverter.FormatValue(editingPackage.PackageNumber, culture: null));
            builder.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { editingPackage.PackageNumber = value; }, editingPackage.PackageNumber, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(178, "\r\n                        ");
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "col-md-4");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "mb-3");
            builder.AddMarkupContent(183, "<label class=\"form-label\">Name</label>\r\n                                ");
            builder.OpenElement(184, "input");
            builder.AddAttribute(185, "type", "text");
            builder.AddAttribute(186, "class", "form-control");
            builder.AddAttribute(187, "value", BindConverter.FormatValue(editingPackage.Name, culture: null));
            builder.AddAttribute(188, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { editingPackage.Name = value; }, editingPackage.Name, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(189, "\r\n                        ");
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "col-md-4");
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "mb-3");
            builder.AddMarkupContent(194, "<label class=\"form-label\">Est. Value</label>\r\n                                ");
            builder.OpenElement(195, "input");
            builder.AddAttribute(196, "type", "number");
            builder.AddAttribute(197, "class", "form-control");
            builder.AddAttribute(198, "value", BindConverter.FormatValue(editingPackage.EstimatedValue, CultureInfo.InvariantCulture));
            builder.AddAttribute(199, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => { editingPackage.EstimatedValue = value; }, editingPackage.EstimatedValue, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(200, "\r\n                    ");
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "mb-3");
            builder.AddMarkupContent(203, "<label class=\"form-label\">Category</label>\r\n                        ");
            builder.OpenElement(204, "select");
            builder.AddAttribute(205, "class", "form-control");
            builder.AddAttribute(206, "value", BindConverter.FormatValue(editingPackage.CategoryId, culture: null));
            builder.AddAttribute(207, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { editingPackage.CategoryId = value; }, editingPackage.CategoryId, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(208, "option");
            builder.AddAttribute(209, "value");
            builder.AddContent(210, "Select Category...");
            builder.CloseElement();
            // The same categories list feeds this drop-down, so the edit form offers exactly the
            // choices the add form does.
            foreach (var category in categories)
            {
                builder.OpenElement(211, "option");
                builder.AddAttribute(212, "value", category.CategoryId);
                builder.AddContent(213, category.Code);
                builder.AddContent(214, " - ");
                builder.AddContent(215, category.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(216, "\r\n                    ");
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "mb-3");
            builder.AddMarkupContent(219, "<label class=\"form-label\">Description</label>\r\n                        ");
            builder.OpenElement(220, "textarea");
            builder.AddAttribute(221, "class", "form-control");
            builder.AddAttribute(222, "rows", "3");
            builder.AddAttribute(223, "value", BindConverter.FormatValue(editingPackage.Description, culture: null));
            builder.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => { editingPackage.Description = value; }, editingPackage.Description, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(225, "\r\n                ");
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "modal-footer");
            builder.OpenElement(228, "button");
            builder.AddAttribute(229, "type", "button");
            builder.AddAttribute(230, "class", "btn btn-secondary");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(232, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                    ");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "type", "button");
            builder.AddAttribute(236, "class", "btn btn-primary");
            // SaveEditAsync closes the modal only after both the update and the refresh complete.
            builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
            builder.AddContent(238, "Save Changes");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The backdrop is a sibling placed after the modal div and sits inside the same
            // condition, so it exists only while the modal does.
            builder.AddMarkupContent(239, "\r\n    <div class=\"modal-backdrop fade show\"></div>");
        }

        // Delete confirmation modal
        if (deletingPackage != null)
        {
            // Shown while deletingPackage is set. It names the package by number and name, read
            // from the list row itself.
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "modal fade show");
            builder.AddAttribute(242, "style", "display: block;");
            builder.AddAttribute(243, "tabindex", "-1");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "modal-dialog modal-sm");
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "modal-content");

            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "modal-header bg-danger text-white");
            builder.AddMarkupContent(250, "<h5 class=\"modal-title\"><span class=\"oi oi-warning me-2\"></span>Confirm Delete</h5>\r\n                    ");
            builder.OpenElement(251, "button");
            builder.AddAttribute(252, "type", "button");
            builder.AddAttribute(253, "class", "btn-close btn-close-white");
            builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(255, "\r\n                ");
            builder.OpenElement(256, "div");
            builder.AddAttribute(257, "class", "modal-body");
            builder.AddMarkupContent(258, "<p>Are you sure you want to delete this bid package?</p>\r\n                    ");
            builder.OpenElement(259, "p");
            builder.AddAttribute(260, "class", "fw-bold mb-0");
            builder.AddContent(261, deletingPackage.PackageNumber);
            builder.AddContent(262, " - ");
            builder.AddContent(263, deletingPackage.Name);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(264, "\r\n                ");
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "modal-footer");
            builder.OpenElement(267, "button");
            builder.AddAttribute(268, "type", "button");
            builder.AddAttribute(269, "class", "btn btn-secondary");
            builder.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.AddContent(271, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(272, "\r\n                    ");
            builder.OpenElement(273, "button");
            builder.AddAttribute(274, "type", "button");
            builder.AddAttribute(275, "class", "btn btn-danger");
            builder.AddAttribute(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
            // Delete is disabled and shows a spinner while isDeleting is true; Cancel stays
            // enabled.
            builder.AddAttribute(277, "disabled", isDeleting);
            if (isDeleting)
                builder.AddMarkupContent(278, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            builder.AddMarkupContent(279, "                        Delete\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(280, "\r\n    <div class=\"modal-backdrop fade show\"></div>");
        }

        // Smart paste preview modal
        if (smartPasteResults != null && smartPasteResults.Any())
        {
            // Shown only for a non-empty result list, so an empty extraction shows just the error
            // alert. The body scrolls beyond 60% of the viewport height, which keeps the footer
            // buttons reachable for long extractions.
            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "class", "modal fade show");
            builder.AddAttribute(283, "style", "display: block;");
            builder.AddAttribute(284, "tabindex", "-1");
            builder.OpenElement(285, "div");
            builder.AddAttribute(286, "class", "modal-dialog modal-xl");
            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "modal-content");

            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "modal-header");
            builder.OpenElement(291, "h5");
            builder.AddAttribute(292, "class", "modal-title");
            builder.AddMarkupContent(293, "<span class=\"oi oi-clipboard me-2\"></span>Smart Paste Preview (");
            // The header and the accept label both read smartPasteResults.Count on each render;
            // after a partial failure they show how many rows remain unsaved.
            builder.AddContent(294, smartPasteResults.Count);
            builder.AddContent(295, " bid packages)");
            builder.CloseElement();
            builder.AddMarkupContent(296, "\r\n                    ");
            builder.OpenElement(297, "button");
            builder.AddAttribute(298, "type", "button");
            builder.AddAttribute(299, "class", "btn-close");
            builder.AddAttribute(300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(301, "\r\n                ");
            builder.OpenElement(302, "div");
            builder.AddAttribute(303, "class", "modal-body");
            builder.AddAttribute(304, "style", "max-height: 60vh; overflow-y: auto;");
            builder.OpenElement(305, "table");
            builder.AddAttribute(306, "class", "table table-hover");
            builder.AddMarkupContent(307, "<thead><tr><th>Package #</th>\r\n                                <th>Name</th>\r\n                                <th>Category</th>\r\n                                <th style=\"text-align: right;\">Est. Value</th>\r\n                                <th>Description</th>\r\n                                <th>Warning</th></tr></thead>\r\n                        ");
            builder.OpenElement(308, "tbody");
            foreach (var result in smartPasteResults)
            {
                builder.OpenElement(309, "tr");
                builder.OpenElement(310, "td");
                builder.AddContent(311, result.PackageNumber);
                builder.CloseElement();
                builder.AddMarkupContent(312, "\r\n                                    ");
                builder.OpenElement(313, "td");
                builder.AddContent(314, result.Name);
                builder.CloseElement();
                builder.AddMarkupContent(315, "\r\n                                    ");
                builder.OpenElement(316, "td");
                // This is the raw extracted category text; matching it to a CategoryId happens
                // only on accept.
                builder.AddContent(317, result.Category);
                builder.CloseElement();
                builder.AddMarkupContent(318, "\r\n                                    ");
                builder.OpenElement(319, "td");
                builder.AddAttribute(320, "style", "text-align: right;");
                builder.AddContent(321, result.EstimatedValue?.ToString("C") ?? "-");
                builder.CloseElement();
                builder.AddMarkupContent(322, "\r\n                                    ");
                builder.OpenElement(323, "td");
                builder.OpenElement(324, "div");
                // Long descriptions are clipped to 250 pixels with an ellipsis so the wide table
                // keeps its layout.
                builder.AddAttribute(325, "style", "max-width: 250px; overflow: hidden; text-overflow: ellipsis;");
                builder.AddContent(326, result.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(327, "\r\n                                    ");
                builder.OpenElement(328, "td");
                // The badge appears only for a non-empty ValidationWarning. AcceptSmartPasteAsync
                // writes one for a category name it cannot match.
                if (!string.IsNullOrEmpty(result.ValidationWarning))
                {
                    builder.OpenElement(329, "span");
                    builder.AddAttribute(330, "class", "badge bg-warning text-dark");
                    builder.AddMarkupContent(331, "<span class=\"oi oi-warning me-1\"></span>");
                    builder.AddContent(332, result.ValidationWarning);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(333, "\r\n                ");
            builder.OpenElement(334, "div");
            builder.AddAttribute(335, "class", "modal-footer");
            builder.OpenElement(336, "button");
            builder.AddAttribute(337, "type", "button");
            builder.AddAttribute(338, "class", "btn btn-secondary");
            builder.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
            builder.AddContent(340, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(341, "\r\n                    ");
            builder.OpenElement(342, "button");
            builder.AddAttribute(343, "type", "button");
            builder.AddAttribute(344, "class", "btn btn-success");
            builder.AddAttribute(345, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptSmartPasteAsync));
            // Uses the shared isAdding flag, so the add form's button is disabled as well while
            // the batch is saved.
            builder.AddAttribute(346, "disabled", isAdding);
            if (isAdding)
                builder.AddMarkupContent(347, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            builder.AddMarkupContent(348, "                        Accept & Add All (");
            builder.AddContent(349, smartPasteResults.Count);
            builder.AddMarkupContent(350, ")\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(351, "\r\n    <div class=\"modal-backdrop fade show\"></div>");
        }
    }

    /// <summary>
    /// Loads on the first parameter set with a positive ProjectId, and again when ProjectId
    /// changes.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // For example, the first set with ProjectId 7 loads and stores 7, and a later set with 7
        // again skips. A set with 9 reloads both lists and the AI flag, and a ProjectId of 0 never
        // loads.
        if (ProjectId > 0 && ProjectId != loadedProjectId)
        {
            // The AI flag is refreshed with each load, so the Smart Paste button follows the
            // settings as they stand at that load.
            isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();
            await LoadDataAsync();
            // Set only after both loads finish; if one throws, the next parameter set tries again.
            loadedProjectId = ProjectId;
        }
    }

    /// <summary>
    /// Categories load before packages, one after the other. OnParametersSetAsync awaits both
    /// before marking the project as loaded.
    /// </summary>
    private async Task LoadDataAsync()
    {
        categories = await ContactService.GetCategoriesAsync();
        await RefreshPackagesAsync();
    }

    /// <summary>
    /// Replaces the list with the service's current rows for ProjectId. Every successful write in
    /// this component calls it, so the table, including category names, matches what the service
    /// holds.
    /// </summary>
    private async Task RefreshPackagesAsync()
    {
        packages = await ProjectService.GetProjectBidPackagesAsync(ProjectId);
    }

    /// <summary>
    /// A blank or whitespace-only Name, such as "  ", returns without any message; the other fields
    /// may stay empty. Exceptions from the service are not caught here, but isAdding is reset in
    /// finally. The form keeps its values because newPackage is replaced only after the create and
    /// refresh succeed.
    /// </summary>
    private async Task AddPackageAsync()
    {
        if (string.IsNullOrWhiteSpace(newPackage.Name))
            return;

        isAdding = true;
        // The explicit render makes the spinner and the disabled button appear before the create
        // is awaited.
        StateHasChanged();

        try
        {
            // ProjectId is stamped at save time, so the form object does not carry it while being
            // edited.
            newPackage.ProjectId = ProjectId;
            await ProjectService.CreateProjectBidPackageAsync(newPackage);
            await RefreshPackagesAsync();
            // A fresh instance clears every bound input on the next render.
            newPackage = new ProjectBidPackage();
        }
        finally
        {
            isAdding = false;
        }
    }

    /// <summary>
    /// Copies the editable fields into a new object, so typing in the modal leaves the table row
    /// unchanged until it is saved. CategoryName is not copied because the list is reloaded after
    /// saving.
    /// </summary>
    private void EditPackage(ProjectBidPackage item)
    {
        editingPackage = new ProjectBidPackage
        {
            Id = item.Id,
            ProjectId = item.ProjectId,
            PackageNumber = item.PackageNumber,
            Name = item.Name,
            Description = item.Description,
            CategoryId = item.CategoryId,
            EstimatedValue = item.EstimatedValue
        };
    }

    /// <summary>
    /// Sends the copy, reloads the list, then closes the modal. If the update or the refresh
    /// throws, editingPackage stays set and the modal remains open with the user's changes.
    /// </summary>
    private async Task SaveEditAsync()
    {
        if (editingPackage == null)
            return;

        await ProjectService.UpdateProjectBidPackageAsync(editingPackage);
        await RefreshPackagesAsync();
        editingPackage = null;
    }

    /// <summary>
    /// Dropping the copy closes the modal and discards unsaved changes; the list row was never
    /// touched.
    /// </summary>
    private void CancelEdit()
    {
        editingPackage = null;
    }

    /// <summary>
    /// Only opens the confirmation modal; nothing is deleted until ConfirmDeleteAsync runs.
    /// </summary>
    private void DeletePackage(ProjectBidPackage item)
    {
        deletingPackage = item;
    }

    /// <summary>
    /// Closes the confirmation without contacting the service.
    /// </summary>
    private void CancelDelete()
    {
        deletingPackage = null;
    }

    /// <summary>
    /// Deletes by Id, reloads, then clears deletingPackage to close the modal. If the delete
    /// throws, the modal stays open and finally re-enables the button.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        if (deletingPackage == null)
            return;

        isDeleting = true;
        StateHasChanged();

        try
        {
            await ProjectService.DeleteProjectBidPackageAsync(deletingPackage.Id);
            await RefreshPackagesAsync();
            deletingPackage = null;
        }
        finally
        {
            isDeleting = false;
        }
    }

    /// <summary>
    /// Every path through this method ends in the finally block, which clears the busy flag and
    /// requests a render. That includes the early return for an empty clipboard, so the button is
    /// always re-enabled.
    /// </summary>
    private async Task SmartPasteAsync()
    {
        isSmartPasting = true;
        // Clearing the old error first makes the previous alert disappear as soon as a new paste
        // starts.
        smartPasteError = null;
        StateHasChanged();

        try
        {
            var content = await ClipboardService.GetContentAsync();

            if (content.IsEmpty)
            {
                smartPasteError = "Clipboard is empty. Please copy some text or an image first.";
                return;
            }

            // Both parts of the clipboard content, text and image bytes, go to AiService in one
            // call. The returned list becomes the preview.
            smartPasteResults = await AiService.ExtractBidPackagesAsync(content.Text, content.ImageBytes);

            // Null and an empty list are treated alike: the error alert shows and the preview
            // modal stays hidden.
            if (smartPasteResults == null || !smartPasteResults.Any())
            {
                smartPasteError = "No bid packages were extracted from the clipboard content.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the clipboard read or the extraction becomes alert text instead
            // of propagating, with the exception's message appended.
            smartPasteError = $"Failed to extract bid packages: {ex.Message}";
        }
        finally
        {
            isSmartPasting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Discards the whole preview without saving anything. Rows already saved by an earlier partial
    /// accept stay saved and remain in the package list.
    /// </summary>
    private void CancelSmartPaste()
    {
        smartPasteResults = null;
        smartPasteError = null;
    }

    /// <summary>
    /// Creates one package per previewed result, one after another. The packages are not added as a
    /// unit: if a create throws, the ones already saved stay, the list is not refreshed, and the
    /// modal stays open with the results not yet saved, so pressing accept again adds only those.
    /// </summary>
    private async Task AcceptSmartPasteAsync()
    {
        // Guards against a second call once the results are cleared; with nothing to accept there
        // is nothing to do.
        if (smartPasteResults == null || !smartPasteResults.Any())
            return;

        isAdding = true;
        StateHasChanged();

        try
        {
            // ToList takes a snapshot because the loop removes saved rows from smartPasteResults.
            // Removing from the list being enumerated would throw InvalidOperationException on the
            // next step.
            foreach (var result in smartPasteResults.ToList())
            {
                // Try to match category by name or code (case-insensitive)
                Category? matchedCategory = null;
                // For example, category text "electrical" matches a category named "Electrical",
                // and "b2" matches one whose Code is "B2"; the first match in categories wins.
                // Null or empty text skips matching and leaves CategoryId null with no warning.
                if (!string.IsNullOrEmpty(result.Category))
                {
                    matchedCategory = categories.FirstOrDefault(c =>
                        c.Name.Equals(result.Category, StringComparison.OrdinalIgnoreCase) ||
                        c.Code.Equals(result.Category, StringComparison.OrdinalIgnoreCase));

                    // An unmatched category does not stop the save: the package is created with no
                    // CategoryId, and the warning is set on the result row.
                    if (matchedCategory == null)
                    {
                        // Add validation warning but continue
                        result.ValidationWarning = $"Category '{result.Category}' not found";
                    }
                }

                // A null extracted Name becomes an empty string, and the other fields are copied
                // as extracted.
                var package = new ProjectBidPackage
                {
                    ProjectId = ProjectId,
                    PackageNumber = result.PackageNumber,
                    Name = result.Name ?? string.Empty,
                    CategoryId = matchedCategory?.CategoryId,
                    Description = result.Description,
                    EstimatedValue = result.EstimatedValue
                };

                await ProjectService.CreateProjectBidPackageAsync(package);
                // A row is removed only after its create returns, so a row whose create throws
                // stays in the preview.
                smartPasteResults.Remove(result);
            }

            // Reached only when every row was created. The list is refreshed once for the whole
            // batch, and setting the results to null closes the modal.
            await RefreshPackagesAsync();
            smartPasteResults = null;
            smartPasteError = null;
        }
        finally
        {
            // Resets the shared flag on success or failure, which re-enables both the add button
            // and the accept button.
            isAdding = false;
        }
    }
}
