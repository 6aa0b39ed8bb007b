/*
 * Drives the project files tab, the create-folders dialog and the PDF viewer through bUnit against
 * real folders on disk, checking both the rendered markup and the files and folders left behind.
 * Each test builds its own TestApp, points the project files setting at a folder under its data
 * folder and expects a project's folder there to be named "Project " plus the project id.
 * JavaScript calls such as prompt, PdfViewerInterop.initialize and loadPdfFromBase64 are answered
 * by bUnit interop setups, so each test controls what a call returns and when it returns.
 */
using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace DesktopPlanroom.Tests;

public class FilesTests
{
    /// <summary>
    /// Walks one path through the tab: a seeded Specs subfolder with one text file, a PDF added
    /// through the prompt answer, navigation by row double-click and path segments, folder
    /// creation, and opening the PDF.
    /// </summary>
    [Fact]
    public async Task Files_tab_lists_the_project_folder_adds_files_creates_folders_and_opens_a_pdf_in_the_viewer()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Fire Station 9");
        // The setting is saved before the tab renders, so the listing is read from this root's
        // "Project {id}" subfolder built on the next line.
        await app.Get<AppSettingsService>().SetProjectFilesFolderAsync(Path.Combine(app.DataFolder, "files"));
        var projectFolder = Path.Combine(app.DataFolder, "files", $"Project {projectId}");
        Directory.CreateDirectory(Path.Combine(projectFolder, "Specs"));
        File.WriteAllText(Path.Combine(projectFolder, "Specs", "div 26.txt"), "wiring");
        var pdf = Path.Combine(app.DataFolder, "A-101.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        // Every prompt call returns the PDF's full path, so Add Files receives it as the chosen
        // file; the final assertion shows the file then lives inside the project folder.
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(pdf);

        var tab = app.Render<ProjectFilesTab>(p => p.Add(t => t.ProjectId, projectId));
        // Before anything is added, the only row is the Specs folder, and its row text carries the
        // count of the one file inside it.
        tab.WaitForAssertion(() => Assert.Contains("1 file(s)", tab.Find("tbody tr").TextContent));
        tab.Find("button:contains('Add Files')").Click();

        // After the add, the root holds the Specs folder and the copied PDF, which gives the
        // status text one folder and one file.
        tab.WaitForAssertion(() => Assert.Equal("1 folder(s), 1 file(s)", tab.Find(".status-bar span").TextContent));
        Assert.Contains("PDF", tab.FindAll("tbody tr")[1].TextContent);
        // The first row is the folder; double-clicking it opens Specs, the second path segment
        // then names it, and clicking the first segment returns to the project root.
        tab.Find("tbody tr").DoubleClick();
        tab.WaitForAssertion(() => Assert.Contains("div 26.txt", tab.Find("tbody").TextContent));
        Assert.Equal("Specs", tab.FindAll(".path-segment")[1].TextContent);
        tab.FindAll(".path-segment")[0].Click();
        tab.WaitForAssertion(() => Assert.Contains("A-101.pdf", tab.Find("tbody").TextContent));

        tab.Find("button:contains('Create Folders')").Click();
        // Checkbox ids join group and subfolder with an underscore; ticking only this one creates
        // Plans/Arch on disk, and Plans shows in the listing once the modal closes.
        tab.Find("#plans_Arch").Change(true);
        tab.Find(".modal-footer .btn-primary").Click();
        tab.WaitForAssertion(() => Assert.Empty(tab.FindAll(".modal")));
        Assert.True(Directory.Exists(Path.Combine(projectFolder, "Plans", "Arch")));
        Assert.Contains("Plans", tab.Find("tbody").TextContent);

        tab.FindAll("tbody tr").Single(r => r.TextContent.Contains("A-101.pdf")).DoubleClick();
        // Double-clicking a PDF navigates to the viewer route, with the full path data-escaped in
        // the FilePath query value.
        Assert.EndsWith("/pdfviewer?FilePath=" + Uri.EscapeDataString(Path.Combine(projectFolder, "A-101.pdf")), app.Get<NavigationManager>().Uri);
    }

