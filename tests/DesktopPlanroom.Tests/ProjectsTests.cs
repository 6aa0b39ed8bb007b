/*
 * Tests the projects list, the notes and contacts tabs, the new and edit project pages with their
 * overview, and the AI-driven smart paste and "new from documents" wizard, each rendered with
 * bUnit against its own TestApp. Rows are inserted by SQL that looks up lookup-table ids by name,
 * and results are checked both in the markup and in the database. The AI tests start an in-process
 * OpenAiServer stub on a free port. Canned replies are posted to its /test/replies endpoint, and
 * /test/requests shows what the app sent. AiApp points the app's endpoint setting at that stub and
 * stores an API key. Form helpers choose select options by their visible text and send the
 * option's value as a change event.
 */
using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using DesktopPlanroom.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using OpenAiStub;
using WebAccountStub;

namespace DesktopPlanroom.Tests;

public class ProjectsTests
{
    /// <summary>
    /// The run day, without a time, is the base for every bid date and due date, so the filters are
    /// tested relative to when the tests run.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// The parameters are $p0 name, $p1 bid date, $p2 city, $p3 phase and $p4 county. The name is
    /// reused as "N-" plus the name for the project number. State is always Ohio. A county or phase
    /// name that is not found leaves a NULL id. Callers use the returned value as the new project
    /// id.
    /// </summary>
    private static long AddProject(TestApp app, string name, DateTime? bidDate, string city = "Dayton", string phase = "Bidding", string county = "Montgomery County") =>
        app.Sql("""
            INSERT INTO Projects (ProjectName, ProjectNumber, BidDate, City, StateId, CountyId, PhaseTypeId)
            VALUES ($p0, 'N-' || $p0, $p1, $p2, (SELECT Id FROM States WHERE Code = 'OH'),
                    (SELECT c.Id FROM Counties c JOIN States s ON s.Id = c.StateId WHERE s.Code = 'OH' AND c.Name = $p4),
                    (SELECT Id FROM PhaseTypes WHERE Name = $p3))
            """, name, bidDate, city, phase, county);

    /// <summary>
    /// The project names in the order the table displays them, for comparing order as well as
    /// content.
    /// </summary>
    private static List<string> Names(IRenderedComponent<Projects> page) => page.FindAll("td.project-name a").Select(a => a.TextContent).ToList();

    /// <summary>
    /// The filter selects are found by position. The tests use index 0 for phase, 3 for state and 4
    /// for county.
    /// </summary>
    private static Task Choose(IRenderedComponent<Projects> page, int select, string option) =>
        Pick(page.FindAll(".filter-section select")[select], option);

    /// <summary>
    /// Single throws unless exactly one option has that text, so a typo fails the test instead of
    /// picking something else.
    /// </summary>
    private static Task Pick(AngleSharp.Dom.IElement select, string option) =>
        Set(select, select.QuerySelectorAll("option").Single(o => o.TextContent == option).GetAttribute("value"));

    private static Task Click(AngleSharp.Dom.IElement element) => element.ClickAsync(new MouseEventArgs());

    /// <summary>
    /// The change handler is awaited, so the component has finished updating before the next
    /// assertion reads it.
    /// </summary>
    private static Task Set(AngleSharp.Dom.IElement element, object? value) => element.ChangeAsync(new ChangeEventArgs { Value = value });

