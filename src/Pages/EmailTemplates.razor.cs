/*
 * Code-behind for a Blazor page at /settings/email-templates that lists message templates and lets
 * the user create, edit and delete them through MessagingService. The private fields hold all page
 * state: the loaded list, the form's working copy, the pending edit or delete target, busy flags
 * and one alert message with its success flag. Each handler sets these flags and, after a
 * successful create, update or delete, reloads the whole list from the service. Deletion takes two
 * steps: ConfirmDelete records the target, then DeleteTemplateAsync removes it.
 */
using Microsoft.AspNetCore.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;

namespace DesktopPlanroom.Pages
{
    [Route("/settings/email-templates")]
    public partial class EmailTemplates : ComponentBase
    {
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        [Inject]
        private MessagingService MessagingService { get; set; } = default!;

        private List<MessageTemplate> templates = new();
        /// <summary>
        /// The object the form binds to; when editing it is a copy, so the listed template stays
        /// unchanged until a save succeeds and the list reloads.
        /// </summary>
        private MessageTemplate formModel = new();
        /// <summary>
        /// Non-null means SaveTemplateAsync updates instead of creating.
        /// </summary>
        private MessageTemplate? editingTemplate = null;
        /// <summary>
        /// Set by ConfirmDelete; null means no deletion is pending.
        /// </summary>
        private MessageTemplate? deletingTemplate = null;
        private bool isLoading = true;
        private bool isSaving = false;
        private bool isDeleting = false;
        private bool showForm = false;
        private string? alertMessage = null;
        private bool alertSuccess = false;

        protected override async Task OnInitializedAsync()
        {
            await LoadTemplatesAsync();
        }

        private async Task LoadTemplatesAsync()
        {
            isLoading = true;

            // If the service throws, templates keeps its previous contents and only the alert
            // reports the error.
            try
            {
                templates = await MessagingService.GetAllTemplatesAsync();
            }
            catch (Exception ex)
            {
                alertSuccess = false;
                alertMessage = $"Error loading templates: {ex.Message}";
            }
            finally
            {
                isLoading = false;
            }
        }

        private void ShowAddForm()
        {
            editingTemplate = null;
            // New templates default to the position after the current count, e.g. with 3 templates
            // loaded the new one gets SortOrder 4.
            formModel = new MessageTemplate
            {
                SortOrder = templates.Count + 1
            };
            showForm = true;
            alertMessage = null;
        }

        private void EditTemplate(MessageTemplate template)
        {
            editingTemplate = template;
            formModel = new MessageTemplate
            {
                Id = template.Id,
                Name = template.Name,
                Subject = template.Subject,
                Body = template.Body,
                SortOrder = template.SortOrder,
                IsSystemTemplate = template.IsSystemTemplate
            };
            showForm = true;
            alertMessage = null;
        }

        private void CloseForm()
        {
            showForm = false;
            editingTemplate = null;
            formModel = new MessageTemplate();
            alertMessage = null;
        }

        private async Task SaveTemplateAsync()
        {
            // Checks run in order and stop at the first failure, so only one message shows;
            // whitespace-only input counts as missing.
            if (string.IsNullOrWhiteSpace(formModel.Name))
            {
                alertSuccess = false;
                alertMessage = "Template name is required.";
                return;
            }

            if (string.IsNullOrWhiteSpace(formModel.Subject))
            {
                alertSuccess = false;
                alertMessage = "Subject line is required.";
                return;
            }

            if (string.IsNullOrWhiteSpace(formModel.Body))
            {
                alertSuccess = false;
                alertMessage = "Message body is required.";
                return;
            }

            isSaving = true;
            alertMessage = null;

            try
            {
                if (editingTemplate != null)
                {
                    await MessagingService.UpdateTemplateAsync(formModel);
                    alertSuccess = true;
                    alertMessage = $"Template '{formModel.Name}' updated successfully.";
                }
                else
                {
                    await MessagingService.CreateTemplateAsync(formModel);
                    alertSuccess = true;
                    alertMessage = $"Template '{formModel.Name}' created successfully.";
                }

                // Reached only when the save succeeded; on an exception the form stays open with
                // the user's input intact.
                showForm = false;
                formModel = new MessageTemplate();
                editingTemplate = null;
                await LoadTemplatesAsync();
            }
            catch (Exception ex)
            {
                alertSuccess = false;
                alertMessage = $"Error saving template: {ex.Message}";
            }
            finally
            {
                isSaving = false;
            }
        }

        private void ConfirmDelete(MessageTemplate template)
        {
            deletingTemplate = template;
            alertMessage = null;
        }

        private async Task DeleteTemplateAsync()
        {
            if (deletingTemplate == null)
                return;

            isDeleting = true;
            alertMessage = null;

            try
            {
                await MessagingService.DeleteTemplateAsync(deletingTemplate.Id);
                alertSuccess = true;
                // The message reads deletingTemplate.Name, so it must be built before the field is
                // cleared on the next line.
                alertMessage = $"Template '{deletingTemplate.Name}' deleted successfully.";
                deletingTemplate = null;
                await LoadTemplatesAsync();
            }
            catch (Exception ex)
            {
                alertSuccess = false;
                alertMessage = $"Error deleting template: {ex.Message}";
                // Cleared on failure as well, so the pending deletion does not remain after an
                // error.
                deletingTemplate = null;
            }
            finally
            {
                isDeleting = false;
            }
        }

        private string GetBodyPreview(string? body)
        {
            if (string.IsNullOrEmpty(body))
                return "";

            // Clean up and truncate
            var preview = body.Replace("\r\n", " ").Replace("\n", " ");
            // A 200-character body becomes its first 150 characters plus "...", 153 characters in
            // all.
            if (preview.Length > 150)
                preview = preview.Substring(0, 150) + "...";
            return preview;
        }

        private void GoBack()
        {
            // Navigates to the app root without a full page reload and keeps this page in browser
            // history.
            Navigation.NavigateTo("/", forceLoad: false, replace: false);
        }
    }
}
