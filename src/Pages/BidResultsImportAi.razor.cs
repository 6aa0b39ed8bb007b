/*
 * Runs a page that imports bid results into a project from documents, using an AI extraction
 * service. The user first picks files, and StartExtraction sends their paths to the service with
 * lookup lists of the project's bidder names, package labels and bidder types. Each extracted
 * result is then paired with an existing project bidder or an existing contact, or marked as new,
 * and the user can change which items are selected. ImportResults can copy the source files into
 * the project's "Memos/Bid Results" folder, then creates contacts and bidders or updates matched
 * bidders, counting the results. The fields project, bidPackages, existingBidders and bidderTypes
 * are loaded once at start, and both matching and import read them.
 */
using Microsoft.AspNetCore.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;

namespace DesktopPlanroom.Pages;

public partial class BidResultsImportAi : ComponentBase
{
    /// <summary>
    /// Project that every service lookup, saved bidder, file copy and navigation on this page
    /// refers to.
    /// </summary>
    [Parameter]
    public int ProjectId { get; set; }

    [Inject] private ProjectFilesService ProjectFilesService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private AppSettingsService AppSettingsService { get; set; } = null!;
    [Inject] private ContactService ContactService { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private AiService AiService { get; set; } = null!;
    
    /// <summary>
    /// Stays null until loaded or when the project is missing; its BidDate becomes BidSubmittedDate
    /// on every bidder the import saves.
    /// </summary>
    private Project? project;
    /// <summary>
    /// Step values set here are 1 (file selection), 2 (set when extraction starts) and 3 (set by
    /// GoToStep3).
    /// </summary>
    private int currentStep = 1;
    /// <summary>
    /// Full file paths with no duplicates, compared as exact strings; the same list goes to
    /// extraction and to the optional copy into the memos folder.
    /// </summary>
    private List<string> selectedFiles = new();
    private List<ProjectBidPackage> bidPackages = new();
    /// <summary>
    /// Candidates for matching; the import changes matched entries in place, and ImportMore reads
    /// them again.
    /// </summary>
    private List<ProjectBidder> existingBidders = new();
    private List<BidderType> bidderTypes = new();
    private bool isExtracting;
    /// <summary>
    /// Holds extraction failures and, with an "Import failed: " prefix, failures of the whole
    /// import.
    /// </summary>
    private string? extractionError;
    /// <summary>
    /// Latest text reported by the AI service while extraction runs.
    /// </summary>
    private string progressMessage = "";
    private AiBidResultExtractionResult? extractionResult;
    /// <summary>
    /// One entry per extracted result, rebuilt on every extraction, in the order the service
    /// returned them.
    /// </summary>
    private List<BidResultImportItem> bidResultImportItems = new();
    private bool isSaving;
    private bool importCompleted;
    /// <summary>
    /// These four counters are reset at the start of each import and filled as it runs.
    /// </summary>
    private int importedCount;
    private int newContactsCreated;
    private int skippedCount;
    private int filesCopiedCount;
    private bool saveFilesToMemos = true;  // Default to saving files to Memos/Bid Results

    /// <summary>
    /// Pairs one extracted result with the user's choice. ImportResults follows
    /// SelectedMatchOption, but an option whose matched object is null falls through to creating a
    /// new contact.
    /// </summary>
    private class BidResultImportItem
    {
        public AiExtractedBidResult ExtractedResult { get; set; } = new();
        public bool IsSelected { get; set; } = true;
        public ProjectBidder? MatchedBidder { get; set; }
        public Contact? MatchedContact { get; set; }
        public string SelectedMatchOption { get; set; } = "new"; // existing-bidder, existing-contact, new
    }

    /// <summary>
    /// When AI is not configured the page sends the user home and loads nothing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!await AppSettingsService.IsAiConfiguredAsync())
        {
            NavigationManager.NavigateTo("/");
            return;
        }

        await LoadProjectContext();
    }

    /// <summary>
    /// A missing project sends the user to the project list, and the three lookup lists stay empty.
    /// </summary>
    private async Task LoadProjectContext()
    {
        project = await ProjectService.GetProjectByIdAsync(ProjectId);
        if (project == null)
        {
            NavigationManager.NavigateTo("/projects");
            return;
        }

        bidPackages = await ProjectService.GetProjectBidPackagesAsync(ProjectId);
        existingBidders = await ProjectService.GetProjectBiddersAsync(ProjectId);
        bidderTypes = await ProjectService.GetBidderTypesAsync();
    }

