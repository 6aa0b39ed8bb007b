/*
 * Runs a three-step wizard for importing contacts: the user picks documents, an AI service
 * extracts contacts from them, and the user reviews the results and imports the chosen ones. On
 * start it sends the user home if AI is not configured. Otherwise it loads category and
 * contact-type names into a lookup context, which goes into the extraction request with the file
 * paths. Each extracted contact is wrapped in a ContactImportItem and checked against existing
 * contacts, and suspected duplicates start unselected. ImportContacts creates each selected
 * contact with its state, category and people, and counts how many succeed and fail.
 */
using Microsoft.AspNetCore.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;

namespace DesktopPlanroom.Pages;

[Route("/contacts/import-ai")]
public partial class ContactNewAi : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private AppSettingsService AppSettingsService { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ContactService ContactService { get; set; } = null!;
    [Inject] private AiService AiService { get; set; } = null!;

    // Wizard state
    private int currentStep = 1;
    /// <summary>
    /// File paths kept in the order they were added, with no repeats because AddFiles filters them.
    /// StartExtraction hands this same list instance to the extraction request.
    /// </summary>
    private List<string> selectedFiles = new();
    private bool inferCategories = true;
    /// <summary>
    /// True only while StartExtraction is running. Its finally block always resets it.
    /// </summary>
    private bool isExtracting = false;
    /// <summary>
    /// Set by a failed extraction, or by a failed import with an "Import failed:" prefix. Cleared
    /// by StartExtraction and GoToStep1.
    /// </summary>
    private string? extractionError = null;
    private string progressMessage = "";
    private AiContactExtractionResult? extractionResult = null;
    private bool isSaving = false;
    private bool importCompleted = false;
    private int importedCount = 0;
    private int skippedCount = 0;

    // Contact import items with selection state and duplicate flags
    private List<ContactImportItem> contactImportItems = new();

    // Lookup context
    private AiContactLookupContext? lookupContext;
    /// <summary>
    /// Kept after LoadLookupContext so that ImportContacts can map a suggested category name back
    /// to its CategoryId.
    /// </summary>
    private List<Category> categories = new();

    /// <summary>
    /// Pairs one extracted contact with its review state. IsSelected starts true and is cleared
    /// when a duplicate match is found.
    /// </summary>
    private class ContactImportItem
    {
        public AiExtractedContact ExtractedContact { get; set; } = new();
        public bool IsSelected { get; set; } = true;
        public bool IsDuplicate { get; set; }
        public Contact? DuplicateMatch { get; set; }
    }

    /// <summary>
    /// Returns before loading lookups when AI is not configured, so lookupContext stays null in
    /// that case.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!await AppSettingsService.IsAiConfiguredAsync())
        {
            NavigationManager.NavigateTo("/");
            return;
        }

