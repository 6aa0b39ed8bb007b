/*
 * Routable page that loads one contact by its route id and then lets the user either delete it or
 * return to the contact list. Loading and deleting each set a busy flag that the markup reads, and
 * each flag is cleared in a finally block even when the service call throws.
 */
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Pages;

[Route("/contacts/delete/{ContactId:int}")]
public partial class ContactDelete : ComponentBase
{
    [Parameter]
    public int ContactId { get; set; }

    protected override async Task OnInitializedAsync()
    {
        await LoadContact();
    }

    private async Task LoadContact()
    {
        isLoading = true;
        try
        {
            // States are fetched before the contact so that the location line can turn the
            // contact's StateId into a state code.
            states = await ContactService.GetStatesAsync();
            contact = await ContactService.GetContactByIdAsync(ContactId);
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task ConfirmDelete()
    {
        // Guards against deleting when the load found no contact.
        if (contact == null) return;

        isDeleting = true;
        try
        {
            await ContactService.DeleteContactAsync(ContactId);
            Navigation.NavigateTo("/contacts", false, false);
        }
        finally
        {
            isDeleting = false;
        }
    }

    private void GoBack()
    {
        Navigation.NavigateTo("/contacts", false, false);
    }
}
