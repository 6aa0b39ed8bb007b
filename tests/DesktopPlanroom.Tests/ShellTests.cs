/*
 * Checks the application shell end to end on top of TestApp: database creation and migration, the
 * main layout, dashboard counts, back and forward history, the background search indexer with its
 * status indicator, the web-account session, the AI allowance, and reminders. A restart is
 * simulated by disposing one TestApp and building another on the same DataFolder, so only what was
 * written to disk survives. The web-account tests start the stub server on port 0, so the OS picks
 * a free port, then pass its bound address to TestApp through the WebAccount:BaseUrl setting.
 */
using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using DesktopPlanroom.Services;
using DesktopPlanroom.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.Sqlite;
using WebAccountStub;

namespace DesktopPlanroom.Tests;

public class ShellTests
{
    [Fact]
    public void Start_creates_both_databases_with_seed_data_and_renders_the_shell()
    {
        using var app = new TestApp();

        Assert.True(File.Exists(Path.Combine(app.DataFolder, "planroom.db")));
        Assert.True(File.Exists(Path.Combine(app.DataFolder, "search.db")));
        // Both named project-contact types must exist, showing that seed data ran during startup.
        Assert.True(app.Sql("SELECT COUNT(*) FROM ProjectContactTypes WHERE Name IN ('Plan Room', 'Other')") == 2);
        Assert.True(app.Sql("SELECT COUNT(*) FROM States") > 50);

        // The layout is given a fixed Body fragment to prove it renders the page content along
        // with its nav links.
        var layout = app.Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(b => b.AddContent(0, "page body"))));
        var links = layout.FindAll("a.nav-link").Select(a => a.GetAttribute("href")).ToList();
        Assert.Contains("projects", links);
        Assert.Contains("reminders", links);
        Assert.Contains("page body", layout.Markup);
    }

    /// <summary>
    /// A database file made before later columns existed must be migrated as soon as TestApp starts
    /// on that folder.
    /// </summary>
    [Fact]
    public void Migrations_bring_an_older_file_up_to_date_before_anything_reads_it()
    {
        var folder = Directory.CreateTempSubdirectory("dp-test-").FullName;
        // Pooling=false makes Dispose close the file itself, so no pooled connection holds the old
        // file while the program opens it.
        using (var old = new SqliteConnection($"Data Source={Path.Combine(folder, "planroom.db")};Pooling=false"))
        {
            old.Open();
            using var create = old.CreateCommand();
            create.CommandText = "CREATE TABLE Projects (Id INTEGER PRIMARY KEY, ProjectName TEXT NOT NULL); INSERT INTO Projects (ProjectName) VALUES ('Old school');";
            create.ExecuteNonQuery();
        }

        using var app = new TestApp(folder);

        // The old row gained BidDate as null and IsPublic as 0, showing the new columns were added
        // with those values.
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Projects WHERE BidDate IS NULL AND IsPublic = 0"));
    }

    /// <summary>
    /// The dashboard shows one project and two contacts. A folder chosen there is stored in the
    /// database, so a second TestApp on the same folder reads the same path back.
    /// </summary>
    [Fact]
    public async Task Dashboard_shows_counts_and_keeps_the_browsed_folder_after_a_restart()
    {
        string folder;
        using (var app = new TestApp())
        {
            folder = app.DataFolder;
            app.AddProject("Library");
            app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Acme'), ('Brick Co')");
            // The folder button's JS prompt call is answered with this path, because bUnit has no
            // real browser.
            app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("/data/projects");

            var home = app.Render<Home>();
            // Looks for an element whose whole text is "1" (the project count); "2" is the contact
            // count.
            Assert.Contains(home.FindAll("*").Select(e => e.TextContent.Trim()), t => t == "1");
            Assert.Contains(home.FindAll("*").Select(e => e.TextContent.Trim()), t => t == "2");

            home.Find(".folder-path button").Click();
            home.WaitForAssertion(() => Assert.Equal("/data/projects", home.Find(".path-text").TextContent));
        }

        using var restarted = new TestApp(folder);
        Assert.Equal("/data/projects", await restarted.Get<AppSettingsService>().GetProjectFilesFolderAsync());
    }

    /// <summary>
    /// History starts at the base URI, then /projects and /contacts; nav button 0 goes back and
    /// button 1 goes forward, and Alt+Left and Alt+Right do the same.
    /// </summary>
    [Fact]
    public void Header_back_and_forward_buttons_and_alt_arrows_move_through_visited_pages()
    {
        using var app = new TestApp();
        var navigation = app.Get<NavigationManager>();
        var layout = app.Render<MainLayout>();
        navigation.NavigateTo("/projects");
        navigation.NavigateTo("/contacts");

        layout.FindAll("button.nav-btn")[0].Click();
        Assert.EndsWith("/projects", navigation.Uri);
        layout.Find("div.page").KeyDown(new KeyboardEventArgs { AltKey = true, Key = "ArrowLeft" });
        // Two steps back from /contacts lands on the starting page, where Back must be disabled.
        Assert.Equal(navigation.BaseUri, navigation.Uri);
        Assert.True(layout.FindAll("button.nav-btn")[0].HasAttribute("disabled"));
        // Alt+Right returns to /projects, and the forward button then reaches /contacts.
        layout.Find("div.page").KeyDown(new KeyboardEventArgs { AltKey = true, Key = "ArrowRight" });
        layout.FindAll("button.nav-btn")[1].Click();
        Assert.EndsWith("/contacts", navigation.Uri);

        // A new page drops the forward history.
        layout.FindAll("button.nav-btn")[0].Click();
        // Going back to /projects and then opening /search drops /contacts from the forward
        // history, so Forward is disabled.
        navigation.NavigateTo("/search");
        Assert.True(layout.FindAll("button.nav-btn")[1].HasAttribute("disabled"));
    }

    [Fact]
    public void Index_indicator_shows_the_worker_indexing_and_returns_to_idle()
    {
        using var app = new TestApp();
        var projectId = app.AddProject("Fire Station 9");
        var textFile = Path.Combine(app.DataFolder, "spec.txt");
        File.WriteAllText(textFile, "hydrant spacing");
        var indexing = app.Get<SearchIndexingService>();
        var seen = new List<(int Queue, bool Running)>();
        // The event can fire on the worker's thread, so the list is locked; each call records the
        // queue length and whether indexing is running.
        indexing.StatusChanged += (_, _) => { var s = indexing.GetStatusAsync().Result; lock (seen) seen.Add((s.QueueCount, s.IsRunning)); };
        var indicator = app.Render<IndexStatusIndicator>();

        indexing.QueueProject((int)projectId);
        indexing.QueueFile((int)projectId, textFile);

        // The indicator renders nothing when idle; waiting for empty markup, up to 10 seconds,
        // means the worker has drained both queued items.
        indicator.WaitForAssertion(() => Assert.Empty(indicator.Markup.Trim()), TimeSpan.FromSeconds(10));
        lock (seen) Assert.Contains(seen, s => s.Running);
        using var search = app.Get<SearchDatabaseService>().OpenConnection();
        using var command = search.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM SearchIndex WHERE SearchIndex MATCH 'hydrant OR station'";
        // The full-text query finds two entries: the project, through "Station" in its name, and
        // the text file, through "hydrant".
        Assert.Equal(2L, command.ExecuteScalar());
    }

    [Fact]
    public async Task Web_account_sign_in_shows_user_and_credits_and_the_session_survives_a_restart()
    {
        // Port 0 lets the OS choose a free port; server.Urls then holds the address the stub
        // actually bound.
        await using var server = WebAccountServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var settings = new Dictionary<string, string?> { ["WebAccount:BaseUrl"] = server.Urls.First() };
        string folder;
        using (var app = new TestApp(settings: settings))
        {
            folder = app.DataFolder;
            var layout = app.Render<MainLayout>();
            layout.Find("button[title='Sign in to Web Platform']").Click();
            // Submitting with both fields empty shows the error without calling the server.
            layout.Find("form").Submit();
            Assert.Contains("Enter your e-mail address and password.", layout.Find(".web-login-error").TextContent);

            layout.Find("#web-login-email").Input("estimator@example.com");
            layout.Find("#web-login-password").Input("secret");
            layout.Find("form").Submit();

            // The header shows the part of the e-mail before the @.
            layout.WaitForAssertion(() => Assert.Equal("estimator", layout.Find(".user-email-link").TextContent));
            Assert.Contains("0 credits", layout.Find(".credits-badge").TextContent);
            layout.WaitForAssertion(() => Assert.Empty(layout.FindAll(".modal")));
        }

        // A second TestApp on the same folder restores the stored session without signing in
        // again.
        using (var restarted = new TestApp(folder, settings))
        {
            var layout = restarted.Render<MainLayout>();
            layout.WaitForAssertion(() => Assert.Equal("estimator", layout.Find(".user-email-link").TextContent));
            layout.Find("button[title='Sign out of Web Platform']").Click();
            layout.WaitForAssertion(() => layout.Find("button[title='Sign in to Web Platform']"));
        }

        using var afterSignOut = new TestApp(folder, settings);
        // After the sign-out, a third start finds no session to restore.
        Assert.False(await afterSignOut.Get<WebPublishService>().TryRestoreSessionAsync());
    }

    [Fact]
    public async Task Dashboard_shows_the_ai_allowance_the_account_answers()
    {
        await using var server = WebAccountServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(server.Urls.First()) };
        (await http.PostAsJsonAsync("/test/accounts/pm@example.com/ai", new { spendingLimit = 20m, spendingUsed = 5m, apiKey = "sk-test" })).EnsureSuccessStatusCode();
        using var app = new TestApp(settings: new() { ["WebAccount:BaseUrl"] = server.Urls.First() });
        Assert.True((await app.Get<WebPublishService>().LoginAsync("pm@example.com", "pw")).Success);

        var home = app.Render<Home>();

        Assert.Contains("$20.00", home.Markup);
        Assert.Contains("$5.00", home.Markup);
        // Signing in stores the account's AI key in the app's settings under
        // WebPublishService.AiApiKeySettingKey.
        Assert.Equal("sk-test", await app.Get<AppSettingsService>().GetValueAsync(WebPublishService.AiApiKeySettingKey));
    }

    /// <summary>
    /// Reminders are notes with a due date. Completed and undated notes are hidden by default, and
    /// only the incomplete note that is past due counts toward the toast.
    /// </summary>
    [Fact]
    public void Reminders_page_groups_by_due_date_and_marks_complete_and_the_toast_counts_overdue()
    {
        using var app = new TestApp();
        var projectId = app.AddProject("Clinic", "P-7");
        var today = DateTime.Today;
        app.AddNote(projectId, "Overdue RFI", today.AddDays(-2));
        // Due at 15:00 today, so it falls in the today section, not the overdue one.
        app.AddNote(projectId, "Due today", today.AddHours(15));
        app.AddNote(projectId, "Far away", today.AddDays(40));
        app.AddNote(projectId, "Done long ago", today.AddDays(-9), completed: true);
        app.AddNote(projectId, "No date", null);

        var page = app.Render<Reminders>();

        Assert.Contains("Overdue RFI", page.Find(".overdue-section").TextContent);
        Assert.Contains("Due today", page.Find(".today-section").TextContent);
        Assert.Contains("Far away", page.Find(".later-section").TextContent);
        Assert.DoesNotContain("Done long ago", page.Markup);
        Assert.DoesNotContain("No date", page.Markup);

        var layout = app.Render<MainLayout>();
        // The completed note is also past due but is not counted, so the toast reports one.
        Assert.Contains("1 overdue reminder", layout.Find(".reminder-toast").TextContent);

        page.Find(".overdue-section .completion-toggle").Click();
        page.WaitForAssertion(() => Assert.DoesNotContain("Overdue RFI", page.Markup));
        Assert.Equal(0, app.Get<ProjectService>().GetOverdueReminderCountAsync().Result);

        // Showing completed notes brings back the one just completed, and reopening it raises the
        // overdue count to 1 again.
        page.Find("#showCompleted").Change(true);
        page.WaitForAssertion(() => Assert.Contains("Done long ago", page.Markup));
        page.FindAll(".reminder-card.completed").First(c => c.TextContent.Contains("Overdue RFI")).QuerySelector(".completion-toggle")!.Click();
        page.WaitForAssertion(() => Assert.Equal(1, app.Get<ProjectService>().GetOverdueReminderCountAsync().Result));
    }

    /// <summary>
    /// With daysAhead 0, the list holds overdue notes and those due any time today; null removes
    /// the day limit.
    /// </summary>
    [Fact]
    public async Task Reminder_queries_agree_on_overdue_today_and_the_day_limit()
    {
        using var app = new TestApp();
        var projectId = app.AddProject("Bridge");
        var today = DateTime.Today;
        app.AddNote(projectId, "yesterday", today.AddDays(-1));
        // Due at 23:59 today, which is due now but not yet overdue, so only "yesterday" is counted
        // as overdue.
        app.AddNote(projectId, "tonight", today.AddHours(23).AddMinutes(59));
        app.AddNote(projectId, "tomorrow", today.AddDays(1));
        var projects = app.Get<ProjectService>();

        var dueNow = await projects.GetUpcomingRemindersAsync(daysAhead: 0, includeCompleted: false);

        Assert.Equal(["yesterday", "tonight"], dueNow.Select(n => n.Title));
        Assert.Equal(1, await projects.GetOverdueReminderCountAsync());
        Assert.Equal(3, (await projects.GetUpcomingRemindersAsync(null, false)).Count);
        // Each reminder carries the name of the project it belongs to.
        Assert.Equal("Bridge", dueNow[0].ProjectName);
    }
}