    /// <summary>
    /// Of the two ticked subfolders, Arch and Civil, only the later one, Civil, receives the
    /// selected PDF, while the unselected text file stays at the root.
    /// </summary>
    [Fact]
    public async Task Create_folders_moves_the_selected_files_into_the_last_new_folder()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Fire Station 9");
        await app.Get<AppSettingsService>().SetProjectFilesFolderAsync(Path.Combine(app.DataFolder, "files"));
        var projectFolder = Path.Combine(app.DataFolder, "files", $"Project {projectId}");
        Directory.CreateDirectory(projectFolder);
        File.WriteAllText(Path.Combine(projectFolder, "A-101.pdf"), "%PDF-1.4");
        File.WriteAllText(Path.Combine(projectFolder, "notes.txt"), "stays");

        var tab = app.Render<ProjectFilesTab>(p => p.Add(t => t.ProjectId, projectId));
        tab.WaitForAssertion(() => Assert.Equal(2, tab.FindAll("tbody tr").Count));
        // Only the PDF's row checkbox is ticked, so it alone is the selection that moveFiles acts
        // on.
        tab.FindAll("tbody tr").Single(r => r.TextContent.Contains("A-101.pdf")).QuerySelector("input")!.Change(true);
        tab.Find("button:contains('Create Folders')").Click();
        tab.Find("#plans_Arch").Change(true);
        tab.Find("#plans_Civil").Change(true);
        tab.Find("#moveFiles").Change(true);
        tab.Find(".modal-footer .btn-primary").Click();

