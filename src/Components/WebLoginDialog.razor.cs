using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;

namespace DesktopPlanroom.Components;

/// <summary>
/// Modal dialog that signs in to the web account through <see cref="WebPublishService"/>.
/// </summary>
public partial class WebLoginDialog : ComponentBase
{
    /// <summary>
    /// Raised when the user cancels or closes the dialog.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Raised with the result after a successful sign-in; the host is expected to remove the dialog.
    /// </summary>
    [Parameter] public EventCallback<WebLoginResult> OnLoginSuccess { get; set; }

    [Inject] private WebPublishService WebPublishService { get; set; } = null!;

    private string email = string.Empty;
    private string password = string.Empty;
    private string? errorMessage;
    private bool isSigningIn;

    /// <summary>
    /// Checks the fields, signs in, and shows the service's message on failure.
    /// </summary>
    private async Task SignInAsync()
    {
        // A second Enter press while a sign-in is running is ignored.
        if (isSigningIn)
        {
            return;
        }

        errorMessage = null;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            errorMessage = "Enter your e-mail address and password.";
            return;
        }

        isSigningIn = true;
        WebLoginResult result;
        try
        {
            result = await WebPublishService.LoginAsync(email.Trim(), password);
        }
        catch (Exception ex)
        {
            // The service reports network and server failures in the result; anything else (such
            // as the settings store failing) is shown here instead of breaking the page.
            result = new WebLoginResult { Success = false, ErrorMessage = $"Sign-in failed: {ex.Message}" };
        }
        finally
        {
            isSigningIn = false;
        }

        if (!result.Success)
        {
            errorMessage = string.IsNullOrEmpty(result.ErrorMessage) ? "Sign-in failed." : result.ErrorMessage;
            return;
        }

        password = string.Empty;
        await OnLoginSuccess.InvokeAsync(result);
    }

    /// <summary>
    /// Closes the dialog without signing in.
    /// </summary>
    private Task CancelAsync()
    {
        return OnClose.InvokeAsync();
    }
}
