/*
 * Builds a list of project-relative folder paths from fixed checkbox options, addendum numbers and
 * typed custom names, then passes that list to the parent through OnFoldersCreated. OnInitialized
 * fills the option lists once. HasSelectedFolders and CreateFolders read the same sources: the
 * top-level flags, each option's Selected flag and the custom name slots. The order in which
 * CreateFolders appends paths matters, because the last path is the one that receives moved files.
 */
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Components;

public partial class CreateFoldersDialog
{
    [Inject] private ProjectFilesService ProjectFilesService { get; set; } = default!;

    [Parameter] public int ProjectId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<List<string>> OnFoldersCreated { get; set; }
    [Parameter] public List<string>? SelectedFiles { get; set; }
    
    /// <summary>
    /// Each list holds one FolderOption per subfolder. Only its Selected flag is read when building
    /// paths.
    /// </summary>
    private List<FolderOption> plansFolders = new();
    private List<FolderOption> addendaPlansFolders = new();
    /// <summary>
    /// Fixed slots of typed subfolder names: three for Plans and two for Addenda. Null, empty or
    /// whitespace-only slots are skipped everywhere.
    /// </summary>
    private string[] customPlansFolders = new string[3];
    private List<FolderOption> addendaFolders = new();
    private string[] customAddendaFolders = new string[2];
    private List<FolderOption> specsFolders = new();
    private List<FolderOption> memosFolders = new();

    /// <summary>
    /// One name list serves both Plans and Addenda Plans, so both offer identical subfolders.
    /// </summary>
    private static readonly string[] PlansFolderNames = new[] { "Arch", "Av", "Cover Index", "Civil", "Details", "Electrical", "Energy", "Food", "Fire", "General", "Hazardous", "HVAC", "Instrum.", "Interiors", "Irrigation", "Landscape", "Mech", "Plumbing", "Reference", "Site", "Struct", "Telcom", "Water" };
    private static readonly string[] SpecsFolderNames = new[] { "Appendices", "Appendix", "Exhibits", "Bid Results", "Geotech", "RFI", "Q-A" };
    private static readonly string[] MemosFolderNames = new[] { "Appendices", "Appendix", "Exhibits", "Bid Results", "Geotech", "RFI", "Bid_Advertisement", "Q-A" };

    protected override void OnInitialized()
    {
        plansFolders = PlansFolderNames.Select(n => new FolderOption { Name = n, ParentFolder = "Plans" }).ToList();
        addendaPlansFolders = PlansFolderNames.Select(n => new FolderOption { Name = n, ParentFolder = "Addenda Plans" }).ToList();
        // The D2 format zero-pads the number, so i=1 gives "Addendum 01" and i=12 gives "Addendum
        // 12".
        addendaFolders = Enumerable.Range(1, 12).Select(i => new FolderOption { Name = $"Addendum {i:D2}", ParentFolder = "Addenda" }).ToList();
        specsFolders = SpecsFolderNames.Select(n => new FolderOption { Name = n, ParentFolder = "Specs" }).ToList();
        memosFolders = MemosFolderNames.Select(n => new FolderOption { Name = n, ParentFolder = "Memos" }).ToList();
    }

    /// <summary>
    /// This checks the same sources CreateFolders reads, so a true result means the list it builds
    /// will not be empty.
    /// </summary>
    private bool HasSelectedFolders =>
        selectPlansFolder || selectAddendaPlansFolder || selectAddendaFolder || selectSpecsFolder || selectMemosFolder ||
        plansFolders.Any(f => f.Selected) || addendaPlansFolders.Any(f => f.Selected) || addendaFolders.Any(f => f.Selected) ||
        specsFolders.Any(f => f.Selected) || memosFolders.Any(f => f.Selected) ||
        customPlansFolders.Any(s => !string.IsNullOrWhiteSpace(s)) || customAddendaFolders.Any(s => !string.IsNullOrWhiteSpace(s));

    /// <summary>
    /// Top-level folders come first, followed by each group's subfolders in the order below. For
    /// example, if only Specs/RFI and Memos/Q-A are picked, Memos/Q-A is last.
    /// </summary>
    private async Task CreateFolders()
    {
        var folders = new List<string>();
        
        if (selectPlansFolder) folders.Add("Plans");
        if (selectAddendaPlansFolder) folders.Add("Addenda Plans");
        if (selectAddendaFolder) folders.Add("Addenda");
        if (selectSpecsFolder) folders.Add("Specs");
        if (selectMemosFolder) folders.Add("Memos");

        foreach (var folder in plansFolders.Where(f => f.Selected))
            folders.Add(Path.Combine("Plans", folder.Name));

        // Custom names are trimmed but otherwise used as typed. Path.Combine joins them with the
        // platform's directory separator.
        foreach (var name in customPlansFolders.Where(s => !string.IsNullOrWhiteSpace(s)))
            folders.Add(Path.Combine("Plans", name.Trim()));

        foreach (var folder in addendaPlansFolders.Where(f => f.Selected))
            folders.Add(Path.Combine("Addenda Plans", folder.Name));

        foreach (var folder in addendaFolders.Where(f => f.Selected))
            folders.Add(Path.Combine("Addenda", folder.Name));

        // Only the number or suffix is expected in these slots. A typed " 13 " becomes
        // Addenda/Addendum 13.
        foreach (var name in customAddendaFolders.Where(s => !string.IsNullOrWhiteSpace(s)))
            folders.Add(Path.Combine("Addenda", "Addendum " + name.Trim()));

        foreach (var folder in specsFolders.Where(f => f.Selected))
            folders.Add(Path.Combine("Specs", folder.Name));

        foreach (var folder in memosFolders.Where(f => f.Selected))
            folders.Add(Path.Combine("Memos", folder.Name));

        // Selected files (folders in the selection stay) go into the last folder listed, which
        // is created here; the tab then creates the rest and reloads its listing.
        if (moveSelectedFiles && SelectedFiles != null && folders.Count > 0)
            await ProjectFilesService.MoveFilesToFolderAsync(ProjectId, folders[^1], SelectedFiles.Where(File.Exists));

        // The callback runs even when the list is empty or no files were moved. The parent decides
        // how to handle that.
        await OnFoldersCreated.InvokeAsync(folders);
    }

    private async Task Close() => await OnClose.InvokeAsync();

    /// <summary>
    /// Name is the folder segment appended under the group's parent. ParentFolder records which
    /// group the option was built for.
    /// </summary>
    private class FolderOption { public string Name { get; set; } = ""; public string ParentFolder { get; set; } = ""; public bool Selected { get; set; } }
}