        // One folder (Plans) and one file (notes.txt) remain at the root once the PDF has moved.
        tab.WaitForAssertion(() => Assert.Equal("1 folder(s), 1 file(s)", tab.Find(".status-bar span").TextContent));
        Assert.True(File.Exists(Path.Combine(projectFolder, "Plans", "Civil", "A-101.pdf")));
        Assert.Empty(Directory.GetFiles(Path.Combine(projectFolder, "Plans", "Arch")));
        Assert.Contains("notes.txt", tab.Find("tbody").TextContent);
    }

    [Fact]
    public void Create_folders_dialog_builds_the_paths_of_ticked_groups_subfolders_and_custom_names()
    {
        using var app = new TestApp();
        List<string>? created = null;
        var dialog = app.Render<CreateFoldersDialog>(p => p.Add(d => d.OnFoldersCreated, (List<string> f) => created = f));
        var create = dialog.Find(".modal-footer .btn-primary");
        // With nothing ticked, the create button starts disabled.
        Assert.True(create.HasAttribute("disabled"));

        // Ticking the fourth group header yields the bare Specs path in the expected list.
        dialog.FindAll(".group-header input")[3].Change(true);
        dialog.Find("#plans_Civil").Change(true);
        // Custom names are trimmed, so the padded Roofing becomes Plans/Roofing, and the
        // whitespace-only second entry adds nothing.
        dialog.FindAll(".custom-folder-input input")[0].Change("  Roofing ");
        dialog.FindAll(".custom-folder-input input")[1].Change("   ");
        // An attribute selector is used because this id contains a space, which an #id selector
        // can't express.
        dialog.Find("[id='addenda_Addendum 02']").Change(true);
        // The input after the addenda prefix takes only the number, so typing 13 yields
        // Addenda/Addendum 13 beside the ticked Addendum 02.
        dialog.FindAll(".addenda-prefix + input")[0].Change("13");
        dialog.Find("#memos_Bid_Advertisement").Change(true);
        dialog.Find(".modal-footer .btn-primary").Click();

        Assert.Equal(["Specs", Path.Combine("Plans", "Civil"), Path.Combine("Plans", "Roofing"), Path.Combine("Addenda", "Addendum 02"),
            Path.Combine("Addenda", "Addendum 13"), Path.Combine("Memos", "Bid_Advertisement")], created);
    }

    [Fact]
    public async Task Pdf_viewer_page_loads_the_file_at_the_page_from_the_address()
    {
        using var app = new TestApp();
        var pdf = Path.Combine(app.DataFolder, "plan.pdf");
        // Three known bytes let the later assertion compare the exact base64 text handed to
        // loadPdfFromBase64.
        File.WriteAllBytes(pdf, [1, 2, 3]);
        app.JSInterop.Setup<bool>("PdfViewerInterop.initialize", _ => true).SetResult(true);
        var load = app.JSInterop.Setup<bool>("PdfViewerInterop.loadPdfFromBase64", _ => true);
        load.SetResult(true);

        app.Get<NavigationManager>().NavigateTo($"/pdfviewer?FilePath={Uri.EscapeDataString(pdf)}&Page=2");
        var page = app.Render<PdfViewerPage>();
        Assert.Equal("plan.pdf", page.Find(".filename-title").TextContent);
        // The test fires the iframe's onload itself; after that the loading overlay has to clear
        // within five seconds.
        await page.Find("iframe").TriggerEventAsync("onload", new ProgressEventArgs());

        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".pdf-loading-overlay")), TimeSpan.FromSeconds(5));
        // Leaving out the first argument, the load call must carry the file's bytes as base64 and
        // the page number 2 taken from the query string.
        Assert.Equal(["AQID", 2], load.Invocations.Single().Arguments.Skip(1));
        Assert.Empty(page.FindAll(".alert"));
    }

    [Fact]
    public async Task Pdf_viewer_shows_a_file_whose_path_came_while_the_previous_one_loaded()
    {
        using var app = new TestApp();
        var first = Path.Combine(app.DataFolder, "a.pdf");
        File.WriteAllBytes(first, [1, 2, 3]);
        var second = Path.Combine(app.DataFolder, "b.pdf");
        File.WriteAllBytes(second, [4, 5, 6]);
        app.JSInterop.Setup<bool>("PdfViewerInterop.initialize", _ => true).SetResult(true);
        // The two setups are told apart by their base64 argument, and the first has no result yet,
        // so its call stays pending until SetResult further down.
        var firstLoad = app.JSInterop.Setup<bool>("PdfViewerInterop.loadPdfFromBase64", i => (string?)i.Arguments[1] == "AQID");
        var secondLoad = app.JSInterop.Setup<bool>("PdfViewerInterop.loadPdfFromBase64", i => (string?)i.Arguments[1] == "BAUG");
        secondLoad.SetResult(true);

        var viewer = app.Render<PdfViewer>(p => p.Add(x => x.FilePath, first));
        var onload = viewer.Find("iframe").TriggerEventAsync("onload", new ProgressEventArgs());
        // Waits until the first load call has really been made, so the new FilePath arrives in the
        // middle of that load rather than before it.
        Assert.True(SpinWait.SpinUntil(() => firstLoad.Invocations.Count == 1, TimeSpan.FromSeconds(5)));
        viewer.Render(p => p.Add(x => x.FilePath, second));
        // The first load is released only after the path change; the final assertion then requires
        // a separate load call for the second file.
        firstLoad.SetResult(true);
        await onload;

        viewer.WaitForAssertion(() => Assert.Single(secondLoad.Invocations), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Pdf_viewer_shows_and_reports_a_missing_a_too_large_and_an_unreadable_file()
    {
        var folder = Directory.CreateTempSubdirectory("dp-test-").FullName;
        var large = Path.Combine(folder, "large.pdf");
        // One byte over 50 MiB (52,428,801 bytes) still prints as 50.0 MB at one decimal place,
        // yet it exceeds the 50 MB limit.
        using (var stream = File.Create(large)) stream.SetLength(50 * 1024 * 1024 + 1);
        var broken = Path.Combine(folder, "notes.pdf");
        File.WriteAllText(broken, "not a pdf");
        var cases = new[]
        {
            (Path.Combine(folder, "gone.pdf"), "File not found: " + Path.Combine(folder, "gone.pdf")),
            (large, "File size (50.0 MB) exceeds maximum allowed size (50 MB)."),
            (broken, "Failed to load PDF: InvalidPDFException: Invalid PDF structure."),
        };
        foreach (var (file, message) in cases)
        {
            // Each case gets a fresh TestApp, so the interop log checked for alert holds only that
            // case's single call.
            using var app = new TestApp(folder);
            // Every load call throws, but only the unreadable file's expected message carries this
            // JS error text, after "Failed to load PDF: ".
            app.JSInterop.Setup<bool>("PdfViewerInterop.loadPdfFromBase64", _ => true)
                .SetException(new JSException("InvalidPDFException: Invalid PDF structure."));

            app.Get<NavigationManager>().NavigateTo("/pdfviewer?FilePath=" + Uri.EscapeDataString(file));
            var page = app.Render<PdfViewerPage>();
            await page.Find("iframe").TriggerEventAsync("onload", new ProgressEventArgs());

            page.WaitForAssertion(() => Assert.Equal("Error: " + message, page.Find(".alert-danger").TextContent.Trim()), TimeSpan.FromSeconds(5));
            // The same message must also reach a JavaScript alert, after a title and a blank line.
            Assert.Equal("PDF Viewer Error\n\n" + message, app.JSInterop.Invocations["alert"].Single().Arguments[0]);
        }
    }
}