        await LoadLookupContext();
    }

    private async Task LoadLookupContext()
    {
        // Both lookups finish before lookupContext is built, and only their names are sent to the
        // AI request.
        categories = await ContactService.GetCategoriesAsync();
        var contactTypes = await ProjectService.GetProjectContactTypesAsync();

        lookupContext = new AiContactLookupContext
        {
            Categories = categories.Select(c => c.Name).ToList(),
            ContactTypes = contactTypes.Select(x => x.Name).ToList()
        };
    }

    private async Task AddFiles()
    {
        // The filter string holds pipe-separated pairs of description and pattern. Semicolons join
        // several patterns under one description.
        var files = await DialogService.ShowOpenFileDialogAsync(
            "Select Contact Documents",
            "All Supported|*.pdf;*.docx;*.xlsx;*.csv;*.txt|PDF Files|*.pdf|Word Documents|*.docx|Excel Spreadsheets|*.xlsx|CSV Files|*.csv|Text Files|*.txt|All Files|*.*",
            multiSelect: true
        );

        foreach (var file in files)
        {
            // A path that is already listed is skipped, so picking the same file twice adds it
            // once.
            if (!selectedFiles.Contains(file))
            {
                selectedFiles.Add(file);
            }
        }
    }

    private void RemoveFile(string file)
    {
        selectedFiles.Remove(file);
    }

    private void ClearFiles()
    {
        selectedFiles.Clear();
    }

    private void Cancel()
    {
        NavigationManager.NavigateTo("/contacts");
    }

    private async Task StartExtraction()
    {
        // Moves to step 2 and clears earlier results before rendering, so no stale contacts show
        // while the service runs.
        currentStep = 2;
        isExtracting = true;
        extractionError = null;
        extractionResult = null;
        contactImportItems.Clear();
        StateHasChanged();

        try
        {
            var request = new AiContactExtractionRequest
            {
                FilePaths = selectedFiles,
                InferCategories = inferCategories,
                LookupContext = lookupContext
            };

            // Progress<T> posts each message through the context captured here. InvokeAsync asks
            // the component to re-render with the new message.
            var progress = new Progress<string>(msg =>
            {
                progressMessage = msg;
                InvokeAsync(StateHasChanged);
            });

            extractionResult = await AiService.ExtractContactsFromDocumentsAsync(request, progress);

            // Check for duplicates
            if (extractionResult.Contacts.Count > 0)
            {
                // Runs only when at least one contact came back. Otherwise contactImportItems
                // stays empty from the Clear above.
                await CheckForDuplicates();
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from extraction or from the duplicate lookups, is shown as
            // its message. The finally block still clears the busy flag and re-renders.
            extractionError = ex.Message;
        }
        finally
        {
            isExtracting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Builds one import item per extracted contact, in order, and stops at the first check that
    /// hits: an exact company-name lookup, then a company-name search scanned for partial matches,
    /// then a search using the phone value. A contact with a blank company name skips every check
    /// and stays selected.
    /// </summary>
    private async Task CheckForDuplicates()
    {
        if (extractionResult == null) return;

        contactImportItems.Clear();

        foreach (var extractedContact in extractionResult.Contacts)
        {
            var item = new ContactImportItem
            {
                ExtractedContact = extractedContact,
                IsSelected = true
            };

            // Check for duplicates by company name
            if (!string.IsNullOrWhiteSpace(extractedContact.CompanyName))
            {
                var existingByName = await ContactService.GetContactByCompanyNameAsync(extractedContact.CompanyName);
                if (existingByName != null)
                {
                    item.IsDuplicate = true;
                    item.DuplicateMatch = existingByName;
                    item.IsSelected = false; // Don't auto-select duplicates
                }
                else
                {
                    // Also check for similar names (partial match)
                    var searchResult = await ContactService.SearchContactsAsync(extractedContact.CompanyName, "CompanyName", true, 1, 5);
                    // For example, an extracted "Acme" matches an existing "Acme Builders" because
                    // one name contains the other, ignoring case.
                    var similarMatch = searchResult.Contacts
                        .FirstOrDefault(c => c.CompanyName.Contains(extractedContact.CompanyName, StringComparison.OrdinalIgnoreCase) ||
                                              extractedContact.CompanyName.Contains(c.CompanyName, StringComparison.OrdinalIgnoreCase));
                    if (similarMatch != null)
                    {
                        item.IsDuplicate = true;
                        item.DuplicateMatch = similarMatch;
                        item.IsSelected = false;
                    }
                }

                // Check for duplicate by phone number if we have one
                if (!item.IsDuplicate && !string.IsNullOrWhiteSpace(extractedContact.Phone))
                {
                    // Reached only when no name match was found and a phone is present. The first
                    // result returned, if any, is taken as the match.
                    var searchResult = await ContactService.SearchContactsAsync(extractedContact.Phone, "CompanyName", true, 1, 5);
                    var phoneMatch = searchResult.Contacts.FirstOrDefault();
                    if (phoneMatch != null)
                    {
                        item.IsDuplicate = true;
                        item.DuplicateMatch = phoneMatch;
                        item.IsSelected = false;
                    }
                }
            }

            // Every extracted contact is added, duplicate or not, so the user can still choose to
            // import a flagged one.
            contactImportItems.Add(item);
        }
    }

    private void GoToStep1()
    {
        // Keeps the selected files and options, so the user can adjust them and extract again.
        currentStep = 1;
        extractionError = null;
    }

    private void GoToStep3()
    {
        currentStep = 3;
    }

    private void SelectAll()
    {
        foreach (var item in contactImportItems)
        {
            item.IsSelected = true;
        }
    }

    private void DeselectAll()
    {
        foreach (var item in contactImportItems)
        {
            item.IsSelected = false;
        }
    }

    private void SelectNonDuplicates()
    {
        foreach (var item in contactImportItems)
        {
            // Overwrites any manual choices, setting each selection exactly from the duplicate
            // flag.
            item.IsSelected = !item.IsDuplicate;
        }
    }

    private async Task ImportContacts()
    {
        var itemsToImport = contactImportItems.Where(c => c.IsSelected).ToList();
        // With nothing selected it returns without changing state or rendering.
        if (itemsToImport.Count == 0) return;

        isSaving = true;
        importedCount = 0;
        skippedCount = 0;
        StateHasChanged();

        try
        {
            // Get states for state_id lookup
            var states = await ProjectService.GetStatesAsync();

            foreach (var item in itemsToImport)
            {
                // A failure while creating one contact or its people counts that item as skipped
                // and moves on, so one bad entry does not stop the batch.
                try
                {
                    var ec = item.ExtractedContact;

                    // Create contact
                    var contact = new Contact
                    {
                        CompanyName = ec.CompanyName,
                        Email = ec.Email,
                        Website = ec.Website,
                        Street = ec.Street,
                        City = ec.City,
                        ZipCode = ec.ZipCode,
                        Phone1 = ec.Phone
                    };

                    // Match state by name or code
                    if (!string.IsNullOrEmpty(ec.State))
                    {
                        // Matches the extracted text against either the state's full name or its
                        // code, ignoring case, so "tx" matches a Code of "TX". With no match,
                        // StateId stays unset.
                        var state = states.FirstOrDefault(s =>
                            s.Name.Equals(ec.State, StringComparison.OrdinalIgnoreCase) ||
                            s.Code.Equals(ec.State, StringComparison.OrdinalIgnoreCase));
                        if (state != null)
                        {
                            contact.StateId = state.Id;
                        }
                    }

                    // Add category if suggested
                    if (!string.IsNullOrEmpty(ec.SuggestedCategoryName))
                    {
                        var category = categories.FirstOrDefault(c =>
                            c.Name.Equals(ec.SuggestedCategoryName, StringComparison.OrdinalIgnoreCase));
                        if (category != null)
                        {
                            // Only CategoryId and IsSelected are set on this Category. An unknown
                            // suggested name leaves Categories unset.
                            contact.Categories = new List<Category>
                            {
                                new Category
                                {
                                    CategoryId = category.CategoryId,
                                    IsSelected = true
                                }
                            };
                        }
                    }

                    // Add primary person
                    ContactPerson? primaryPerson = null;
                    // Prefers the person flagged as primary and otherwise takes the first one
                    // listed. Whoever is picked is saved as primary even if their own flag was
                    // false.
                    var primary = ec.People.FirstOrDefault(p => p.IsPrimary) ?? ec.People.FirstOrDefault();
                    if (primary != null)
                    {
                        primaryPerson = new ContactPerson
                        {
                            FirstName = primary.FirstName,
                            LastName = primary.LastName,
                            Email = primary.Email,
                            Phone = primary.Phone,
                            Position = primary.Position,
                            IsPrimary = true
                        };
                    }

                    // The returned id links the remaining people, so they can only be added after
                    // this call.
                    var contactId = await ContactService.CreateContactAsync(contact, primaryPerson);

                    // Add additional people
                    foreach (var person in ec.People.Where(p => p != primary))
                    {
                        // Every person other than the chosen primary is added as non-primary. The
                        // comparison is by reference.
                        var contactPerson = new ContactPerson
                        {
                            ContactId = contactId,
                            FirstName = person.FirstName,
                            LastName = person.LastName,
                            Email = person.Email,
                            Phone = person.Phone,
                            Position = person.Position,
                            IsPrimary = false
                        };
                        await ContactService.AddContactPersonAsync(contactPerson);
                    }

                    // Counted only after the contact and all its people were saved without an
                    // exception.
                    importedCount++;
                }
                catch (Exception ex)
                {
                    skippedCount++;
                    Console.WriteLine($"Error importing {item.ExtractedContact.CompanyName}: {ex.Message}");
                }
            }

            // Set even when every item was skipped. importedCount and skippedCount tell the actual
            // outcome.
            importCompleted = true;
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-item loop, such as loading the states list. In that
            // case importCompleted stays false.
            extractionError = $"Import failed: {ex.Message}";
        }
        finally
        {
            isSaving = false;
            StateHasChanged();
        }
    }

    private void ImportMore()
    {
        // Returns to step 1 with an empty file list. The import counts stay until the next import
        // resets them.
        importCompleted = false;
        currentStep = 1;
        selectedFiles.Clear();
        extractionResult = null;
        contactImportItems.Clear();
    }

    private void GoToContacts()
    {
        NavigationManager.NavigateTo("/contacts");
    }
}
