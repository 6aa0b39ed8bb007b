/*
 * Builds the markup for the delete-confirmation page by hand from the state that the load and
 * delete methods set. A loading spinner shows first. If no contact came back, a not-found alert
 * and a back button show instead. Otherwise a card shows summary rows, counts of the related
 * records, and confirm and cancel buttons. The two static helpers each wrap their output in a
 * render region, so every call site needs only one distinct outer sequence number.
 */
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Pages;

public partial class ContactDelete : ComponentBase
{
    /// <summary>
    /// This token is added as a valueless attribute on every element built here, and it also
    /// appears inside each raw markup string, so that scoped styles match both kinds of element.
    /// </summary>
    private const string Scope = "b-t52zpmqhpg";

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;
    
    [Inject]
    private ContactService ContactService { get; set; } = default!;
    
    private Contact? contact;
    private bool isDeleting;
    private List<State> states = new();
    /// <summary>
    /// Starts true so that the first render, which can happen before OnInitializedAsync finishes,
    /// shows the spinner and not the not-found message.
    /// </summary>
    private bool isLoading = true;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders. The
    /// branches use ranges that don't overlap, and the numbers jump at each helper call to leave
    /// room for it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "delete-container");
        builder.AddAttribute(2, Scope);

        if (isLoading)
        {
            builder.AddMarkupContent(3,
                "<div class=\"loading-spinner\" b-t52zpmqhpg>" +
                "<div class=\"spinner-border text-primary\" role=\"status\" b-t52zpmqhpg>" +
                "<span class=\"visually-hidden\" b-t52zpmqhpg>Loading...</span>" +
                "</div></div>");
        }
        else if (contact == null)
        {
            builder.AddMarkupContent(4,
                "<div class=\"alert alert-danger\" b-t52zpmqhpg>" +
                "<span class=\"oi oi-warning\" b-t52zpmqhpg></span> Contact not found.</div> ");
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "btn btn-secondary");
            // In the not-found state this button is the only way back to the list.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(8, Scope);
            builder.AddMarkupContent(9, "<span class=\"oi oi-arrow-left\" b-t52zpmqhpg></span> Back to Contacts ");
            builder.CloseElement();
        }
        else
        {
            // The field is copied to a local so that the lambda used for the state lookup and the
            // later reads all use one reference.
            var current = contact;

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "delete-card");
            builder.AddAttribute(12, Scope);
            builder.AddMarkupContent(13,
                "<div class=\"delete-header\" b-t52zpmqhpg>" +
                "<span class=\"oi oi-warning\" b-t52zpmqhpg></span> " +
                "<h1 b-t52zpmqhpg>Delete Contact</h1></div> ");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "delete-body");
            builder.AddAttribute(16, Scope);
            builder.AddMarkupContent(17,
                "<p class=\"delete-warning\" b-t52zpmqhpg> " +
                "Are you sure you want to delete this contact? This action cannot be undone. </p> ");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "contact-summary");
            builder.AddAttribute(20, Scope);
            builder.AddMarkupContent(21, "<h3 b-t52zpmqhpg>Contact Details</h3> ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "summary-grid");
            builder.AddAttribute(24, Scope);

            // Only this row passes a value class. The others get a span without a class attribute.
            AddSummaryItem(builder, 25, "Company Name:", current.CompanyName, "company-name");

            if (!string.IsNullOrWhiteSpace(current.PrimaryContactName))
            {
                AddSummaryItem(builder, 33, "Primary Contact:", current.PrimaryContactName);
            }

            // With City "Springfield" and a StateId whose state code is "IL", the row reads
            // "Springfield, IL". With no city, the row holds just the code, because the null city
            // concatenates as empty. With a city but no StateId, it holds just the city. If
            // StateId matches no loaded state, the code is null and the row ends in ", ".
            if (!string.IsNullOrWhiteSpace(current.City) || current.StateId.HasValue)
            {
                var separator = !string.IsNullOrWhiteSpace(current.City) && current.StateId.HasValue ? ", " : "";
                var stateCode = current.StateId.HasValue ? states.FirstOrDefault(s => s.Id == current.StateId)?.Code : "";
                AddSummaryItem(builder, 40, "Location:", current.City + separator + stateCode);
            }

            if (!string.IsNullOrWhiteSpace(current.Phone1))
            {
                AddSummaryItem(builder, 49, "Phone:", current.Phone1);
            }

            if (!string.IsNullOrWhiteSpace(current.Email))
            {
                AddSummaryItem(builder, 56, "Email:", current.Email);
            }

            builder.CloseElement();

            // Each warning shows only when its collection has items, and the number shown is that
            // collection's count.
            if (current.ContactPersons.Any())
            {
                AddRelatedWarning(builder, 63, "oi-people", current.ContactPersons.Count, " contact person(s)", " will also be deleted.");
            }

            if (current.Notes.Any())
            {
                AddRelatedWarning(builder, 72, "oi-document", current.Notes.Count, " note(s)", " will also be deleted.");
            }

            if (current.Categories.Any())
            {
                AddRelatedWarning(builder, 81, "oi-tags", current.Categories.Count, " category assignment(s)", " will be removed.");
            }

            builder.CloseElement();
            builder.CloseElement();
            // This adds a literal space between the card body and the action buttons.
            builder.AddMarkupContent(90, " ");

            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "delete-actions");
            builder.AddAttribute(93, Scope);

            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "class", "btn btn-danger btn-lg");
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            // Both buttons are disabled while the delete runs. Blazor leaves out a boolean
            // attribute whose value is false, so the buttons are enabled otherwise.
            builder.AddAttribute(97, "disabled", isDeleting);
            builder.AddAttribute(98, Scope);
            // The label switches to a spinner with "Deleting..." while the delete is in progress.
            if (isDeleting)
            {
                builder.AddMarkupContent(99, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" b-t52zpmqhpg></span> ");
                builder.AddMarkupContent(100, "<span b-t52zpmqhpg>Deleting...</span>");
            }
            else
            {
                builder.AddMarkupContent(101, "<span class=\"oi oi-trash\" b-t52zpmqhpg></span> ");
                builder.AddMarkupContent(102, "<span b-t52zpmqhpg>Yes, Delete Contact</span>");
            }
            builder.CloseElement();

            builder.AddMarkupContent(103, " ");

            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "class", "btn btn-secondary btn-lg");
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(107, "disabled", isDeleting);
            builder.AddAttribute(108, Scope);
            builder.AddMarkupContent(109, "<span class=\"oi oi-x\" b-t52zpmqhpg></span> Cancel ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one label and value pair as a summary item. A null value renders an empty span.
    /// </summary>
    private static void AddSummaryItem(RenderTreeBuilder builder, int sequence, string label, string? value, string? valueClass = null)
    {
        // The region starts its own sequence numbering, so the 0 to 10 numbers inside it don't
        // clash with the caller's numbers or with other calls to this helper.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "summary-item");
        builder.AddAttribute(2, Scope);
        builder.OpenElement(3, "label");
        builder.AddAttribute(4, Scope);
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "span");
        // The class attribute is added only when a value class was given, and its sequence number
        // is then skipped.
        if (valueClass != null)
        {
            builder.AddAttribute(8, "class", valueClass);
        }
        builder.AddAttribute(9, Scope);
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders an icon, then the count and subject in bold, then the consequence text, inside its
    /// own region. For example, a count of 3 renders "3 note(s) will also be deleted."
    /// </summary>
    private static void AddRelatedWarning(RenderTreeBuilder builder, int sequence, string icon, int count, string subject, string consequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "related-data-warning");
        builder.AddAttribute(2, Scope);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "oi " + icon);
        builder.AddAttribute(5, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(6, " ");
        builder.OpenElement(7, "strong");
        builder.AddAttribute(8, Scope);
        // The count and the subject are added as separate text nodes, so no string is built.
        builder.AddContent(9, count);
        builder.AddContent(10, subject);
        builder.CloseElement();
        builder.AddContent(11, consequence);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
