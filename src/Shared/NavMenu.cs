/*
 * Renders the application's side navigation: a top bar with a brand link and a toggle button, then
 * a column of links to the main pages and a Settings section whose Types entry opens a submenu of
 * type-setting pages. Two private booleans hold all of its view state. The click handlers flip
 * them, ComponentBase re-renders after handling the event, and the next BuildRenderTree pass reads
 * the new values. Those values choose the link column's CSS class, the chevron icon, and whether
 * the submenu exists at all.
 */
namespace DesktopPlanroom.Shared;

using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public class NavMenu : ComponentBase
{
	/// <summary>
	/// True hides the link column by giving it the "collapse" class. It starts true, so the column
	/// begins collapsed until the toggle button or a click inside the column flips it.
	/// </summary>
	private bool collapseNavMenu = true;
	/// <summary>
	/// Controls only the Types submenu under Settings. It starts false, so the submenu's links are
	/// not in the rendered tree at first.
	/// </summary>
	private bool typesExpanded = false;

	/// <summary>
	/// Builds the markup with explicit sequence numbers that rise strictly in source order. The
	/// renderer diffs trees by these numbers, so a new element needs its own number that is unique
	/// within this method, including inside the conditional submenu block, or updates may patch the
	/// wrong nodes.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
		// Every element here carries this same valueless attribute, the scope marker Blazor CSS
		// isolation uses to match the component's own stylesheet. New elements need it too to pick
		// up those styles.
		__builder.AddAttribute(2, "b-nlkjnzhwcp");
		__builder.OpenElement(3, "div");
		__builder.AddAttribute(4, "class", "container-fluid");
		__builder.AddAttribute(5, "b-nlkjnzhwcp");
		__builder.AddMarkupContent(6, "<a class=\"navbar-brand\" href b-nlkjnzhwcp><img src=\"Assets/icon-32.png\" alt class=\"brand-icon\" b-nlkjnzhwcp>\r\n\t\t\tDesktop Planroom\r\n\t\t</a>\r\n\t\t");
		__builder.OpenElement(7, "button");
		__builder.AddAttribute(8, "title", "Navigation menu");
		__builder.AddAttribute(9, "class", "navbar-toggler");
		// The toggler sits outside the link column, so its click runs ToggleNavMenu exactly once.
		// After the handler returns, the component re-renders and the column's class flips between
		// "collapse" and none.
		__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(10, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleNavMenu));
		__builder.AddAttribute(11, "b-nlkjnzhwcp");
		__builder.AddMarkupContent(12, "<span class=\"navbar-toggler-icon\" b-nlkjnzhwcp></span>");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(13, "\r\n\r\n");
		__builder.OpenElement(14, "div");
		// NavMenuCssClass yields null when the column is expanded. Blazor omits a null-valued
		// attribute, so the div then has no class attribute at all rather than an empty one.
		__builder.AddAttribute(15, "class", NavMenuCssClass);
		// Clicks bubble up from every link in the column to this handler, so choosing a page while
		// the column is expanded also collapses it again. The Types toggle below stops propagation
		// so it does not trigger this as well.
		__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(16, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleNavMenu));
		__builder.AddAttribute(17, "b-nlkjnzhwcp");
		__builder.OpenElement(18, "nav");
		__builder.AddAttribute(19, "class", "flex-column");
		__builder.AddAttribute(20, "b-nlkjnzhwcp");
		__builder.OpenElement(21, "div");
		__builder.AddAttribute(22, "class", "nav-item px-3");
		__builder.AddAttribute(23, "b-nlkjnzhwcp");
		__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(24);
		__builder.AddComponentParameter(25, "class", "nav-link");
		__builder.AddComponentParameter(26, "href", "");
		// All makes the Dashboard link active only when the whole URL matches the root. The other
		// links use NavLink's default prefix matching, which is what lets a path such as
		// "projects/5" still highlight Projects; with prefix matching the empty href here would
		// match every page.
		__builder.AddComponentParameter(27, "Match", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
		__builder.AddAttribute(28, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(29, "<span class=\"oi oi-home\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Dashboard\r\n\t\t\t");
		}
		));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(30, "\r\n\t\t");
		__builder.OpenElement(31, "div");
		__builder.AddAttribute(32, "class", "nav-item px-3");
		__builder.AddAttribute(33, "b-nlkjnzhwcp");
		__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(34);
		__builder.AddComponentParameter(35, "class", "nav-link");
		__builder.AddComponentParameter(36, "href", "projects");
		__builder.AddAttribute(37, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(38, "<span class=\"oi oi-folder\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Projects\r\n\t\t\t");
		}
		));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(39, "\r\n\t\t");
		__builder.OpenElement(40, "div");
		__builder.AddAttribute(41, "class", "nav-item px-3");
		__builder.AddAttribute(42, "b-nlkjnzhwcp");
		__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(43);
		__builder.AddComponentParameter(44, "class", "nav-link");
		__builder.AddComponentParameter(45, "href", "calendar");
		__builder.AddAttribute(46, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(47, "<span class=\"oi oi-calendar\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Bid Calendar\r\n\t\t\t");
		}
		));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(48, "\r\n\t\t");
		__builder.OpenElement(49, "div");
		__builder.AddAttribute(50, "class", "nav-item px-3");
		__builder.AddAttribute(51, "b-nlkjnzhwcp");
		__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(52);
		__builder.AddComponentParameter(53, "class", "nav-link");
		__builder.AddComponentParameter(54, "href", "reminders");
		__builder.AddAttribute(55, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(56, "<span class=\"oi oi-bell\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Reminders\r\n\t\t\t");
		}
		));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(57, "\r\n\t\t");
		__builder.OpenElement(58, "div");
		__builder.AddAttribute(59, "class", "nav-item px-3");
		__builder.AddAttribute(60, "b-nlkjnzhwcp");
		__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(61);
		__builder.AddComponentParameter(62, "class", "nav-link");
		__builder.AddComponentParameter(63, "href", "contacts");
		__builder.AddAttribute(64, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(65, "<span class=\"oi oi-people\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Contacts\r\n\t\t\t");
		}
		));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(66, "\r\n\t\t");
		__builder.OpenElement(67, "div");
		__builder.AddAttribute(68, "class", "nav-item px-3");
		__builder.AddAttribute(69, "b-nlkjnzhwcp");
		__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(70);
		__builder.AddComponentParameter(71, "class", "nav-link");
		__builder.AddComponentParameter(72, "href", "search");
		__builder.AddAttribute(73, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(74, "<span class=\"oi oi-magnifying-glass\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Search\r\n\t\t\t");
		}
		));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(75, "\r\n\t\t");
		__builder.OpenElement(76, "div");
		__builder.AddAttribute(77, "class", "nav-item px-3");
		__builder.AddAttribute(78, "b-nlkjnzhwcp");
		__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(79);
		__builder.AddComponentParameter(80, "class", "nav-link");
		__builder.AddComponentParameter(81, "href", "chat");
		__builder.AddAttribute(82, "ChildContent", (RenderFragment)((__builder2) => {
			__builder2.AddMarkupContent(83, "<span class=\"oi oi-chat\" aria-hidden=\"true\" b-nlkjnzhwcp></span> AI Chat\r\n\t\t\t");
		}
		));
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.AddMarkupContent(84, "\r\n\r\n\t\t");
		// A static section heading, emitted as a single markup block because it has no bindings or
		// events.
		__builder.AddMarkupContent(85, "<div class=\"nav-section-header px-3 mt-3\" b-nlkjnzhwcp><span class=\"text-uppercase small text-light opacity-75\" b-nlkjnzhwcp>Settings</span></div>\r\n\r\n\t\t");
		__builder.OpenElement(86, "div");
		__builder.AddAttribute(87, "class", "nav-item px-3");
		__builder.AddAttribute(88, "b-nlkjnzhwcp");
		__builder.OpenElement(89, "a");
		// With typesExpanded false the class becomes "nav-link nav-submenu-toggle collapsed"; when
		// true it ends in a trailing space, which browsers ignore.
		__builder.AddAttribute(90, "class", "nav-link nav-submenu-toggle " + (typesExpanded ? "" : "collapsed"));
		__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(91, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleTypesMenu));
		// Stops the click from bubbling to the column's onclick, so opening the submenu does not
		// also run ToggleNavMenu and collapse the whole column. Without it, each click on Types
		// would flip both flags at once.
		Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 92, "onclick", true);
		__builder.AddAttribute(93, "b-nlkjnzhwcp");
		__builder.AddMarkupContent(94, "<span class=\"oi oi-cog\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Types\r\n\t\t\t\t");
		__builder.OpenElement(95, "span");
		// Example: typesExpanded false gives "oi oi-chevron-right ms-auto small", and true gives
		// "oi oi-chevron-bottom ms-auto small".
		__builder.AddAttribute(96, "class", "oi " + (typesExpanded ? "oi-chevron-bottom" : "oi-chevron-right") + " ms-auto small");
		__builder.AddAttribute(97, "b-nlkjnzhwcp");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		// The submenu is added to or removed from the render tree rather than hidden by CSS, so
		// while it is collapsed none of these links or their NavLink components exist.
		if (typesExpanded)
		{
			__builder.OpenElement(98, "div");
			__builder.AddAttribute(99, "class", "nav-submenu");
			__builder.AddAttribute(100, "b-nlkjnzhwcp");
			__builder.OpenElement(101, "div");
			__builder.AddAttribute(102, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(103, "b-nlkjnzhwcp");
			// Submenu links keep prefix matching, so each stays active on deeper paths under its
			// own route. They differ from the top-level links only by the extra "ps-4" indentation
			// and the "nav-link-sub" class.
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(104);
			__builder.AddComponentParameter(105, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(106, "href", "settings/types/phase");
			__builder.AddAttribute(107, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(108, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Phase Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(109, "\r\n\t\t\t\t");
			__builder.OpenElement(110, "div");
			__builder.AddAttribute(111, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(112, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(113);
			__builder.AddComponentParameter(114, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(115, "href", "settings/types/status");
			__builder.AddAttribute(116, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(117, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Status Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(118, "\r\n\t\t\t\t");
			__builder.OpenElement(119, "div");
			__builder.AddAttribute(120, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(121, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(122);
			__builder.AddComponentParameter(123, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(124, "href", "settings/types/project");
			__builder.AddAttribute(125, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(126, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Project Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(127, "\r\n\t\t\t\t");
			__builder.OpenElement(128, "div");
			__builder.AddAttribute(129, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(130, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(131);
			__builder.AddComponentParameter(132, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(133, "href", "settings/types/plans-status");
			__builder.AddAttribute(134, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(135, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Plans Status Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(136, "\r\n\t\t\t\t");
			__builder.OpenElement(137, "div");
			__builder.AddAttribute(138, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(139, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(140);
			__builder.AddComponentParameter(141, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(142, "href", "settings/types/addenda");
			__builder.AddAttribute(143, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(144, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Addenda Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(145, "\r\n\t\t\t\t");
			__builder.OpenElement(146, "div");
			__builder.AddAttribute(147, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(148, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(149);
			__builder.AddComponentParameter(150, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(151, "href", "settings/types/bidder");
			__builder.AddAttribute(152, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(153, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Bidder Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(154, "\r\n\t\t\t\t");
			__builder.OpenElement(155, "div");
			__builder.AddAttribute(156, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(157, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(158);
			__builder.AddComponentParameter(159, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(160, "href", "settings/types/project-contact");
			__builder.AddAttribute(161, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(162, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Project Contact Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(163, "\r\n\t\t\t\t");
			__builder.OpenElement(164, "div");
			__builder.AddAttribute(165, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(166, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(167);
			__builder.AddComponentParameter(168, "class", "nav-link nav-link-sub");
			__builder.AddComponentParameter(169, "href", "settings/types/document");
			__builder.AddAttribute(170, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(171, "<span class=\"oi oi-media-record\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Document Type\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			__builder.AddMarkupContent(172, "\r\n\t\t\t\t");
			__builder.OpenElement(173, "div");
			__builder.AddAttribute(174, "class", "nav-item px-3 ps-4");
			__builder.AddAttribute(175, "b-nlkjnzhwcp");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(176);
			__builder.AddComponentParameter(177, "class", "nav-link nav-link-sub");
			// This route sits directly under "settings/" rather than "settings/types/", yet the
			// link is built inside the Types submenu block and so appears only while that submenu
			// is open.
			__builder.AddComponentParameter(178, "href", "settings/email-templates");
			__builder.AddAttribute(179, "ChildContent", (RenderFragment)((__builder2) => {
				__builder2.AddMarkupContent(180, "<span class=\"oi oi-envelope-closed\" aria-hidden=\"true\" b-nlkjnzhwcp></span> Email Templates\r\n\t\t\t\t\t");
			}
			));
			__builder.CloseComponent();
			__builder.CloseElement();
			// Closes the submenu container opened at the start of the conditional block; each Open
			// call inside the if must be closed inside it too, so both branches leave the builder
			// at the same depth.
			__builder.CloseElement();
		}
		// Closes the nav and then the outer column div opened before the first link. Open and
		// Close calls must balance, or the render tree is malformed.
		__builder.CloseElement();
		__builder.CloseElement();
	}

	/// <summary>
	/// Maps collapseNavMenu true to "collapse" and false to null, and is read fresh on every
	/// render.
	/// </summary>
	private string NavMenuCssClass => collapseNavMenu ? "collapse" : null;

	/// <summary>
	/// Invoked both from the toggler and from the column's onclick; the re-render after the event
	/// applies the new class.
	/// </summary>
	private void ToggleNavMenu()
	{
		collapseNavMenu = !collapseNavMenu;
	}

	/// <summary>
	/// Flipping this flag changes three things on the next render: the toggle's "collapsed" class,
	/// the chevron icon, and whether the submenu block is built at all.
	/// </summary>
	private void ToggleTypesMenu()
	{
		typesExpanded = !typesExpanded;
	}
}