    [Fact]
    public async Task List_filters_by_bid_status_search_phase_state_and_county_and_shows_an_empty_list_right()
    {
        using var app = new TestApp();
        // Library bids in five days in Salem and Clinic bids later today in the Design phase. Old
        // Bridge's bid date is past and it is in Franklin County. Depot has no bid date.
        AddProject(app, "Library", Today.AddDays(5), city: "Salem");
        AddProject(app, "Clinic", Today.AddHours(14), phase: "Design");
        AddProject(app, "Old Bridge", Today.AddDays(-3), county: "Franklin County");
        AddProject(app, "Depot", null);

        var page = app.Render<Projects>();

        // Bidding (the default) is today's bids and later ones, soonest first.
        Assert.Equal(["Clinic", "Library"], Names(page));
        Assert.Contains("Today!", page.FindAll("tbody tr")[0].TextContent);
        Assert.Equal("Showing 1 - 2 of 2 projects", page.Find(".page-info").TextContent);
        await Click(page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "All"));
        Assert.Equal(["Clinic", "Library", "Old Bridge", "Depot"], Names(page));
        await Click(page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "Today"));
        Assert.Equal(["Clinic"], Names(page));
        // Archived lists only the project whose bid date has passed, and its date is shown muted.
        await Click(page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "Archived"));
        Assert.Equal(["Old Bridge"], Names(page));
        Assert.Contains("text-muted", page.Find("tbody td[style] span").ClassName);
        // TBD lists only the project with no bid date, marked with a secondary badge.
        await Click(page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "TBD"));
        Assert.Equal(["Depot"], Names(page));
        Assert.Contains("TBD", page.Find("tbody .badge.bg-secondary").TextContent);

        await Click(page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "All"));
        // "sal" matches Library's city, Salem, and Enter runs the search.
        page.Find("input.search-input").Input("sal");
        page.Find("input.search-input").KeyUp("Enter");
        Assert.Equal(["Library"], Names(page));
        // This clears the search, as the next assertion shows: with "sal" still applied, Design
        // would match nothing.
        await Click(page.Find(".search-section .btn-secondary"));
        await Choose(page, 0, "Design");
        Assert.Equal(["Clinic"], Names(page));
        await Choose(page, 0, "All Phases");
        // The county select stays disabled until a state is chosen.
        Assert.True(page.FindAll(".filter-section select")[4].HasAttribute("disabled"));
        await Choose(page, 3, "Ohio");
        await Choose(page, 4, "Franklin County");
        Assert.Equal(["Old Bridge"], Names(page));

        // Here the search runs from its primary button, not from the Enter key.
        page.Find("input.search-input").Input("nothing like it");
        await Click(page.Find(".search-section .btn-primary"));
        Assert.Contains("No projects found.", page.Find(".no-results").TextContent);
        Assert.Equal("Showing 0 - 0 of 0 projects", page.Find(".page-info").TextContent);
        // The empty list comes from filtering only: all four projects are still in the database.
        Assert.Equal(4, app.Get<ProjectService>().GetProjectCountAsync().Result);
    }

    [Fact]
    public async Task List_pages_links_to_edit_and_export_and_deletes_a_project_with_its_notes_and_files()
    {
        using var app = new TestApp();
        // The bid dates increase with i, and Doomed bids last, so page 2 of a 25-row page holds
        // Project 26, Project 27 and Doomed.
        for (int i = 1; i <= 27; i++)
        {
            AddProject(app, $"Project {i:00}", Today.AddDays(i));
        }
        var doomed = AddProject(app, "Doomed", Today.AddDays(30));
        app.AddNote(doomed, "Call the architect", Today);
        var root = Path.Combine(app.DataFolder, "files");
        app.Get<AppSettingsService>().SetProjectFilesFolderAsync(root).Wait();
        // The program finds project files in a folder named "Project {id}" under the root, so one
        // plan file is placed there for the delete dialog to count.
        Directory.CreateDirectory(Path.Combine(root, $"Project {doomed}", "Plans"));
        File.WriteAllText(Path.Combine(root, $"Project {doomed}", "Plans", "A1.pdf"), "plan");

        var page = app.Render<Projects>();
        await Set(page.Find(".page-size-selector select"), "25");
        Assert.Equal("Showing 1 - 25 of 28 projects", page.Find(".page-info").TextContent);
        await Click(page.FindAll(".pagination .page-link").Single(b => b.TextContent == "2"));
        Assert.Equal(["Project 26", "Project 27", "Doomed"], Names(page));
        Assert.Equal($"/projects/{doomed}/edit", page.FindAll("td.project-name a")[2].GetAttribute("href"));
        await Click(page.FindAll("tbody tr")[2].QuerySelector("button[title='Export']")!);
        Assert.EndsWith($"/projects/{doomed}/export", app.Get<NavigationManager>().Uri);

        await Click(page.FindAll("tbody tr")[2].QuerySelector("button[title='Delete']")!);
        Assert.Contains("Also delete 1 file(s)", page.Find(".modal-body").TextContent);
        // Ticking the box makes the delete remove the project's folder along with the row and its
        // notes.
        await Set(page.Find("#deleteFiles"), true);
        await Click(page.Find(".modal-footer .btn-danger"));

        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".modal")));
        Assert.Equal(["Project 26", "Project 27"], Names(page));
        Assert.False(Directory.Exists(Path.Combine(root, $"Project {doomed}")));
        Assert.Equal(0, app.Sql("SELECT COUNT(*) FROM ProjectNotes"));
    }

    [Fact]
    public async Task Deleting_the_only_project_of_the_last_page_shows_the_page_before()
    {
        using var app = new TestApp();
        // 26 projects at 25 per page leave exactly one on page 2.
        for (int i = 1; i <= 26; i++)
        {
            AddProject(app, $"Project {i:00}", Today.AddDays(i));
        }
        var page = app.Render<Projects>();
        await Set(page.Find(".page-size-selector select"), "25");
        await Click(page.FindAll(".pagination .page-link").Single(b => b.TextContent == "2"));

        await Click(page.Find("tbody tr button[title='Delete']"));
        await Click(page.Find(".modal-footer .btn-danger"));
        // After the lone row on page 2 is deleted, the list falls back to page 1 with all 25
        // remaining projects.
        page.WaitForAssertion(() => Assert.Equal("Showing 1 - 25 of 25 projects", page.Find(".page-info").TextContent));
        Assert.Equal(25, Names(page).Count);
    }

    [Fact]
    public async Task Notes_tab_adds_edits_completes_and_deletes_notes_and_a_due_date_makes_a_reminder()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Clinic", "P-7");
        var tab = app.Render<ProjectNotesTab>(p => p.Add(t => t.ProjectId, projectId));
        Assert.NotNull(tab.Find(".no-notes"));

        // Saving with no title and no content is refused with a message.
        await Click(tab.Find(".save-note"));
        Assert.Contains("Enter a title or some text", tab.Find(".alert").TextContent);
        await Set(tab.Find("#note-title"), "Send RFI");
        await Set(tab.Find("#note-content"), "Ask about the roof\ndrains");
        // The date input takes its value in yyyy-MM-dd form. A due date of yesterday makes the
        // note overdue.
        await Set(tab.Find("#note-due"), Today.AddDays(-1).ToString("yyyy-MM-dd"));
        await Click(tab.Find(".save-note"));
        await Set(tab.Find("#note-title"), "Plain note");
        await Click(tab.Find(".save-note"));

        Assert.Equal(["Plain note", "Send RFI"], tab.FindAll(".note-item strong").Select(s => s.TextContent));
        // The notes list shows Plain note first, and Send RFI is marked overdue.
        Assert.Contains("note-overdue", tab.FindAll(".note-item")[1].ClassName);
        // The form is cleared after each save.
        Assert.Null(tab.Find("#note-title").GetAttribute("value"));
        // The reminder shows on the Reminders page, in the overdue toast and in the calendar.
        Assert.Contains("Send RFI", app.Render<Reminders>().Find(".overdue-section").TextContent);
        Assert.Contains("1 overdue reminder", app.Render<MainLayout>().Find(".reminder-toast").TextContent);
        // A one-day range from yesterday to yesterday returns just the overdue note.
        var events = app.Get<ProjectService>().GetCalendarEventsAsync(Today.AddDays(-1), Today.AddDays(-1)).Result;
        Assert.Equal("Send RFI", events.Single().NoteTitle);

        // Edit: move the due date to today and pin it; cancel leaves the form empty again.
        await Click(tab.FindAll(".edit-note")[1]);
        Assert.Equal("Send RFI", tab.Find("#note-title").GetAttribute("value"));
        await Set(tab.Find("#note-due"), Today.ToString("yyyy-MM-dd"));
        await Set(tab.Find("#note-pinned"), true);
        await Click(tab.Find(".save-note"));
        Assert.Equal(["Send RFI", "Plain note"], tab.FindAll(".note-item strong").Select(s => s.TextContent));
        Assert.Contains("note-due-today", tab.FindAll(".note-item")[0].ClassName);
        Assert.Equal(0, app.Get<ProjectService>().GetOverdueReminderCountAsync().Result);
        Assert.Contains("Send RFI", app.Render<Reminders>().Find(".today-section").TextContent);

        // Completing the note takes it out of the upcoming reminders entirely.
        await Set(tab.Find(".note-complete"), true);
        Assert.Contains("note-completed", tab.FindAll(".note-item")[0].ClassName);
        Assert.Empty(app.Get<ProjectService>().GetUpcomingRemindersAsync(null, false).Result);

        // This deletes the second listed note, Plain note, after confirmation.
        await Click(tab.FindAll(".delete-note")[1]);
        await Click(tab.Find(".confirm-delete"));
        Assert.Equal(["Send RFI"], tab.FindAll(".note-item strong").Select(s => s.TextContent));
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM ProjectNotes"));
    }

    [Fact]
    public async Task A_cleared_due_date_ends_the_reminder()
    {
        using var app = new TestApp();
        var projects = app.Get<ProjectService>();
        var id = (int)app.AddProject("Fire Hall");

        // The namespace is written out because only Core.Services is imported.
        var note = new Core.Models.ProjectNote { ProjectId = id, Title = "Walk the site", DueDate = Today.AddDays(3) };
        await projects.CreateProjectNoteAsync(note);
        Assert.Equal(Today.AddDays(3), (await projects.GetUpcomingRemindersAsync(null, false)).Single().DueDate);
        note.DueDate = null;
        // The service call persists the null due date, and the next two assertions check that.
        await projects.UpdateProjectNoteAsync(note);
        Assert.Empty(await projects.GetUpcomingRemindersAsync(null, false));
        Assert.Null((await projects.GetProjectNotesAsync(id)).Single().DueDate);
    }

    [Fact]
    public async Task Contacts_tab_adds_a_contact_with_a_role_through_the_picker_removes_it_and_smart_pastes_contacts()
    {
        // Port 0 lets the system choose a free port. After StartAsync, Urls holds the address that
        // was actually bound.
        await using var ai = OpenAiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await ai.StartAsync();
        using var app = AiApp(ai);
        var projectId = (int)app.AddProject("Clinic");
        var acme = app.Sql("INSERT INTO Contacts (CompanyName, City, StateId, Phone1) VALUES ('Acme Architects', 'Dayton', (SELECT Id FROM States WHERE Code = 'OH'), '555-0100')");
        app.Sql("INSERT INTO ContactPersons (ContactId, FirstName, LastName, IsPrimary) VALUES ($p0, 'Ann', 'Lee', 1)", acme);
        app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Brick Owner LLC')");
        var architect = app.Sql("SELECT Id FROM ProjectContactTypes WHERE Name = 'Architect'");
        var tab = app.Render<ProjectContactsTab>(p => p.Add(t => t.ProjectId, projectId));

        tab.Find(".contact-picker input").Input("acme");
        // Typing "acme" lists the matching contact. Clicking its row picks it for the add form.
        await Click(tab.WaitForElement(".contact-picker-results tbody tr"));
        // The role select takes the Architect id found above, sent as a string.
        await Set(tab.Find(".add-form-section select"), architect.ToString());
        await Set(tab.Find("#newIsPlansFrom"), true);
        await Click(tab.Find(".add-form-section .btn-success"));

        // The first five cells are company, primary person, role, phone and flags. "PF" comes from
        // the plans-from box ticked above.
        tab.WaitForAssertion(() => Assert.Equal(["Acme Architects", "Ann Lee", "Architect", "555-0100", "PF"],
            tab.FindAll(".list-section tbody tr td").Take(5).Select(td => td.TextContent.Trim())));
        Assert.Equal("Dayton, OH", app.Get<ProjectService>().GetProjectContactsAsync(projectId).Result.Single().LocationDisplay);
        await Click(tab.Find(".list-section button[title='Delete']"));
        await Click(tab.Find(".modal-footer .btn-danger"));
        tab.WaitForAssertion(() => Assert.NotNull(tab.Find(".list-section .empty-state")));

        using var http = new HttpClient();
        // The canned AI reply names one existing company, with a lowercase role and the
        // plan-issuer flag, and one company that does not exist locally.
        var reply = """{"contacts": [{"companyName": "Brick Owner LLC", "contactRole": "owner", "isPlanIssuer": true}, {"companyName": "Nobody Inc", "contactRole": "Owner"}]}""";
        (await http.PostAsJsonAsync(ai.Urls.First() + "/test/replies", new { content = reply })).EnsureSuccessStatusCode();
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("Owner: Brick Owner LLC (issues the plans)");
        // Smart paste sends the prompt's text to the stub and previews both suggested contacts.
        await Click(tab.Find(".add-form-section .btn-outline-primary"));
        tab.WaitForAssertion(() => Assert.Contains("Smart Paste Preview (2 contacts)", tab.Find(".modal-title").TextContent));
        await Click(tab.Find(".modal-footer .btn-success"));

        // Only Brick Owner LLC is added. Its role "owner" maps to Owner, and the plan-issuer flag
        // shows as "PI".
        tab.WaitForAssertion(() => Assert.Equal(["Brick Owner LLC", "", "Owner", "", "PI"],
            tab.FindAll(".list-section tbody tr td").Take(5).Select(td => td.TextContent.Trim())));
        Assert.Single(tab.FindAll(".list-section tbody tr"));
        // The unknown company appears in the dialog as not found, instead of being created.
        Assert.Contains("Company 'Nobody Inc' not found", tab.Find(".modal tbody").TextContent);
        var sent = (await http.GetFromJsonAsync<System.Text.Json.JsonElement[]>(ai.Urls.First() + "/test/requests"))!.Single();
        // Message index 1 of the single request sent to the stub carries the pasted text.
        Assert.Contains("Brick Owner LLC (issues the plans)", sent.GetProperty("body").GetProperty("messages")[1].ToString());
    }

    private static TestApp AiApp(WebApplication ai)
    {
        // The endpoint setting points at the stub's "/v1" path, and the stored API key lets the AI
        // service make calls.
        var app = new TestApp(settings: new() { [AiService.EndpointConfigurationKey] = ai.Urls.First() + "/v1" });
        app.Get<AppSettingsService>().SetValueAsync(AppSettingsService.OpenAiApiKeySettingKey, "sk-mine").Wait();
        return app;
    }

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The first ".mb-3" block whose label text equals the given text exactly, then the first
    /// input, select or textarea inside it. First throws if no label matches.
    /// </summary>
    private static AngleSharp.Dom.IElement Field<T>(IRenderedComponent<T> page, string label) where T : IComponent =>
        page.FindAll(".mb-3").First(d => d.QuerySelector("label")?.TextContent == label).QuerySelector("input, select, textarea")!;

    /// <summary>
    /// Posts one canned reply to the stub before the app makes the request that should receive it.
    /// </summary>
    private static async Task QueueAsync(WebApplication ai, string json)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(ai.Urls.First() + "/test/replies", new { content = json })).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task New_project_is_filled_in_saved_onto_its_edit_page_and_edited_and_saved_again()
    {
        using var app = new TestApp();
        var navigation = app.Get<NavigationManager>();
        // The router component Main is rendered at "/projects/new", so navigation after saving is
        // handled by the real routes.
        navigation.NavigateTo("/projects/new");
        var page = app.Render<Main>();
        await Click(page.Find(".project-header-actions .btn-primary"));
        Assert.Contains("Project name is required.", page.Find(".alert-danger").TextContent);

        await Set(Field(page, "Project Name"), "Fire Hall");
        await Pick(Field(page, "Project Type"), "Government");
        await Pick(Field(page, "Phase"), "Bidding");
        await Pick(Field(page, "Status"), "Active");
        // County stays disabled until a state is picked.
        Assert.True(Field(page, "County").HasAttribute("disabled"));
        await Pick(Field(page, "State"), "Ohio");
        await Pick(Field(page, "County"), "Franklin County");
        await Set(Field(page, "Bid Date"), "2031-05-06");
        await Click(page.Find(".project-header-actions .btn-primary"));

        // The router keeps the page for the new project's edit route.
        var id = (int)app.Sql("SELECT Id FROM Projects WHERE ProjectName = 'Fire Hall'");
        Assert.EndsWith($"/projects/{id}/edit", navigation.Uri);
        // The number is generated as the current year, a dash, and the id padded to four digits;
        // id 1, for example, gives "{year}-0001".
        page.WaitForAssertion(() => Assert.Equal(("Fire Hall", $"{DateTime.Now:yyyy}-{id:D4}"), (page.Find(".project-title h2").TextContent, page.Find(".project-meta .project-number").TextContent)));
        var saved = app.Get<ProjectService>().GetProjectByIdAsync(id).Result!;
        Assert.Equal(("Government", "Active", "OH", new DateTime(2031, 5, 6)), (saved.ProjectType!.Name, saved.StatusType!.Name, saved.State!.Code, saved.BidDate!.Value));
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Projects p JOIN Counties c ON c.Id = p.CountyId WHERE c.Name = 'Franklin County'"));
        await Click(page.FindAll(".project-tabs .nav-link").Single(b => b.TextContent.Trim() == "Overview"));
        page.WaitForAssertion(() => Assert.Equal("Bidding", page.Find(".overview-tab .phase-badge").TextContent));

        // Saving from the edit page, not the new page, goes back to the projects list.
        await Click(page.FindAll(".project-tabs .nav-link").Single(b => b.TextContent.Trim() == "Project"));
        await Set(Field(page, "Project Name"), "Fire Hall No. 2");
        await Click(page.Find(".project-header-actions .btn-primary"));
        Assert.EndsWith("/projects", navigation.Uri);
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Projects WHERE ProjectName = 'Fire Hall No. 2' AND BidDate IS NOT NULL"));
    }

    [Fact]
    public async Task Overview_shows_the_summary_files_packages_addenda_bid_results_notes_and_contacts()
    {
        using var app = new TestApp();
        // Project type, phase, status and plans status are all looked up by name, so the status
        // section can show each of them.
        var id = app.Sql("""
            INSERT INTO Projects (ProjectName, ProjectNumber, City, StateId, BidDate, BidTime, Notes, PhaseTypeId, StatusTypeId, PlansStatusTypeId, ProjectTypeId)
            VALUES ('Library', 'L-1', 'Dayton', (SELECT Id FROM States WHERE Code = 'OH'), $p0, '2:00 PM', 'Bring a bid bond',
                    (SELECT Id FROM PhaseTypes WHERE Name = 'Bidding'), (SELECT Id FROM StatusTypes WHERE Name = 'Active'),
                    (SELECT Id FROM PlansStatusTypes WHERE Name = 'Received'), (SELECT Id FROM ProjectTypes WHERE Name = 'Education'))
            """, Today.AddDays(3));
        var acme = app.Sql("INSERT INTO Contacts (CompanyName, Phone1) VALUES ('Acme Architects', '555-0100')");
        var volt = app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Volt Electric')");
        var spark = app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Spark Co')");
        app.Sql("INSERT INTO ProjectContacts (ProjectId, ContactId, ProjectContactTypeId) VALUES ($p0, $p1, (SELECT Id FROM ProjectContactTypes WHERE Name = 'Architect'))", id, acme);
        var package = app.Sql("INSERT INTO ProjectBidPackages (ProjectId, PackageNumber, Name) VALUES ($p0, '26', 'Electrical')", id);
        // Two bids on one package: 90000 awarded to Volt Electric and 95000 from Spark Co. That
        // gives a low bid and a named winner for the bid results card.
        app.Sql("INSERT INTO ProjectBidders (ProjectId, ContactId, BidPackageId, BidAmount, IsAwarded) VALUES ($p0, $p1, $p2, 90000, 1), ($p0, $p3, $p2, 95000, 0)", id, volt, package, spark);
        app.Sql("INSERT INTO ProjectAddenda (ProjectId, AddendaNumber, AddendaTypeId, Description) VALUES ($p0, '1', (SELECT Id FROM AddendaTypes WHERE Name = 'Addendum'), 'Revised roof')", id);
        // One note is overdue and one is due later. They are expected in that order on the
        // overview.
        app.AddNote(id, "Overdue RFI", Today.AddDays(-2));
        app.AddNote(id, "Later", Today.AddDays(30));
        var root = Path.Combine(app.DataFolder, "files");
        app.Get<AppSettingsService>().SetProjectFilesFolderAsync(root).Wait();
        Directory.CreateDirectory(Path.Combine(root, $"Project {id}", "Plans"));
        File.WriteAllText(Path.Combine(root, $"Project {id}", "Plans", "A1.pdf"), "plan");
        File.WriteAllText(Path.Combine(root, $"Project {id}", "invite.txt"), "bid");

        var page = app.Render<ProjectEdit>(p => p.Add(e => e.Id, (int)id));
        var overview = page.WaitForElement(".overview-tab .status-section");

        Assert.Equal("Phase: Bidding Status: Active Plans: Received Bid Status: Bidding", string.Join(" ", overview.QuerySelectorAll(".status-item").Select(i => string.Join(" ", i.Children.Select(c => c.TextContent)))));
        // Runs of whitespace from the markup are collapsed, so the text compares as one spaced
        // line.
        static string Text(AngleSharp.Dom.IElement e) => System.Text.RegularExpressions.Regex.Replace(e.TextContent, @"\s+", " ").Trim();
        Assert.Equal("2 file(s) total", Text(page.Find(".files-total")));
        // The root file is counted as its own "(root files)" entry next to Plans.
        Assert.Equal(["Plans 1", "(root files) 1"], page.FindAll(".folder-item").Select(Text));
        Assert.Contains("Dayton OH", page.Find(".overview-header .location").TextContent);
        Assert.Contains("Addenda 1", Text(page.Find(".project-tabs")));
        var sections = page.FindAll(".section-card").Select(c => c.TextContent).ToList();
        Assert.Contains(sections, t => t.Contains("Bid Packages (1)") && t.Contains("Electrical"));
        Assert.Contains(sections, t => t.Contains("Addenda & Updates (1)") && t.Contains("Revised roof"));
        // C0 formats the low bid as currency with no decimals in the current culture, the same way
        // the page is expected to format it.
        Assert.Contains(sections, t => t.Contains($"Low: {90000m:C0}") && t.Contains("Awarded to: Volt Electric"));
        Assert.Equal(["Overdue RFI", "Later"], page.FindAll(".note-item strong").Select(s => s.TextContent).Where(t => t != ""));
        Assert.Contains("Bring a bid bond", sections.Single(t => t.Contains("Project Notes")));
        Assert.Contains(sections, t => t.Contains("Architect (1)") && t.Contains("Acme Architects") && t.Contains("555-0100"));

        // The contacts card's button switches the page to its Contacts tab, which then lists Acme
        // Architects.
        await Click(page.FindAll(".section-card button").Single(b => b.TextContent.Contains("Manage Contacts")));
        Assert.Contains("Contacts", page.Find(".project-tabs .nav-link.active").TextContent);
        page.WaitForAssertion(() => Assert.Contains("Acme Architects", page.Find(".list-section").TextContent));
    }

    [Fact]
    public async Task Every_other_tab_renders_in_the_page_and_export_chat_and_publish_open_their_pages_and_dialogs()
    {
        // A local stub web account server, so that the publish dialog's login has something real
        // to call.
        await using var web = WebAccountServer.Build(["--urls", "http://127.0.0.1:0"]);
        await web.StartAsync();
        using var app = new TestApp(settings: new() { ["WebAccount:BaseUrl"] = web.Urls.First() });
        var navigation = app.Get<NavigationManager>();
        var id = (int)app.AddProject("Library", "L-1");
        var page = app.Render<ProjectEdit>(p => p.Add(e => e.Id, id));

        // Each tab must become active and render some content inside the project page.
        foreach (var tab in new[] { "Addenda", "Bid Packages", "Bidders", "Contacts", "Notes", "Messaging", "Files", "Search" })
        {
            await Click(page.FindAll(".project-tabs .nav-link").Single(b => b.TextContent.Trim() == tab));
            page.WaitForAssertion(() => Assert.NotEmpty(page.Find(".project-tab-content").Children));
            Assert.Equal(tab, page.Find(".project-tabs .nav-link.active").TextContent.Trim());
        }

        await Click(page.Find("button[title='Chat about this project']"));
        Assert.EndsWith($"/chat?projectId={id}", navigation.Uri);
        await Click(page.FindAll(".project-header-actions button").Single(b => b.TextContent.Contains("Export")));
        Assert.EndsWith($"/projects/{id}/export", navigation.Uri);
        await Click(page.Find("button[title='Publish to Web']"));
        page.Find("#web-login-email").Input("pm@example.com");
        page.Find("#web-login-password").Input("pw");
        // Submitting the login form leads to a modal that shows "Estimated Cost".
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Estimated Cost", page.Find(".modal").TextContent), Wait);
    }

    [Fact]
    public async Task Smart_paste_fills_a_new_project_from_the_ai_with_its_state_and_county()
    {
        await using var ai = OpenAiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await ai.StartAsync();
        using var app = AiApp(ai);
        // The reply gives the state as a code and the project type in lowercase. The saved row
        // must have the Franklin County id and the Education type.
        await QueueAsync(ai, """{"project": {"projectName": "Riverside Library", "projectNumber": "RL-9", "projectType": "education", "state": "OH", "county": "Franklin County", "bidDate": "2031-04-02", "bidTime": "2:00 PM", "estimateLow": 100000}}""");
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("Riverside Library, Columbus OH. Bids due April 2, 2031 at 2 PM.");
        var page = app.Render<ProjectEdit>();

        await Click(page.Find(".project-header-actions .btn-outline-primary"));
        // The preview names the county before anything is applied.
        page.WaitForAssertion(() => Assert.Contains("Franklin County", page.Find(".modal-body").TextContent), Wait);
        await Click(page.Find(".modal-footer .btn-success"));
        // Applying the preview fills the form, but nothing is saved until the primary button is
        // clicked.
        page.WaitForAssertion(() => Assert.Equal("Riverside Library", Field(page, "Project Name").GetAttribute("value")));
        await Click(page.Find(".project-header-actions .btn-primary"));

        Assert.Equal(1, app.Sql("""
            SELECT COUNT(*) FROM Projects p JOIN Counties c ON c.Id = p.CountyId JOIN ProjectTypes t ON t.Id = p.ProjectTypeId
            WHERE p.ProjectNumber = 'RL-9' AND c.Name = 'Franklin County' AND t.Name = 'Education' AND p.BidDate = '2031-04-02 00:00:00' AND p.EstimateLow = 100000
            """));
    }

    [Fact]
    public async Task Smart_paste_of_another_state_without_a_matching_county_drops_the_picked_county()
    {
        await using var ai = OpenAiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await ai.StartAsync();
        using var app = AiApp(ai);
        await QueueAsync(ai, """{"project": {"projectName": "Library", "state": "TX", "county": "Cuyahoga County"}}""");
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("Library, Austin TX");
        var page = app.Render<ProjectEdit>();
        // Ohio and Franklin County are picked by hand before the paste, so the check below covers
        // what happens to an existing county choice.
        await Pick(Field(page, "State"), "Ohio");
        await Pick(Field(page, "County"), "Franklin County");

        await Click(page.Find(".project-header-actions .btn-outline-primary"));
        page.WaitForElement(".modal-footer .btn-success", Wait);
        await Click(page.Find(".modal-footer .btn-success"));
        await Click(page.Find(".project-header-actions .btn-primary"));
        // The AI gave TX with a county from another state, so the project is saved in TX with no
        // county.
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Projects WHERE StateId = (SELECT Id FROM States WHERE Code = 'TX') AND CountyId IS NULL"));
    }

    [Fact]
    public async Task A_failing_step_after_the_project_is_created_shows_its_message_on_the_review_step()
    {
        await using var ai = OpenAiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await ai.StartAsync();
        using var app = AiApp(ai);
        await app.Get<AppSettingsService>().SetProjectFilesFolderAsync(Path.Combine(app.DataFolder, "files"));
        var doc = Path.Combine(app.DataFolder, "invitation.txt");
        File.WriteAllText(doc, "Invitation to bid: Oak School.");
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(doc);
        // The reply classifies the document into "Bid Form", so saving has to copy that file.
        await QueueAsync(ai, """{"project": {"projectName": "Oak School"}, "fileClassifications": [{"fileName": "invitation.txt", "suggestedFolder": "Bid Form"}]}""");
        var page = app.Render<ProjectNewAi>();
        await Click(page.Find(".file-actions .btn-primary"));
        await Click(page.Find(".wizard-footer .btn-primary"));
        page.WaitForElement(".alert-success", Wait);
        // The first primary click analyses the document and the second moves on to review.
        await Click(page.Find(".wizard-footer .btn-primary"));

        // Deleting the source document after analysis makes the save fail after the project row is
        // written. The error is expected on the review step.
        File.Delete(doc);
        await Click(page.Find(".wizard-footer .btn-success"));
        Assert.Contains("Failed to save project", page.Find(".review-step .alert-danger").TextContent);
    }

    [Fact]
    public async Task New_project_from_documents_creates_the_project_its_contacts_packages_and_files_through_the_ai()
    {
        await using var ai = OpenAiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await ai.StartAsync();
        using var app = AiApp(ai);
        var root = Path.Combine(app.DataFolder, "files");
        await app.Get<AppSettingsService>().SetProjectFilesFolderAsync(root);
        var doc = Path.Combine(app.DataFolder, "invitation.txt");
        File.WriteAllText(doc, "Invitation to bid: Oak School, Columbus, Ohio.");
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(doc);
        app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Known Architects')");
        // The state is given by name and the county without its " County" suffix. Known Architects
        // already exists locally, while Oak District comes with one person.
        await QueueAsync(ai, """
            {"project": {"projectName": "Oak School", "state": "Ohio", "countyName": "Franklin", "bidDate": "2031-06-01", "projectTypeName": "Education", "confidence": 0.9},
             "contacts": [{"companyName": "Known Architects", "projectRole": "Architect", "isPlanIssuer": true, "people": []},
                          {"companyName": "Oak District", "projectRole": "Owner", "email": "board@oak.example", "people": [{"firstName": "Pat", "lastName": "Ray", "isPrimary": true}]},
                          {"companyName": "Metro Plan Room", "projectRole": "Plan Room", "people": []}],
             "bidPackages": [{"packageNumber": "1", "name": "General Construction", "estimatedValue": 500000}],
             "fileClassifications": [{"fileName": "invitation.txt", "suggestedFolder": "Bid Form"}],
             "overallConfidence": 0.85, "extractionNotes": "One addendum is mentioned."}
            """);
        var page = app.Render<ProjectNewAi>();

        await Click(page.Find(".file-actions .btn-primary"));
        page.WaitForAssertion(() => Assert.Equal("invitation.txt", page.Find(".file-name").TextContent));
        await Click(page.Find(".wizard-footer .btn-primary"));
        page.WaitForAssertion(() => Assert.Contains("Confidence: 85%", page.Find(".alert-success").TextContent), Wait);
        await Click(page.Find(".wizard-footer .btn-primary"));
        page.WaitForAssertion(() => Assert.Contains("Oak District", page.Markup));
        // The success button on the last step creates everything and then navigates to the new
        // project's edit page.
        await Click(page.Find(".wizard-footer .btn-success"));

        page.WaitForAssertion(() => Assert.Matches(@"/projects/\d+/edit$", app.Get<NavigationManager>().Uri), Wait);
        var id = (int)app.Sql("SELECT Id FROM Projects WHERE ProjectName = 'Oak School'");
        var projects = app.Get<ProjectService>();
        var project = (await projects.GetProjectByIdAsync(id))!;
        Assert.Equal(("Education", "Ohio", new DateTime(2031, 6, 1)), (project.ProjectType!.Name, project.State!.Name, project.BidDate!.Value));
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Counties WHERE Id = $p0 AND Name = 'Franklin County'", project.CountyId));
        // Only two of the three suggested contacts end up on the project. The existing Known
        // Architects row carries the plan-issuer flag.
        Assert.Equal(["Known Architects Architect True", "Oak District Owner False"],
            (await projects.GetProjectContactsAsync(id)).Select(c => $"{c.CompanyName} {c.ProjectContactTypeName} {c.IsPlanIssuer}").Order());
        // The existing company is reused, not duplicated.
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Contacts WHERE CompanyName = 'Known Architects'"));
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM ContactPersons p JOIN Contacts c ON c.ContactId = p.ContactId WHERE c.CompanyName = 'Oak District' AND p.FirstName = 'Pat'"));
        Assert.Equal("General Construction", (await projects.GetProjectBidPackagesAsync(id)).Single().Name);
        // The document is copied into the folder the AI suggested, inside the project's folder.
        Assert.True(File.Exists(Path.Combine(root, $"Project {id}", "Bid Form", "invitation.txt")));
        using var http = new HttpClient();
        var sent = (await http.GetFromJsonAsync<System.Text.Json.JsonElement[]>(ai.Urls.First() + "/test/requests"))!.Single().ToString();
        // The one request the stub received contains the document's text, so the file was read and
        // sent to the AI.
        Assert.True(sent.Contains("Invitation to bid: Oak School"), sent);
    }
}