    /// <summary>
    /// Multiple selection is allowed; picking a file already listed keeps only its first entry.
    /// </summary>
    private async Task AddFiles()
    {
        var files = await DialogService.ShowOpenFileDialogAsync(
            "Select Bid Tabulation Documents",
            "All Supported|*.pdf;*.xlsx;*.xls;*.csv;*.txt|PDF Files|*.pdf|Excel Spreadsheets|*.xlsx;*.xls|CSV Files|*.csv|Text Files|*.txt|All Files|*.*",
            true);

        foreach (var file in files)
        {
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
        NavigationManager.NavigateTo($"/projects/{ProjectId}/edit");
    }

    /// <summary>
    /// State is reset and rendered before the await so the step-2 progress view shows at once. Any
    /// exception from the service or from matching ends up as extractionError, and the finally
    /// block always clears the busy flag.
    /// </summary>
    private async Task StartExtraction()
    {
        currentStep = 2;
        isExtracting = true;
        extractionError = null;
        extractionResult = null;
        bidResultImportItems.Clear();
        StateHasChanged();

        try
        {
            // Bidders without a name are dropped. Packages are labelled "number - name", for
            // example "03 - Concrete", the same format used when matching results to packages.
            var lookupContext = new AiBidResultLookupContext
            {
                ExistingBidders = existingBidders.Select(b => b.CompanyName ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList(),
                BidPackages = bidPackages.Select(p => $"{p.PackageNumber} - {p.Name}").ToList(),
                BidderTypes = bidderTypes.Select(t => t.Name).ToList()
            };

            var request = new AiBidResultExtractionRequest
            {
                FilePaths = selectedFiles,
                ProjectId = ProjectId,
                LookupContext = lookupContext
            };

            // InvokeAsync routes the re-render through the component's dispatcher, whatever thread
            // the report comes in on.
            var progress = new Progress<string>(msg =>
            {
                progressMessage = msg;
                InvokeAsync(StateHasChanged);
            });

            extractionResult = await AiService.ExtractBidResultsFromDocumentsAsync(request, progress);

            // With no results, nothing is matched and the item list stays empty.
            if (extractionResult.Results.Count > 0)
            {
                await MatchResultsToExisting();
            }
        }
        catch (Exception ex)
        {
            extractionError = ex.Message;
        }
        finally
        {
            isExtracting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Matching happens in four passes: an exact company name on the result's package, then an
    /// exact name anywhere, then names that contain one another, and last a contact lookup by
    /// company name.
    /// </summary>
    private async Task MatchResultsToExisting()
    {
        if (extractionResult == null) return;

        bidResultImportItems.Clear();
        
        foreach (var result in extractionResult.Results)
        {
            var item = new BidResultImportItem
            {
                ExtractedResult = result,
                IsSelected = true
            };

            // Match by company name to existing bidders, first to the company's row on the
            // result's package (matched as on import), so a company bidding several packages gets
            // each result on its own row
            var packageId = string.IsNullOrEmpty(result.BidPackageName) ? null : bidPackages.FirstOrDefault(p =>
                (p.PackageNumber + " - " + p.Name).Contains(result.BidPackageName, StringComparison.OrdinalIgnoreCase))?.Id;
            // OrderBy is stable, so bidders on the result's package move to the front and the rest
            // keep their order. For example, a result for package "Concrete" matches the label "03
            // - Concrete", and that package's bidders are tried first. With no package, every key
            // is 1 and the order does not change.
            var candidates = existingBidders.OrderBy(b => packageId != null && b.BidPackageId == packageId ? 0 : 1).ToList();
            var matchedBidder = candidates.FirstOrDefault(b => 
                string.Equals(b.CompanyName, result.CompanyName, StringComparison.OrdinalIgnoreCase));
            
            if (matchedBidder == null)
            {
                // Fuzzy match - check if company name contains or is contained; an empty name
                // would be contained in every name, so it matches none
                matchedBidder = candidates.FirstOrDefault(b => 
                    !string.IsNullOrEmpty(b.CompanyName) && !string.IsNullOrEmpty(result.CompanyName) && (
                        b.CompanyName.Contains(result.CompanyName, StringComparison.OrdinalIgnoreCase) ||
                        result.CompanyName.Contains(b.CompanyName, StringComparison.OrdinalIgnoreCase)));
            }

            // For example, a result "ABC Builders" with no exact match still matches a bidder "ABC
            // Builders Inc" through the containment pass.
            if (matchedBidder != null)
            {
                item.MatchedBidder = matchedBidder;
                item.SelectedMatchOption = "existing-bidder";
            }
            else
            {
                // Try to match to contact
                var contact = await ContactService.GetContactByCompanyNameAsync(result.CompanyName);
                if (contact != null)
                {
                    item.MatchedContact = contact;
                    item.SelectedMatchOption = "existing-contact";
                }
                else
                {
                    item.SelectedMatchOption = "new";
                }
            }

            bidResultImportItems.Add(item);
        }
    }

    /// <summary>
    /// Going back keeps the selected files, so the user can change them and extract again.
    /// </summary>
    private void GoToStep1()
    {
        currentStep = 1;
        extractionError = null;
    }

    private void GoToStep3()
    {
        currentStep = 3;
    }

    /// <summary>
    /// Selection only decides which items ImportResults takes; it does not change their matches.
    /// </summary>
    private void SelectAll()
    {
        foreach (var item in bidResultImportItems)
        {
            item.IsSelected = true;
        }
    }

    private void DeselectAll()
    {
        foreach (var item in bidResultImportItems)
        {
            item.IsSelected = false;
        }
    }

    /// <summary>
    /// Does nothing when no item is selected. Each item has its own try block, so one failure
    /// counts as skipped and the loop continues. A failure outside that loop, such as during the
    /// file copy, stops the import before any item is saved.
    /// </summary>
    private async Task ImportResults()
    {
        var itemsToImport = bidResultImportItems.Where(r => r.IsSelected).ToList();
        if (itemsToImport.Count == 0) return;

        isSaving = true;
        importedCount = 0;
        newContactsCreated = 0;
        skippedCount = 0;
        filesCopiedCount = 0;
        StateHasChanged();

        try
        {
            // Copy source files to Memos/Bid Results folder if requested
            if (saveFilesToMemos && selectedFiles.Count > 0)
            {
                // The count is whatever the file service reports as copied.
                filesCopiedCount = await ProjectFilesService.CopyFilesToFolderAsync(
                    ProjectId, 
                    "Memos/Bid Results", 
                    selectedFiles);
            }

            // Get default bidder type (first in list)
            var defaultBidderTypeId = bidderTypes.FirstOrDefault()?.Id;

            // defaultBidderTypeId is the first loaded type, or null when there are none; new
            // bidders get it unless the extracted type name matches.
            foreach (var item in itemsToImport)
            {
                try
                {
                    int contactId;
                    int? existingBidderId = null;

                    // Determine what to do based on selected match option
                    if (item.SelectedMatchOption == "existing-bidder" && item.MatchedBidder != null)
                    {
                        // Update existing project bidder
                        contactId = item.MatchedBidder.ContactId;
                        // Keeping the bidder id sends this item to the update branch below instead
                        // of creating a second bidder row.
                        existingBidderId = item.MatchedBidder.Id;
                    }
                    else if (item.SelectedMatchOption == "existing-contact" && item.MatchedContact != null)
                    {
                        // Use existing contact to add as new bidder
                        contactId = item.MatchedContact.ContactId;
                    }
                    else
                    {
                        // Create new contact
                        var newContact = new Contact
                        {
                            CompanyName = item.ExtractedResult.CompanyName,
                            City = item.ExtractedResult.City,
                        };

                        // Try to match state
                        if (!string.IsNullOrEmpty(item.ExtractedResult.State))
                        {
                            // States are fetched again for each new contact that has a state. A
                            // value matches either the code or the name, ignoring case, so "tx"
                            // would match the code "TX". With no match, StateId is left unset.
                            var states = await ProjectService.GetStatesAsync();
                            var matchedState = states.FirstOrDefault(s => 
                                string.Equals(s.Code, item.ExtractedResult.State, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(s.Name, item.ExtractedResult.State, StringComparison.OrdinalIgnoreCase));
                            if (matchedState != null)
                                newContact.StateId = matchedState.Id;
                        }

                        // The contact is counted here, so if creating its bidder then fails, the
                        // same item is also counted as skipped.
                        contactId = await ContactService.CreateContactAsync(newContact);
                        newContactsCreated++;
                    }

                    // Match bid package
                    int? bidPackageId = null;
                    if (!string.IsNullOrEmpty(item.ExtractedResult.BidPackageName))
                    {
                        // The first package whose label or name contains the extracted package
                        // text, ignoring case, is used; with no match the package stays unset.
                        var matchedPackage = bidPackages.FirstOrDefault(p =>
                            (p.PackageNumber + " - " + p.Name).Contains(item.ExtractedResult.BidPackageName, StringComparison.OrdinalIgnoreCase) ||
                            (p.Name?.Contains(item.ExtractedResult.BidPackageName, StringComparison.OrdinalIgnoreCase) ?? false));
                        if (matchedPackage != null)
                            bidPackageId = matchedPackage.Id;
                    }

                    // Match bidder type
                    int? bidderTypeId = defaultBidderTypeId;
                    // Type names must match exactly apart from case; otherwise the default type is
                    // kept.
                    if (!string.IsNullOrEmpty(item.ExtractedResult.BidderTypeName))
                    {
                        var matchedType = bidderTypes.FirstOrDefault(t =>
                            string.Equals(t.Name, item.ExtractedResult.BidderTypeName, StringComparison.OrdinalIgnoreCase));
                        if (matchedType != null)
                            bidderTypeId = matchedType.Id;
                    }

                    // Convert alternate bids
                    var alternates = item.ExtractedResult.AlternateBids.Select(a => new BidAlternate
                    {
                        Name = a.Name,
                        Amount = a.Amount,
                        Notes = a.Notes
                    }).ToList();

                    // The cached bidder object is changed in place, so a later item matched to the
                    // same bidder overwrites these values. Its bidder type is left alone, notes
                    // are kept when the extraction has none, and the package is only filled when
                    // it was empty.
                    if (existingBidderId.HasValue)
                    {
                        // Update existing bidder
                        var existingBidder = existingBidders.First(b => b.Id == existingBidderId.Value);
                        existingBidder.BidAmount = item.ExtractedResult.BaseBidAmount;
                        existingBidder.IsAwarded = item.ExtractedResult.IsAwarded;
                        existingBidder.IsResponsive = item.ExtractedResult.IsResponsive;
                        existingBidder.BidSubmittedDate = project?.BidDate;
                        existingBidder.BidderNote = item.ExtractedResult.Notes ?? existingBidder.BidderNote;
                        existingBidder.SetAlternateBids(alternates);
                        
                        // Update bid package if matched and not already set
                        if (bidPackageId.HasValue && existingBidder.BidPackageId == null)
                            existingBidder.BidPackageId = bidPackageId;
                        
                        await ProjectService.UpdateProjectBidderAsync(existingBidder);
                    }
                    else
                    {
                        // Create new project bidder
                        var newBidder = new ProjectBidder
                        {
                            ProjectId = ProjectId,
                            ContactId = contactId,
                            BidPackageId = bidPackageId,
                            BidderTypeId = bidderTypeId,
                            BidAmount = item.ExtractedResult.BaseBidAmount,
                            BidderNote = item.ExtractedResult.Notes,
                            IsAwarded = item.ExtractedResult.IsAwarded,
                            IsResponsive = item.ExtractedResult.IsResponsive,
                            BidSubmittedDate = project?.BidDate,
                            IsPlanHolder = false,
                            IsConfirmed = true
                        };
                        // Alternates from the extraction are stored on the new bidder the same way
                        // they replace those of a matched bidder.
                        newBidder.SetAlternateBids(alternates);

                        await ProjectService.CreateProjectBidderAsync(newBidder);
                    }

                    // Counted only after the create or update call returns without an exception.
                    importedCount++;
                }
                catch (Exception)
                {
                    // The exception is discarded; only the count shows that the item failed.
                    skippedCount++;
                }
            }

            // Only reached when the whole loop finishes; it is not reached when the copy or setup
            // fails.
            importCompleted = true;
        }
        catch (Exception ex)
        {
            extractionError = "Import failed: " + ex.Message;
        }
        finally
        {
            isSaving = false;
            StateHasChanged();
        }
    }

    private async Task ImportMore()
    {
        // The bidders are read again, so those the import just finished created or updated are
        // matched on the next run.
        existingBidders = await ProjectService.GetProjectBiddersAsync(ProjectId);
        // Packages and bidder types are not reloaded; the file list, the results and the item
        // choices are cleared for a fresh run.
        importCompleted = false;
        currentStep = 1;
        selectedFiles.Clear();
        extractionResult = null;
        bidResultImportItems.Clear();
    }

    /// <summary>
    /// Goes to the same project edit page as Cancel.
    /// </summary>
    private void GoToProject()
    {
        NavigationManager.NavigateTo($"/projects/{ProjectId}/edit");
    }
}
