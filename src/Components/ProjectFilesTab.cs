/*
 * A Blazor component that browses one project's file folder. It builds its render tree by hand and
 * lets users navigate subfolders, select items, add files, open files and create folders. All
 * state lives in the private fields: currentPath is the folder relative to the project root,
 * folderContents is its listing from ProjectFilesService, and selectedItems holds the checked
 * items' full paths. Each navigation or change sets currentPath or calls the service, then runs
 * LoadFiles, which fetches the listing again and clears the selection. The create-folders dialog
 * appears while its flag is set, and its callback creates the folders and reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Components;

public class ProjectFilesTab : ComponentBase
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private PdfViewerService PdfViewerService { get; set; } = default!;

    [Inject]
    private DialogService DialogService { get; set; } = default!;

    [Inject]
    private ProjectFilesService ProjectFilesService { get; set; } = default!;

    /// <summary>
    /// Only OnInitializedAsync loads the listing, so a ProjectId change after the first load does
    /// not reload it until the user navigates or refreshes.
    /// </summary>
    [Parameter]
    public int ProjectId { get; set; }

    /// <summary>
    /// Relative path from the project root, with segments joined by Path.DirectorySeparatorChar; an
    /// empty string means the root. GetPathSegments and NavigateUp split on that character.
    /// </summary>
    private string currentPath = "";
    /// <summary>
    /// Starts true so that the render before OnInitializedAsync finishes shows the spinner instead
    /// of the empty-folder message.
    /// </summary>
    private bool isLoading = true;
    private ProjectFolderContents? folderContents;
    /// <summary>
    /// Keys are FullPath values of folders and files, not relative paths; a row is highlighted and
    /// its checkbox checked when its FullPath is in this set.
    /// </summary>
    private HashSet<string> selectedItems = new();
    private bool showCreateFoldersDialog;
    /// <summary>
    /// Mirrors the header checkbox, and LoadFiles resets it to false along with the selection.
    /// </summary>
    private bool selectAll;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the diff can match frames between renders; loop
        // bodies reuse the same numbers on every iteration.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "files-tab");

        // Toolbar
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "files-toolbar");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "toolbar-left");
        RenderButton(builder, 6, "btn btn-sm btn-primary", "oi-data-transfer-upload", "Add Files",
            EventCallback.Factory.Create<MouseEventArgs>(this, AddFiles));
        RenderButton(builder, 7, "btn btn-sm btn-outline-secondary", "oi-folder", "Create Folders",
            EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateFoldersDialog));
        RenderButton(builder, 8, "btn btn-sm btn-outline-secondary", "oi-pencil", "Plans Renamer",
            EventCallback.Factory.Create<MouseEventArgs>(this, PlansRenamer), title: "Coming soon");
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "toolbar-right");
        // At the root the up button is disabled, and NavigateUp also returns early there.
        RenderButton(builder, 11, "btn btn-sm btn-outline-secondary", "oi-arrow-thick-top", null,
            EventCallback.Factory.Create<MouseEventArgs>(this, NavigateUp), disabled: string.IsNullOrEmpty(currentPath));
        RenderButton(builder, 12, "btn btn-sm btn-outline-secondary", "oi-external-link", null,
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenInExplorer), title: "Open in Explorer");
        RenderButton(builder, 13, "btn btn-sm btn-outline-secondary", "oi-reload", null,
            EventCallback.Factory.Create<MouseEventArgs>(this, RefreshFiles));
        builder.CloseElement();
        builder.CloseElement();

        // Current path breadcrumb
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "current-path");
        builder.AddMarkupContent(16, "<span class=\"oi oi-folder\"></span>");
        foreach (var segment in GetPathSegments())
        {
            builder.AddMarkupContent(17, "<span class=\"path-separator\">/</span>\n");
            builder.OpenElement(18, "a");
            builder.AddAttribute(19, "href", "#");
            builder.AddAttribute(20, "class", "path-segment");
            // A C# foreach gives each iteration its own segment variable, so each link's lambda
            // navigates to that link's accumulated path.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToPath(segment.Path)));
            // Stops the browser from following href "#" so that only the click handler navigates.
            builder.AddEventPreventDefaultAttribute(22, "onclick", true);
            builder.AddContent(23, segment.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        // File browser
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "file-browser");
        if (isLoading)
        {
            builder.AddMarkupContent(26,
                "<div class=\"loading-indicator\"><div class=\"spinner-border spinner-border-sm text-primary\"></div>\n<span>Loading...</span></div>");
        }
        else if (folderContents == null || (!folderContents.Folders.Any() && !folderContents.Files.Any()))
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "empty-folder");
            builder.AddMarkupContent(29, "<span class=\"oi oi-folder\"></span>\n<p>This folder is empty</p>\n");
            RenderButton(builder, 30, "btn btn-sm btn-primary", "oi-data-transfer-upload", "Add Files",
                EventCallback.Factory.Create<MouseEventArgs>(this, AddFiles));
            RenderButton(builder, 31, "btn btn-sm btn-outline-secondary", "oi-folder", "Create Folders",
                EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateFoldersDialog));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "table");
            builder.AddAttribute(33, "class", "table table-hover file-table");
            builder.OpenElement(34, "thead");
            builder.OpenElement(35, "tr");
            builder.OpenElement(36, "th");
            builder.AddAttribute(37, "style", "width: 30px;");
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "type", "checkbox");
            builder.AddAttribute(40, "class", "form-check-input");
            builder.AddAttribute(41, "checked", BindConverter.FormatValue(selectAll));
            // CreateBinder converts the checkbox's change value to bool, stores it in selectAll
            // and then rebuilds the selection. SetUpdatesAttributeName below tells the renderer
            // that this event updates "checked", which keeps the DOM value in sync.
            builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value =>
            {
                selectAll = value;
                ToggleSelectAll();
                return Task.CompletedTask;
            }, selectAll));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43,
                "<th>Name</th>\n<th style=\"width: 150px;\">Date Modified</th>\n<th style=\"width: 100px;\">Type</th>\n<th style=\"width: 100px;\">Size</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(44, "tbody");

            // Folders
            foreach (var folder in folderContents.Folders)
            {
                builder.OpenElement(45, "tr");
                builder.AddAttribute(46, "class", selectedItems.Contains(folder.FullPath) ? "table-primary" : "");
                // Double-clicking a folder row replaces currentPath with the folder's
                // RelativePath, not appending to it, and then reloads.
                builder.AddAttribute(47, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToFolder(folder.RelativePath)));
                builder.OpenElement(48, "td");
                builder.OpenElement(49, "input");
                builder.AddAttribute(50, "type", "checkbox");
                builder.AddAttribute(51, "class", "form-check-input");
                builder.AddAttribute(52, "checked", selectedItems.Contains(folder.FullPath));
                builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => ToggleSelection(folder.FullPath, (bool)(e.Value ?? false))));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(54, "td");
                builder.AddAttribute(55, "class", "file-name");
                builder.AddMarkupContent(56, "<span class=\"oi oi-folder folder-icon\"></span>\n");
                builder.AddContent(57, folder.Name);
                builder.CloseElement();
                builder.OpenElement(58, "td");
                // Month and day have no leading zeros, and the AM/PM designator follows the
                // current culture.
                builder.AddContent(59, folder.ModifiedDate.ToString("M/d/yyyy h:mm tt"));
                builder.CloseElement();
                builder.AddMarkupContent(60, "<td>File folder</td>");
                builder.OpenElement(61, "td");
                builder.AddAttribute(62, "class", "text-end");
                // For folders the size column shows the FileCount from the listing, and it is
                // blank when the count is zero.
                builder.AddContent(63, folder.FileCount > 0 ? $"{folder.FileCount} file(s)" : "");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Files
            foreach (var file in folderContents.Files)
            {
                builder.OpenElement(64, "tr");
                builder.AddAttribute(65, "class", selectedItems.Contains(file.FullPath) ? "table-primary" : "");
                // Double-clicking a file row hands its full path to OpenFile, which picks the
                // embedded PDF viewer or the default application.
                builder.AddAttribute(66, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFile(file.FullPath)));
                builder.OpenElement(67, "td");
                builder.OpenElement(68, "input");
                builder.AddAttribute(69, "type", "checkbox");
                builder.AddAttribute(70, "class", "form-check-input");
                builder.AddAttribute(71, "checked", selectedItems.Contains(file.FullPath));
                builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => ToggleSelection(file.FullPath, (bool)(e.Value ?? false))));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(73, "td");
                builder.AddAttribute(74, "class", "file-name");
                builder.OpenElement(75, "span");
                // The file's IconClass from the listing is placed between the base "oi" class and
                // "file-icon".
                builder.AddAttribute(76, "class", "oi " + file.IconClass + " file-icon");
                builder.CloseElement();
                builder.AddMarkupContent(77, "\n");
                builder.AddContent(78, file.Name);
                builder.CloseElement();
                builder.OpenElement(79, "td");
                builder.AddContent(80, file.ModifiedDate.ToString("M/d/yyyy h:mm tt"));
                builder.CloseElement();
                builder.OpenElement(81, "td");
                builder.AddContent(82, GetFileType(file.Extension));
                builder.CloseElement();
                builder.OpenElement(83, "td");
                builder.AddContent(84, file.FormattedSize);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Status bar
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "status-bar");
        // The counts describe the current listing only. The selected count appears only when
        // something is checked, and it always belongs to this folder because every successful load
        // clears the selection.
        if (folderContents != null)
        {
            builder.OpenElement(87, "span");
            builder.AddContent(88, $"{folderContents.Folders.Count} folder(s), {folderContents.Files.Count} file(s)");
            builder.CloseElement();
            if (selectedItems.Any())
            {
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "selected-count");
                builder.AddContent(91, $"{selectedItems.Count} selected");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // Dialogs
        if (showCreateFoldersDialog)
        {
            builder.OpenComponent<CreateFoldersDialog>(92);
            builder.AddComponentParameter(93, "ProjectId", ProjectId);
            // The dialog receives a copy of the selection made by ToList, so later checkbox
            // changes do not alter the list it was given.
            builder.AddComponentParameter(94, "SelectedFiles", selectedItems.ToList());
            builder.AddComponentParameter(95, "OnClose", EventCallback.Factory.Create(this, CloseCreateFoldersDialog));
            builder.AddComponentParameter(96, "OnFoldersCreated", EventCallback.Factory.Create<List<string>>(this, HandleFoldersCreated));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Wraps each button in a region so its inner sequence numbers restart at 0 and cannot clash
    /// with the caller's numbers. The title is optional, and a null text gives an icon-only button.
    /// The label goes in as raw markup, so callers pass fixed literal strings.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, string cssClass, string iconClass, string? text,
        EventCallback<MouseEventArgs> onClick, string? title = null, bool disabled = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", onClick);
        if (title != null)
        {
            builder.AddAttribute(3, "title", title);
        }
        // A false value for this boolean attribute leaves the button enabled, because Blazor omits
        // the attribute.
        builder.AddAttribute(4, "disabled", disabled);
        builder.AddMarkupContent(5, text == null
            ? $"<span class=\"oi {iconClass}\"></span>"
            : $"<span class=\"oi {iconClass}\"></span> {text}");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.CloseRegion();
    }

    /// <summary>
    /// The only automatic load; later loads come from the navigation, refresh, add and create
    /// handlers.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadFiles();
    }

    /// <summary>
    /// Makes sure the project folder exists before listing currentPath. The selection and
    /// select-all flag reset only after a successful fetch, because stored paths belong to the
    /// previous listing. If the service throws, finally still clears the spinner, the exception
    /// propagates and the old listing and selection remain. When the awaited calls do not finish at
    /// once, the component renders the spinner between the first yield and completion.
    /// </summary>
    private async Task LoadFiles()
    {
        isLoading = true;
        
        try
        {
            // Ensure project folder exists
            await ProjectFilesService.EnsureProjectFolderExistsAsync(ProjectId);
            
            folderContents = await ProjectFilesService.GetProjectFilesAsync(ProjectId, currentPath);
            selectedItems.Clear();
            selectAll = false;
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task RefreshFiles()
    {
        await LoadFiles();
    }

    /// <summary>
    /// Always starts with the root crumb. For example, with ProjectId 7 and currentPath "A\B" on
    /// Windows the result is ("Project 7", ""), ("A", "A"), ("B", "A\B"), so each crumb carries the
    /// full relative path up to itself.
    /// </summary>
    private List<PathSegment> GetPathSegments()
    {
        var segments = new List<PathSegment>
        {
            new PathSegment { Name = $"Project {ProjectId}", Path = "" }
        };

        if (!string.IsNullOrEmpty(currentPath))
        {
            var parts = currentPath.Split(Path.DirectorySeparatorChar);
            var accumulated = "";
            foreach (var part in parts)
            {
                // Path.Combine inserts the platform separator, so each accumulated path uses the
                // same separator that the split used.
                accumulated = string.IsNullOrEmpty(accumulated) ? part : Path.Combine(accumulated, part);
                segments.Add(new PathSegment { Name = part, Path = accumulated });
            }
        }

        return segments;
    }

    private async Task NavigateToPath(string path)
    {
        currentPath = path;
        await LoadFiles();
    }

    /// <summary>
    /// Replaces backslashes only, so "A\B" gives "Project 7 / A / B" for project 7, while paths
    /// using forward slashes stay unchanged.
    /// </summary>
    private string GetDisplayPath()
    {
        if (string.IsNullOrEmpty(currentPath))
        {
            return $"Project {ProjectId}";
        }
        return $"Project {ProjectId} / {currentPath.Replace("\\", " / ")}";
    }

    private async Task NavigateToFolder(string relativePath)
    {
        currentPath = relativePath;
        await LoadFiles();
    }

    /// <summary>
    /// Drops the last segment. For example, "A\B\C" has its last separator at index 3 and becomes
    /// "A\B", while "A" has none (-1) and becomes the root "".
    /// </summary>
    private async Task NavigateUp()
    {
        if (string.IsNullOrEmpty(currentPath))
            return;

        var lastSep = currentPath.LastIndexOf(Path.DirectorySeparatorChar);
        // A separator at index 0 also gives the root, because the test is lastSep > 0.
        currentPath = lastSep > 0 ? currentPath.Substring(0, lastSep) : "";
        await LoadFiles();
    }

    private async Task AddFiles()
    {
        // Pairs of description and pattern separated by "|", in the standard Windows file-dialog
        // format; the first pair is the default.
        var filter = "All Files (*.*)|*.*|PDF Files (*.pdf)|*.pdf|Image Files (*.jpg;*.png;*.gif)|*.jpg;*.png;*.gif";
        var files = await DialogService.ShowOpenFileDialogAsync("Select files to add", filter, multiSelect: true);

        // Canceling the dialog gives an empty array, so nothing is copied and no reload happens.
        if (files.Length > 0)
        {
            await ProjectFilesService.CopyFilesToFolderAsync(ProjectId, currentPath, files);
            await LoadFiles();
        }
    }

    /// <summary>
    /// PDFs within the viewer's size limit open in the in-app viewer route and return early. A
    /// larger PDF first gets an info message and then falls through to the default application, as
    /// every other file type does.
    /// </summary>
    private void OpenFile(string filePath)
    {
        // Check if it's a PDF
        if (PdfViewerService.IsPdfFile(filePath))
        {
            // Try to open in embedded viewer
            if (PdfViewerService.CanOpenInViewer(filePath))
            {
                // EscapeDataString also encodes separators, colons and spaces, so the full path
                // fits in a single query value.
                var encodedPath = Uri.EscapeDataString(filePath);
                NavigationManager.NavigateTo($"/pdfviewer?FilePath={encodedPath}", forceLoad: false);
                return;
            }
            else
            {
                // File too large - show message and open with default app
                var fileSizeMB = PdfViewerService.GetFileSizeMB(filePath);
                DialogService.ShowInfo(
                    $"The PDF file is too large ({fileSizeMB:F1} MB) to open in the embedded viewer. " +
                    $"Maximum allowed size is {PdfViewerService.MaxFileSizeMB} MB. " +
                    $"Opening with system default viewer instead.",
                    "Large PDF File"
                );
            }
        }

        // For other files or large PDFs, open with default application
        ProjectFilesService.OpenFileWithDefaultApp(filePath);
    }

    /// <summary>
    /// Joins the project's folder on disk with currentPath so Explorer opens the folder the user is
    /// viewing.
    /// </summary>
    private async Task OpenInExplorer()
    {
        var folderPath = await ProjectFilesService.GetProjectFolderPathAsync(ProjectId);
        
        if (!string.IsNullOrEmpty(currentPath))
        {
            folderPath = Path.Combine(folderPath, currentPath);
        }
        
        ProjectFilesService.OpenFolderInExplorer(folderPath);
    }

    private void ShowCreateFoldersDialog()
    {
        showCreateFoldersDialog = true;
    }

    private void CloseCreateFoldersDialog()
    {
        showCreateFoldersDialog = false;
    }

    /// <summary>
    /// Creates the folders, hides the dialog and then reloads. If creation throws, the dialog stays
    /// open and no reload happens.
    /// </summary>
    private async Task HandleFoldersCreated(List<string> folders)
    {
        await ProjectFilesService.CreateFoldersAsync(ProjectId, folders);
        showCreateFoldersDialog = false;
        await LoadFiles();
    }

    private void PlansRenamer()
    {
    }

    /// <summary>
    /// HashSet makes adding a duplicate or removing an absent path a no-op. The header select-all
    /// flag does not change here.
    /// </summary>
    private void ToggleSelection(string path, bool selected)
    {
        if (selected)
            selectedItems.Add(path);
        else
            selectedItems.Remove(path);
    }

    /// <summary>
    /// Rebuilds the set from scratch: checking selects every folder and file in the current
    /// listing, and unchecking clears everything.
    /// </summary>
    private void ToggleSelectAll()
    {
        if (folderContents == null)
            return;

        selectedItems.Clear();
        if (selectAll)
        {
            foreach (var folder in folderContents.Folders)
                selectedItems.Add(folder.FullPath);
            foreach (var file in folderContents.Files)
                selectedItems.Add(file.FullPath);
        }
    }

    /// <summary>
    /// Strips leading dots and upper-cases the extension before matching. For example, ".dwg" gives
    /// "AutoCAD", ".csv" matches nothing and falls back to "CSV", and an empty extension gives "".
    /// </summary>
    private string GetFileType(string extension)
    {
        var ext = extension.TrimStart('.').ToUpperInvariant();
        return ext switch
        {
            "PDF" => "PDF",
            "DOC" or "DOCX" => "Word",
            "XLS" or "XLSX" => "Excel",
            "JPG" or "JPEG" => "JPEG",
            "PNG" => "PNG",
            "GIF" => "GIF",
            "DWG" => "AutoCAD",
            "DXF" => "DXF",
            "ZIP" => "ZIP",
            "TXT" => "Text",
            _ => ext
        };
    }

    /// <summary>
    /// One breadcrumb entry: Name is the link text and Path is the relative path that
    /// NavigateToPath loads.
    /// </summary>
    private class PathSegment
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
    }
}
