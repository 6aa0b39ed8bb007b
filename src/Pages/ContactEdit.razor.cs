/*
 * Drives a page that creates or edits one contact: loads categories, states and the contact (or a
 * blank one when ContactId is 0), lets the user edit people, notes and trade selections, and saves
 * everything on submit. Trade selection lives in the IsSelected flags of the loaded category
 * objects, and submit rebuilds the contact's categories from them. A debounce timer looks up other
 * contacts with the same company name while the user types. Smart paste sends the clipboard to
 * AiService, holds the first extracted record until the user accepts or cancels it, and on accept
 * merges it into the form.
 */
using DesktopPlanroom.Core.Enums;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Text.RegularExpressions;

namespace DesktopPlanroom.Pages
{
    public partial class ContactEdit : ComponentBase
    {
        /// <summary>
        /// Injected services are set before the lifecycle methods run, so the null! initialisers
        /// only silence nullable warnings.
        /// </summary>
        [Inject] private ContactService ContactService { get; set; } = null!;
        [Inject] private AppSettingsService AppSettingsService { get; set; } = null!;
        [Inject] private AiService AiService { get; set; } = null!;
        [Inject] private ClipboardService ClipboardService { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;

        /// <summary>
        /// Route value for the contact; 0 selects create mode through IsNew, any other id loads
        /// that contact.
        /// </summary>
        [Parameter] public int ContactId { get; set; }

        /// <summary>
        /// Top-level categories; divisions hold their trades in Children, and each trade's
        /// IsSelected flag is the form's selection state that submit reads back.
        /// </summary>
        private List<Category> categories = [];
        private List<State> states = [];
        private List<County> counties = [];
        private string newNoteText = "";
        private bool isLoading = true;
        /// <summary>
        /// Ids of divisions shown open; rebuilt on each load from selected trades and added to by
        /// smart paste, never cleared by it.
        /// </summary>
        private HashSet<int> expandedDivisions = new();
        private string activeTab = "info"; // "info" or "usage"

        private Contact? contact;
        private bool isSaving = false;
        private Contact? duplicateContact;
        /// <summary>
        /// The latest debounce timer; each keystroke replaces it, and its identity is what lets a
        /// finished lookup tell whether it is still current.
        /// </summary>
        private System.Timers.Timer? duplicateCheckTimer;
        /// <summary>
        /// Shown with saveSuccess as the banner text; set on validation or save failure, cleared
        /// when a save starts.
        /// </summary>
        private string? saveMessage;
        private bool saveSuccess;

        // AI Smart Paste state
        private bool isAiConfigured;
        private bool isSmartPasting;
        /// <summary>
        /// A non-null value means an extraction is waiting for the user to accept or cancel it.
        /// </summary>
        private ContactSmartPasteResult? smartPasteResult;
        private string? smartPasteError;

        private bool IsNew => ContactId == 0;

        /// <summary>
        /// Reads the AI setting first, then loads the form data.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();
            await LoadData();
        }

        protected override async Task OnParametersSetAsync()
        {
            // Reloads only when no load is in progress, so a new ContactId on the same instance
            // refreshes the form.
            if (!isLoading)
            {
                await LoadData();
            }
        }

