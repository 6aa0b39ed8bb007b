/*
 * Runs a three-step wizard that imports a .dpr package file. The user picks a file, the package is
 * validated and its contents and contact matches are shown for review, then the import runs with
 * live progress and ends on a success or failure panel. The integer currentStep chooses which step
 * body BuildRenderTree draws, and the step indicator takes its classes from the same value.
 * ValidatePackage fills manifest, validationResult and a default contactDecisions map, the review
 * radio buttons edit that map through SetContactDecision, and StartImport passes it to the import
 * service. The render tree is built by hand with fixed sequence numbers, so each call site keeps
 * the same number on every render.
 */
using DesktopPlanroom.Services;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Pages
{
    /// <summary>
    /// Project import page component, handling multi-step wizard for importing .dpr packages.
    /// </summary>
    [Route("/projects/import")]
    public class ProjectImport : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to every element opened in code, so those elements carry
        /// the same marker that the literal markup strings in this class write inline.
        /// </summary>
        private const string ScopeId = "b-kpil2tnp4r";
        /// <summary>
        /// Filter string for the open-file dialog, written as label|pattern pairs: the first pair
        /// limits the list to .dpr files and the second lets the user list every file.
        /// </summary>
        private const string PackageFileFilter = "Desktop Planroom Package (*.dpr)|*.dpr|All Files (*.*)|*.*";

        /// <summary>
        /// Wizard position, from 1 to 3. BuildRenderTree draws only the body whose number matches,
        /// and RenderStepIndicator compares against it to mark steps active or completed. It moves
        /// to 2 only after validation succeeds and to 3 when the import starts, and GoToStep1 moves
        /// it back to 1.
        /// </summary>
        private int currentStep = 1;
        /// <summary>
        /// Full path of the chosen package. An empty value means no file is chosen, which shows the
        /// browse prompt and disables the Next button. GoToStep1 keeps this value, so going back
        /// keeps the file, while ImportAnother clears it.
        /// </summary>
        private string selectedPackagePath = "";
        /// <summary>
        /// True while ValidatePackage awaits the service. It replaces the Next button label with a
        /// spinner and disables the button, so that button cannot start a second validation.
        /// </summary>
        private bool isValidating = false;
        /// <summary>
        /// True from the start of StartImport until its finally block. While it is set, the import
        /// step shows the progress panel instead of the result.
        /// </summary>
        private bool isImporting = false;
        /// <summary>
        /// Manifest read from the package by ValidatePackage. The review step is drawn only when
        /// this is non-null, even if currentStep is 2.
        /// </summary>
        private ProjectExportManifest? manifest = null;
        /// <summary>
        /// Validation outcome. Its ContactMatches list drives the contact matching section of the
        /// review step.
        /// </summary>
        private ImportResult? validationResult = null;
        /// <summary>
        /// Outcome of the last import, either returned by the service or built from a caught
        /// exception. While it is null and no import is running, step 3 shows an empty content
        /// area.
        /// </summary>
        private ImportResult? importResult = null;
        /// <summary>
        /// Keyed by the imported contact's OriginalId, so it holds at most one decision per contact
        /// and a later choice for the same contact replaces the earlier one. ValidatePackage fills
        /// it with defaults, the radio buttons edit it, and it is handed to the import service as
        /// the user's decisions.
        /// </summary>
        private Dictionary<int, ContactMatchDecision> contactDecisions = new();
        /// <summary>
        /// Text reported by the import's progress callback. It is shown above the bar while
        /// isImporting is set.
        /// </summary>
        private string progressMessage = "";
        /// <summary>
        /// Percentage from the same progress callback. It sets both the bar width and its label.
        /// </summary>
        private int progressPercent = 0;

        /// <summary>
        /// Provides the file picker used by SelectPackageFile and the error box shown when
        /// validation throws.
        /// </summary>
        [Inject]
        private DialogService DialogService { get; set; } = default!;
        
        /// <summary>
        /// Used to leave the page, either for the project list or for the imported project's edit
        /// page.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;
        
        [Inject]
        private ProjectService ProjectService { get; set; } = default!;
        
        /// <summary>
        /// Validates packages and runs the import. Both calls are awaited from the UI handlers
        /// below.
        /// </summary>
        [Inject]
        private IProjectExportImportService ExportImportService { get; set; } = default!;

        /// <summary>
        /// Draws the page heading, then the step indicator and exactly one step body inside the
        /// wizard container. The three step checks are separate ifs, but currentStep holds a single
        /// value, so only one can pass. With currentStep at 2 and no manifest, nothing is drawn
        /// below the indicator.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h1 b-kpil2tnp4r><span class=\"oi oi-data-transfer-upload\" b-kpil2tnp4r></span> Import Project</h1>\r\n\r\n");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "import-wizard");
            builder.AddAttribute(3, ScopeId);

            // The indicator is drawn on every render and before the step body, so its sequence
            // numbers 4 to 31 always come first inside the container.
            RenderStepIndicator(builder);

            if (currentStep == 1)
            {
                RenderSelectPackageStep(builder);
            }

            if (currentStep == 2 && manifest != null)
            {
                RenderReviewStep(builder, manifest);
            }

            if (currentStep == 3)
            {
                RenderImportStep(builder);
            }

            // Closes the wizard container opened above. Each helper pairs every OpenElement with
            // its own CloseElement, so the tree stays balanced whichever step was drawn.
            builder.CloseElement();
        }

        /// <summary>
        /// Draws three step markers joined by two connectors. A marker is active once currentStep
        /// has reached it and completed once currentStep has passed it. A connector is completed
        /// once the step before it is passed. With currentStep at 2, marker 1 is active and
        /// completed, connector 1 is completed, marker 2 is only active, and connector 2 and marker
        /// 3 are neither.
        /// </summary>
        private void RenderStepIndicator(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "wizard-steps");
            builder.AddAttribute(6, ScopeId);

            builder.OpenElement(7, "div");
            // The interpolation can leave an empty slot in the class value, such as "step active "
            // for step 1 while currentStep is 1. Browsers ignore the extra spaces.
            builder.AddAttribute(8, "class", $"step {(currentStep >= 1 ? "active" : "")} {(currentStep > 1 ? "completed" : "")}");
            builder.AddAttribute(9, ScopeId);
            builder.AddMarkupContent(10, "<span class=\"step-number\" b-kpil2tnp4r>1</span>\r\n            ");
            builder.AddMarkupContent(11, "<span class=\"step-label\" b-kpil2tnp4r>Select Package</span>");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n        ");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", $"step-connector {(currentStep > 1 ? "completed" : "")}");
            builder.AddAttribute(15, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n        ");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", $"step {(currentStep >= 2 ? "active" : "")} {(currentStep > 2 ? "completed" : "")}");
            builder.AddAttribute(19, ScopeId);
            builder.AddMarkupContent(20, "<span class=\"step-number\" b-kpil2tnp4r>2</span>\r\n            ");
            builder.AddMarkupContent(21, "<span class=\"step-label\" b-kpil2tnp4r>Review & Match</span>");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n        ");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", $"step-connector {(currentStep > 2 ? "completed" : "")}");
            builder.AddAttribute(25, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n        ");

            builder.OpenElement(27, "div");
            // The last marker has no completed state because no step follows it.
            builder.AddAttribute(28, "class", $"step {(currentStep >= 3 ? "active" : "")}");
            builder.AddAttribute(29, ScopeId);
            builder.AddMarkupContent(30, "<span class=\"step-number\" b-kpil2tnp4r>3</span>\r\n            ");
            builder.AddMarkupContent(31, "<span class=\"step-label\" b-kpil2tnp4r>Import</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Draws step 1. With no file chosen it shows a prompt with a Browse button; otherwise it
        /// shows the chosen file's name and full path with a button to pick again. Both buttons
        /// call SelectPackageFile. The footer holds Cancel, which goes to the project list, and
        /// Next, which runs ValidatePackage.
        /// </summary>
        private void RenderSelectPackageStep(RenderTreeBuilder builder)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "wizard-content");
            builder.AddAttribute(34, ScopeId);
            builder.AddMarkupContent(35, "<div class=\"step-header\" b-kpil2tnp4r><h2 b-kpil2tnp4r>Select Package File</h2>\r\n                <p b-kpil2tnp4r>Choose a Desktop Planroom package (.dpr) file to import.</p></div>\r\n\r\n            ");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "file-selection");
            builder.AddAttribute(38, ScopeId);
            // Only the emptiness of selectedPackagePath decides which block appears; the file
            // itself is not checked until validation.
            if (string.IsNullOrEmpty(selectedPackagePath))
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "no-file-selected");
                builder.AddAttribute(41, ScopeId);
                builder.AddMarkupContent(42, "<span class=\"oi oi-box\" b-kpil2tnp4r></span>\r\n                        ");
                builder.AddMarkupContent(43, "<p b-kpil2tnp4r>No package selected</p>\r\n                        ");
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn btn-primary btn-lg");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectPackageFile));
                builder.AddAttribute(47, ScopeId);
                builder.AddMarkupContent(48, "<span class=\"oi oi-folder me-1\" b-kpil2tnp4r></span>Browse for Package\r\n                        ");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "selected-file");
                builder.AddAttribute(51, ScopeId);
                builder.AddMarkupContent(52, "<span class=\"oi oi-box file-icon\" b-kpil2tnp4r></span>\r\n                        ");
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "file-details");
                builder.AddAttribute(55, ScopeId);
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "file-name");
                builder.AddAttribute(58, ScopeId);
                // Path.GetFileName strips the folders, so a path ending in \tower.dpr shows as
                // tower.dpr, with the full path on the line below.
                builder.AddContent(59, Path.GetFileName(selectedPackagePath));
                builder.CloseElement();
                builder.AddMarkupContent(60, "\r\n                            ");
                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "file-path text-muted");
                builder.AddAttribute(63, ScopeId);
                builder.AddContent(64, selectedPackagePath);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(65, "\r\n                        ");
                builder.OpenElement(66, "button");
                builder.AddAttribute(67, "class", "btn btn-outline-secondary");
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectPackageFile));
                builder.AddAttribute(69, "title", "Change file");
                builder.AddAttribute(70, ScopeId);
                builder.AddMarkupContent(71, "<span class=\"oi oi-loop-circular\" b-kpil2tnp4r></span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "wizard-footer");
            builder.AddAttribute(74, ScopeId);
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "class", "btn btn-secondary");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(78, ScopeId);
            builder.AddContent(79, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n            ");
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "class", "btn btn-primary");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ValidatePackage));
            // Disabled while no file is chosen or a validation is running. Blazor leaves the
            // disabled attribute out when the bound value is false.
            builder.AddAttribute(84, "disabled", string.IsNullOrEmpty(selectedPackagePath) || isValidating);
            builder.AddAttribute(85, ScopeId);
            // The button body depends on isValidating, which ValidatePackage raises with a render
            // before its await, so the spinner shows while the package is read.
            if (isValidating)
            {
                builder.AddMarkupContent(86, "<span class=\"spinner-border spinner-border-sm me-1\" b-kpil2tnp4r></span>");
                builder.AddContent(87, "Validating...");
            }
            else
            {
                builder.AddMarkupContent(88, "Next: Review Package <span class=\"oi oi-arrow-right\" b-kpil2tnp4r></span>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws step 2 from the manifest passed in. It shows a project information card, a
        /// contents card with entity counts, then either the contact matching list or a note about
        /// contacts to be created, and a footer with Back and Import buttons. Back calls GoToStep1,
        /// which drops the validation data but keeps the chosen file.
        /// </summary>
        private void RenderReviewStep(RenderTreeBuilder builder, ProjectExportManifest packageManifest)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "wizard-content");
            builder.AddAttribute(91, ScopeId);
            builder.AddMarkupContent(92, "<div class=\"step-header\" b-kpil2tnp4r><h2 b-kpil2tnp4r>Review Package Contents</h2>\r\n                <p b-kpil2tnp4r>Review the package and resolve any contact matches.</p></div>\r\n\r\n            ");

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "package-summary");
            builder.AddAttribute(95, ScopeId);

            // Project information card
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "summary-card");
            builder.AddAttribute(98, ScopeId);
            builder.AddMarkupContent(99, "<div class=\"summary-header\" b-kpil2tnp4r><span class=\"oi oi-folder me-2\" b-kpil2tnp4r></span>Project Information\r\n                    </div>\r\n                    ");
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "summary-body");
            builder.AddAttribute(102, ScopeId);

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "summary-row");
            builder.AddAttribute(105, ScopeId);
            builder.AddMarkupContent(106, "<span class=\"label\" b-kpil2tnp4r>Project Name:</span>\r\n                            ");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "value fw-bold");
            builder.AddAttribute(109, ScopeId);
            builder.AddContent(110, packageManifest.ProjectName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                        ");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "summary-row");
            builder.AddAttribute(114, ScopeId);
            builder.AddMarkupContent(115, "<span class=\"label\" b-kpil2tnp4r>Project Number:</span>\r\n                            ");
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "value");
            builder.AddAttribute(118, ScopeId);
            builder.AddContent(119, packageManifest.ProjectNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(120, "\r\n                        ");

            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "summary-row");
            builder.AddAttribute(123, ScopeId);
            builder.AddMarkupContent(124, "<span class=\"label\" b-kpil2tnp4r>Export Date:</span>\r\n                            ");
            builder.OpenElement(125, "span");
            builder.AddAttribute(126, "class", "value");
            builder.AddAttribute(127, ScopeId);
            // ExportDate is converted to local time and formatted with the current culture's
            // general short pattern "g", which gives date and time without seconds.
            builder.AddContent(128, packageManifest.ExportDate.ToLocalTime().ToString("g"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n                        ");

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "summary-row");
            builder.AddAttribute(132, ScopeId);
            builder.AddMarkupContent(133, "<span class=\"label\" b-kpil2tnp4r>Package Type:</span>\r\n                            ");
            builder.OpenElement(134, "span");
            builder.AddAttribute(135, "class", "value");
            builder.AddAttribute(136, ScopeId);
            // IsMetadataOnly chooses this badge, and the same flag decides below whether the Files
            // count is shown.
            if (packageManifest.IsMetadataOnly)
            {
                builder.AddMarkupContent(137, "<span class=\"badge bg-info\" b-kpil2tnp4r>Metadata Only</span>");
            }
            else
            {
                builder.AddMarkupContent(138, "<span class=\"badge bg-success\" b-kpil2tnp4r>Full Package</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(139, "\r\n\r\n                ");

            // Package contents card
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "summary-card");
            builder.AddAttribute(142, ScopeId);
            builder.AddMarkupContent(143, "<div class=\"summary-header\" b-kpil2tnp4r><span class=\"oi oi-list me-2\" b-kpil2tnp4r></span>Package Contents\r\n                    </div>\r\n                    ");
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "summary-body");
            builder.AddAttribute(146, ScopeId);
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "content-stats");
            builder.AddAttribute(149, ScopeId);

            // Each RenderStatItem call uses nine sequence numbers, starting at the one given. The
            // calls therefore start ten apart, leaving the number between them for the whitespace
            // markup: 150 to 158 for Addenda, 159 for the whitespace, 160 for Bid Packages, and so
            // on up to 198 for Notes.
            RenderStatItem(builder, 150, packageManifest.EntityCounts.Addenda, "<span class=\"stat-label\" b-kpil2tnp4r>Addenda</span>");
            builder.AddMarkupContent(159, "\r\n                            ");
            RenderStatItem(builder, 160, packageManifest.EntityCounts.BidPackages, "<span class=\"stat-label\" b-kpil2tnp4r>Bid Packages</span>");
            builder.AddMarkupContent(169, "\r\n                            ");
            RenderStatItem(builder, 170, packageManifest.EntityCounts.Bidders, "<span class=\"stat-label\" b-kpil2tnp4r>Bidders</span>");
            builder.AddMarkupContent(179, "\r\n                            ");
            RenderStatItem(builder, 180, packageManifest.EntityCounts.ProjectContacts, "<span class=\"stat-label\" b-kpil2tnp4r>Contacts</span>");
            builder.AddMarkupContent(189, "\r\n                            ");
            RenderStatItem(builder, 190, packageManifest.EntityCounts.Notes, "<span class=\"stat-label\" b-kpil2tnp4r>Notes</span>");

            // The Files count appears only for full packages; metadata-only packages show just the
            // five entity counts. This tile is written inline with its own numbers, 199 to 207,
            // rather than through RenderStatItem.
            if (!packageManifest.IsMetadataOnly)
            {
                builder.OpenElement(199, "div");
                builder.AddAttribute(200, "class", "stat-item");
                builder.AddAttribute(201, ScopeId);
                builder.OpenElement(202, "span");
                builder.AddAttribute(203, "class", "stat-value");
                builder.AddAttribute(204, ScopeId);
                builder.AddContent(205, packageManifest.FileCount);
                builder.CloseElement();
                builder.AddMarkupContent(206, "\r\n                                    ");
                builder.AddMarkupContent(207, "<span class=\"stat-label\" b-kpil2tnp4r>Files</span>");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // When validationResult is null, the null-conditional makes this comparison false and
            // the else branch runs. Matches take priority: the info alert about new contacts
            // appears only when there are no matches to resolve and the manifest still lists
            // referenced contacts.
            if (validationResult?.ContactMatches.Count > 0)
            {
                builder.OpenElement(208, "div");
                builder.AddAttribute(209, "class", "contact-matching mt-4");
                builder.AddAttribute(210, ScopeId);
                builder.AddMarkupContent(211, "<h3 b-kpil2tnp4r><span class=\"oi oi-people me-2\" b-kpil2tnp4r></span>Contact Matching</h3>\r\n                    ");
                builder.AddMarkupContent(212, "<p class=\"text-muted\" b-kpil2tnp4r>The following contacts from the package may match existing contacts in your database. Choose how to handle each one.</p>\r\n                    \r\n                    ");
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "contact-matches");
                builder.AddAttribute(215, ScopeId);
                // Every card is drawn by the same helper, so all cards share sequence numbers 216
                // to 309 and are told apart only by their order in the list.
                foreach (var match in validationResult.ContactMatches)
                {
                    RenderContactMatch(builder, match);
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (packageManifest.EntityCounts.ReferencedContacts > 0)
            {
                // For example, a manifest with ReferencedContacts of 4 and no matches shows "This
                // package contains 4 contact(s) that will be imported as new contacts."
                builder.OpenElement(310, "div");
                builder.AddAttribute(311, "class", "alert alert-info mt-4");
                builder.AddAttribute(312, ScopeId);
                builder.AddMarkupContent(313, "<span class=\"oi oi-info me-2\" b-kpil2tnp4r></span>\r\n                    This package contains ");
                builder.AddContent(314, packageManifest.EntityCounts.ReferencedContacts);
                builder.AddMarkupContent(315, " contact(s) that will be imported as new contacts.\r\n                ");
                builder.CloseElement();
            }

            // Closes the content area. The footer that follows is its sibling inside the wizard
            // container, as on step 1.
            builder.CloseElement();

            builder.OpenElement(316, "div");
            builder.AddAttribute(317, "class", "wizard-footer");
            builder.AddAttribute(318, ScopeId);
            builder.OpenElement(319, "button");
            builder.AddAttribute(320, "class", "btn btn-secondary");
            builder.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToStep1));
            builder.AddAttribute(322, ScopeId);
            builder.AddMarkupContent(323, "<span class=\"oi oi-arrow-left me-1\" b-kpil2tnp4r></span>Back\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(324, "\r\n            ");
            builder.OpenElement(325, "button");
            builder.AddAttribute(326, "class", "btn btn-primary");
            // Import starts StartImport with whatever contactDecisions holds at that moment,
            // including defaults the user never changed.
            builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartImport));
            builder.AddAttribute(328, ScopeId);
            builder.AddMarkupContent(329, "<span class=\"oi oi-data-transfer-upload me-1\" b-kpil2tnp4r></span>Import Project\r\n            ");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws one count tile: a value span followed by label markup passed in as a literal
        /// string. It is static because it uses only its arguments and the ScopeId constant. Its
        /// sequence numbers run from sequence to sequence + 8, so callers must space their calls at
        /// least nine apart to keep numbers unique within the parent.
        /// </summary>
        private static void RenderStatItem(RenderTreeBuilder builder, int sequence, int value, string labelMarkup)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "stat-item");
            builder.AddAttribute(sequence + 2, ScopeId);
            builder.OpenElement(sequence + 3, "span");
            builder.AddAttribute(sequence + 4, "class", "stat-value");
            builder.AddAttribute(sequence + 5, ScopeId);
            builder.AddContent(sequence + 6, value);
            builder.CloseElement();
            builder.AddMarkupContent(sequence + 7, "\r\n                                ");
            builder.AddMarkupContent(sequence + 8, labelMarkup);
            builder.CloseElement();
        }

        private void RenderContactMatch(RenderTreeBuilder builder, ContactMatchSuggestion match)
        {
            // The imported contact's OriginalId builds every id and group name in this card, so
            // options for different contacts never share a radio group or element id. For
            // OriginalId 7, the group is contact-7 and the ids are new-7, skip-7, and match-7-12
            // for a candidate with ContactId 12.
            var originalId = match.ImportedContact.OriginalId;
            var radioGroup = $"contact-{originalId}";

            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "match-card");
            builder.AddAttribute(218, ScopeId);

            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "match-header");
            builder.AddAttribute(221, ScopeId);
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "imported-contact");
            builder.AddAttribute(224, ScopeId);
            builder.AddMarkupContent(225, "<span class=\"oi oi-arrow-right me-2 text-primary\" b-kpil2tnp4r></span>\r\n                                        ");
            builder.OpenElement(226, "strong");
            builder.AddAttribute(227, ScopeId);
            builder.AddContent(228, match.ImportedContact.CompanyName);
            builder.CloseElement();
            // City and state are shown together only when City has text, so a contact with a state
            // but no city shows neither.
            if (!string.IsNullOrEmpty(match.ImportedContact.City))
            {
                builder.OpenElement(229, "span");
                builder.AddAttribute(230, "class", "text-muted ms-2");
                builder.AddAttribute(231, ScopeId);
                builder.AddContent(232, match.ImportedContact.City);
                builder.AddContent(233, ", ");
                builder.AddContent(234, match.ImportedContact.StateCode);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(235, "\r\n                                    ");
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "usage-badges");
            builder.AddAttribute(238, ScopeId);
            // The two usage badges are checked separately, so a contact can show both, either or
            // none.
            if (match.UsedByBidders)
            {
                builder.AddMarkupContent(239, "<span class=\"badge bg-secondary\" b-kpil2tnp4r>Bidder</span>");
            }
            if (match.UsedByProjectContacts)
            {
                builder.AddMarkupContent(240, "<span class=\"badge bg-secondary\" b-kpil2tnp4r>Project Contact</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(241, "\r\n                                \r\n                                ");

            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "match-options");
            builder.AddAttribute(244, ScopeId);

            // Create new contact
            var newId = $"new-{originalId}";
            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "form-check");
            builder.AddAttribute(247, ScopeId);
            builder.OpenElement(248, "input");
            builder.AddAttribute(249, "class", "form-check-input");
            builder.AddAttribute(250, "type", "radio");
            builder.AddAttribute(251, "name", radioGroup);
            builder.AddAttribute(252, "id", newId);
            // The checked state comes from the stored decision, not from the browser.
            // GetContactDecision returns null for a contact with no decision, which leaves every
            // option in that group unchecked.
            builder.AddAttribute(253, "checked", GetContactDecision(originalId)?.Action == ContactMatchAction.CreateNew);
            // Each handler records the choice and re-renders. The lambda reads match from the
            // current loop iteration of the caller, so each card writes only to its own contact's
            // entry.
            builder.AddAttribute(254, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                () => SetContactDecision(match.ImportedContact.OriginalId, ContactMatchAction.CreateNew, null)));
            builder.AddAttribute(255, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(256, "\r\n                                        ");
            builder.OpenElement(257, "label");
            builder.AddAttribute(258, "class", "form-check-label");
            builder.AddAttribute(259, "for", newId);
            builder.AddAttribute(260, ScopeId);
            builder.AddMarkupContent(261, "<span class=\"oi oi-plus me-1\" b-kpil2tnp4r></span>Create New Contact\r\n                                        ");
            builder.CloseElement();
            builder.CloseElement();

            // Use an existing contact
            if (match.Candidates.Count > 0)
            {
                foreach (var candidate in match.Candidates)
                {
                    var candidateId = $"match-{originalId}-{candidate.ContactId}";
                    builder.OpenElement(262, "div");
                    builder.AddAttribute(263, "class", "form-check match-candidate");
                    builder.AddAttribute(264, ScopeId);
                    builder.OpenElement(265, "input");
                    builder.AddAttribute(266, "class", "form-check-input");
                    builder.AddAttribute(267, "type", "radio");
                    builder.AddAttribute(268, "name", radioGroup);
                    builder.AddAttribute(269, "id", candidateId);
                    // A candidate is checked when the stored LocalContactId equals its ContactId.
                    // Create New and Skip decisions store null, so no candidate shows as checked
                    // for them.
                    builder.AddAttribute(270, "checked", GetContactDecision(originalId)?.LocalContactId == candidate.ContactId);
                    // candidate is the foreach variable, which C# creates fresh on each iteration,
                    // so each radio's lambda keeps the ContactId of its own candidate.
                    builder.AddAttribute(271, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        () => SetContactDecision(match.ImportedContact.OriginalId, ContactMatchAction.UseExisting, candidate.ContactId)));
                    builder.AddAttribute(272, ScopeId);
                    builder.CloseElement();
                    builder.AddMarkupContent(273, "\r\n                                                ");
                    builder.OpenElement(274, "label");
                    builder.AddAttribute(275, "class", "form-check-label");
                    builder.AddAttribute(276, "for", candidateId);
                    builder.AddAttribute(277, ScopeId);
                    builder.AddMarkupContent(278, "<span class=\"oi oi-link-intact me-1\" b-kpil2tnp4r></span>\r\n                                                    Use existing: ");
                    builder.OpenElement(279, "strong");
                    builder.AddAttribute(280, ScopeId);
                    builder.AddContent(281, candidate.CompanyName);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(candidate.City))
                    {
                        builder.OpenElement(282, "span");
                        builder.AddAttribute(283, "class", "text-muted");
                        builder.AddAttribute(284, ScopeId);
                        builder.AddContent(285, "(");
                        builder.AddContent(286, candidate.City);
                        builder.AddContent(287, ")");
                        builder.CloseElement();
                    }
                    builder.OpenElement(288, "span");
                    // The badge colour follows MatchConfidence bands: 75 or more gives success, at
                    // least 50 but under 75 gives warning, and anything lower gives secondary. For
                    // example, 82 gives bg-success, 60 gives bg-warning and 35 gives bg-secondary.
                    builder.AddAttribute(289, "class", $"confidence-badge badge bg-{(candidate.MatchConfidence >= 75 ? "success" : candidate.MatchConfidence >= 50 ? "warning" : "secondary")}");
                    builder.AddAttribute(290, ScopeId);
                    builder.AddContent(291, candidate.MatchConfidence);
                    builder.AddMarkupContent(292, "% match\r\n                                                    ");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // Skip this contact
            var skipId = $"skip-{originalId}";
            builder.OpenElement(293, "div");
            builder.AddAttribute(294, "class", "form-check");
            builder.AddAttribute(295, ScopeId);
            builder.OpenElement(296, "input");
            builder.AddAttribute(297, "class", "form-check-input");
            builder.AddAttribute(298, "type", "radio");
            builder.AddAttribute(299, "name", radioGroup);
            builder.AddAttribute(300, "id", skipId);
            builder.AddAttribute(301, "checked", GetContactDecision(originalId)?.Action == ContactMatchAction.Skip);
            builder.AddAttribute(302, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                () => SetContactDecision(match.ImportedContact.OriginalId, ContactMatchAction.Skip, null)));
            builder.AddAttribute(303, ScopeId);
            builder.CloseElement();
            builder.AddMarkupContent(304, "\r\n                                        ");
            builder.OpenElement(305, "label");
            builder.AddAttribute(306, "class", "form-check-label");
            builder.AddAttribute(307, "for", skipId);
            builder.AddAttribute(308, ScopeId);
            builder.AddMarkupContent(309, "<span class=\"oi oi-ban me-1 text-danger\" b-kpil2tnp4r></span>Skip (don't import this contact's references)\r\n                                        ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws step 3: the progress panel while isImporting is set, otherwise the success or
        /// failure panel once importResult exists. StartImport sets isImporting before awaiting and
        /// clears it in finally, so the panel switches to the outcome when the import ends.
        /// </summary>
        private void RenderImportStep(RenderTreeBuilder builder)
        {
            builder.OpenElement(330, "div");
            builder.AddAttribute(331, "class", "wizard-content");
            builder.AddAttribute(332, ScopeId);

            if (isImporting)
            {
                builder.OpenElement(333, "div");
                builder.AddAttribute(334, "class", "import-progress");
                builder.AddAttribute(335, ScopeId);
                builder.OpenElement(336, "div");
                builder.AddAttribute(337, "class", "progress-indicator");
                builder.AddAttribute(338, ScopeId);
                builder.AddMarkupContent(339, "<div class=\"spinner-border text-primary\" role=\"status\" b-kpil2tnp4r><span class=\"visually-hidden\" b-kpil2tnp4r>Importing...</span></div>\r\n                        ");
                builder.OpenElement(340, "p");
                builder.AddAttribute(341, "class", "progress-message");
                builder.AddAttribute(342, ScopeId);
                builder.AddContent(343, progressMessage);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(344, "\r\n                    ");
                builder.OpenElement(345, "div");
                builder.AddAttribute(346, "class", "progress mt-3");
                builder.AddAttribute(347, ScopeId);
                builder.OpenElement(348, "div");
                builder.AddAttribute(349, "class", "progress-bar progress-bar-striped progress-bar-animated");
                builder.AddAttribute(350, "role", "progressbar");
                // progressPercent sets both the bar width and aria-valuenow, so a report of 40
                // draws a bar 40% wide labelled 40%.
                builder.AddAttribute(351, "style", $"width: {progressPercent}%");
                builder.AddAttribute(352, "aria-valuenow", progressPercent);
                builder.AddAttribute(353, "aria-valuemin", "0");
                builder.AddAttribute(354, "aria-valuemax", "100");
                builder.AddAttribute(355, ScopeId);
                builder.AddContent(356, progressPercent);
                builder.AddMarkupContent(357, "%\r\n                        ");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (importResult != null)
            {
                // Success chooses the panel. A result built from a caught exception has Success
                // set to false and lands in the failure panel.
                if (importResult.Success)
                {
                    RenderImportSuccess(builder, importResult);
                }
                else
                {
                    RenderImportFailure(builder, importResult);
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Shows the success panel: the number of files copied, a failed-files tile, up to ten
        /// warnings, and buttons to open the new project, start another import or return to the
        /// project list.
        /// </summary>
        private void RenderImportSuccess(RenderTreeBuilder builder, ImportResult result)
        {
            builder.OpenElement(358, "div");
            builder.AddAttribute(359, "class", "import-success");
            builder.AddAttribute(360, ScopeId);
            builder.AddMarkupContent(361, "<div class=\"success-icon\" b-kpil2tnp4r><span class=\"oi oi-circle-check\" b-kpil2tnp4r></span></div>\r\n                        ");
            builder.AddMarkupContent(362, "<h2 b-kpil2tnp4r>Import Successful!</h2>\r\n                        ");
            builder.AddMarkupContent(363, "<p b-kpil2tnp4r>The project has been imported successfully.</p>\r\n                        \r\n                        ");

            builder.OpenElement(364, "div");
            builder.AddAttribute(365, "class", "import-stats");
            builder.AddAttribute(366, ScopeId);
            builder.OpenElement(367, "div");
            builder.AddAttribute(368, "class", "stat-item");
            builder.AddAttribute(369, ScopeId);
            builder.OpenElement(370, "span");
            builder.AddAttribute(371, "class", "stat-value");
            builder.AddAttribute(372, ScopeId);
            builder.AddContent(373, result.FilesCopied);
            builder.CloseElement();
            builder.AddMarkupContent(374, "\r\n                                ");
            builder.AddMarkupContent(375, "<span class=\"stat-label\" b-kpil2tnp4r>Files Copied</span>");
            builder.CloseElement();
            // The failed-files tile appears only when at least one file failed, so a clean import
            // shows Files Copied alone.
            if (result.FilesFailed > 0)
            {
                builder.OpenElement(376, "div");
                builder.AddAttribute(377, "class", "stat-item warning");
                builder.AddAttribute(378, ScopeId);
                builder.OpenElement(379, "span");
                builder.AddAttribute(380, "class", "stat-value");
                builder.AddAttribute(381, ScopeId);
                builder.AddContent(382, result.FilesFailed);
                builder.CloseElement();
                builder.AddMarkupContent(383, "\r\n                                    ");
                builder.AddMarkupContent(384, "<span class=\"stat-label\" b-kpil2tnp4r>Files Failed</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (result.Warnings.Count > 0)
            {
                builder.OpenElement(385, "div");
                builder.AddAttribute(386, "class", "alert alert-warning mt-3");
                builder.AddAttribute(387, ScopeId);
                builder.AddMarkupContent(388, "<h5 b-kpil2tnp4r><span class=\"oi oi-warning me-2\" b-kpil2tnp4r></span>Warnings</h5>\r\n                                ");
                builder.OpenElement(389, "ul");
                builder.AddAttribute(390, "class", "mb-0");
                builder.AddAttribute(391, ScopeId);
                // Only the first ten warnings are listed, and any beyond that are counted in one
                // line. For example, 13 warnings show ten items followed by "... and 3 more".
                foreach (var warning in result.Warnings.Take(10))
                {
                    builder.OpenElement(392, "li");
                    builder.AddAttribute(393, ScopeId);
                    builder.AddContent(394, warning);
                    builder.CloseElement();
                }
                if (result.Warnings.Count > 10)
                {
                    builder.OpenElement(395, "li");
                    builder.AddAttribute(396, "class", "text-muted");
                    builder.AddAttribute(397, ScopeId);
                    builder.AddContent(398, "... and ");
                    builder.AddContent(399, result.Warnings.Count - 10);
                    builder.AddContent(400, " more");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(401, "div");
            builder.AddAttribute(402, "class", "success-actions mt-4");
            builder.AddAttribute(403, ScopeId);
            builder.OpenElement(404, "button");
            builder.AddAttribute(405, "class", "btn btn-primary btn-lg");
            // OpenImportedProject navigates only when the result carries a ProjectId.
            builder.AddAttribute(406, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenImportedProject));
            builder.AddAttribute(407, ScopeId);
            builder.AddMarkupContent(408, "<span class=\"oi oi-external-link me-1\" b-kpil2tnp4r></span>Open Project\r\n                            ");
            builder.CloseElement();
            builder.AddMarkupContent(409, "\r\n                            ");
            builder.OpenElement(410, "button");
            builder.AddAttribute(411, "class", "btn btn-success");
            builder.AddAttribute(412, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAnother));
            builder.AddAttribute(413, ScopeId);
            builder.AddMarkupContent(414, "<span class=\"oi oi-plus me-1\" b-kpil2tnp4r></span>Import Another\r\n                            ");
            builder.CloseElement();
            builder.AddMarkupContent(415, "\r\n                            ");
            builder.OpenElement(416, "button");
            builder.AddAttribute(417, "class", "btn btn-outline-secondary");
            builder.AddAttribute(418, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(419, ScopeId);
            builder.AddMarkupContent(420, "<span class=\"oi oi-arrow-left me-1\" b-kpil2tnp4r></span>Back to Projects\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Shows the error message from the result, with Try Again and Back to Projects. Try Again
        /// returns to step 1 with the same file still chosen.
        /// </summary>
        private void RenderImportFailure(RenderTreeBuilder builder, ImportResult result)
        {
            builder.OpenElement(421, "div");
            builder.AddAttribute(422, "class", "import-failed");
            builder.AddAttribute(423, ScopeId);
            builder.AddMarkupContent(424, "<div class=\"error-icon\" b-kpil2tnp4r><span class=\"oi oi-circle-x\" b-kpil2tnp4r></span></div>\r\n                        ");
            builder.AddMarkupContent(425, "<h2 b-kpil2tnp4r>Import Failed</h2>\r\n                        ");
            builder.OpenElement(426, "p");
            builder.AddAttribute(427, "class", "error-message");
            builder.AddAttribute(428, ScopeId);
            builder.AddContent(429, result.ErrorMessage);
            builder.CloseElement();
            builder.AddMarkupContent(430, "\r\n                        \r\n                        ");

            builder.OpenElement(431, "div");
            builder.AddAttribute(432, "class", "error-actions mt-4");
            builder.AddAttribute(433, ScopeId);
            builder.OpenElement(434, "button");
            builder.AddAttribute(435, "class", "btn btn-primary");
            builder.AddAttribute(436, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToStep1));
            builder.AddAttribute(437, ScopeId);
            builder.AddMarkupContent(438, "<span class=\"oi oi-loop-circular me-1\" b-kpil2tnp4r></span>Try Again\r\n                            ");
            builder.CloseElement();
            builder.AddMarkupContent(439, "\r\n                            ");
            builder.OpenElement(440, "button");
            builder.AddAttribute(441, "class", "btn btn-outline-secondary");
            builder.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddAttribute(443, ScopeId);
            builder.AddMarkupContent(444, "<span class=\"oi oi-arrow-left me-1\" b-kpil2tnp4r></span>Back to Projects\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Opens a single-file picker limited by PackageFileFilter. An empty result array leaves
        /// the earlier path in place; otherwise the first path replaces it. The component
        /// re-renders after the event handler finishes, so the file details appear without an
        /// explicit StateHasChanged.
        /// </summary>
        private async Task SelectPackageFile()
        {
            var files = await DialogService.ShowOpenFileDialogAsync(
                "Select Package File",
                PackageFileFilter,
                multiSelect: false);
            if (files.Length > 0)
            {
                selectedPackagePath = files[0];
            }
        }

        /// <summary>
        /// Reads the package through the service and, on success, seeds a decision for every
        /// suggested contact match and moves to step 2. Any exception is shown in an error dialog
        /// and the wizard stays on step 1. isValidating is raised with a render before the await
        /// and lowered in finally, so the button returns on both success and failure.
        /// </summary>
        private async Task ValidatePackage()
        {
            // Guard for a call made with no file chosen; the Next button is also disabled in that
            // case.
            if (string.IsNullOrEmpty(selectedPackagePath)) return;

            isValidating = true;
            StateHasChanged();

            try
            {
                (manifest, validationResult) = await ExportImportService.ValidatePackageAsync(selectedPackagePath);

                // Initialize default decisions from auto-matching
                contactDecisions.Clear();
                foreach (var match in validationResult.ContactMatches)
                {
                    // The first candidate in the list becomes the default, with action
                    // UseExisting; a match with no candidates defaults to CreateNew with no local
                    // id. For example, candidates with ContactIds 12 and 30 give a default of
                    // UseExisting with LocalContactId 12.
                    var bestMatch = match.Candidates.FirstOrDefault();
                    if (bestMatch != null)
                    {
                        contactDecisions[match.ImportedContact.OriginalId] = new ContactMatchDecision
                        {
                            OriginalContactId = match.ImportedContact.OriginalId,
                            Action = ContactMatchAction.UseExisting,
                            LocalContactId = bestMatch.ContactId
                        };
                    }
                    else
                    {
                        contactDecisions[match.ImportedContact.OriginalId] = new ContactMatchDecision
                        {
                            OriginalContactId = match.ImportedContact.OriginalId,
                            Action = ContactMatchAction.CreateNew
                        };
                    }
                }

                // Reached only when the service call and the seeding loop did not throw.
                currentStep = 2;
            }
            catch (Exception ex)
            {
                DialogService.ShowError(
                    $"Could not validate the package:\n\n{ex.Message}",
                    "Validation Failed");
            }
            finally
            {
                isValidating = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Returns the stored decision for a contact, or null when there is none. The radio buttons
        /// compare against it to decide which option is checked.
        /// </summary>
        private ContactMatchDecision? GetContactDecision(int originalId)
        {
            return contactDecisions.GetValueOrDefault(originalId);
        }

        /// <summary>
        /// Replaces any earlier decision for the contact with a new one, keeping one entry per
        /// contact. StateHasChanged re-renders so the checked states follow the stored choice.
        /// </summary>
        private void SetContactDecision(int originalId, ContactMatchAction action, int? localContactId)
        {
            contactDecisions[originalId] = new ContactMatchDecision
            {
                OriginalContactId = originalId,
                Action = action,
                LocalContactId = localContactId
            };
            StateHasChanged();
        }

        /// <summary>
        /// Moves to step 3 and shows the progress panel at once, then runs the import with the
        /// user's contact decisions. The result, or a failure result made from any exception, is
        /// stored in importResult. isImporting is cleared in finally, so step 3 switches from
        /// progress to the outcome.
        /// </summary>
        private async Task StartImport()
        {
            currentStep = 3;
            isImporting = true;
            progressMessage = "Starting import...";
            progressPercent = 0;
            StateHasChanged();

            try
            {
                // The decisions gathered on step 2 go into the options together with the
                // UserDecisions strategy and the chosen path.
                var options = new ImportOptions
                {
                    PackagePath = selectedPackagePath,
                    ContactStrategy = ContactImportStrategy.UserDecisions,
                    ContactDecisions = contactDecisions
                };

                // Progress<T> runs this handler through the context captured when it is created.
                // The handler updates the two fields and requests a render through InvokeAsync, so
                // the render is queued on the component's dispatcher whichever thread reports.
                var progress = new Progress<ExportImportProgress>(p =>
                {
                    progressMessage = p.CurrentOperation;
                    progressPercent = p.PercentComplete;
                    InvokeAsync(StateHasChanged);
                });

                importResult = await ExportImportService.ImportProjectAsync(options, progress);
            }
            catch (Exception ex)
            {
                // The exception message becomes the error text that RenderImportFailure shows.
                importResult = new ImportResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
            finally
            {
                isImporting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Returns to step 1 and clears the manifest, both results and the decisions, so a new
        /// validation starts from nothing. The chosen path stays, which lets Next validate the same
        /// file again.
        /// </summary>
        private void GoToStep1()
        {
            currentStep = 1;
            manifest = null;
            validationResult = null;
            importResult = null;
            contactDecisions.Clear();
        }

        /// <summary>
        /// Opens the edit page of the imported project; for example, ProjectId 42 leads to
        /// /projects/42/edit. With no ProjectId, the click does nothing.
        /// </summary>
        private void OpenImportedProject()
        {
            if (importResult?.ProjectId != null)
            {
                NavigationManager.NavigateTo($"/projects/{importResult.ProjectId}/edit");
            }
        }

        /// <summary>
        /// Clears the chosen file first and then does the same reset as GoToStep1, so the wizard
        /// shows the empty browse prompt.
        /// </summary>
        private void ImportAnother()
        {
            selectedPackagePath = "";
            GoToStep1();
        }

        /// <summary>
        /// Leaves the wizard for the project list. Cancel on step 1 and Back to Projects on both
        /// result panels use it.
        /// </summary>
        private void GoBack()
        {
            NavigationManager.NavigateTo("/projects");
        }
    }
}
