/*
 * Tests exporting a project to a .dpr zip package and importing it back, both through the rendered
 * ProjectExport and ProjectImport pages and by calling IProjectExportImportService directly. Each
 * test builds its own TestApp, a database plus data folder, and stubs the JavaScript "prompt" call
 * so the pages receive file paths without a dialog. The round-trip tests export from one TestApp
 * and import into a second one, so ids and rows cannot leak between them. The helpers place
 * project files under the test's data folder, hand-build zip packages, and turn database rows into
 * strings so that whole tables compare with one assertion.
 */
using System.IO.Compression;
using System.Text.Json;
using Bunit;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using Microsoft.AspNetCore.Components;

namespace DesktopPlanroom.Tests;

public class ProjectExportImportTests
{
    /// <summary>
    /// Upper limit for WaitForAssertion retries while a page finishes its asynchronous loading,
    /// export or import.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A progress sink with no handler, passed wherever the service requires one; its reports are
    /// simply dropped.
    /// </summary>
    private static readonly Progress<ExportImportProgress> NoProgress = new();

    /// <summary>Points the project files root into the test's folder and returns the project's folder.</summary>
    private static string ProjectFolder(TestApp app, long projectId)
    {
        // The root must be set before the folder path is asked for, because the project's path is
        // built under it. The calls block with Wait and Result because the helper is synchronous.
        // Some tests call this with id 0 only to set the root and ignore the result.
        app.Get<AppSettingsService>().SetProjectFilesFolderAsync(Path.Combine(app.DataFolder, "files")).Wait();
        return app.Get<ProjectFilesService>().GetProjectFolderPathAsync((int)projectId).Result;
    }

