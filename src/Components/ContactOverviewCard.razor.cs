/*
 * Renders a contact summary as a single link to that contact's edit page. The link holds an icon,
 * a title, and an optional subtitle and details line. It is built with sequence-numbered render
 * tree calls rather than markup.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace DesktopPlanroom.Components;

public class ContactOverviewCard : ComponentBase
{
    [Parameter]
    public int ContactId { get; set; }

    [Parameter]
    public string Title { get; set; } = "";

    [Parameter]
    public string? Subtitle { get; set; }

    [Parameter]
    public IEnumerable<string>? Details { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        // The link target comes from ContactId alone, so an id of 42 yields /contacts/edit/42.
        builder.AddAttribute(1, "href", "/contacts/edit/" + ContactId.ToString());
        builder.AddAttribute(2, "class", "overview-card");
        builder.AddMarkupContent(3, "<div class=\"overview-card-icon contact\"><span class=\"oi oi-people\"></span></div>\r\n    ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "overview-card-info");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "overview-card-title");
        builder.AddContent(8, Title);
        builder.CloseElement();

        // When Subtitle is null or empty, no subtitle span is emitted at all.
        if (!string.IsNullOrEmpty(Subtitle))
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "overview-card-subtitle");
            builder.AddContent(11, Subtitle);
            builder.CloseElement();
        }

        // Details are joined with a bullet separator, so ["Plumber", "Site A"] renders as "Plumber
        // • Site A". A null or empty sequence emits no span.
        if (Details != null && Details.Any())
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "overview-card-details");
            builder.AddContent(14, string.Join(" • ", Details));
            builder.CloseElement();
        }

        // This closes the info div and then the outer anchor, matching the order in which they
        // were opened.
        builder.CloseElement();
        builder.CloseElement();
    }
}
