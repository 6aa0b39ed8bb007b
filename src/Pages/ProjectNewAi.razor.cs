/*
 * Runs a three-step page that builds a project from documents. The user picks files, an AI service
 * pulls project data, contacts, bid packages and folder suggestions out of them, and the user
 * reviews and edits the result before saving. All state lives in private fields: the step handlers
 * change them and the hand-built render tree reads them, with currentStep choosing which step body
 * is drawn. Saving creates the project first, then uses its id to link contacts, add bid packages
 * and copy the selected files into their suggested folders, and finally opens the project's edit
 * page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using System.Globalization;
using System.Linq;

namespace DesktopPlanroom.Pages;

/// <summary>
/// Serves this component at /projects/new-ai; the render tree is built in code below rather than
/// from markup.
/// </summary>
[Route("/projects/new-ai")]
public class ProjectNewAi : ComponentBase
{
    /// <summary>
    /// Service properties are filled in by dependency injection before OnInitializedAsync runs, so
    /// the null-forgiving defaults are never read.
    /// </summary>
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private AppSettingsService AppSettingsService { get; set; } = null!;
    [Inject] private ProjectFilesService ProjectFilesService { get; set; } = null!;
    [Inject] private ContactService ContactService { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private AiService AiService { get; set; } = null!;

    // Wizard state
    private int currentStep = 1; // 1: Upload, 2: Extraction, 3: Review
    /// <summary>
    /// Full paths of the chosen documents, kept in the order they were added. AddFiles keeps them
    /// free of duplicates, and OrganizeProjectFiles later maps AI file names back to these paths.
    /// </summary>
    private List<string> selectedFiles = new();
    /// <summary>
    /// True while the AI call is running; it shows the spinner and disables both footer buttons on
    /// the extraction step.
    /// </summary>
    private bool isExtracting = false;
    /// <summary>
    /// Holds an error message from either extraction or saving. The extraction step and the review
    /// step each show it in their own alert.
    /// </summary>
    private string? extractionError = null;
    /// <summary>
    /// Latest text reported through the progress callback during extraction, shown under the
    /// spinner.
    /// </summary>
    private string progressMessage = "";

    // Extraction options
    private bool extractProject = true;
    /// <summary>
    /// These option flags are bound two-way to the checkboxes on step 1 and copied into the
    /// extraction request.
    /// </summary>
    private bool extractContacts = true;
    private bool extractBidPackages = true;
    private bool extractAddenda = true;
    private bool classifyFiles = true;

    // Extraction results
    private AiExtractionResult? extractionResult = null;
    /// <summary>
    /// True while SaveProject runs; it disables the Create Project button and adds a spinner to it.
    /// </summary>
    private bool isSaving = false;

    // Lookup context for AI extraction (optimizes response times)
    private AiLookupContext? lookupContext = null;

    /// <summary>
    /// Before anything is loaded, sends the user to the home page when the settings service reports
    /// AI as not configured.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Check if AI is configured
        if (!await AppSettingsService.IsAiConfiguredAsync())
        {
            // Redirect back if AI is not configured
            NavigationManager.NavigateTo("/", forceLoad: false);
        }

        // Load lookup data for AI context (optimizes response times by limiting options)
        await LoadLookupContext();
    }

    /// <summary>
    /// Collects the names of each lookup table so the extraction request can offer the AI only
    /// values this application knows. Each list is fetched by its own sequential await.
    /// </summary>
    private async Task LoadLookupContext()
    {
        // Contact types to exclude from extraction (automatically added to all new projects)
        var excludedContactTypes = new[] { "Plan Room", "Other" };

        // Contact types are filtered with the same two names that ProcessExtractedContacts skips,
        // so the two lists need to change together. The comparison ignores case, so "plan room" is
        // removed too.
        lookupContext = new AiLookupContext
        {
            ProjectTypes = (await ProjectService.GetProjectTypesAsync()).Select(x => x.Name).ToList(),
            StatusTypes = (await ProjectService.GetStatusTypesAsync()).Select(x => x.Name).ToList(),
            PlansStatusTypes = (await ProjectService.GetPlansStatusTypesAsync()).Select(x => x.Name).ToList(),
            PhaseTypes = (await ProjectService.GetPhaseTypesAsync()).Select(x => x.Name).ToList(),
            ContactTypes = (await ProjectService.GetProjectContactTypesAsync())
                .Where(x => !excludedContactTypes.Contains(x.Name, StringComparer.OrdinalIgnoreCase))
                .Select(x => x.Name).ToList(),
            AddendaTypes = (await ProjectService.GetAddendaTypesAsync()).Select(x => x.Name).ToList(),
            DocumentTypes = (await ProjectService.GetDocumentTypesAsync()).Select(x => x.Name).ToList()
        };
    }

    /// <summary>
    /// Opens a multi-select file dialog with a document filter, then appends each returned path
    /// that is not already listed.
    /// </summary>
    private async Task AddFiles()
    {
        // The final true argument allows several files to be chosen in one dialog.
        var files = await DialogService.ShowOpenFileDialogAsync(
            "Select Project Documents",
            "Documents|*.pdf;*.txt;*.doc;*.docx|PDF Files|*.pdf|Text Files|*.txt|All Files|*.*",
            true);

        foreach (var file in files)
        {
            // Contains compares paths as exact strings, so the same file picked twice is kept
            // once. The same path typed with different casing would count as a new entry.
            if (!selectedFiles.Contains(file))
            {
                selectedFiles.Add(file);
            }
        }
    }

    /// <summary>
    /// Removes one path from the list; the Next button turns disabled again once the list is empty.
    /// </summary>
    private void RemoveFile(string file)
    {
        selectedFiles.Remove(file);
    }

    private void ClearFiles()
    {
        selectedFiles.Clear();
    }

    /// <summary>
    /// Leaves the wizard for the project list without saving anything.
    /// </summary>
    private void Cancel()
    {
        NavigationManager.NavigateTo("/projects", forceLoad: false);
    }

    /// <summary>
    /// Moves to step 2 and runs the AI extraction over the selected files, leaving either a result
    /// or an error message for the extraction step to show.
    /// </summary>
    private async Task StartExtraction()
    {
        // The step, the busy flag and the cleared result are set and rendered before the long
        // await, so the spinner appears at once. A rerun after Back never shows the previous
        // outcome.
        currentStep = 2;
        isExtracting = true;
        extractionError = null;
        extractionResult = null;
        StateHasChanged();

        try
        {
            // The request carries the option flags and the lookup names loaded at start-up,
            // alongside the selected paths.
            var request = new AiExtractionRequest
            {
                FilePaths = selectedFiles,
                ExtractProject = extractProject,
                ExtractContacts = extractContacts,
                ExtractBidPackages = extractBidPackages,
                ExtractAddenda = extractAddenda,
                ClassifyFiles = classifyFiles,
                LookupContext = lookupContext
            };

            // Each progress report stores its message and asks for a re-render. InvokeAsync runs
            // StateHasChanged on the component's dispatcher, because the callback may not arrive
            // on it.
            var progress = new Progress<string>(msg =>
            {
                progressMessage = msg;
                InvokeAsync(StateHasChanged);
            });
            extractionResult = await AiService.ExtractFromDocumentsAsync(request, progress);
        }
        catch (Exception ex)
        {
            // Only the message is kept. The step stays at 2, where the error alert replaces the
            // spinner.
            extractionError = ex.Message;
        }
        finally
        {
            // Clearing the flag in finally re-enables Back on success and on failure. Next stays
            // disabled unless a result was stored.
            isExtracting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Returns to file selection with the files, options and last result kept; only the error is
    /// cleared.
    /// </summary>
    private void GoToStep1()
    {
        currentStep = 1;
        extractionError = null;
    }

    /// <summary>
    /// Reached only from the Next button, which is enabled once a result exists and extraction has
    /// finished.
    /// </summary>
    private void GoToStep3()
    {
        currentStep = 3;
    }

    /// <summary>
    /// Turns the reviewed extraction result into saved records. Field edits made on the review step
    /// were written straight into extractionResult, so they are what get saved. Nothing happens
    /// when no project data was extracted.
    /// </summary>
    private async Task SaveProject()
    {
        if (extractionResult?.Project == null) return;

        // The busy state is rendered before the first await so the button is disabled during the
        // save.
        isSaving = true;
        StateHasChanged();

        try
        {
            // Build the project
            var project = new Project
            {
                ProjectName = extractionResult.Project.ProjectName ?? "New Project",
                Description = extractionResult.Project.Description,
                Address = extractionResult.Project.Address,
                City = extractionResult.Project.City,
                ZipCode = extractionResult.Project.ZipCode,
                BidDate = extractionResult.Project.BidDate,
                BidTime = extractionResult.Project.BidTime,
                BidLocation = extractionResult.Project.BidLocation,
                PreBidDate = extractionResult.Project.PreBidDate,
                PreBidTime = extractionResult.Project.PreBidTime,
                PreBidLocation = extractionResult.Project.PreBidLocation,
                EstimateLow = extractionResult.Project.EstimateLow,
                EstimateHigh = extractionResult.Project.EstimateHigh
            };

            // Try to match state and county
            if (!string.IsNullOrEmpty(extractionResult.Project.State))
            {
                // The state text matches on either the full name or the code, ignoring case, so
                // "Illinois" and "il" find the same row. With no match, StateId and the county are
                // left unset.
                var states = await ProjectService.GetStatesAsync();
                var matchedState = states.FirstOrDefault(s =>
                    s.Name.Equals(extractionResult.Project.State, StringComparison.OrdinalIgnoreCase) ||
                    s.Code.Equals(extractionResult.Project.State, StringComparison.OrdinalIgnoreCase));

                if (matchedState != null)
                {
                    project.StateId = matchedState.Id;

                    // A county is looked up only inside a matched state, because counties are
                    // fetched per state id.
                    if (!string.IsNullOrEmpty(extractionResult.Project.CountyName))
                    {
                        var counties = await ProjectService.GetCountiesByStateAsync(matchedState.Id);
                        // The second test drops a " County" suffix on both sides: "Cook County"
                        // and "Cook" both become "Cook" and match. The Replace is case-sensitive,
                        // so a lowercase " county" suffix is not removed.
                        var matchedCounty = counties.FirstOrDefault(c =>
                            c.Name.Equals(extractionResult.Project.CountyName, StringComparison.OrdinalIgnoreCase) ||
                            c.Name.Replace(" County", "").Equals(extractionResult.Project.CountyName.Replace(" County", ""), StringComparison.OrdinalIgnoreCase));

                        if (matchedCounty != null)
                        {
                            project.CountyId = matchedCounty.Id;
                        }
                    }
                }
            }

            // Try to match project type
            if (!string.IsNullOrEmpty(extractionResult.Project.ProjectTypeName))
            {
                // The project type must match a known type name exactly, ignoring case; otherwise
                // ProjectTypeId keeps its default.
                var projectTypes = await ProjectService.GetProjectTypesAsync();
                var matchedType = projectTypes.FirstOrDefault(t =>
                    t.Name.Equals(extractionResult.Project.ProjectTypeName, StringComparison.OrdinalIgnoreCase));

                if (matchedType != null)
                {
                    project.ProjectTypeId = matchedType.Id;
                }
            }

            // Create the project
            var projectId = await ProjectService.CreateProjectAsync(project);

            // Process contacts - exclude certain project roles (these are added automatically)
            if (extractionResult.Contacts.Count > 0)
            {
                // Contacts, bid packages and files all need the new project's id, so they can only
                // be processed after CreateProjectAsync returns.
                await ProcessExtractedContacts(projectId, extractionResult.Contacts);
            }

            // Process bid packages
            if (extractionResult.BidPackages.Count > 0)
            {
                await ProcessExtractedBidPackages(projectId, extractionResult.BidPackages);
            }

            // Organize files into project folders
            if (extractionResult.FileClassifications.Count > 0)
            {
                // Folder organisation uses selectedFiles, so it relies on that list still holding
                // the paths that were sent for extraction.
                await OrganizeProjectFiles(projectId, extractionResult.FileClassifications);
            }

            // Navigate to the created project
            NavigationManager.NavigateTo($"/projects/{projectId}/edit", forceLoad: false);
        }
        catch (Exception ex)
        {
            // The prefixed message appears in the review step's alert; the user stays on step 3
            // and can press Create Project again.
            extractionError = $"Failed to save project: {ex.Message}";
        }
        finally
        {
            // Runs after a successful navigation as well, so the flag is always reset.
            isSaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Links each usable extracted contact to the project. It reuses an existing contact with the
    /// same company name, or creates a new contact and its people, and then adds one
    /// project-contact row per kept contact.
    /// </summary>
    private async Task ProcessExtractedContacts(int projectId, List<AiExtractedContact> extractedContacts)
    {
        // Contact types to exclude from extraction (automatically added to all new projects)
        var excludedRoles = new[] { "Plan Room", "Other" };

        // Plan room company names to exclude (AI sometimes extracts these incorrectly)
        var planroomKeywords = new[] { "plan room", "planroom", "builders exchange", "dodge", "construction news", "bidclerk", "isqft" };

        foreach (var ec in extractedContacts)
        {
            // Contacts without a company name are skipped because company name is the key used to
            // find or create the contact.
            if (string.IsNullOrWhiteSpace(ec.CompanyName)) continue;

            // Skip contacts with excluded roles (Plan Room, Other)
            if (!string.IsNullOrEmpty(ec.ProjectRole) &&
                excludedRoles.Contains(ec.ProjectRole, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Skip contacts that match plan room keywords (AI sometimes extracts these incorrectly)
            if (planroomKeywords.Any(kw => ec.CompanyName.Contains(kw, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Check if contact already exists
            var existingResult = await ContactService.SearchContactsAsync(ec.CompanyName, "CompanyName", exactMatch: true);
            // The exact-match search is checked again with a case-insensitive comparison on
            // CompanyName, and the first hit is used.
            var existing = existingResult.Contacts.FirstOrDefault(c =>
                c.CompanyName.Equals(ec.CompanyName, StringComparison.OrdinalIgnoreCase));

            int contactId;
            if (existing != null)
            {
                // An existing contact is only linked. Its stored fields and people are not updated
                // from the extracted data.
                contactId = existing.ContactId;
            }
            else
            {
                // Create new contact
                var newContact = new Contact
                {
                    CompanyName = ec.CompanyName,
                    Email = ec.Email,
                    Website = ec.Website,
                    Street = ec.Street,
                    City = ec.City,
                    ZipCode = ec.ZipCode,
                    Phone1 = ec.Phone
                };

                // Match state
                if (!string.IsNullOrEmpty(ec.State))
                {
                    // States are fetched again for each new contact that has a state. Matching
                    // works as for the project, by name or code, ignoring case.
                    var states = await ProjectService.GetStatesAsync();
                    var matchedState = states.FirstOrDefault(s =>
                        s.Name.Equals(ec.State, StringComparison.OrdinalIgnoreCase) ||
                        s.Code.Equals(ec.State, StringComparison.OrdinalIgnoreCase));
                    if (matchedState != null)
                        newContact.StateId = matchedState.Id;
                }

                // The new contact id is needed before any people can be attached to it.
                contactId = await ContactService.CreateContactAsync(newContact);

                // Add people to contact
                foreach (var person in ec.People)
                {
                    // Each extracted person becomes a ContactPerson under the new contact, keeping
                    // the extracted primary flag.
                    var contactPerson = new ContactPerson
                    {
                        ContactId = contactId,
                        FirstName = person.FirstName,
                        LastName = person.LastName,
                        Email = person.Email,
                        Phone = person.Phone,
                        Position = person.Position,
                        IsPrimary = person.IsPrimary
                    };
                    await ContactService.AddContactPersonAsync(contactPerson);
                }
            }

            // Link contact to project
            var projectContact = new ProjectContact
            {
                ProjectId = projectId,
                ContactId = contactId,
                IsPlansFrom = ec.IsPlansFrom,
                IsPlanIssuer = ec.IsPlanIssuer,
                Notes = ec.Notes
            };

            // Match project role
            if (!string.IsNullOrEmpty(ec.ProjectRole))
            {
                // An unmatched or empty role leaves ProjectContactTypeId at its default, and the
                // contact is still linked.
                var projectContactTypes = await ProjectService.GetProjectContactTypesAsync();
                var matchedType = projectContactTypes.FirstOrDefault(t =>
                    t.Name.Equals(ec.ProjectRole, StringComparison.OrdinalIgnoreCase));
                if (matchedType != null)
                    projectContact.ProjectContactTypeId = matchedType.Id;
            }

            await ProjectService.CreateProjectContactAsync(projectContact);
        }
    }

    /// <summary>
    /// Creates one bid package per extracted entry, in list order, with no filtering or duplicate
    /// check.
    /// </summary>
    private async Task ProcessExtractedBidPackages(int projectId, List<AiExtractedBidPackage> extractedPackages)
    {
        foreach (var ep in extractedPackages)
        {
            var bidPackage = new ProjectBidPackage
            {
                ProjectId = projectId,
                PackageNumber = ep.PackageNumber,
                Name = ep.Name,
                Description = ep.Description,
                EstimatedValue = ep.EstimatedValue
            };

            await ProjectService.CreateProjectBidPackageAsync(bidPackage);
        }
    }

    /// <summary>
    /// Copies the selected files into the folders the AI suggested, with one copy call per folder
    /// that has at least one resolvable file.
    /// </summary>
    private async Task OrganizeProjectFiles(int projectId, List<AiFileClassification> fileClassifications)
    {
        // Group files by suggested folder
        var filesByFolder = fileClassifications
            .GroupBy(fc => fc.SuggestedFolder ?? "")
            .ToList();

        foreach (var folderGroup in filesByFolder)
        {
            var folderPath = folderGroup.Key;

            // Find the original file paths for classified files
            var filePaths = new List<string>();
            foreach (var classification in folderGroup)
            {
                // Matching is by file name only, ignoring case. If two selected paths share a
                // name, the first one wins, and a classified name matching no selected path is
                // skipped. For example, "specs.pdf" resolves to a selected path ending in
                // "Specs.pdf".
                var originalPath = selectedFiles.FirstOrDefault(f =>
                    Path.GetFileName(f).Equals(classification.FileName, StringComparison.OrdinalIgnoreCase));
                if (originalPath != null)
                    filePaths.Add(originalPath);
            }

            // Groups whose names all failed to resolve make no copy call.
            if (filePaths.Count > 0)
            {
                // Copy files to the appropriate folder
                await ProjectFilesService.CopyFilesToFolderAsync(projectId, folderPath, filePaths);
            }
        }
    }

    /// <summary>
    /// Draws the title, the step indicator and the body of whichever step currentStep names. Only
    /// one of the three step branches renders at a time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1><span class=\"oi oi-bolt\"></span> New Project (AI-Assisted)</h1>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "ai-wizard");

        // Step indicator
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "wizard-steps");
        // Steps and connectors alternate, and each gets its own outer sequence number so its
        // region can reuse inner numbers from 0.
        RenderStep(builder, 5, 1, "Select Files");
        RenderStepConnector(builder, 6, 1);
        RenderStep(builder, 7, 2, "AI Extraction");
        RenderStepConnector(builder, 8, 2);
        RenderStep(builder, 9, 3, "Review & Save");
        builder.CloseElement();

        if (currentStep == 1)
            RenderFileSelectionStep(builder, 10);

        if (currentStep == 2)
            RenderExtractionStep(builder, 11);

        if (currentStep == 3)
            RenderReviewStep(builder, 12);

        builder.CloseElement();
    }

    /// <summary>
    /// Marks a step "active" once it is reached and "completed" once it is passed. With currentStep
    /// 2, step 1 gets both classes, step 2 only active and step 3 neither.
    /// </summary>
    private void RenderStep(RenderTreeBuilder builder, int sequence, int step, string label)
    {
        // The region scopes sequence numbers, so the fixed numbers inside stay valid whichever
        // step calls this.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "step " + (currentStep >= step ? "active" : "") + " " + (currentStep > step ? "completed" : ""));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "step-number");
        builder.AddContent(4, step);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "step-label");
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A connector after step N is marked completed once currentStep passes N; with currentStep 3
    /// both connectors are completed.
    /// </summary>
    private void RenderStepConnector(RenderTreeBuilder builder, int sequence, int step)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "step-connector " + (currentStep > step ? "completed" : ""));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the file list, the add and clear buttons, the extraction option checkboxes and the
    /// footer for step 1.
    /// </summary>
    private void RenderFileSelectionStep(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wizard-content");
        builder.AddMarkupContent(2, "<div class=\"step-header\"><h2>Select Document Files</h2><p>Choose PDF or text files containing project information (bid documents, specifications, etc.)</p></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "file-selection");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "selected-files-list");
        // An empty list shows a placeholder instead of items, and the Clear All and Next buttons
        // react to the same count.
        if (selectedFiles.Count == 0)
        {
            builder.AddMarkupContent(7, "<div class=\"no-files\"><span class=\"oi oi-document\"></span><p>No files selected. Click \"Add Files\" to begin.</p></div>");
        }
        else
        {
            // Each item reuses sequence numbers 8 to 18 per iteration, which the diff accepts
            // inside a loop.
            foreach (var file in selectedFiles)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "file-item");
                builder.AddMarkupContent(10, "<span class=\"oi oi-file\"></span>");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "file-name");
                builder.AddAttribute(13, "title", file);
                // The item shows only the file name, and its title attribute shows the full path
                // on hover.
                builder.AddContent(14, Path.GetFileName(file));
                builder.CloseElement();
                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "btn btn-sm btn-outline-danger");
                // The lambda captures this iteration's file, so each remove button removes its own
                // path.
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(file)));
                builder.AddMarkupContent(18, "<span class=\"oi oi-x\"></span>");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "file-actions");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn btn-primary");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFiles));
        builder.AddMarkupContent(24, "<span class=\"oi oi-plus\"></span> Add Files");
        builder.CloseElement();
        if (selectedFiles.Count > 0)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn btn-outline-secondary");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFiles));
            builder.AddMarkupContent(28, "<span class=\"oi oi-trash\"></span> Clear All");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "extraction-options");
        builder.AddMarkupContent(31, "<h3>Extraction Options</h3>");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "options-grid");
        // Each option passes its current value and a setter lambda that writes back into the
        // matching field.
        RenderOption(builder, 34, "Extract Project Information", extractProject, value => extractProject = value);
        RenderOption(builder, 35, "Extract Contacts (Owner, Architect, etc.)", extractContacts, value => extractContacts = value);
        RenderOption(builder, 36, "Extract Bid Packages", extractBidPackages, value => extractBidPackages = value);
        RenderOption(builder, 37, "Extract Addenda", extractAddenda, value => extractAddenda = value);
        RenderOption(builder, 38, "Classify Files for Organization", classifyFiles, value => classifyFiles = value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "wizard-footer");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "btn btn-secondary");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(44, "Cancel");
        builder.CloseElement();
        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn btn-primary");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartExtraction));
        // Extraction cannot start until at least one file is selected.
        builder.AddAttribute(48, "disabled", selectedFiles.Count == 0);
        builder.AddMarkupContent(49, "Next: Extract Data <span class=\"oi oi-arrow-right\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Draws a checkbox bound two-way to a bool through the setter.
    /// </summary>
    private void RenderOption(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "form-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "class", "form-check-input");
        // FormatValue turns the bool into the value Blazor writes as the checked attribute.
        builder.AddAttribute(5, "checked", BindConverter.FormatValue(value));
        // CreateBinder parses the checkbox change event back to a bool and passes it to the
        // setter.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        // Tells the renderer that onchange updates the checked attribute, so the diff keeps the
        // browser's checkbox in step with the field.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "form-check-label");
        builder.AddContent(9, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the spinner while running, otherwise the error, otherwise the success summary. Error
    /// wins over a result because StartExtraction clears the result before each run.
    /// </summary>
    private void RenderExtractionStep(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wizard-content");
        builder.AddMarkupContent(2, "<div class=\"step-header\"><h2>AI Extraction in Progress</h2><p>Analyzing documents and extracting project information...</p></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "extraction-progress");
        if (isExtracting)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "progress-indicator");
            builder.AddMarkupContent(7, "<div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>");
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "progress-message");
            // progressMessage keeps its last value, so a rerun shows the previous run's final
            // message until a new report arrives.
            builder.AddContent(10, progressMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(extractionError))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-danger");
            builder.AddMarkupContent(13, "<span class=\"oi oi-warning me-2\"></span><strong>Extraction Failed:</strong> ");
            builder.AddContent(14, extractionError);
            builder.CloseElement();
        }
        else if (extractionResult != null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "alert alert-success");
            builder.AddMarkupContent(17, "<span class=\"oi oi-check me-2\"></span><strong>Extraction Complete!</strong>");
            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "mb-0 mt-2");
            // Confidence is scaled to percent with no decimals; 0.873 becomes 87.3 and displays as
            // "Confidence: 87%".
            builder.AddContent(20, $"Confidence: {(extractionResult.OverallConfidence * 100d).ToString("F0")}%");
            if (!string.IsNullOrEmpty(extractionResult.ExtractionNotes))
            {
                builder.AddMarkupContent(21, "<br>");
                builder.OpenElement(22, "small");
                builder.AddContent(23, extractionResult.ExtractionNotes);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "wizard-footer");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "btn btn-secondary");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToStep1));
        // Back is blocked while the AI call is running, so the step cannot change under an active
        // extraction.
        builder.AddAttribute(29, "disabled", isExtracting);
        builder.AddMarkupContent(30, "<span class=\"oi oi-arrow-left\"></span> Back");
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "btn btn-primary");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToStep3));
        // Next needs both a finished extraction and a stored result, so a failed run can only go
        // Back.
        builder.AddAttribute(34, "disabled", isExtracting || extractionResult == null);
        builder.AddMarkupContent(35, "Next: Review Results <span class=\"oi oi-arrow-right\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the editable review sections for whatever parts the result holds, and a footer to
    /// start over or save.
    /// </summary>
    private void RenderReviewStep(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "wizard-content review-step");
        builder.AddMarkupContent(2, "<div class=\"step-header\"><h2>Review Extracted Data</h2><p>Review and edit the extracted information before saving.</p></div>");

        // A failed save leaves its message here, where Create Project was pressed.
        if (!string.IsNullOrEmpty(extractionError))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "alert alert-danger");
            builder.AddContent(21, extractionError);
            builder.CloseElement();
        }

        if (extractionResult != null)
        {
            // Each section renders only when its part of the result has data, so an empty contact
            // list shows no contacts section.
            if (extractionResult.Project != null)
                RenderProjectReview(builder, 3);

            if (extractionResult.Contacts.Count > 0)
                RenderContactsReview(builder, 4, extractionResult.Contacts);

            if (extractionResult.BidPackages.Count > 0)
                RenderBidPackagesReview(builder, 5, extractionResult.BidPackages);

            if (extractionResult.FileClassifications.Count > 0)
                RenderFileClassificationsReview(builder, 6, extractionResult.FileClassifications);
        }

        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "wizard-footer");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-secondary");
        // Start Over uses the same handler as Back on step 2, keeping the selected files and
        // options.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToStep1));
        builder.AddMarkupContent(12, "<span class=\"oi oi-arrow-left\"></span> Start Over");
        builder.CloseElement();
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn btn-success");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProject));
        // Pressing Create Project while a save is running does nothing because the button is
        // disabled until SaveProject's finally block.
        builder.AddAttribute(16, "disabled", isSaving);
        if (isSaving)
        {
            builder.AddMarkupContent(17, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        }
        builder.AddMarkupContent(18, "<span class=\"oi oi-check\"></span> Create Project");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the extracted project fields as inputs whose setters write straight into
    /// extractionResult.Project. SaveProject therefore saves the edited text, including the state
    /// and county names it later matches.
    /// </summary>
    private void RenderProjectReview(RenderTreeBuilder builder, int sequence)
    {
        // Only called when Project is not null, which makes the null-forgiving operators hold.
        var project = extractionResult!.Project!;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review-section");
        builder.AddMarkupContent(2, "<h3><span class=\"oi oi-folder\"></span> Project Information</h3>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "review-card");

        RenderTextField(builder, 5, "Project Name:", "text", project.ProjectName, value => project.ProjectName = value);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "review-row");
        builder.AddMarkupContent(8, "<label>Description:</label>");
        builder.OpenElement(9, "textarea");
        builder.AddAttribute(10, "class", "form-control");
        builder.AddAttribute(11, "rows", "2");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(project.Description));
        // The textarea is bound like RenderTextField's inputs, committing edits when the change
        // event fires.
        builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => project.Description = value, project.Description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "review-grid");
        RenderTextField(builder, 16, "Address:", "text", project.Address, value => project.Address = value);
        RenderTextField(builder, 17, "City:", "text", project.City, value => project.City = value);
        RenderTextField(builder, 18, "State:", "text", project.State, value => project.State = value);
        RenderTextField(builder, 19, "ZIP:", "text", project.ZipCode, value => project.ZipCode = value);
        RenderTextField(builder, 20, "County:", "text", project.CountyName, value => project.CountyName = value);
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "review-grid");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "review-row");
        builder.AddMarkupContent(25, "<label>Bid Date:</label>");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "date");
        builder.AddAttribute(28, "class", "form-control");
        // An HTML date input exchanges values as yyyy-MM-dd. Formatting and parsing with the
        // invariant culture keeps a date such as 2024-03-05 from being read by the current
        // culture's pattern.
        builder.AddAttribute(29, "value", BindConverter.FormatValue(project.BidDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => project.BidDate = value, project.BidDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        RenderTextField(builder, 31, "Bid Time:", "text", project.BidTime, value => project.BidTime = value);
        RenderTextField(builder, 32, "Bid Location:", "text", project.BidLocation, value => project.BidLocation = value);
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "confidence-badge");
        builder.AddContent(35, $"Confidence: {(project.Confidence * 100d).ToString("F0")}%");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists each extracted contact with role and plan flags as badges, editable company, email and
    /// phone fields, people, and confidence. The heading shows the count, as in "Contacts (3)".
    /// </summary>
    private void RenderContactsReview(RenderTreeBuilder builder, int sequence, List<AiExtractedContact> contacts)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review-section");
        builder.OpenElement(2, "h3");
        builder.AddMarkupContent(3, "<span class=\"oi oi-people\"></span> Contacts (");
        builder.AddContent(4, contacts.Count);
        builder.AddContent(5, ")");
        builder.CloseElement();

        foreach (var contact in contacts)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "review-card contact-card");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "contact-header");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "role-badge");
            // A contact without a role shows the generic label "Contact".
            builder.AddContent(12, contact.ProjectRole ?? "Contact");
            builder.CloseElement();
            if (contact.IsPlansFrom)
            {
                builder.AddMarkupContent(13, "<span class=\"badge bg-info\">Plans Source</span>");
            }
            if (contact.IsPlanIssuer)
            {
                builder.AddMarkupContent(14, "<span class=\"badge bg-primary\">Plan Issuer</span>");
            }
            builder.CloseElement();

            // Editing the company name here changes the key that ProcessExtractedContacts searches
            // by and the keyword filter it applies.
            RenderTextField(builder, 15, "Company:", "text", contact.CompanyName, value => contact.CompanyName = value);

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "review-grid");
            RenderTextField(builder, 18, "Email:", "email", contact.Email, value => contact.Email = value);
            RenderTextField(builder, 19, "Phone:", "text", contact.Phone, value => contact.Phone = value);
            builder.CloseElement();

            if (contact.People.Count > 0)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "contact-people");
                builder.AddMarkupContent(22, "<small class=\"text-muted\">Contact People:</small>");
                foreach (var person in contact.People)
                {
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", "person-badge");
                    // Each person appears as first and last name, with the position in parentheses
                    // only when one is present.
                    builder.AddContent(25, $"{person.FirstName} {person.LastName} {(!string.IsNullOrEmpty(person.Position) ? "(" + person.Position + ")" : "")}");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "confidence-badge");
            builder.AddContent(28, $"Confidence: {(contact.Confidence * 100d).ToString("F0")}%");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists extracted bid packages as read-only cards, so they are saved exactly as extracted.
    /// </summary>
    private void RenderBidPackagesReview(RenderTreeBuilder builder, int sequence, List<AiExtractedBidPackage> bidPackages)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review-section");
        builder.OpenElement(2, "h3");
        builder.AddMarkupContent(3, "<span class=\"oi oi-list\"></span> Bid Packages (");
        builder.AddContent(4, bidPackages.Count);
        builder.AddContent(5, ")");
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "bid-packages-list");
        foreach (var package in bidPackages)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "review-card bid-package-card");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "review-row");
            builder.AddMarkupContent(12, "<label>Package:</label>");
            builder.OpenElement(13, "span");
            // A missing package number shows as a dash, so a package named Electrical with no
            // number reads "- - Electrical".
            builder.AddContent(14, $"{package.PackageNumber ?? "-"} - {package.Name}");
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(package.Description))
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "review-row");
                builder.OpenElement(17, "small");
                builder.AddAttribute(18, "class", "text-muted");
                builder.AddContent(19, package.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows each classified file name with an arrow to its suggested folder, read-only. A null
    /// folder shows as empty text, and such files are copied using the empty folder path.
    /// </summary>
    private void RenderFileClassificationsReview(RenderTreeBuilder builder, int sequence, List<AiFileClassification> fileClassifications)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review-section");
        builder.AddMarkupContent(2, "<h3><span class=\"oi oi-folder\"></span> File Organization</h3>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "file-classifications");
        foreach (var classification in fileClassifications)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "file-classification");
            builder.AddMarkupContent(7, "<span class=\"oi oi-file\"></span>");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "file-name");
            builder.AddContent(10, classification.FileName);
            builder.CloseElement();
            builder.AddMarkupContent(11, "<span class=\"oi oi-arrow-right\"></span>");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "suggested-folder");
            builder.AddContent(14, classification.SuggestedFolder);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws a labelled input bound two-way to a nullable string through the setter. The browser's
    /// change event fires when the field loses focus, so edits are committed then rather than on
    /// each keystroke.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string label, string inputType, string? value, Action<string?> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review-row");
        builder.OpenElement(2, "label");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", inputType);
        builder.AddAttribute(6, "class", "form-control");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        // Tells the renderer that onchange updates the value attribute, so re-renders do not
        // overwrite what the user has typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
