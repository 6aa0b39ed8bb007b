/*
 * Exercises full-text search end to end. Projects and files are queued on SearchIndexingService, a
 * background worker writes them into search.db under the test app's data folder, and
 * SearchService, the Search page and the project tabs read them back. Because indexing runs in the
 * background, each test polls with Indexed until a query returns the expected hits before it
 * checks results or UI. Names turns hits into sorted strings, so assertions ignore ranking.
 * WritePdf builds small multi-page PDFs so that page-level hits can be checked.
 */
using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DesktopPlanroom.Tests;

public class SearchTests
{
    [Fact]
    public async Task A_queued_project_and_an_added_file_are_indexed_while_the_header_shows_it_and_a_changed_file_is_reindexed()
    {
        string folder, notes;
        // The first app is disposed and a second one is opened over the same folder, so the edit
        // to notes.txt made at the end of this block has to be picked up by the restarted app.
        using (var app = new TestApp())
        {
            folder = app.DataFolder;
            var projectId = (int)app.AddProject("Fire Station 9");
            await app.Get<AppSettingsService>().SetProjectFilesFolderAsync(Path.Combine(folder, "files"));
            // The test expects Add Files to copy the picked file into the project's folder under
            // the files setting. This is the path that is edited later.
            notes = Path.Combine(folder, "files", $"Project {projectId}", "notes.txt");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "gravel base");
            // The stubbed prompt call returns the source path, so clicking Add Files picks
            // notes.txt from the data folder root without a dialog.
            app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(Path.Combine(folder, "notes.txt"));
            var indicator = app.Render<IndexStatusIndicator>();
            var tab = app.Render<ProjectFilesTab>(p => p.Add(t => t.ProjectId, projectId));

            // An exclusive transaction on search.db stops the worker from writing, which keeps the
            // project and the file pending long enough to read the indicator's title.
            // Pooling=false makes disposing the connection really close it and release the lock.
            using (var hold = new SqliteConnection($"Data Source={Path.Combine(folder, "search.db")};Pooling=false"))
            {
                hold.Open();
                using var exclusive = hold.CreateCommand();
                exclusive.CommandText = "BEGIN EXCLUSIVE";
                exclusive.ExecuteNonQuery();
                app.Get<SearchIndexingService>().QueueProject(projectId);
                tab.Find("button:contains('Add Files')").Click();
                indicator.WaitForAssertion(() => Assert.Equal($"Indexing: Project {projectId} (1 in queue)", indicator.Find("div").GetAttribute("title")));
            }
            // Once the lock is gone the queue drains, and the indicator then renders no markup.
            // The wait is up to 10 seconds.
            indicator.WaitForAssertion(() => Assert.Empty(indicator.Markup.Trim()), TimeSpan.FromSeconds(10));
            // The OR query matches both the project name and the copied file's text.
            Assert.Equal(["Fire Station 9", "notes.txt"], await Names(app, "station OR gravel"));
            File.WriteAllText(notes, "crushed stone");
        }

