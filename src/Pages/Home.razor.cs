/*
 * Code-behind for the home page. On initialization it loads the contact count, the project count
 * and the saved project files folder, then subscribes to the web publish service's login state
 * event; Dispose removes that subscription. The other handlers navigate to fixed routes, refresh
 * the AI configuration while a busy flag is shown, open the account credits page in the default
 * browser, and let the user pick a folder that is saved back to settings.
 */
using Microsoft.AspNetCore.Components;
using DesktopPlanroom.Services;
using DesktopPlanroom.Core.Services;
using System.Diagnostics;

namespace DesktopPlanroom.Pages;

public partial class Home : IDisposable
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;
    
    [Inject]
    private DialogService DialogService { get; set; } = null!;
    
    [Inject]
    private WebPublishService WebPublishService { get; set; } = null!;
    
    [Inject]
    private AiService AiService { get; set; } = null!;
    
    [Inject]
    private AppSettingsService AppSettingsService { get; set; } = null!;
    
    [Inject]
    private ProjectService ProjectService { get; set; } = null!;
    
    [Inject]
    private ContactService ContactService { get; set; } = null!;
    
    private int contactCount = 0;
    private int projectCount = 0;
    private string projectFilesFolder = "";
    private bool isRefreshing = false;

    protected override async Task OnInitializedAsync()
    {
        // A one-item page is requested only to read TotalCount, so the full contact list is never
        // loaded.
        var contactResult = await ContactService.SearchContactsAsync(pageSize: 1);
        contactCount = contactResult.TotalCount;

        projectCount = await ProjectService.GetProjectCountAsync();
        
        // Load settings from AppSettingsService
        projectFilesFolder = await AppSettingsService.GetProjectFilesFolderAsync();
        
        // Subscribe to login state changes
        WebPublishService.LoginStateChanged += OnLoginStateChanged;
    }
    
    private void OnLoginStateChanged()
    {
        // The event may be raised off the renderer's context, so InvokeAsync marshals the
        // re-render back onto it.
        InvokeAsync(StateHasChanged);
    }
    
    private async Task RefreshAiConfig()
    {
        isRefreshing = true;
        // Render before awaiting so the busy state is visible while the refresh runs.
        StateHasChanged();
        
        try
        {
            await WebPublishService.RefreshAiConfigAsync();
        }
        finally
        {
            // Cleared in finally so the busy state ends even when the refresh throws; the
            // exception still propagates.
            isRefreshing = false;
            StateHasChanged();
        }
    }
    
    private void GetMoreAiAllowance()
    {
        // Open the web account credits page in the default browser
        var creditsUrl = $"{WebPublishService.WebBaseUrl}/Account/Credits";
        // UseShellExecute hands the URL to the OS so the default browser opens it instead of
        // treating it as an executable.
        Process.Start(new ProcessStartInfo { FileName = creditsUrl, UseShellExecute = true });
    }
    
    private void NavigateToWebPublish()
    {
        Navigation.NavigateTo("/web-publish");
    }
    
    public void Dispose()
    {
        // Pairs with the subscription in OnInitializedAsync; without it the service keeps calling
        // back into a disposed component.
        WebPublishService.LoginStateChanged -= OnLoginStateChanged;
    }

    private async Task BrowseForFolder()
    {
        var selectedPath = await DialogService.ShowFolderBrowserDialogAsync(
            "Select folder for project files",
            projectFilesFolder
        );
        
        // A null or empty result means no folder was chosen, so the stored setting is left
        // unchanged.
        if (!string.IsNullOrEmpty(selectedPath))
        {
            projectFilesFolder = selectedPath;
            await AppSettingsService.SetProjectFilesFolderAsync(projectFilesFolder);
        }
    }

    private void GoToProjects()
    {
        Navigation.NavigateTo("/projects");
    }

    private void GoToContacts()
    {
        Navigation.NavigateTo("/contacts");
    }

    private void AddNewProject()
    {
        Navigation.NavigateTo("/projects/new");
    }

    private void AddNewContact()
    {
        Navigation.NavigateTo("/contacts/new");
    }
}
