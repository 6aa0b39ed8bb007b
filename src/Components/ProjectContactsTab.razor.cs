/*
 * Shows and edits the contacts linked to one project: an add form, a table of current links, and
 * three modal dialogs for editing, confirming a delete and previewing AI-extracted contacts.
 * BuildRenderTree draws everything from private fields, and the field values alone decide which
 * modal is visible. OnParametersSetAsync loads the role list and the project's links through
 * ProjectService. Each handler that changes data calls ProjectService and then
 * RefreshContactsAsync, so the table always shows what the service returned last. Smart paste
 * reads the clipboard through ClipboardService and sends its text and image bytes to AiService.
 * AcceptSmartPasteAsync then matches each previewed row to a company through ContactService and to
 * a role by name before creating the link.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;

namespace DesktopPlanroom.Components;

/// <summary>
/// A hand-built render tree rather than markup, so every element, attribute and binding is emitted
/// explicitly. The component re-renders after each event callback created with this as receiver.
/// </summary>
public class ProjectContactsTab : ComponentBase
{
    [Parameter]
    public int ProjectId { get; set; }
    
    [Inject]
    private ContactService ContactService { get; set; } = null!;
    
    [Inject]
    private AppSettingsService AppSettingsService { get; set; } = null!;
    
    [Inject]
    private AiService AiService { get; set; } = null!;
    
    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;
    
    [Inject]
    private ProjectService ProjectService { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole list by RefreshContactsAsync and never edited in place. Its Count drives
    /// the table header and chooses between the empty-state block and the table.
    /// </summary>
    private List<ProjectContact> projectContacts = new();
    /// <summary>
    /// Loaded once per project in LoadDataAsync. It fills both role dropdowns and is the only
    /// source AcceptSmartPasteAsync matches role names against. While it is empty, the dropdowns
    /// show only the placeholder option.
    /// </summary>
    private List<ProjectContactType> contactTypes = new();
    /// <summary>
    /// Backs the add form: the bindings write straight into this instance. AddContactAsync swaps it
    /// for a fresh object after a successful create, which blanks the form because every input
    /// reads its value from here.
    /// </summary>
    private ProjectContact newContact = new();
    /// <summary>
    /// A detached copy made by EditContact, so typing in the modal leaves the table row untouched
    /// until the save and refresh. When it is non-null, the edit modal is shown.
    /// </summary>
    private ProjectContact? editingContact;
    /// <summary>
    /// Holds the table's own row object, not a copy. Only its Id and CompanyName are read. When it
    /// is non-null, the delete confirmation is shown.
    /// </summary>
    private ProjectContact? deletingContact;
    /// <summary>
    /// Shared by the Add Contact button and the smart-paste Accept button. While either operation
    /// runs, both buttons render disabled.
    /// </summary>
    private bool isAdding;
    private bool isDeleting;
    /// <summary>
    /// Starts at 0, and OnParametersSetAsync only loads for a positive ProjectId, so a ProjectId of
    /// 0 or below never triggers a load.
    /// </summary>
    private int loadedProjectId;
    /// <summary>
    /// Read during the load. It decides whether the Smart Paste button is rendered at all.
    /// </summary>
    private bool isAiConfigured;
    private bool isSmartPasting;
    /// <summary>
    /// Null, or an empty list, means no preview modal. AcceptSmartPasteAsync removes rows from this
    /// list as it links them and writes ValidationWarning on the rows it cannot link.
    /// </summary>
    private List<ProjectContactSmartPasteResult>? smartPasteResults;
    private string? smartPasteError;

    /// <summary>
    /// The first argument of each builder call is a sequence number that Blazor uses to match
    /// frames between renders. Each call site keeps one fixed number, even inside loops and if
    /// blocks, so diffing can tell sites apart. Renumbering or reusing a number at another site
    /// changes how updates are matched. Every OpenElement must be balanced by a CloseElement in the
    /// same branch, or later siblings nest in the wrong place.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The alert, the add form and the list sit inside this panel. The modals are emitted after
        // it closes, as its siblings.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-content-panel");

        // Appears only for a non-empty message. The close button clears the field, and the
        // re-render after the callback removes the alert.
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
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => smartPasteError = null));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Add form
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "add-form-section");
        builder.AddMarkupContent(14, "<h4><span class=\"oi oi-plus\"></span> Add Project Contact</h4>\r\n        \r\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "row");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "col-md-5");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "mb-3");
        builder.AddMarkupContent(21, "<label class=\"form-label\">Contact/Company</label>\r\n                    ");
        // Two-way binding by hand: the current ContactId goes in, and the callback writes the
        // picked id back. A non-zero ContactId is what enables the Add Contact button.
        builder.OpenComponent<ContactPicker>(22);
        builder.AddComponentParameter(23, "SelectedContactId", newContact.ContactId);
        builder.AddComponentParameter(24, "SelectedContactIdChanged", EventCallback.Factory.Create<int>(this, value => newContact.ContactId = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n            ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "col-md-3");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "mb-3");
        builder.AddMarkupContent(30, "<label class=\"form-label\">Role</label>\r\n                    ");
        builder.OpenElement(31, "select");
        builder.AddAttribute(32, "class", "form-control");
        // A null ProjectContactTypeId formats as an empty string, which selects the placeholder
        // option. The binder parses the chosen option text back to int?, and an empty value
        // becomes null. SetUpdatesAttributeName marks value as the attribute the onchange handler
        // keeps in sync, so the renderer does not overwrite what the user picked.
        builder.AddAttribute(33, "value", BindConverter.FormatValue(newContact.ProjectContactTypeId));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => newContact.ProjectContactTypeId = value, newContact.ProjectContactTypeId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(35, "option");
        // Adds value with no text, so the placeholder option carries an empty value. That matches
        // the empty string a null role formats to.
        builder.AddAttribute(36, "value");
        builder.AddContent(37, "Select Role...");
        builder.CloseElement();
        foreach (var contactType in contactTypes)
        {
            builder.OpenElement(38, "option");
            // The numeric Id is written as the option value and parsed back to int by the binder
            // on the select.
            builder.AddAttribute(39, "value", contactType.Id);
            builder.AddContent(40, contactType.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n            ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "col-md-4");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "mb-3");
        builder.AddMarkupContent(46, "<label class=\"form-label\">Notes</label>\r\n                    ");
        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "type", "text");
        builder.AddAttribute(49, "class", "form-control");
        builder.AddAttribute(50, "placeholder", "Optional notes");
        builder.AddAttribute(51, "value", BindConverter.FormatValue(newContact.Notes));
        // Bound on onchange, not oninput, so Notes updates when the field loses focus or commits,
        // not on each keystroke.
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newContact.Notes = value, newContact.Notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n        \r\n        ");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "row");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "col-12");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "mb-3");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "form-check form-check-inline");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "checkbox");
        builder.AddAttribute(64, "class", "form-check-input");
        builder.AddAttribute(65, "id", "newIsPlansFrom");
        // Checkbox binding uses the checked attribute. The bool binder turns the DOM state back
        // into IsPlansFrom.
        builder.AddAttribute(66, "checked", BindConverter.FormatValue(newContact.IsPlansFrom));
        builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => newContact.IsPlansFrom = value, newContact.IsPlansFrom));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n                        ");
        builder.AddMarkupContent(69, "<label class=\"form-check-label\" for=\"newIsPlansFrom\">Plans From</label>");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n                    ");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "form-check form-check-inline");
        builder.OpenElement(73, "input");
        builder.AddAttribute(74, "type", "checkbox");
        builder.AddAttribute(75, "class", "form-check-input");
        builder.AddAttribute(76, "id", "newIsPlanIssuer");
        // The same pattern as the Plans From box, writing to IsPlanIssuer. The id values are
        // distinct from the edit modal's, so each label's for attribute points at its own input.
        builder.AddAttribute(77, "checked", BindConverter.FormatValue(newContact.IsPlanIssuer));
        builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => newContact.IsPlanIssuer = value, newContact.IsPlanIssuer));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n                        ");
        builder.AddMarkupContent(80, "<label class=\"form-check-label\" for=\"newIsPlanIssuer\">Plan Issuer</label>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\r\n        \r\n        ");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "row");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "col-12");

        builder.OpenElement(86, "button");
        builder.AddAttribute(87, "type", "button");
        builder.AddAttribute(88, "class", "btn btn-success");
        // AddContactAsync is passed as a method group. The callback awaits the returned Task and
        // re-renders when it finishes.
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddContactAsync));
        // Disabled while an add runs or while no contact is picked, ContactId being 0.
        // AddContactAsync repeats the zero check in case it is reached another way.
        builder.AddAttribute(90, "disabled", isAdding || newContact.ContactId == 0);
        if (isAdding)
        {
            builder.AddMarkupContent(91, "<span class=\"spinner-border spinner-border-sm\"></span>");
        }
        else
        {
            builder.AddMarkupContent(92, "<span class=\"oi oi-plus\"></span>");
        }
        builder.AddMarkupContent(93, "                    Add Contact\r\n                ");
        builder.CloseElement();

        // Hidden entirely when AI is not configured. isAiConfigured is only refreshed when a new
        // project loads.
        if (isAiConfigured)
        {
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "type", "button");
            builder.AddAttribute(96, "class", "btn btn-outline-primary ms-2");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SmartPasteAsync));
            // Disabled while extraction runs, so a second click cannot start another clipboard
            // read and AI call.
            builder.AddAttribute(98, "disabled", isSmartPasting);
            if (isSmartPasting)
            {
                builder.AddMarkupContent(99, "<span class=\"spinner-border spinner-border-sm\"></span>");
            }
            else
            {
                builder.AddMarkupContent(100, "<span class=\"oi oi-clipboard\"></span>");
            }
            builder.AddMarkupContent(101, "                        Smart Paste\r\n                    ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\r\n\r\n    \r\n    ");

        // Contact list
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "list-section");
        builder.OpenElement(105, "h4");
        builder.AddMarkupContent(106, "<span class=\"oi oi-list\"></span> Current Project Contacts (");
        // The live count of links as last returned by the service, for example "(3)".
        builder.AddContent(107, projectContacts.Count);
        builder.AddContent(108, ")");
        builder.CloseElement();

        if (projectContacts.Count == 0)
        {
            builder.AddMarkupContent(109, "<div class=\"empty-state\"><span class=\"oi oi-person\"></span>\r\n                <p>No contacts have been added to this project yet.</p></div>");
        }
        else
        {
            builder.OpenElement(110, "table");
            builder.AddAttribute(111, "class", "table table-hover");
            builder.AddMarkupContent(112, "<thead><tr><th>Company</th>\r\n                        <th>Contact Person</th>\r\n                        <th>Role</th>\r\n                        <th>Phone</th>\r\n                        <th style=\"text-align: center;\">Flags</th>\r\n                        <th style=\"width: 100px;\">Actions</th></tr></thead>\r\n                ");
            builder.OpenElement(113, "tbody");
            // Each iteration's lambdas capture that iteration's item, so the Edit and Delete
            // buttons act on their own row.
            foreach (var item in projectContacts)
            {
                builder.OpenElement(114, "tr");
                builder.OpenElement(115, "td");
                builder.AddContent(116, item.CompanyName);
                builder.CloseElement();
                builder.AddMarkupContent(117, "\r\n                            ");
                builder.OpenElement(118, "td");
                builder.AddContent(119, item.ContactPersonName);
                builder.CloseElement();
                builder.AddMarkupContent(120, "\r\n                            ");
                builder.OpenElement(121, "td");
                builder.AddContent(122, item.ProjectContactTypeName);
                builder.CloseElement();
                builder.AddMarkupContent(123, "\r\n                            ");
                builder.OpenElement(124, "td");
                builder.AddContent(125, item.Phone);
                builder.CloseElement();
                builder.AddMarkupContent(126, "\r\n                            ");
                builder.OpenElement(127, "td");
                builder.AddAttribute(128, "style", "text-align: center;");
                // The two flags are independent. A row with both set shows both badges, and a row
                // with neither shows an empty cell.
                if (item.IsPlansFrom)
                {
                    builder.AddMarkupContent(129, "<span class=\"badge bg-info me-1\" title=\"Plans From\">PF</span>");
                }
                if (item.IsPlanIssuer)
                {
                    builder.AddMarkupContent(130, "<span class=\"badge bg-primary me-1\" title=\"Plan Issuer\">PI</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(131, "\r\n                            ");
                builder.OpenElement(132, "td");
                builder.OpenElement(133, "button");
                builder.AddAttribute(134, "class", "btn btn-sm btn-outline-primary");
                // EditContact copies the row, so the modal edits the copy and not this item.
                builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditContact(item)));
                builder.AddAttribute(136, "title", "Edit");
                builder.AddMarkupContent(137, "<span class=\"oi oi-pencil\"></span>");
                builder.CloseElement();
                builder.AddMarkupContent(138, "\r\n                                ");
                builder.OpenElement(139, "button");
                builder.AddAttribute(140, "class", "btn btn-sm btn-outline-danger");
                // Stores this exact item, and its CompanyName is shown in the confirmation.
                builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteContact(item)));
                builder.AddAttribute(142, "title", "Delete");
                builder.AddMarkupContent(143, "<span class=\"oi oi-trash\"></span>");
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
        if (editingContact != null)
        {
            // The modal is drawn with Bootstrap's show classes and inline display:block, and no
            // modal script is involved. Visibility therefore follows editingContact alone, and
            // every close path must set it to null.
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "modal fade show");
            builder.AddAttribute(146, "style", "display: block;");
            builder.AddAttribute(147, "tabindex", "-1");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "modal-dialog");
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "modal-content");

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "modal-header");
            builder.AddMarkupContent(154, "<h5 class=\"modal-title\">Edit Project Contact</h5>\r\n                    ");
            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "type", "button");
            builder.AddAttribute(157, "class", "btn-close");
            // Cancelling drops the copy. Nothing was sent to the service, so the table row stays
            // as it was.
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(159, "\r\n                ");

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "modal-body");

            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "mb-3");
            builder.AddMarkupContent(164, "<label class=\"form-label\">Contact/Company</label>\r\n                        ");
            builder.OpenComponent<ContactPicker>(165);
            // The callback writes into whatever editingContact holds when the picker fires, which
            // is the copy made by EditContact.
            builder.AddComponentParameter(166, "SelectedContactId", editingContact.ContactId);
            builder.AddComponentParameter(167, "SelectedContactIdChanged", EventCallback.Factory.Create<int>(this, value => editingContact.ContactId = value));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n                    ");

            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "mb-3");
            builder.AddMarkupContent(171, "<label class=\"form-label\">Role</label>\r\n                        ");
            builder.OpenElement(172, "select");
            builder.AddAttribute(173, "class", "form-control");
            builder.AddAttribute(174, "value", BindConverter.FormatValue(editingContact.ProjectContactTypeId));
            builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => editingContact.ProjectContactTypeId = value, editingContact.ProjectContactTypeId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(176, "option");
            builder.AddAttribute(177, "value");
            builder.AddContent(178, "Select Role...");
            builder.CloseElement();
            foreach (var contactType in contactTypes)
            {
                builder.OpenElement(179, "option");
                builder.AddAttribute(180, "value", contactType.Id);
                builder.AddContent(181, contactType.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(182, "\r\n                    ");

            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "mb-3");
            builder.AddMarkupContent(185, "<label class=\"form-label\">Notes</label>\r\n                        ");
            // The edit modal uses a two-row textarea for Notes, while the add form uses a
            // single-line input. Both bind on onchange.
            builder.OpenElement(186, "textarea");
            builder.AddAttribute(187, "class", "form-control");
            builder.AddAttribute(188, "rows", "2");
            builder.AddAttribute(189, "value", BindConverter.FormatValue(editingContact.Notes));
            builder.AddAttribute(190, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => editingContact.Notes = value, editingContact.Notes));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(191, "\r\n                    ");

            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "class", "mb-3");

            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "form-check form-check-inline");
            builder.OpenElement(196, "input");
            builder.AddAttribute(197, "type", "checkbox");
            builder.AddAttribute(198, "class", "form-check-input");
            builder.AddAttribute(199, "id", "editIsPlansFrom");
            builder.AddAttribute(200, "checked", BindConverter.FormatValue(editingContact.IsPlansFrom));
            builder.AddAttribute(201, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editingContact.IsPlansFrom = value, editingContact.IsPlansFrom));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(202, "\r\n                            ");
            builder.AddMarkupContent(203, "<label class=\"form-check-label\" for=\"editIsPlansFrom\">Plans From</label>");
            builder.CloseElement();
            builder.AddMarkupContent(204, "\r\n                        ");

            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "form-check form-check-inline");
            builder.OpenElement(207, "input");
            builder.AddAttribute(208, "type", "checkbox");
            builder.AddAttribute(209, "class", "form-check-input");
            builder.AddAttribute(210, "id", "editIsPlanIssuer");
            builder.AddAttribute(211, "checked", BindConverter.FormatValue(editingContact.IsPlanIssuer));
            builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => editingContact.IsPlanIssuer = value, editingContact.IsPlanIssuer));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(213, "\r\n                            ");
            builder.AddMarkupContent(214, "<label class=\"form-check-label\" for=\"editIsPlanIssuer\">Plan Issuer</label>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(215, "\r\n                ");

            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "modal-footer");
            builder.OpenElement(218, "button");
            builder.AddAttribute(219, "type", "button");
            builder.AddAttribute(220, "class", "btn btn-secondary");
            builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(222, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(223, "\r\n                    ");
            builder.OpenElement(224, "button");
            builder.AddAttribute(225, "type", "button");
            builder.AddAttribute(226, "class", "btn btn-primary");
            // SaveEditAsync sends the copy to the service and closes the modal only after the
            // refresh succeeds.
            builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
            builder.AddContent(228, "Save Changes");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The backdrop is a plain sibling element placed after the dialog. It takes no click
            // handler, so clicking outside does not close the modal.
            builder.AddMarkupContent(229, "\r\n    <div class=\"modal-backdrop fade show\"></div>");
        }

        // Delete confirmation modal
        if (deletingContact != null)
        {
            // Rendered independently of the edit modal. Both can show at once only if both fields
            // are set.
            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "modal fade show");
            builder.AddAttribute(232, "style", "display: block;");
            builder.AddAttribute(233, "tabindex", "-1");
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "modal-dialog modal-sm");
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "modal-content");

            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "modal-header bg-danger text-white");
            builder.AddMarkupContent(240, "<h5 class=\"modal-title\"><span class=\"oi oi-warning me-2\"></span>Confirm Delete</h5>\r\n                    ");
            builder.OpenElement(241, "button");
            builder.AddAttribute(242, "type", "button");
            builder.AddAttribute(243, "class", "btn-close btn-close-white");
            builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(245, "\r\n                ");

            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "modal-body");
            builder.AddMarkupContent(248, "<p>Are you sure you want to remove this contact from the project?</p>\r\n                    ");
            builder.OpenElement(249, "p");
            builder.AddAttribute(250, "class", "fw-bold mb-0");
            builder.AddContent(251, deletingContact.CompanyName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(252, "\r\n                ");

            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "modal-footer");
            builder.OpenElement(255, "button");
            builder.AddAttribute(256, "type", "button");
            builder.AddAttribute(257, "class", "btn btn-secondary");
            builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.AddContent(259, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(260, "\r\n                    ");
            builder.OpenElement(261, "button");
            builder.AddAttribute(262, "type", "button");
            builder.AddAttribute(263, "class", "btn btn-danger");
            // Disabled while the delete runs, so a double click cannot send two deletes for the
            // same Id.
            builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
            builder.AddAttribute(265, "disabled", isDeleting);
            if (isDeleting)
            {
                builder.AddMarkupContent(266, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            builder.AddMarkupContent(267, "                        Delete\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\r\n    <div class=\"modal-backdrop fade show\"></div>");
        }

        // Smart paste preview modal
        if (smartPasteResults != null && smartPasteResults.Any())
        {
            // Shown only while results exist. An empty list from the AI leaves it hidden, and
            // SmartPasteAsync shows an error instead.
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "modal fade show");
            builder.AddAttribute(271, "style", "display: block;");
            builder.AddAttribute(272, "tabindex", "-1");
            builder.OpenElement(273, "div");
            builder.AddAttribute(274, "class", "modal-dialog modal-xl");
            builder.OpenElement(275, "div");
            builder.AddAttribute(276, "class", "modal-content");

            builder.OpenElement(277, "div");
            builder.AddAttribute(278, "class", "modal-header");
            builder.OpenElement(279, "h5");
            builder.AddAttribute(280, "class", "modal-title");
            builder.AddMarkupContent(281, "<span class=\"oi oi-clipboard me-2\"></span>Smart Paste Preview (");
            // Counts only the rows still pending. After a partial accept, it drops to the number
            // of rows left unlinked.
            builder.AddContent(282, smartPasteResults.Count);
            builder.AddContent(283, " contacts)");
            builder.CloseElement();
            builder.AddMarkupContent(284, "\r\n                    ");
            builder.OpenElement(285, "button");
            builder.AddAttribute(286, "type", "button");
            builder.AddAttribute(287, "class", "btn-close");
            // CancelSmartPaste discards every pending row and its warning. Nothing already created
            // is undone.
            builder.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(289, "\r\n                ");

            builder.OpenElement(290, "div");
            builder.AddAttribute(291, "class", "modal-body");
            builder.AddAttribute(292, "style", "max-height: 60vh; overflow-y: auto;");
            builder.OpenElement(293, "table");
            builder.AddAttribute(294, "class", "table table-hover");
            builder.AddMarkupContent(295, "<thead><tr><th>Company Name</th>\r\n                                <th>Contact Role</th>\r\n                                <th>Notes</th>\r\n                                <th style=\"text-align: center;\">Flags</th>\r\n                                <th>Warning</th></tr></thead>\r\n                        ");
            builder.OpenElement(296, "tbody");
            foreach (var result in smartPasteResults)
            {
                builder.OpenElement(297, "tr");
                builder.OpenElement(298, "td");
                builder.AddContent(299, result.CompanyName);
                builder.CloseElement();
                builder.AddMarkupContent(300, "\r\n                                    ");
                builder.OpenElement(301, "td");
                builder.AddContent(302, result.ContactRole);
                builder.CloseElement();
                builder.AddMarkupContent(303, "\r\n                                    ");
                builder.OpenElement(304, "td");
                builder.OpenElement(305, "div");
                // Long notes are clipped to 300px with an ellipsis. The full text is still sent
                // when the row is accepted.
                builder.AddAttribute(306, "style", "max-width: 300px; overflow: hidden; text-overflow: ellipsis;");
                builder.AddContent(307, result.Notes);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(308, "\r\n                                    ");
                builder.OpenElement(309, "td");
                builder.AddAttribute(310, "style", "text-align: center;");
                if (result.IsPlansFrom)
                {
                    builder.AddMarkupContent(311, "<span class=\"badge bg-info me-1\" title=\"Plans From\">PF</span>");
                }
                if (result.IsPlanIssuer)
                {
                    builder.AddMarkupContent(312, "<span class=\"badge bg-primary me-1\" title=\"Plan Issuer\">PI</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(313, "\r\n                                    ");
                builder.OpenElement(314, "td");
                // Filled in by AcceptSmartPasteAsync on rows it could not match. A row left over
                // after a partial accept shows why it was skipped.
                if (!string.IsNullOrEmpty(result.ValidationWarning))
                {
                    builder.OpenElement(315, "span");
                    builder.AddAttribute(316, "class", "badge bg-warning text-dark");
                    builder.AddMarkupContent(317, "<span class=\"oi oi-warning me-1\"></span>");
                    builder.AddContent(318, result.ValidationWarning);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(319, "\r\n                ");

            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "modal-footer");
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "type", "button");
            builder.AddAttribute(324, "class", "btn btn-secondary");
            builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSmartPaste));
            builder.AddContent(326, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(327, "\r\n                    ");
            builder.OpenElement(328, "button");
            builder.AddAttribute(329, "type", "button");
            builder.AddAttribute(330, "class", "btn btn-success");
            // Disabled through the shared isAdding flag while the accept loop runs.
            builder.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptSmartPasteAsync));
            builder.AddAttribute(332, "disabled", isAdding);
            if (isAdding)
            {
                builder.AddMarkupContent(333, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            builder.AddMarkupContent(334, "                        Accept & Add All (");
            builder.AddContent(335, smartPasteResults.Count);
            builder.AddMarkupContent(336, ")\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(337, "\r\n    <div class=\"modal-backdrop fade show\"></div>");
        }
    }

    /// <summary>
    /// Runs after every parameter set, including re-renders of the parent that pass the same
    /// ProjectId. The guard keeps those from reloading.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Loads on the first parameter set with a positive ProjectId and when ProjectId changes.
        // loadedProjectId is set after both awaits, so a failed load is retried on the next
        // parameter set.
        if (ProjectId > 0 && ProjectId != loadedProjectId)
        {
            // Read here, so the Smart Paste button stays shown or hidden until another project
            // loads.
            isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();
            await LoadDataAsync();
            loadedProjectId = ProjectId;
        }
    }

    /// <summary>
    /// Roles are loaded before contacts, one after the other. Both lists are replaced, not merged.
    /// </summary>
    private async Task LoadDataAsync()
    {
        contactTypes = await ProjectService.GetProjectContactTypesAsync();
        await RefreshContactsAsync();
    }

    /// <summary>
    /// Does not call StateHasChanged itself. Its callers are lifecycle methods or event handlers,
    /// and the framework renders after those complete.
    /// </summary>
    private async Task RefreshContactsAsync()
    {
        projectContacts = await ProjectService.GetProjectContactsAsync(ProjectId);
    }

    /// <summary>
    /// The early return leaves the form and flags untouched when no contact is picked.
    /// </summary>
    private async Task AddContactAsync()
    {
        if (newContact.ContactId == 0) return;
        
        isAdding = true;
        // Renders once before the first await, so the spinner and disabled state appear while the
        // create is in progress.
        StateHasChanged();
        
        try
        {
            // ProjectId is stamped at save time, so the form object does not need to know the
            // project beforehand.
            newContact.ProjectId = ProjectId;
            await ProjectService.CreateProjectContactAsync(newContact);
            await RefreshContactsAsync();
            
            // Reset for next entry
            newContact = new ProjectContact();
        }
        finally
        {
            // Runs whether or not the create throws. After a failure, newContact still holds the
            // user's entries and the exception propagates out of the handler.
            isAdding = false;
        }
    }

    private void EditContact(ProjectContact item)
    {
        // Copies only the stored fields. The display fields such as CompanyName,
        // ContactPersonName, Phone and ProjectContactTypeName are not copied, and the edit modal
        // does not show them.
        editingContact = new ProjectContact
        {
            Id = item.Id,
            ProjectId = item.ProjectId,
            ContactId = item.ContactId,
            ProjectContactTypeId = item.ProjectContactTypeId,
            IsPlansFrom = item.IsPlansFrom,
            IsPlanIssuer = item.IsPlanIssuer,
            Notes = item.Notes
        };
    }

    private async Task SaveEditAsync()
    {
        // Guards against a save after the modal has already closed.
        if (editingContact == null) return;
        
        await ProjectService.UpdateProjectContactAsync(editingContact);
        await RefreshContactsAsync();
        // Cleared only after both awaits succeed. If the update or refresh throws, the modal stays
        // open with the user's edits.
        editingContact = null;
    }

    private void CancelEdit()
    {
        editingContact = null;
    }

    private void DeleteContact(ProjectContact item)
    {
        // No copy is needed, because the delete uses only Id and the modal only displays
        // CompanyName.
        deletingContact = item;
    }

    private void CancelDelete()
    {
        deletingContact = null;
    }

    /// <summary>
    /// Closes the modal only on success. On failure, the finally block re-enables the button while
    /// deletingContact stays set, so the dialog remains open.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        if (deletingContact == null) return;
        
        isDeleting = true;
        // Forces a render before the await, so the spinner appears on the Delete button.
        StateHasChanged();
        
        try
        {
            await ProjectService.DeleteProjectContactAsync(deletingContact.Id);
            await RefreshContactsAsync();
            deletingContact = null;
        }
        finally
        {
            isDeleting = false;
        }
    }

    /// <summary>
    /// A second failed try replaces the earlier message rather than adding to it. A successful read
    /// replaces any pending preview rows with the new results.
    /// </summary>
    private async Task SmartPasteAsync()
    {
        isSmartPasting = true;
        // Clears an old message first, so a stale error does not sit beside a fresh preview.
        smartPasteError = null;
        StateHasChanged();
        
        try
        {
            var clipboardContent = await ClipboardService.GetContentAsync();
            
            // When neither text nor an image is present, this returns early, and the finally block
            // still clears the spinner.
            if (clipboardContent.IsEmpty)
            {
                smartPasteError = "Clipboard is empty. Please copy some text or an image first.";
                return;
            }
            
            // Both parts of the clipboard go to the AI service together. Either part may be
            // absent.
            smartPasteResults = await AiService.ExtractProjectContactsAsync(clipboardContent.Text, clipboardContent.ImageBytes);
            
            // Covers both a null and an empty result. The preview modal stays hidden in either
            // case because its condition also needs Any().
            if (smartPasteResults == null || !smartPasteResults.Any())
            {
                smartPasteError = "No contacts were extracted from the clipboard content.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the clipboard read or the AI call ends up as a dismissible alert
            // and is not rethrown.
            smartPasteError = $"Failed to extract contacts: {ex.Message}";
        }
        finally
        {
            isSmartPasting = false;
            // Renders in every outcome, including the empty-clipboard return, so the button's
            // spinner always goes away.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Clearing the list hides the preview, and clearing the error hides any alert from the last
    /// extraction.
    /// </summary>
    private void CancelSmartPaste()
    {
        smartPasteResults = null;
        smartPasteError = null;
    }

    /// <summary>
    /// Links every previewed row whose company can be matched. Rows are handled in order, and each
    /// create is awaited before the next lookup. Linked rows leave the preview; it stays open with
    /// the skipped rows and their warnings, or with the rest if a create throws, and the finally
    /// block clears isAdding.
    /// </summary>
    private async Task AcceptSmartPasteAsync()
    {
        // Does nothing when there are no pending rows, so a stale click after the modal closes has
        // no effect.
        if (smartPasteResults == null || !smartPasteResults.Any()) return;
        
        isAdding = true;
        // Renders before the first await so the Accept button shows its spinner.
        StateHasChanged();
        
        try
        {
            // Iterates a snapshot because the loop removes rows from smartPasteResults. Removing
            // from a List while enumerating that same List makes the enumerator throw.
            foreach (var result in smartPasteResults.ToList())
            {
                // Look up company by name first
                Contact? company = null;
                
                // A row with an empty CompanyName skips the search. Its ContactId stays 0, so it
                // is not created, and it gets a warning only if its role also fails to match.
                if (!string.IsNullOrEmpty(result.CompanyName))
                {
                    // First try exact match by searching
                    var companyResults = await ContactService.SearchContactsAsync(
                        result.CompanyName, "CompanyName", true, 1, 50);
                    // Prefers a result whose CompanyName equals the pasted name, ignoring case.
                    // For example, "ACME" picks a result named "Acme" even when another result is
                    // listed first.
                    company = companyResults.Contacts.FirstOrDefault(c => 
                        c.CompanyName.Equals(result.CompanyName, StringComparison.OrdinalIgnoreCase));
                    
                    // If no exact match, use first search result
                    if (company == null)
                    {
                        // Falls back to whatever the search listed first, so a row can be linked
                        // to a company whose name differs from the pasted one.
                        company = companyResults.Contacts.FirstOrDefault();
                    }
                    
                    // If still not found, set validation warning and skip this contact
                    if (company == null)
                    {
                        // The row stays in the preview. Its ContactId remains 0, so it is not
                        // created.
                        result.ValidationWarning = $"Company '{result.CompanyName}' not found";
                    }
                }
                
                // Look up role by name
                ProjectContactType? type = null;
                // Matched only against the loaded contactTypes by exact name, ignoring case.
                // Nothing here creates a new role.
                if (!string.IsNullOrEmpty(result.ContactRole))
                {
                    type = contactTypes.FirstOrDefault(ct => 
                        ct.Name.Equals(result.ContactRole, StringComparison.OrdinalIgnoreCase));
                    
                    // Keeps only the first warning: a company miss is not overwritten by a role
                    // miss. A role miss alone does not block the create, so a matched company is
                    // linked with a null role and the row leaves the preview with its warning.
                    if (type == null && string.IsNullOrEmpty(result.ValidationWarning))
                    {
                        result.ValidationWarning = $"Contact role '{result.ContactRole}' not found";
                    }
                }
                
                // A new object, not the newContact field, so the add form above keeps whatever the
                // user had entered.
                var projectContact = new ProjectContact
                {
                    ProjectId = ProjectId,
                    ContactId = company?.ContactId ?? 0,
                    ProjectContactTypeId = type?.Id,
                    Notes = result.Notes,
                    IsPlansFrom = result.IsPlansFrom,
                    IsPlanIssuer = result.IsPlanIssuer
                };
                
                // Only add if we have a valid ContactId
                if (projectContact.ContactId > 0)
                {
                    // Each create is awaited before the next row is looked up. If it throws, the
                    // loop stops, earlier rows stay created and removed, and the rest remain
                    // pending.
                    await ProjectService.CreateProjectContactAsync(projectContact);
                    // Removes from the live list, not the snapshot, so the preview count shrinks
                    // row by row.
                    smartPasteResults.Remove(result);
                }
            }
            
            // Refreshes once after the whole loop rather than per row, so the table catches up in
            // a single reload.
            await RefreshContactsAsync();
            // The preview modal renders only while the list is non-empty, so it closes once every
            // row is linked.
            if (smartPasteResults.Count == 0) smartPasteResults = null;
            // Clears any older extraction alert once the accept pass completes without throwing.
            smartPasteError = null;
        }
        finally
        {
            // Re-enables both the Add Contact and Accept buttons, including when a create threw
            // partway through the loop.
            isAdding = false;
        }
    }
}