        using var restarted = new TestApp(folder);
        // After the restart the new text must be found and the old text must be gone.
        await Indexed(restarted, "crushed", "notes.txt");
        Assert.Empty(await Names(restarted, "gravel"));
    }

    [Fact]
    public async Task Search_page_shows_marked_hits_and_opens_the_project_or_the_pdf_at_its_page_and_reports_a_bad_query()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Lincoln School", "LS-1");
        var pdf = Path.Combine(app.DataFolder, "specs.pdf");
        // The searched text sits on the second page, so its hit is reported as page 2.
        WritePdf(pdf, "General conditions", "Reinforced concrete footings");
        app.Get<SearchIndexingService>().QueueProject(projectId);
        app.Get<SearchIndexingService>().QueueFile(projectId, pdf);
        await Indexed(app, "concrete OR lincoln", "Lincoln School", "specs.pdf#2");
        var navigation = app.Get<NavigationManager>();
        var page = app.Render<Search>();
        var input = page.Find(".search-input");

        // Searching with an empty box leaves the page on its prompt instead of showing results.
        page.Find("button.btn-primary").Click();
        Assert.Contains("Search Across All Projects", page.Markup);
        input.Input("concrete");
        input.KeyPress(new KeyboardEventArgs { Key = "Enter" });
        page.WaitForAssertion(() => Assert.Contains("Page 2", page.Find("tbody tr").TextContent));
        Assert.Equal("Reinforced <mark>concrete</mark> footings", page.Find(".hit-snippet").InnerHtml);
        Assert.Contains("LS-1", page.Find("tbody tr").TextContent);
        page.Find("button[title='Open in PDF Viewer']").Click();
        // The PDF viewer URL carries the escaped file path and the hit's page.
        Assert.EndsWith($"/pdfviewer?FilePath={Uri.EscapeDataString(pdf)}&Page=2", navigation.Uri);

        input.Input("lincoln");
        page.Find("button.btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Project Info", page.Find("tbody tr").TextContent));
        page.Find("button[title='Open Project']").Click();
        Assert.EndsWith($"/projects/{projectId}/edit", navigation.Uri);

        // An unclosed quote is a bad query and must show the error alert rather than throw.
        input.Input("\"lincoln");
        page.Find("button.btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Search Error", page.Find(".alert-danger").TextContent));
    }

    [Fact]
    public async Task Project_search_tab_finds_only_its_project_opens_a_pdf_hit_at_its_page_and_rebuilds_the_index()
    {
        using var app = new TestApp();
        var mine = (int)app.AddProject("Clinic");
        var other = (int)app.AddProject("Depot");
        var files = Path.Combine(app.DataFolder, "files");
        await app.Get<AppSettingsService>().SetProjectFilesFolderAsync(files);
        Directory.CreateDirectory(Path.Combine(files, $"Project {mine}", "Plans"));
        Directory.CreateDirectory(Path.Combine(files, $"Project {other}"));
        var pdf = Path.Combine(files, $"Project {mine}", "Plans", "A-101.pdf");
        WritePdf(pdf, "site plan", "roof drains");
        // old.txt is indexed and then deleted, while A-101.pdf is never queued. Only the rebuild
        // can remove the first and add the second.
        var stale = Path.Combine(files, $"Project {mine}", "old.txt");
        File.WriteAllText(stale, "roof drains");
        File.WriteAllText(Path.Combine(files, $"Project {other}", "drains.txt"), "roof drains");
        app.Get<SearchIndexingService>().QueueFile(mine, stale);
        app.Get<SearchIndexingService>().QueueFile(other, Path.Combine(files, $"Project {other}", "drains.txt"));
        await Indexed(app, "drains", "drains.txt", "old.txt");
        File.Delete(stale);
        var tab = app.Render<ProjectSearchTab>(p => p.Add(t => t.ProjectId, mine));

        tab.Find("button[title='Rebuild search index']").Click();
        // The rebuild runs only after confirming in the modal. Waiting for the modal to close
        // comes before polling the index.
        tab.Find(".modal-footer .btn-warning").Click();
        tab.WaitForAssertion(() => Assert.Empty(tab.FindAll(".modal")));
        // The other project's drains.txt is still indexed after the rebuild.
        await Indexed(app, "drains", "A-101.pdf#2", "drains.txt");
        tab.Find(".search-input").Input("drains");
        tab.Find(".search-input").KeyPress(new KeyboardEventArgs { Key = "Enter" });
        // TextContent joins the cells with no separator, so the file name and page label run
        // together.
        tab.WaitForAssertion(() => Assert.Contains("A-101.pdfPage 2", tab.Find("tbody tr").TextContent));
        // The project tab filters by project, so the other project's drains.txt hit does not
        // appear.
        Assert.Single(tab.FindAll("tbody tr"));
        tab.Find("button[title='Open file']").Click();
        Assert.EndsWith($"/pdfviewer?FilePath={Uri.EscapeDataString(pdf)}&Page=2", app.Get<NavigationManager>().Uri);
    }

    [Fact]
    public async Task Queries_follow_the_help_syntax_page_and_filter_and_snippets_encode_the_text_around_the_marks()
    {
        using var app = new TestApp();
        var alpha = (int)app.AddProject("Alpha");
        var beta = (int)app.AddProject("Beta");
        var indexing = app.Get<SearchIndexingService>();
        void Add(int projectId, string name, string text)
        {
            File.WriteAllText(Path.Combine(app.DataFolder, name), text);
            indexing.QueueFile(projectId, Path.Combine(app.DataFolder, name));
        }
        Add(alpha, "one.txt", "concrete foundation with reinforced concrete & <rebar>");
        Add(alpha, "two.txt", "steel frame, electrical temporary");
        Add(beta, "three.txt", "aluminum windows, electrical");
        Add(beta, "four.txt", "foundation of reinforced stone and concrete");
        WritePdf(Path.Combine(app.DataFolder, "plans.pdf"), "cover sheet", "concrete slab");
        indexing.QueueFile(alpha, Path.Combine(app.DataFolder, "plans.pdf"));
        await Indexed(app, "concrete", "four.txt", "one.txt", "plans.pdf#2");
        var search = app.Get<SearchService>();

        // Separate terms must all match, so two.txt and three.txt are excluded.
        Assert.Equal(["four.txt", "one.txt"], await Names(app, "concrete foundation"));
        Assert.Equal(["one.txt"], await Names(app, "\"reinforced concrete\""));
        Assert.Equal(["three.txt", "two.txt"], await Names(app, "steel OR aluminum"));
        Assert.Equal(["three.txt"], await Names(app, "electrical NOT temporary"));
        // A trailing asterisk matches by prefix and also reaches the PDF's page 2.
        Assert.Equal(["four.txt", "one.txt", "plans.pdf#2"], await Names(app, "concre*"));
        Assert.Equal(["one.txt", "plans.pdf#2"], await Names(app, "concrete", alpha));
        // The text around the mark is HTML-encoded: & becomes &amp; and the angle brackets around
        // rebar become &lt; and &gt;, while the mark tags stay raw.
        Assert.Equal("concrete foundation with reinforced concrete &amp; &lt;<mark>rebar</mark>&gt;",
            (await search.SearchAllAsync("rebar", 500, 0)).Hits.Single().Snippet);
        var first = await search.SearchAllAsync("electrical", 1, 0);
        var second = await search.SearchAllAsync("electrical", 1, 1);
        // Two files contain "electrical". With limit 1 and offset 0 there is one hit and more
        // remain. With offset 1 the last hit comes back and none remain.
        Assert.Equal((2, 1, true, 1, false), (first.TotalHits, first.Hits.Count, first.HasMore, second.Hits.Count, second.HasMore));
        Assert.Equal(1, second.Limit);
        // Each of these inputs must give HasError with no hits instead of throwing.
        foreach (var bad in new[] { "", "\"open", "A-101", "steel OR" })
        {
            var result = await search.SearchAllAsync(bad, 500, 0);
            Assert.True(result.HasError && result.Hits.Count == 0, bad);
        }
    }

    /// <summary>
    /// Each string becomes one Letter page with 12pt Helvetica at (50, 700). Hits number pages from
    /// 1, so the second string is page 2.
    /// </summary>
    private static void WritePdf(string path, params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            builder.AddPage(PageSize.Letter).AddText(text, 12, new PdfPoint(50, 700), font);
        }
        File.WriteAllBytes(path, builder.Build());
    }

    /// <summary>The hits as file name and "#page" (the project name for project data), sorted.</summary>
    private static async Task<string[]> Names(TestApp app, string query, int? projectId = null)
    {
        var search = app.Get<SearchService>();
        // A limit of 500 at offset 0 is large enough to return every hit these tests create.
        var results = projectId is int id ? await search.SearchProjectAsync(id, query, 500, 0) : await search.SearchAllAsync(query, 500, 0);
        return results.Hits.Select(h => h.FileName == "" ? h.ProjectName : h.FileName + (h.PageNumber is int page ? $"#{page}" : "")).Order().ToArray();
    }

    /// <summary>Waits for the background worker until the query gives these hits.</summary>
    private static async Task Indexed(TestApp app, string query, params string[] expected)
    {
        // Polls up to 200 times at 50 ms, about 10 seconds. The final Assert then reports the
        // actual hits if they never matched.
        for (var i = 0; i < 200 && !(await Names(app, query)).SequenceEqual(expected); i++)
        {
            await Task.Delay(50);
        }
        Assert.Equal(expected, await Names(app, query));
    }
}
