/*
 * Shows a modal dialog, built by hand with RenderTreeBuilder, that publishes a local project to a
 * web service and reports the credit cost first. On initialization it loads the account balance
 * and then a credit estimate. Both fill the account and estimate sections and decide through
 * CanPublish whether the Publish button is enabled. PublishAsync sends the slug, visibility and
 * password to WebPublishService, saves the returned web project id on the local project through
 * ProjectService, takes the new balance from the result and then raises OnPublishComplete. Once a
 * result reports success, the body switches to a success view with the URL and a copy button, and
 * the footer is dropped. Estimate and publish failures are written to errorMessage, which renders
 * as an alert at the top of the body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Services;
using DesktopPlanroom.Core.Services;

namespace DesktopPlanroom.Components;

public partial class PublishToWebDialog : ComponentBase
{
    /// <summary>
    /// Key of the local project. It is used for the credit estimate, for the publish call and for
    /// reloading the project to store the web id.
    /// </summary>
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// Used only to display the name and number, and may be null. Saving reloads the project by
    /// ProjectId instead of changing this instance.
    /// </summary>
    [Parameter]
    public Project? Project { get; set; }

    /// <summary>
    /// Raised by the header close button, Cancel and the success view's Close. The dialog never
    /// hides itself, so the parent must stop rendering it.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Raised only after a successful publish, once the local save has been attempted and the
    /// balance updated.
    /// </summary>
    [Parameter]
    public EventCallback<WebPublishResult> OnPublishComplete { get; set; }

    [Inject]
    private ProjectService ProjectService { get; set; } = null!;

    [Inject]
    private WebPublishService WebPublishService { get; set; } = null!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    /// <summary>
    /// Bound through onchange, so it updates when the input commits, not on each keystroke. It is
    /// passed to the publish call unchanged, including null or empty.
    /// </summary>
    private string? customSlug;
    private bool isPublic = true;
    private string? projectPassword;
    /// <summary>
    /// Set by estimate failures and publish failures. It is cleared only when a new publish starts.
    /// </summary>
    private string? errorMessage;

    /// <summary>
    /// Set while a service call is pending. They disable the inputs and buttons and choose between
    /// the spinner and the normal content.
    /// </summary>
    private bool isEstimating;
    private bool isPublishing;
    /// <summary>
    /// Comes from the live account info, from the service's cached balance when that is null, or
    /// from RemainingBalance after a publish.
    /// </summary>
    private decimal currentBalance;
    /// <summary>
    /// Null until CalculateCreditsAsync returns, and it stays null if that call throws.
    /// </summary>
    private CreditEstimate? estimate;
    /// <summary>
    /// Kept even when Success is false. Only a successful result switches the dialog to the success
    /// view.
    /// </summary>
    private WebPublishResult? publishResult;

    /// <summary>
    /// Needs a finished estimate that is affordable and has no error. Example: CanAfford true with
    /// Error "x" still gives false. Any pending call also gives false.
    /// </summary>
    private bool CanPublish => !isEstimating && !isPublishing &&
        estimate != null && estimate.CanAfford && string.IsNullOrEmpty(estimate.Error);

    /// <summary>
    /// Each helper is wrapped in OpenRegion/CloseRegion, which gives it its own sequence-number
    /// space. That lets every helper count from 0 without clashing with the numbers used here. The
    /// backdrop is added after the modal markup as a sibling.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render, so body and footer always agree on which view is showing.
        bool published = publishResult != null && publishResult.Success;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade show");
        builder.AddAttribute(2, "style", "display: block;");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-lg");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenRegion(8);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "modal-body");

        builder.OpenRegion(11);
        RenderError(builder);
        builder.CloseRegion();

        if (published)
        {
            builder.OpenRegion(12);
            RenderSuccess(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(13);
            RenderProjectInfo(builder);
            builder.CloseRegion();

            builder.OpenRegion(14);
            RenderAccountInfo(builder);
            builder.CloseRegion();

            builder.OpenRegion(15);
            RenderEstimate(builder);
            builder.CloseRegion();

            builder.OpenRegion(16);
            RenderOptions(builder);
            builder.CloseRegion();
        }

        // Closes modal-body. The footer that follows is placed inside modal-content, after the
        // body.
        builder.CloseElement();

        if (!published)
        {
            builder.OpenRegion(17);
            RenderFooter(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(18, "<div class=\"modal-backdrop fade show\"></div>");
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-header");
        builder.AddMarkupContent(2, "<h5 class=\"modal-title\"><span class=\"oi oi-cloud-upload me-2\"></span>Publish to Web</h5>");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "btn-close");
        // Creating the handler with this as receiver makes the component re-render after the
        // callback completes.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderError(RenderTreeBuilder builder)
    {
        // Null or empty renders nothing, so no empty alert box appears.
        if (string.IsNullOrEmpty(errorMessage))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert alert-danger mb-3");
        builder.AddMarkupContent(2, "<span class=\"oi oi-warning me-2\"></span>");
        // AddContent renders the message as text, so markup characters in an exception message are
        // shown, not interpreted.
        builder.AddContent(3, errorMessage);
        builder.CloseElement();
    }

    private void RenderSuccess(RenderTreeBuilder builder)
    {
        // Only called when published is true, which requires a non-null result.
        var url = publishResult!.Url;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "text-center py-4");
        builder.AddMarkupContent(2, "<div class=\"success-icon mb-3\"><span class=\"oi oi-circle-check\"></span></div>");
        builder.AddMarkupContent(3, "<h4 class=\"text-success mb-3\">Published Successfully!</h4>");
        builder.AddMarkupContent(4, "<p class=\"mb-3\">Your project is now available online:</p>");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "url-box mb-4");
        builder.OpenElement(7, "a");
        builder.AddAttribute(8, "href", url);
        builder.AddAttribute(9, "target", "_blank");
        builder.AddAttribute(10, "class", "fs-5 text-primary");
        builder.AddContent(11, url);
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "btn btn-sm btn-outline-secondary ms-2");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyUrl));
        builder.AddAttribute(15, "title", "Copy URL");
        builder.AddMarkupContent(16, "<span class=\"oi oi-clipboard\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex justify-content-center gap-3");
        builder.OpenElement(19, "a");
        builder.AddAttribute(20, "href", url);
        builder.AddAttribute(21, "target", "_blank");
        builder.AddAttribute(22, "class", "btn btn-primary");
        builder.AddMarkupContent(23, "<span class=\"oi oi-external-link me-1\"></span>View Project");
        builder.CloseElement();
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn-secondary");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(27, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderProjectInfo(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "project-info mb-4");
        builder.AddMarkupContent(2, "<h6 class=\"text-muted mb-2\">Project</h6>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "project-name-display");
        builder.AddMarkupContent(5, "<span class=\"oi oi-file me-2\"></span>");
        builder.OpenElement(6, "strong");
        // A null Project renders an empty name instead of throwing.
        builder.AddContent(7, Project?.ProjectName);
        builder.CloseElement();

        if (!string.IsNullOrEmpty(Project?.ProjectNumber))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "text-muted ms-2");
            builder.AddContent(10, "(#");
            builder.AddContent(11, Project.ProjectNumber);
            builder.AddContent(12, ")");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAccountInfo(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "account-info mb-4");
        builder.AddMarkupContent(2, "<h6 class=\"text-muted mb-2\">Account</h6>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex justify-content-between align-items-center p-3 bg-light rounded");

        builder.OpenElement(5, "div");
        builder.AddMarkupContent(6, "<span class=\"oi oi-person me-2\"></span>");
        builder.OpenElement(7, "strong");
        builder.AddContent(8, WebPublishService.CurrentUserEmail);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "credit-balance");
        builder.AddMarkupContent(11, "<span class=\"oi oi-dollar me-1\"></span>");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "fw-bold");
        // "0.##" keeps at most two decimals and drops trailing zeros. For example 10 shows "10",
        // 12.5 shows "12.5" and 3.456 shows "3.46", using the current culture's separator.
        builder.AddContent(14, currentBalance.ToString("0.##"));
        builder.CloseElement();
        builder.AddMarkupContent(15, " <span class=\"text-muted\">credits</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderEstimate(RenderTreeBuilder builder)
    {
        // When there is no estimate and no calculation is pending, as after a thrown exception,
        // the section is omitted and the error alert explains why.
        if (estimate == null)
        {
            if (isEstimating)
            {
                builder.AddMarkupContent(0,
                    "<div class=\"estimate-section mb-4\"><h6 class=\"text-muted mb-2\">Estimated Cost</h6>" +
                    "<div class=\"p-3 bg-light rounded text-center\"><span class=\"spinner-border spinner-border-sm me-2\"></span>" +
                    "<span>Calculating...</span></div></div>");
            }
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "estimate-section mb-4");
        builder.AddMarkupContent(3, "<h6 class=\"text-muted mb-2\">Estimated Cost</h6>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "estimate-card p-3 rounded");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-6");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "estimate-item");
        builder.AddMarkupContent(12, "<span class=\"estimate-label\">File Size</span>");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "estimate-value");
        builder.AddContent(15, estimate.FileSizeMB.ToString("0.##"));
        builder.AddContent(16, " MB");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "col-6");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "estimate-item");
        builder.AddMarkupContent(21, "<span class=\"estimate-label\">Credits Required</span>");
        builder.OpenElement(22, "span");
        // The green or red color follows CanAfford, which RefreshBalanceAsync may have recomputed.
        builder.AddAttribute(23, "class", "estimate-value " + (estimate.CanAfford ? "text-success" : "text-danger"));
        builder.AddContent(24, estimate.CreditsRequired.ToString("0.##"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (!estimate.CanAfford)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "mt-3");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "alert alert-warning mb-0");
            builder.AddMarkupContent(29, "<span class=\"oi oi-warning me-2\"></span>");
            builder.AddContent(30, "Insufficient credits. You need ");
            // Shows the shortfall. For example, 12.5 required with a balance of 10 shows "2.5".
            builder.AddContent(31, (estimate.CreditsRequired - currentBalance).ToString("0.##"));
            builder.AddContent(32, " more credits. ");
            builder.OpenElement(33, "a");
            builder.AddAttribute(34, "href", WebPublishService.WebBaseUrl + "/Account/Credits");
            builder.AddAttribute(35, "target", "_blank");
            builder.AddAttribute(36, "class", "alert-link ms-1");
            builder.AddContent(37, "Buy credits");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderOptions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "options-section mb-4");
        builder.AddMarkupContent(2, "<h6 class=\"text-muted mb-2\">Options</h6>");

        // Custom slug
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-3");
        builder.AddMarkupContent(5, "<label class=\"form-label\">Custom URL Slug (optional)</label>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "input-group");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "input-group-text");
        // Display-only prefix showing where the slug will appear. It is not sent with the publish
        // call.
        builder.AddContent(10, WebPublishService.WebBaseUrl);
        builder.AddContent(11, "/p/");
        builder.CloseElement();
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "text");
        builder.AddAttribute(14, "class", "form-control");
        builder.AddAttribute(15, "placeholder", "my-project-name");
        builder.AddAttribute(16, "disabled", isPublishing);
        // The standard two-way binding pattern: the value is formatted out, a binder writes the
        // committed value back, and SetUpdatesAttributeName tells the renderer that this event
        // changes "value" so later diffs stay in step.
        builder.AddAttribute(17, "value", BindConverter.FormatValue(customSlug));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, value => customSlug = value, customSlug));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "<small class=\"text-muted\">Leave blank to auto-generate from project name</small>");
        builder.CloseElement();

        // Public visibility
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "form-check mb-3");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "form-check-input");
        builder.AddAttribute(24, "type", "checkbox");
        builder.AddAttribute(25, "id", "isPublicCheck");
        builder.AddAttribute(26, "disabled", isPublishing);
        // Same binding pattern for a checkbox, using the bool against the "checked" attribute.
        builder.AddAttribute(27, "checked", BindConverter.FormatValue(isPublic));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => isPublic = value, isPublic));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(29, "<label class=\"form-check-label\" for=\"isPublicCheck\">Make project publicly accessible</label>");
        builder.CloseElement();

        // Password protection
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "mb-3");
        builder.AddMarkupContent(32, "<label class=\"form-label\"><span class=\"oi oi-lock-locked me-1\"></span>Password Protection (optional)</label>");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "type", "password");
        builder.AddAttribute(35, "class", "form-control");
        builder.AddAttribute(36, "placeholder", "Enter password to protect access");
        builder.AddAttribute(37, "disabled", isPublishing);
        builder.AddAttribute(38, "value", BindConverter.FormatValue(projectPassword));
        // The password is held in a plain string field and is sent with the publish call only.
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, value => projectPassword = value, projectPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(40, "<small class=\"text-muted\">Viewers will need this password to access the project</small>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-footer");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "btn btn-secondary");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(6, "disabled", isPublishing);
        builder.AddContent(7, "Cancel");
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-primary");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PublishAsync));
        // CanPublish already covers isPublishing, so the button is also disabled during a publish.
        builder.AddAttribute(12, "disabled", !CanPublish);
        if (isPublishing)
        {
            builder.AddMarkupContent(13, "<span class=\"spinner-border spinner-border-sm me-1\"></span><span>Publishing...</span>");
        }
        else
        {
            builder.AddMarkupContent(14, "<span class=\"oi oi-cloud-upload me-1\"></span><span>Publish Project</span>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The balance is loaded before the estimate. Because estimate is still null then, the first
    /// CanAfford comes only from CalculateCreditsAsync. Exceptions from RefreshBalanceAsync are not
    /// caught here, so the estimate would not run.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshBalanceAsync();
        await CalculateEstimateAsync();
    }

    private async Task RefreshBalanceAsync()
    {
        // A null account info falls back to the service's cached balance and leaves CanAfford
        // untouched.
        var accountInfo = await WebPublishService.GetAccountInfoAsync();
        if (accountInfo != null)
        {
            currentBalance = accountInfo.CreditBalance;
            if (estimate != null)
            {
                // Recomputes affordability against the fresh balance. For example, a balance of 10
                // with 12.5 required gives false.
                estimate.CanAfford = currentBalance >= estimate.CreditsRequired;
            }
        }
        else
        {
            currentBalance = WebPublishService.CachedCreditBalance;
        }
    }

    private async Task CalculateEstimateAsync()
    {
        isEstimating = true;
        // Re-renders before awaiting so the "Calculating..." spinner shows while the call is
        // pending.
        StateHasChanged();

        try
        {
            // An estimate carrying an Error is still stored. CanPublish then keeps the button
            // disabled while the alert shows the message.
            estimate = await WebPublishService.CalculateCreditsAsync(ProjectId);
            if (!string.IsNullOrEmpty(estimate.Error))
            {
                errorMessage = $"Failed to calculate credits: {estimate.Error}";
            }
        }
        catch (Exception ex)
        {
            // After an exception, estimate keeps its previous value, which is null on first load.
            errorMessage = $"Failed to calculate credits: {ex.Message}";
        }
        finally
        {
            isEstimating = false;
            // Runs on success and on failure, so the spinner always clears.
            StateHasChanged();
        }
    }

    private async Task PublishAsync()
    {
        // Checked again here so a click that arrives after the state has changed does nothing.
        if (!CanPublish) return;

        isPublishing = true;
        // Clears any earlier estimate or publish error so only this attempt's outcome is shown.
        errorMessage = null;
        StateHasChanged();

        try
        {
            // Assigned before Success is checked. A failed result stays here while the form view
            // remains because published requires Success.
            publishResult = await WebPublishService.PublishProjectAsync(ProjectId, customSlug, isPublic, projectPassword);

            if (!publishResult.Success)
            {
                errorMessage = publishResult.Error ?? "Publish failed. Please try again.";
                // Returning from inside the try still runs the finally block, so isPublishing is
                // reset.
                return;
            }

            // Save the web project ID to local project
            await SaveWebProjectIdAsync(publishResult.ProjectId);

            // Update local credit balance
            currentBalance = publishResult.RemainingBalance;

            // Notify parent of successful publish
            await OnPublishComplete.InvokeAsync(publishResult);
        }
        catch (Exception ex)
        {
            // If OnPublishComplete throws, publishResult is already successful. In that case the
            // success view renders with this error above it. If the publish call itself throws,
            // any earlier publishResult is left as it was.
            errorMessage = $"An error occurred: {ex.Message}";
        }
        finally
        {
            // Resetting in the finally block re-enables the inputs on every path. The final
            // StateHasChanged renders either the success view or the error.
            isPublishing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Reloads the project by ProjectId rather than using the Project parameter. If the project is
    /// not found, nothing is written. Any exception is swallowed so the publish outcome is
    /// unaffected.
    /// </summary>
    private async Task SaveWebProjectIdAsync(int webProjectId)
    {
        try
        {
            var project = await ProjectService.GetProjectByIdAsync(ProjectId);
            if (project != null)
            {
                project.WebProjectId = webProjectId;
                await ProjectService.UpdateProjectAsync(project);
            }
        }
        catch (Exception)
        {
            // If we can't save locally we still report success since the publish worked
        }
    }

    /// <summary>
    /// Does nothing without a URL. Clipboard failures are swallowed with no message to the user.
    /// </summary>
    private async Task CopyUrl()
    {
        if (publishResult?.Url != null)
        {
            try
            {
                // The clipboard service reaches the clipboard from the window's UI thread.
                await ClipboardService.SetTextAsync(publishResult.Url);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Only delegates to the parent. Whether and when the dialog disappears depends on the parent's
    /// OnClose handler.
    /// </summary>
    private async Task Close()
    {
        await OnClose.InvokeAsync();
    }
}