    private static void WriteFile(string folder, string relativePath, string text)
    {
        var path = Path.Combine(folder, relativePath);
        // Relative paths may hold nested folders such as "Plans/Arch/A101.pdf", so every missing
        // parent directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string? Text(TestApp app, string sql)
    {
        using var connection = app.Get<DatabaseService>().OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // ExecuteScalar returns the first column of the first row. The "as string" cast yields
        // null for a NULL or non-text result, so callers compare strings or nulls.
        return command.ExecuteScalar() as string;
    }

    private static string Package(TestApp app, params (string Name, string Text)[] entries)
    {
        // The "N" format gives 32 hex digits with no dashes, so several packages built in one test
        // get distinct file names.
        var path = Path.Combine(app.DataFolder, $"{Guid.NewGuid():N}.dpr");
        // The archive is disposed when the method returns, which finishes the zip file before the
        // caller opens it.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Each entry's writer is disposed inside the loop, so that entry's stream is closed
            // before the next entry is created in Create mode.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
        return path;
    }

    /// <summary>The project's bidders, bid packages, addenda and project contacts, and contacts 1 and 2, as the program reads them.</summary>
    private static async Task<string> RelatedRows(TestApp app, int projectId)
    {
        // Both services are resolved from the same app, so the rows come through the program's own
        // read paths and not through raw SQL.
        var (projects, contactService) = (app.Get<ProjectService>(), app.Get<ContactService>());
        // The ids 1 and 2 hold because the round-trip test inserts exactly two contacts into an
        // empty table, and import into an empty target produces the same two ids. The
        // null-forgiving operator assumes both exist.
        var contacts = new[] { (await contactService.GetContactByIdAsync(1))!, (await contactService.GetContactByIdAsync(2))! };
        // The creation time is cleared so that the moment each app wrote its contact row does not
        // make source and copy differ.
        Array.ForEach(contacts, c => c.CreatedDate = default);
        // Everything goes into one JSON string, so a single Assert.Equal compares it all. The
        // ProjectContacts query is not filtered by project, which works because each app holds
        // exactly one project. Its columns are joined with no separator.
        return JsonSerializer.Serialize(new object[]
        {
            await projects.GetProjectBiddersAsync(projectId), await projects.GetProjectBidPackagesAsync(projectId), await projects.GetProjectAddendaAsync(projectId), contacts,
            Text(app, "SELECT group_concat(ContactId || ProjectContactTypeId || IsPlansFrom || IsPlanIssuer || Notes) FROM ProjectContacts")!,
        });
    }

    [Fact]
    public void Export_page_offers_the_folders_with_a_size_estimate_and_writes_the_chosen_files_to_the_prompted_path()
    {
        using var app = new TestApp();
        var id = app.AddProject("Fire/Police Hall", "P-7");
        var folder = ProjectFolder(app, id);
        WriteFile(folder, "Plans/Arch/A101.pdf", new string('x', 2048));
        WriteFile(folder, "Specs/spec.txt", "specs");
        WriteFile(folder, "readme.txt", "hello");
        var output = Path.Combine(app.DataFolder, "out.dpr");
        // The setup only matches when the suggested file name is "FirePolice Hall.dpr", so the
        // test also checks that the "/" is dropped from the project name. Any other prompt call
        // gets no result.
        app.JSInterop.Setup<string?>("prompt", i => Equals(i.Arguments[1], "FirePolice Hall.dpr")).SetResult(output);

        var page = app.Render<ProjectExport>(p => p.Add(e => e.ProjectId, (int)id));
        // Three files lie in three places: one in Plans, one in Specs and one at the root. All
        // three start out selected.
        page.WaitForAssertion(() => Assert.Equal("3 files selected", page.Find(".estimate-note").TextContent), Wait);
        // The sizes appear in the page's listing order. The 2048-byte plan shows as "2 KB" and
        // each five-character text file as "5 B".
        Assert.Equal(["5 B", "2 KB", "5 B"], page.FindAll(".folder-size").Select(s => s.TextContent));
        // Unticking Specs drops its one file, so the count goes from 3 to 2.
        page.Find("#folder-Specs").Change(false);
        page.WaitForAssertion(() => Assert.Equal("2 files selected", page.Find(".estimate-note").TextContent), Wait);
        // A metadata-only export shows a fixed size range instead of a sum of files. It is
        // switched off again so that the export below still includes the chosen files.
        page.Find("#metadataOnly").Change(true);
        Assert.Equal("~10-50 KB", page.Find(".estimate-size").TextContent);
        page.Find("#metadataOnly").Change(false);

        page.Find(".export-actions .btn-primary").Click();
        // The success alert shows the path that the stubbed prompt returned.
        page.WaitForAssertion(() => Assert.Equal(output, page.Find(".alert-success code").TextContent), Wait);
        using var zip = ZipFile.OpenRead(output);
        // Files go under a "files/" prefix and keep their relative paths with forward slashes.
        // Specs is absent because it was unticked. The names are sorted, so the assertion does not
        // depend on the order of entries in the archive.
        Assert.Equal(["files/Plans/Arch/A101.pdf", "files/readme.txt", "manifest.json", "project.json"], zip.Entries.Select(e => e.FullName).Order());
    }

    /// <summary>
    /// The package comes from a separate TestApp holding one project, one note and one file in
    /// Plans, so the import lands in a database that has never seen it.
    /// </summary>
    [Fact]
    public async Task Import_page_previews_the_package_then_creates_the_project_with_its_notes_and_files_and_opens_it()
    {
        string package;
        using (var source = new TestApp())
        {
            var id = source.AddProject("Fire Station 3", "FS-3");
            source.AddNote(id, "Pre-bid walk", new DateTime(2026, 3, 2));
            WriteFile(ProjectFolder(source, id), "Plans/E1.pdf", "plan");
            package = await source.Get<IProjectExportImportService>().ExportProjectAsync(
                new ExportOptions { ProjectId = (int)id, OutputPath = Path.Combine(source.DataFolder, "fs3.dpr"), IncludedFolders = ["Plans"] }, NoProgress);
        }
        using var app = new TestApp();
        // This call only points the target's files root into its data folder before the import.
        // The path returned for id 0 is not used.
        ProjectFolder(app, 0);
        // Every prompt call returns the package path, so the "select file" button picks the
        // package.
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(package);

        var page = app.Render<ProjectImport>();
        page.Find(".no-file-selected button").Click();
        page.WaitForAssertion(() => Assert.Equal("fs3.dpr", page.Find(".file-name").TextContent), Wait);
        // The first primary footer click moves from file selection to the package preview.
        page.Find(".wizard-footer .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Equal("Fire Station 3", page.Find(".value.fw-bold").TextContent), Wait);
        Assert.Contains("FS-3", page.FindAll(".summary-row .value").Select(v => v.TextContent));
        Assert.Contains("Full Package", page.Markup);
        // The six preview counters are zero except two, which matches the package's one note and
        // one file.
        Assert.Equal(["0", "0", "0", "0", "1", "1"], page.FindAll(".stat-value").Select(v => v.TextContent));

        // The second primary footer click runs the import itself.
        page.Find(".wizard-footer .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Import Successful!", page.Markup), Wait);
        Assert.Equal("1", page.Find(".import-stats .stat-value").TextContent);
        // Import assigns a new id, so the project is found again by its name and number.
        var newId = (int)app.Sql("SELECT Id FROM Projects WHERE ProjectName = 'Fire Station 3' AND ProjectNumber = 'FS-3'");
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM ProjectNotes WHERE ProjectId = $p0 AND Title = 'Pre-bid walk'", newId));
        // The file lands at Plans/E1.pdf inside the new project's folder, under the root set
        // earlier.
        Assert.Equal("plan", File.ReadAllText(Path.Combine(ProjectFolder(app, newId), "Plans", "E1.pdf")));
        page.Find(".success-actions .btn-primary").Click();
        Assert.EndsWith($"/projects/{newId}/edit", app.Get<NavigationManager>().Uri);
    }

    [Fact]
    public async Task A_project_exported_and_imported_into_a_fresh_data_folder_comes_back_equal()
    {
        using var source = new TestApp();
        var id = source.AddProject("Clinic", "C-1");
        // Nearly every project column is set, with lookups and decimals, so that the serialized
        // comparison below covers them all after the round trip.
        source.Sql("""
            UPDATE Projects SET Description = 'Two storeys', ProjectTypeId = (SELECT Id FROM ProjectTypes WHERE Name = 'Healthcare'),
              PhaseTypeId = 3, StatusTypeId = 1, PlansStatusTypeId = 2, StateId = (SELECT Id FROM States WHERE Code = 'OR'),
              Address = '1 Main', Address2 = 'Suite 2', City = 'Salem', ZipCode = '97301', BidDate = $p0, BidTime = '2:00 PM',
              BidLocation = 'City Hall', PreBidDate = $p1, PreBidTime = '10:00 AM', PreBidLocation = 'Site', EstimateLow = 1500000.5,
              EstimateHigh = 2000000, EstimateDescription = 'Range', PlansCount = 40, SpecsCount = 2, ProjectUrl = 'http://plans.local/c1',
              Notes = 'Public', InternalNotes = 'Private', IsPublic = 1, IsFeatured = 1, AwardDate = $p2 WHERE Id = $p3
            """, new DateTime(2026, 5, 1, 14, 0, 0), new DateTime(2026, 4, 10), new DateTime(2026, 6, 1), id);
        source.AddNote(id, "Reminder", new DateTime(2026, 4, 30), completed: true);
        // This note has a NULL title, is pinned and has a fixed creation time, which checks that
        // nulls and original timestamps survive import.
        source.Sql("INSERT INTO ProjectNotes (ProjectId, Title, Content, IsPinned, CreatedDate) VALUES ($p0, NULL, 'Pinned text', 1, $p1)", id, new DateTime(2025, 1, 2, 3, 4, 5));
        // Contact 1 is referenced by a bidder, and contact 2 has two people and a project-contact
        // role. The bid package is inserted right before the bidder, so last_insert_rowid() gives
        // the bidder its package id. The alternate bids JSON holds a negative amount.
        source.Sql("""
            INSERT INTO Contacts (CompanyName, City, StateId, Phone2) VALUES ('Ace Electric', 'Salem', (SELECT Id FROM States WHERE Code = 'OR'), '555-0101');
            INSERT INTO ContactCategories (ContactId, CategoryId) SELECT 1, Id FROM Categories WHERE Name = 'Electrical';
            INSERT INTO ContactNotes (ContactId, NoteText, CreatedDate) VALUES (1, 'Fast', $p1);
            INSERT INTO Contacts (CompanyName) VALUES ('Stone Architects');
            INSERT INTO ContactPersons (ContactId, FirstName, LastName, Email, IsPrimary) VALUES (2, 'Ann', 'Stone', 'ann@stone.local', 1), (2, 'Bo', 'Ray', NULL, 0);
            INSERT INTO ProjectContacts (ProjectId, ContactId, ProjectContactTypeId, IsPlansFrom, Notes) VALUES ($p0, 2, 2, 1, 'Design lead');
            INSERT INTO ProjectBidPackages (ProjectId, PackageNumber, Name, CategoryId, EstimatedValue)
              VALUES ($p0, '26', 'Power', (SELECT Id FROM Categories WHERE Name = 'Electrical'), 90000);
            INSERT INTO ProjectBidders (ProjectId, ContactId, BidPackageId, BidderTypeId, BidAmount, BidderNote, IsAwarded, IsResponsive, AlternateBidsJson, BidSubmittedDate)
              VALUES ($p0, 1, last_insert_rowid(), 2, 85000.5, 'Low', 1, 0, '[{"Name":"Alt 1","Amount":-500}]', $p1);
            INSERT INTO ProjectAddenda (ProjectId, AddendaTypeId, AddendaNumber, Title, Remarks, FileSize, CreatedDate) VALUES ($p0, 3, '1', 'Specs', 'Div 26', 10, $p1)
            """, id, new DateTime(2026, 3, 3, 9, 30, 0));
        var folder = ProjectFolder(source, id);
        // The nested folder and file names contain spaces. The root file "bid form.txt" is
        // exported only because IncludeRootFiles is set.
        WriteFile(folder, "Specs/Div 03/concrete.txt", "3000 psi");
        WriteFile(folder, "bid form.txt", "form");
        var package = await source.Get<IProjectExportImportService>().ExportProjectAsync(new ExportOptions
        {
            ProjectId = (int)id, OutputPath = Path.Combine(source.DataFolder, "c.dpr"), IncludedFolders = ["Specs"], IncludeRootFiles = true,
        }, NoProgress);

        using var target = new TestApp();
        ProjectFolder(target, 0);
        var result = await target.Get<IProjectExportImportService>().ImportProjectAsync(new ImportOptions { PackagePath = package }, NoProgress);

        Assert.True(result.Success);
        // Two files are expected: concrete.txt from Specs and the root file.
        Assert.Equal((2, 0), (result.FilesCopied, result.FilesFailed));
        Assert.Empty(result.Warnings);
        var original = (await source.Get<ProjectService>().GetProjectByIdAsync((int)id))!;
        var copy = (await target.Get<ProjectService>().GetProjectByIdAsync(result.ProjectId!.Value))!;
        (copy.Id, copy.CreatedDate) = (original.Id, original.CreatedDate);
        Assert.Equal(JsonSerializer.Serialize(original), JsonSerializer.Serialize(copy));
        // Each note becomes one concatenated string. ifnull is needed because in SQLite "||" with
        // a NULL operand yields NULL, which would lose the whole row, for example the note with no
        // title.
        const string notes = "SELECT group_concat(ifnull(Title, '-') || Content || ifnull(DueDate, '-') || IsPinned || IsCompleted || CreatedDate, '|') FROM ProjectNotes";
        Assert.Equal(Text(source, notes), Text(target, notes));
        Assert.Equal(await RelatedRows(source, (int)id), await RelatedRows(target, copy.Id));
        // Validating the package reads its manifest again. The counts include both notes and both
        // contacts referenced by the bidder and the project contact.
        Assert.Equal("""{"Addenda":1,"BidPackages":1,"Bidders":1,"ProjectContacts":1,"Notes":2,"ReferencedContacts":2}""",
            JsonSerializer.Serialize((await target.Get<IProjectExportImportService>().ValidatePackageAsync(package)).Manifest.EntityCounts));
        var copyFolder = ProjectFolder(target, copy.Id);
        Assert.Equal("3000 psi", File.ReadAllText(Path.Combine(copyFolder, "Specs", "Div 03", "concrete.txt")));
        Assert.Equal("form", File.ReadAllText(Path.Combine(copyFolder, "bid form.txt")));
    }

    [Fact]
    public void Contacts_like_local_ones_are_offered_best_match_first_and_imported_as_decided()
    {
        using var app = new TestApp();
        // The local contacts get ids 1 to 4 in this order: Acme Electric Supply, Acme Electric,
        // Brick Co, Delta Steel Co.
        app.Sql("INSERT INTO Contacts (CompanyName, City) VALUES ('Acme Electric Supply', 'Salem'), ('Acme Electric', 'Salem'), ('Brick Co', NULL), ('Delta Steel Co', NULL)");
        // The package is metadata only. Its contact 1 is close to two local Acme rows, contact 2
        // equals Brick Co, contact 3 is close to Delta Steel Co, and contact 4 has no local
        // look-alike.
        var package = Package(app,
            ("manifest.json", """{"FormatVersion":1,"ProjectName":"Depot","IsMetadataOnly":true,"EntityCounts":{"ReferencedContacts":4}}"""),
            ("project.json", """
                {"Project":{"ProjectName":"Depot"},"BidPackages":[{"Id":7,"Name":"Masonry"}],
                 "Bidders":[{"ContactId":1,"BidPackageId":7},{"ContactId":2,"BidPackageId":7},{"ContactId":3}],"ProjectContacts":[{"ContactId":1},{"ContactId":2},{"ContactId":4}],
                 "Contacts":[
                  {"OriginalId":1,"CompanyName":"ACME Electric, Inc.","City":"Salem","StateCode":"OR","UsedByBidders":true},
                  {"OriginalId":2,"CompanyName":"Brick Co"},
                  {"OriginalId":3,"CompanyName":"Delta Steel","StateCode":"WA"},
                  {"OriginalId":4,"CompanyName":"Zed Plumbing"}]}
                """));
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(package);
        var page = app.Render<ProjectImport>();
        page.Find(".no-file-selected button").Click();
        page.WaitForAssertion(() => page.Find(".file-name"), Wait);
        page.Find(".wizard-footer .btn-primary").Click();
        // Three match cards appear, one each for package contacts 1 to 3. Zed Plumbing gets no
        // card.
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".match-card").Count), Wait);

        // The badges run card by card. Card 1 lists two candidates with the better one first, then
        // cards 2 and 3 list one candidate each.
        Assert.Equal(["85% match", "60% match", "90% match", "75% match"], page.FindAll(".confidence-badge").Select(b => b.TextContent.Trim()));
        Assert.Contains("Bidder", page.FindAll(".match-card")[0].TextContent);
        // Card 1 starts with its top candidate, local contact 2, selected.
        Assert.True(page.Find("#match-1-2").HasAttribute("checked"));
        // Package contact 1 is skipped and contact 3 is imported as new. Contact 2 keeps its
        // default match to local Brick Co.
        page.Find("#skip-1").Change(true);
        page.Find("#new-3").Change(true);
        Assert.True(page.Find("#skip-1").HasAttribute("checked"));
        page.Find(".wizard-footer .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Import Successful!", page.Markup), Wait);

        // Local contacts 1 to 4 stay unchanged. Delta Steel (WA) is added as id 5 and Zed Plumbing
        // as id 6. The skipped ACME contact is not added.
        Assert.Equal(
            "Acme Electric Supply|Acme Electric|Brick Co|Delta Steel Co|Delta Steel WA|Zed Plumbing",
            Text(app, "SELECT group_concat(CompanyName || ifnull(' ' || s.Code, ''), '|') FROM (SELECT * FROM Contacts ORDER BY ContactId) c LEFT JOIN States s ON s.Id = c.StateId"));
        // The bidder of skipped contact 1 is dropped. Bidder 2 is remapped to Brick Co (3) and to
        // the imported Masonry package. Bidder 3 becomes Delta Steel (5) with no package.
        Assert.Equal("Brick Co 3 Masonry|Delta Steel 5 -", Text(app, """
            SELECT group_concat(c.CompanyName || ' ' || c.ContactId || ' ' || ifnull(p.Name, '-'), '|') FROM (SELECT * FROM ProjectBidders ORDER BY Id) b
            JOIN Contacts c ON c.ContactId = b.ContactId LEFT JOIN ProjectBidPackages p ON p.Id = b.BidPackageId
            """));
        // The project contacts map this way: package contact 1 is skipped, contact 2 becomes local
        // 3 and contact 4 becomes the new 6.
        Assert.Equal("3|6", Text(app, "SELECT group_concat(ContactId, '|') FROM (SELECT ContactId FROM ProjectContacts ORDER BY Id)"));
    }

    [Fact]
    public async Task A_damaged_package_is_refused_or_leaves_nothing_behind_and_files_cannot_escape_the_project_folder()
    {
        using var app = new TestApp();
        var service = app.Get<IProjectExportImportService>();
        var notZip = Path.Combine(app.DataFolder, "notes.dpr");
        File.WriteAllText(notZip, "just text");
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(notZip);
        var page = app.Render<ProjectImport>();
        page.Find(".no-file-selected button").Click();
        page.WaitForAssertion(() => page.Find(".file-name"), Wait);
        page.Find(".wizard-footer .btn-primary").Click();
        // A plain text file is refused with an alert that names the file.
        page.WaitForAssertion(() => Assert.Contains("notes.dpr is not a Desktop Planroom package", (string)app.JSInterop.VerifyInvoke("alert").Arguments[0]!), Wait);
        // The wizard stays on its file selection step.
        Assert.Contains("Select Package File", page.Markup);

        const string manifest = """{"FormatVersion":1,"ProjectName":"X"}""";
        var noData = await Assert.ThrowsAsync<InvalidDataException>(() => service.ValidatePackageAsync(Package(app, ("manifest.json", manifest))));
        Assert.Equal("The package is damaged: it has no project.json.", noData.Message);
        var badNote = Package(app, ("manifest.json", manifest), ("project.json", """{"Project":{"ProjectName":"X"},"Notes":[{"Content":null}]}"""));
        // A note with null content makes the import throw. The zero project count that follows
        // shows that no partial project is left behind.
        await Assert.ThrowsAnyAsync<Exception>(() => service.ImportProjectAsync(new ImportOptions { PackagePath = badNote }, NoProgress));
        Assert.Equal(0, app.Sql("SELECT COUNT(*) FROM Projects"));

        var escaping = Package(app, ("manifest.json", manifest), ("project.json", """{"Project":{"ProjectName":"X"}}"""),
            ("files/ok.txt", "ok"), ("files/../../escaped.txt", "bad"));
        // With the root at DataFolder/files and the project folder one level below it,
        // "../../escaped.txt" would resolve to DataFolder/escaped.txt, which is the path checked
        // at the end.
        ProjectFolder(app, 0);
        var result = await service.ImportProjectAsync(new ImportOptions { PackagePath = escaping }, NoProgress);
        // The import still succeeds: the one normal file is copied, and the escaping entry is
        // counted as failed and reported in a single warning.
        Assert.Equal((true, 1, 1), (result.Success, result.FilesCopied, result.FilesFailed));
        Assert.Contains("../../escaped.txt was not copied", result.Warnings.Single());
        Assert.False(File.Exists(Path.Combine(app.DataFolder, "escaped.txt")));
    }
}