        /// <summary>
        /// Loads lookup lists before the contact, fills counties for an existing contact's state,
        /// marks its trades and opens divisions that contain a selection; isLoading is cleared in
        /// finally even on error or early return.
        /// </summary>
        private async Task LoadData()
        {
            isLoading = true;
            // The same instance is reused when the duplicate warning's link opens another contact.
            duplicateContact = null;

            try
            {
                // A new contact passes null because it has no stored selection to ask for.
                categories = await ContactService.GetCategoriesWithSelectionAsync(IsNew ? null : ContactId);
                states = await ContactService.GetStatesAsync();

                if (IsNew)
                {
                    contact = new Contact();
                    // A new contact starts with one primary person so the form always shows a
                    // person row.
                    contact.ContactPersons.Add(new ContactPerson { IsPrimary = true });
                }
                else
                {
                    contact = await ContactService.GetContactByIdAsync(ContactId);
                    if (contact == null)
                    {
                        // An unknown id returns to the list; the finally block still clears
                        // isLoading.
                        Navigation.NavigateTo("/contacts");
                        return;
                    }

                    if (contact.StateId.HasValue)
                    {
                        // Counties are fetched only when a state is set; otherwise the list keeps
                        // its previous contents.
                        counties = await ContactService.GetCountiesByStateAsync(contact.StateId.Value);
                    }

                    // Ensure at least one contact person exists
                    if (!contact.ContactPersons.Any())
                    {
                        contact.ContactPersons.Add(new ContactPerson { ContactId = contact.ContactId, IsPrimary = true });
                    }

                    // Mark selected categories
                    foreach (var division in categories.Where(c => c.IsDivision))
                    {
                        foreach (var trade in division.Children)
                        {
                            // Each trade's flag is recomputed by id match against the contact's
                            // categories, so only trades under divisions are marked.
                            trade.IsSelected = contact.Categories.Any(c => c.CategoryId == trade.CategoryId);
                        }
                    }
                }

                // Expand divisions with selected items
                expandedDivisions = categories
                    .Where(c => c.IsDivision && c.Children.Any(t => t.IsSelected))
                    .Select(c => c.CategoryId)
                    .ToHashSet();
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// A county belongs to one state, so changing the state clears the county and swaps the
        /// county list; no state leaves an empty list.
        /// </summary>
        private async Task OnStateChanged(int? stateId)
        {
            if (contact == null) return;

            contact.StateId = stateId;
            contact.CountyId = null;

            if (stateId.HasValue)
            {
                counties = await ContactService.GetCountiesByStateAsync(stateId.Value);
            }
            else
            {
                counties = [];
            }
        }

        /// <summary>
        /// Flips one division between open and closed.
        /// </summary>
        private void ToggleDivision(int divisionId)
        {
            if (expandedDivisions.Contains(divisionId))
                expandedDivisions.Remove(divisionId);
            else
                expandedDivisions.Add(divisionId);
        }

        private bool IsExpanded(int divisionId) => expandedDivisions.Contains(divisionId);

        /// <summary>
        /// Debounces the duplicate-name check: each change stops and disposes the previous timer,
        /// so only a 500 ms pause after the last change reaches the lookup. A blank name leaves
        /// found null and so clears the warning; when editing, the current id is excluded so the
        /// contact does not match itself.
        /// </summary>
        private void CheckDuplicateCompany(ChangeEventArgs e)
        {
            var companyName = e.Value?.ToString() ?? "";

            // Debounce - wait 500ms before checking
            duplicateCheckTimer?.Stop();
            duplicateCheckTimer?.Dispose();

            // The timer is kept in a local so the handler can compare it with the field after the
            // await.
            var timer = duplicateCheckTimer = new System.Timers.Timer(500);
            // The handler runs on a timer thread rather than the render thread, so the result is
            // written and repainted through InvokeAsync, and only while this timer is still the
            // latest one, so a lookup for an earlier name cannot overwrite a newer result.
            timer.Elapsed += async (_, _) =>
            {
                // Timers repeat by default, so stopping here limits each timer to one lookup.
                timer.Stop();
                Contact? found = null;
                if (!string.IsNullOrWhiteSpace(companyName))
                {
                    found = await ContactService.GetContactByCompanyNameAsync(
                        companyName,
                        IsNew ? null : ContactId);
                }
                await InvokeAsync(() =>
                {
                    if (timer != duplicateCheckTimer) return;
                    duplicateContact = found;
                    StateHasChanged();
                });
            };
            timer.Start();
        }

        /// <summary>
        /// A new person becomes primary only if the list was empty, so adding never creates a
        /// second primary.
        /// </summary>
        private void AddContactPerson()
        {
            if (contact == null) return;

            var person = new ContactPerson
            {
                ContactId = contact.ContactId,
                IsPrimary = !contact.ContactPersons.Any()
            };
            contact.ContactPersons.Add(person);
        }

        /// <summary>
        /// Ignores out-of-range indexes and refuses to remove the last person. If the removed
        /// person was primary, the first remaining one takes over: removing index 0 from [A
        /// primary, B, C] leaves B primary.
        /// </summary>
        private void RemoveContactPerson(int index)
        {
            if (contact == null || index < 0 || index >= contact.ContactPersons.Count) return;
            if (contact.ContactPersons.Count <= 1) return; // Must keep at least one

            var removed = contact.ContactPersons[index];
            contact.ContactPersons.RemoveAt(index);

            // If we removed the primary, make the first one primary
            if (removed.IsPrimary && contact.ContactPersons.Any())
            {
                contact.ContactPersons.First().IsPrimary = true;
            }
        }

        /// <summary>
        /// Clears every flag before setting the chosen one, so exactly one person is primary
        /// afterwards.
        /// </summary>
        private void SetPrimaryContact(int index)
        {
            if (contact == null || index < 0 || index >= contact.ContactPersons.Count) return;

            foreach (var person in contact.ContactPersons)
            {
                person.IsPrimary = false;
            }
            contact.ContactPersons[index].IsPrimary = true;
        }

        /// <summary>
        /// Stores the note at once through the service, apart from the form save; blank text is
        /// ignored, the text is trimmed, and the note goes to the top of the list before the input
        /// is cleared.
        /// </summary>
        private async Task AddNote()
        {
            if (contact == null || string.IsNullOrWhiteSpace(newNoteText)) return;

            var note = new ContactNote
            {
                ContactId = contact.ContactId,
                NoteText = newNoteText.Trim(),
                CreatedDate = DateTime.Now
            };

            await ContactService.AddContactNoteAsync(note);
            contact.Notes.Insert(0, note);
            newNoteText = "";
        }

        /// <summary>
        /// Deletes from storage first, then drops the matching note from the local list if it is
        /// there.
        /// </summary>
        private async Task DeleteNote(int noteId)
        {
            if (contact == null) return;

            await ContactService.DeleteContactNoteAsync(noteId);
            var note = contact.Notes.FirstOrDefault(n => n.NoteId == noteId);
            if (note != null)
            {
                contact.Notes.Remove(note);
            }
        }

        /// <summary>
        /// Shows a general message and repaints without touching the contact.
        /// </summary>
        private void HandleInvalidSubmit()
        {
            saveSuccess = false;
            saveMessage = "Please fix the validation errors highlighted in the form.";
            StateHasChanged();
        }

        /// <summary>
        /// Saves in order: reformat and check phones, drop empty people, rebuild categories, pick a
        /// primary person, then create or update. The first phone that fails stops the save with
        /// its message; any thrown error is shown in place, and only a full success navigates away.
        /// </summary>
        private async Task HandleValidSubmit()
        {
            if (contact == null) return;

            isSaving = true;
            saveMessage = null;

            try
            {
                contact.Phone1 = FormatPhoneNumber(contact.Phone1);
                contact.Phone2 = FormatPhoneNumber(contact.Phone2);
                contact.Phone3 = FormatPhoneNumber(contact.Phone3);
                contact.Phone4 = FormatPhoneNumber(contact.Phone4);

                // Accepts an empty string or exactly three, three and four digits with dashes;
                // "555-1234" formats to "555-123-4" and is rejected.
                var phoneRegex = new Regex(@"^(\d{3}-\d{3}-\d{4})?$");

                // Phones are checked in order and the first failure is reported, although all four
                // have already been reformatted.
                if (!string.IsNullOrEmpty(contact.Phone1) && !phoneRegex.IsMatch(contact.Phone1))
                {
                    saveSuccess = false;
                    saveMessage = "Phone 1 must be in XXX-XXX-XXXX format (10 digits)";
                    isSaving = false;
                    StateHasChanged();
                    // Returning inside try still runs the finally block.
                    return;
                }
                if (!string.IsNullOrEmpty(contact.Phone2) && !phoneRegex.IsMatch(contact.Phone2))
                {
                    saveSuccess = false;
                    saveMessage = "Phone 2 must be in XXX-XXX-XXXX format (10 digits)";
                    isSaving = false;
                    StateHasChanged();
                    return;
                }
                if (!string.IsNullOrEmpty(contact.Phone3) && !phoneRegex.IsMatch(contact.Phone3))
                {
                    saveSuccess = false;
                    saveMessage = "Phone 3 must be in XXX-XXX-XXXX format (10 digits)";
                    isSaving = false;
                    StateHasChanged();
                    return;
                }
                if (!string.IsNullOrEmpty(contact.Phone4) && !phoneRegex.IsMatch(contact.Phone4))
                {
                    saveSuccess = false;
                    saveMessage = "Phone 4 must be in XXX-XXX-XXXX format (10 digits)";
                    isSaving = false;
                    StateHasChanged();
                    return;
                }

                foreach (var person in contact.ContactPersons)
                {
                    // Each person's phone is reformatted and checked in list order, and the error
                    // names that person.
                    person.Phone = FormatPhoneNumber(person.Phone);
                    if (!string.IsNullOrEmpty(person.Phone) && !phoneRegex.IsMatch(person.Phone))
                    {
                        saveSuccess = false;
                        saveMessage = $"Phone for {person.FullName} must be in XXX-XXX-XXXX format (10 digits)";
                        isSaving = false;
                        StateHasChanged();
                        return;
                    }
                }

                // Clean up empty contact persons
                foreach (var person in contact.ContactPersons.ToList())
                {
                    if (!person.IsValid())
                    {
                        contact.ContactPersons.Remove(person);
                    }
                }

                // Collect selected categories
                contact.Categories = categories
                    .Where(c => c.IsDivision)
                    .SelectMany(d => d.Children)
                    .Where(c => c.IsSelected)
                    .ToList();

                // Get primary contact person
                var primaryPerson = contact.ContactPersons.FirstOrDefault(p => p.IsPrimary)
                    ?? contact.ContactPersons.FirstOrDefault();

                if (IsNew)
                {
                    // Creating returns the new id, which the other people need as their ContactId.
                    var newId = await ContactService.CreateContactAsync(contact, primaryPerson);

                    // Add additional contact persons
                    foreach (var person in contact.ContactPersons.Where(p => p != primaryPerson))
                    {
                        person.ContactId = newId;
                        await ContactService.AddContactPersonAsync(person);
                    }
                }
                else
                {
                    await ContactService.UpdateContactAsync(contact);

                    // Update all contact persons
                    var existingPersons = await ContactService.GetContactPersonsAsync(contact.ContactId);
                    // Stored people are deleted and the current list re-inserted, so the stored
                    // set ends up matching the form instead of being merged with it.
                    foreach (var existing in existingPersons)
                    {
                        await ContactService.DeleteContactPersonAsync(existing.PersonId);
                    }

                    foreach (var person in contact.ContactPersons)
                    {
                        person.ContactId = contact.ContactId;
                        person.PersonId = 0; // Reset for insert
                        await ContactService.AddContactPersonAsync(person);
                    }
                }

                // Reached only when every service call succeeded.
                Navigation.NavigateTo("/contacts?saved=true");
            }
            catch (Exception ex)
            {
                saveSuccess = false;
                // The exception message is shown and the user stays on the page with the edits
                // intact.
                saveMessage = $"Error saving contact: {ex.Message}";
            }
            finally
            {
                isSaving = false;
            }
        }

        private void Cancel()
        {
            // Leaves without saving; edits not yet saved are dropped, though notes are already
            // stored.
            Navigation.NavigateTo("/contacts");
        }

        private void DeleteContactClick()
        {
            if (contact != null)
            {
                // Hands deletion to a separate page keyed by the id.
                Navigation.NavigateTo($"/contacts/delete/{contact.ContactId}");
            }
        }

        /// <summary>
        /// Formats a phone number as XXX-XXX-XXXX from any input format.
        /// Strips all non-digit characters and reformats.
        /// </summary>
        private string FormatPhoneNumber(string? input)
        {
            // Null or empty gives "". Examples: "(555) 123-4567" gives "555-123-4567"; "+1 555 123
            // 4567" has 11 digits starting with 1, so the 1 is dropped and gives the same; "55512"
            // gives "555-12"; "12" stays "12".
            if (string.IsNullOrEmpty(input))
                return "";

            // Extract only digits; a leading country code 1 before ten digits is dropped
            var digits = new string(input.Where(char.IsDigit).ToArray());
            if (digits.Length == 11 && digits[0] == '1')
                digits = digits[1..];

            if (digits.Length <= 3)
                return digits;
            if (digits.Length <= 6)
                return $"{digits[..3]}-{digits[3..]}";
            if (digits.Length <= 10)
                return $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";

            // Too many digits are kept whole, so the number fails the format check rather than
            // being saved cut short
            return digits;
        }

        /// <summary>
        /// Releases the last debounce timer; earlier ones were disposed when they were replaced.
        /// </summary>
        public void Dispose()
        {
            duplicateCheckTimer?.Dispose();
        }

        #region Smart Paste Methods

        /// <summary>
        /// Sets the busy flag and repaints before the awaits so progress is visible. The finally
        /// block clears the flag and repaints on every path, including the early returns for an
        /// empty clipboard or no results.
        /// </summary>
        private async Task SmartPasteAsync()
        {
            isSmartPasting = true;
            smartPasteError = null;
            StateHasChanged();

            try
            {
                // Get clipboard content
                var clipboardContent = await ClipboardService.GetContentAsync();

                // Reports an empty clipboard without calling the AI service.
                if (clipboardContent.IsEmpty)
                {
                    smartPasteError = "Clipboard is empty. Please copy some text or an image first.";
                    return;
                }

                // Use AI to extract contact data
                var results = await AiService.ExtractContactDataAsync(
                    clipboardContent.Text,
                    clipboardContent.ImageBytes);

                // A null or empty result list is reported as nothing found, leaving any earlier
                // pending result as it was.
                if (results == null || results.Count == 0)
                {
                    smartPasteError = "No contact information was extracted from the clipboard content.";
                    return;
                }

                // Only the first extracted record is used
                smartPasteResult = results[0];
            }
            catch (Exception ex)
            {
                smartPasteError = $"Failed to extract contact data: {ex.Message}";
            }
            finally
            {
                isSmartPasting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Discards the pending result and error; the contact is not changed.
        /// </summary>
        private void CancelSmartPaste()
        {
            smartPasteResult = null;
            smartPasteError = null;
        }

        /// <summary>
        /// Merges the pending result into the form without saving. A null field keeps the current
        /// value, but any non-null value replaces it. Phones are copied as given and reformatted
        /// only on submit. On error the message is shown and the pending result stays so the dialog
        /// can be retried or cancelled.
        /// </summary>
        private async Task AcceptSmartPasteAsync()
        {
            if (smartPasteResult == null || contact == null) return;

            try
            {
                // Map smart paste result to contact properties
                contact.CompanyName = smartPasteResult.CompanyName ?? contact.CompanyName;
                contact.Email = smartPasteResult.Email ?? contact.Email;
                contact.Website = smartPasteResult.Website ?? contact.Website;
                contact.Phone1 = smartPasteResult.Phone1 ?? contact.Phone1;
                contact.Phone2 = smartPasteResult.Phone2 ?? contact.Phone2;
                contact.Phone3 = smartPasteResult.Phone3 ?? contact.Phone3;
                contact.Phone4 = smartPasteResult.Phone4 ?? contact.Phone4;
                contact.Street = smartPasteResult.Street ?? contact.Street;
                contact.City = smartPasteResult.City ?? contact.City;
                contact.ZipCode = smartPasteResult.ZipCode ?? contact.ZipCode;

                // Try to match state by name
                if (!string.IsNullOrEmpty(smartPasteResult.State))
                {
                    // A state matches by full name or code, ignoring case; no match leaves the
                    // state and county untouched.
                    var matchedState = states.FirstOrDefault(s =>
                        s.Name.Equals(smartPasteResult.State, StringComparison.OrdinalIgnoreCase) ||
                        s.Code.Equals(smartPasteResult.State, StringComparison.OrdinalIgnoreCase));
                    if (matchedState != null)
                    {
                        // As in OnStateChanged, a county of another state does not stay.
                        if (contact.StateId != matchedState.Id)
                        {
                            contact.CountyId = null;
                        }
                        contact.StateId = matchedState.Id;
                        // Counties are reloaded for the matched state even when it did not change.
                        counties = await ContactService.GetCountiesByStateAsync(matchedState.Id);

                        // Try to match county by name
                        if (!string.IsNullOrEmpty(smartPasteResult.County))
                        {
                            // A county matches only by whole name, ignoring case; no match leaves
                            // CountyId as set above.
                            var matchedCounty = counties.FirstOrDefault(c =>
                                c.Name.Equals(smartPasteResult.County, StringComparison.OrdinalIgnoreCase));
                            if (matchedCounty != null)
                            {
                                contact.CountyId = matchedCounty.Id;
                            }
                        }
                    }
                }

                // Handle contact persons
                if (smartPasteResult.ContactPersons != null && smartPasteResult.ContactPersons.Any())
                {
                    // Extracted people replace the current list wholesale, but only when at least
                    // one was extracted.
                    contact.ContactPersons.Clear();
                    foreach (var cp in smartPasteResult.ContactPersons)
                    {
                        contact.ContactPersons.Add(new ContactPerson
                        {
                            ContactId = contact.ContactId,
                            FirstName = cp.FirstName,
                            LastName = cp.LastName,
                            Email = cp.Email,
                            Phone = cp.Phone,
                            Position = cp.Position,
                            IsPrimary = cp.IsPrimary
                        });
                    }

                    // Ensure at least one primary
                    if (!contact.ContactPersons.Any(p => p.IsPrimary) && contact.ContactPersons.Any())
                    {
                        // If none came back flagged as primary, the first extracted person is made
                        // primary.
                        contact.ContactPersons[0].IsPrimary = true;
                    }
                }

                // Match categories
                if (smartPasteResult.Categories != null && smartPasteResult.Categories.Any())
                {
                    foreach (var categoryName in smartPasteResult.Categories)
                    {
                        // Find matching trade category
                        var matchedCategory = categories
                            .SelectMany(d => d.Children)
                            .FirstOrDefault(c => c.Name.Contains(categoryName, StringComparison.OrdinalIgnoreCase) ||
                                                 categoryName.Contains(c.Name, StringComparison.OrdinalIgnoreCase));

                        if (matchedCategory != null)
                        {
                            // Accepting only adds selections and never clears ones already made.
                            matchedCategory.IsSelected = true;
                            // Also expand the division
                            var parentDivision = categories.FirstOrDefault(d => d.Children.Contains(matchedCategory));
                            if (parentDivision != null)
                            {
                                expandedDivisions.Add(parentDivision.CategoryId);
                            }
                        }
                    }
                }

                // Clear smart paste result and close the dialog
                smartPasteResult = null;
                smartPasteError = null;
                // Closes the dialog by clearing the pending result and repaints with the merged
                // values.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                smartPasteError = $"Failed to apply contact data: {ex.Message}";
            }
        }

        #endregion
    }
}
