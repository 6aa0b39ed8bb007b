using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using DesktopPlanroom.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using OpenAiStub;

namespace DesktopPlanroom.Tests;

public class ProjectsTests
{
    private static readonly DateTime Today = DateTime.Today;

    private static long AddProject(TestApp app, string name, DateTime? bidDate, string city = "Dayton", string phase = "Bidding", string county = "Montgomery County") =>
        app.Sql("""
            INSERT INTO Projects (ProjectName, ProjectNumber, BidDate, City, StateId, CountyId, PhaseTypeId)
            VALUES ($p0, 'N-' || $p0, $p1, $p2, (SELECT Id FROM States WHERE Code = 'OH'),
                    (SELECT c.Id FROM Counties c JOIN States s ON s.Id = c.StateId WHERE s.Code = 'OH' AND c.Name = $p4),
                    (SELECT Id FROM PhaseTypes WHERE Name = $p3))
            """, name, bidDate, city, phase, county);

    private static List<string> Names(IRenderedComponent<Projects> page) => page.FindAll("td.project-name a").Select(a => a.TextContent).ToList();

    private static void Choose(IRenderedComponent<Projects> page, int select, string option) =>
        page.FindAll(".filter-section select")[select].Change(page.FindAll(".filter-section select")[select].QuerySelectorAll("option").Single(o => o.TextContent == option).GetAttribute("value"));

    [Fact]
    public void List_filters_by_bid_status_search_phase_state_and_county_and_shows_an_empty_list_right()
    {
        using var app = new TestApp();
        AddProject(app, "Library", Today.AddDays(5), city: "Salem");
        AddProject(app, "Clinic", Today.AddHours(14), phase: "Design");
        AddProject(app, "Old Bridge", Today.AddDays(-3), county: "Franklin County");
        AddProject(app, "Depot", null);

        var page = app.Render<Projects>();

        // Bidding (the default) is today's bids and later ones, soonest first.
        Assert.Equal(["Clinic", "Library"], Names(page));
        Assert.Contains("Today!", page.FindAll("tbody tr")[0].TextContent);
        Assert.Equal("Showing 1 - 2 of 2 projects", page.Find(".page-info").TextContent);
        page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "All").Click();
        Assert.Equal(["Clinic", "Library", "Old Bridge", "Depot"], Names(page));
        page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "Today").Click();
        Assert.Equal(["Clinic"], Names(page));
        page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "Archived").Click();
        Assert.Equal(["Old Bridge"], Names(page));
        Assert.Contains("text-muted", page.Find("tbody td[style] span").ClassName);
        page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "TBD").Click();
        Assert.Equal(["Depot"], Names(page));
        Assert.Contains("TBD", page.Find("tbody .badge.bg-secondary").TextContent);

        page.FindAll(".bid-status-filter button").Single(b => b.TextContent == "All").Click();
        page.Find("input.search-input").Input("sal");
        page.Find("input.search-input").KeyUp("Enter");
        Assert.Equal(["Library"], Names(page));
        page.Find(".search-section .btn-secondary").Click();
        Choose(page, 0, "Design");
        Assert.Equal(["Clinic"], Names(page));
        Choose(page, 0, "All Phases");
        Assert.True(page.FindAll(".filter-section select")[4].HasAttribute("disabled"));
        Choose(page, 3, "Ohio");
        Choose(page, 4, "Franklin County");
        Assert.Equal(["Old Bridge"], Names(page));

        page.Find("input.search-input").Input("nothing like it");
        page.Find(".search-section .btn-primary").Click();
        Assert.Contains("No projects found.", page.Find(".no-results").TextContent);
        Assert.Equal("Showing 0 - 0 of 0 projects", page.Find(".page-info").TextContent);
        Assert.Equal(4, app.Get<ProjectService>().GetProjectCountAsync().Result);
    }

    [Fact]
    public void List_pages_links_to_edit_and_export_and_deletes_a_project_with_its_notes_and_files()
    {
        using var app = new TestApp();
        for (int i = 1; i <= 27; i++)
        {
            AddProject(app, $"Project {i:00}", Today.AddDays(i));
        }
        var doomed = AddProject(app, "Doomed", Today.AddDays(30));
        app.AddNote(doomed, "Call the architect", Today);
        var root = Path.Combine(app.DataFolder, "files");
        app.Get<AppSettingsService>().SetProjectFilesFolderAsync(root).Wait();
        Directory.CreateDirectory(Path.Combine(root, $"Project {doomed}", "Plans"));
        File.WriteAllText(Path.Combine(root, $"Project {doomed}", "Plans", "A1.pdf"), "plan");

        var page = app.Render<Projects>();
        page.Find(".page-size-selector select").Change("25");
        Assert.Equal("Showing 1 - 25 of 28 projects", page.Find(".page-info").TextContent);
        page.FindAll(".pagination .page-link").Single(b => b.TextContent == "2").Click();
        Assert.Equal(["Project 26", "Project 27", "Doomed"], Names(page));
        Assert.Equal($"/projects/{doomed}/edit", page.FindAll("td.project-name a")[2].GetAttribute("href"));
        page.FindAll("tbody tr")[2].QuerySelector("button[title='Export']")!.Click();
        Assert.EndsWith($"/projects/{doomed}/export", app.Get<NavigationManager>().Uri);

        page.FindAll("tbody tr")[2].QuerySelector("button[title='Delete']")!.Click();
        Assert.Contains("Also delete 1 file(s)", page.Find(".modal-body").TextContent);
        page.Find("#deleteFiles").Change(true);
        page.Find(".modal-footer .btn-danger").Click();

        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".modal")));
        Assert.Equal(["Project 26", "Project 27"], Names(page));
        Assert.False(Directory.Exists(Path.Combine(root, $"Project {doomed}")));
        Assert.Equal(0, app.Sql("SELECT COUNT(*) FROM ProjectNotes"));
    }

    [Fact]
    public void Notes_tab_adds_edits_completes_and_deletes_notes_and_a_due_date_makes_a_reminder()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Clinic", "P-7");
        var tab = app.Render<ProjectNotesTab>(p => p.Add(t => t.ProjectId, projectId));
        Assert.NotNull(tab.Find(".no-notes"));

        tab.Find(".save-note").Click();
        Assert.Contains("Enter a title or some text", tab.Find(".alert").TextContent);
        tab.Find("#note-title").Change("Send RFI");
        tab.Find("#note-content").Change("Ask about the roof\ndrains");
        tab.Find("#note-due").Change(Today.AddDays(-1).ToString("yyyy-MM-dd"));
        tab.Find(".save-note").Click();
        tab.Find("#note-title").Change("Plain note");
        tab.Find(".save-note").Click();

        Assert.Equal(["Plain note", "Send RFI"], tab.FindAll(".note-item strong").Select(s => s.TextContent));
        Assert.Contains("note-overdue", tab.FindAll(".note-item")[1].ClassName);
        Assert.Null(tab.Find("#note-title").GetAttribute("value"));
        // The reminder shows on the Reminders page, in the overdue toast and in the calendar.
        Assert.Contains("Send RFI", app.Render<Reminders>().Find(".overdue-section").TextContent);
        Assert.Contains("1 overdue reminder", app.Render<MainLayout>().Find(".reminder-toast").TextContent);
        var events = app.Get<ProjectService>().GetCalendarEventsAsync(Today.AddDays(-1), Today.AddDays(-1)).Result;
        Assert.Equal("Send RFI", events.Single().NoteTitle);

        // Edit: move the due date to today and pin it; cancel leaves the form empty again.
        tab.FindAll(".edit-note")[1].Click();
        Assert.Equal("Send RFI", tab.Find("#note-title").GetAttribute("value"));
        tab.Find("#note-due").Change(Today.ToString("yyyy-MM-dd"));
        tab.Find("#note-pinned").Change(true);
        tab.Find(".save-note").Click();
        Assert.Equal(["Send RFI", "Plain note"], tab.FindAll(".note-item strong").Select(s => s.TextContent));
        Assert.Contains("note-due-today", tab.FindAll(".note-item")[0].ClassName);
        Assert.Equal(0, app.Get<ProjectService>().GetOverdueReminderCountAsync().Result);
        Assert.Contains("Send RFI", app.Render<Reminders>().Find(".today-section").TextContent);

        tab.Find(".note-complete").Change(true);
        Assert.Contains("note-completed", tab.FindAll(".note-item")[0].ClassName);
        Assert.Empty(app.Get<ProjectService>().GetUpcomingRemindersAsync(null, false).Result);

        tab.FindAll(".delete-note")[1].Click();
        tab.Find(".confirm-delete").Click();
        Assert.Equal(["Send RFI"], tab.FindAll(".note-item strong").Select(s => s.TextContent));
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM ProjectNotes"));
    }

    [Fact]
    public async Task A_cleared_due_date_ends_the_reminder_and_a_blank_number_is_generated()
    {
        using var app = new TestApp();
        var projects = app.Get<ProjectService>();
        var project = new Core.Models.Project { ProjectName = "Fire Hall" };
        var id = await projects.CreateProjectAsync(project);
        Assert.Equal($"{DateTime.Now:yyyy}-{id:D4}", (await projects.GetProjectByIdAsync(id))!.ProjectNumber);

        var note = new Core.Models.ProjectNote { ProjectId = id, Title = "Walk the site", DueDate = Today.AddDays(3) };
        await projects.CreateProjectNoteAsync(note);
        Assert.Equal(Today.AddDays(3), (await projects.GetUpcomingRemindersAsync(null, false)).Single().DueDate);
        note.DueDate = null;
        await projects.UpdateProjectNoteAsync(note);
        Assert.Empty(await projects.GetUpcomingRemindersAsync(null, false));
        Assert.Null((await projects.GetProjectNotesAsync(id)).Single().DueDate);
    }

    [Fact]
    public async Task Contacts_tab_adds_a_contact_with_a_role_through_the_picker_removes_it_and_smart_pastes_contacts()
    {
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
        tab.WaitForElement(".contact-picker-results tbody tr").Click();
        tab.Find(".add-form-section select").Change(architect.ToString());
        tab.Find("#newIsPlansFrom").Change(true);
        tab.Find(".add-form-section .btn-success").Click();

        tab.WaitForAssertion(() => Assert.Equal(["Acme Architects", "Ann Lee", "Architect", "555-0100", "PF"],
            tab.FindAll(".list-section tbody tr td").Take(5).Select(td => td.TextContent.Trim())));
        Assert.Equal("Dayton, OH", app.Get<ProjectService>().GetProjectContactsAsync(projectId).Result.Single().LocationDisplay);
        tab.Find(".list-section button[title='Delete']").Click();
        tab.Find(".modal-footer .btn-danger").Click();
        tab.WaitForAssertion(() => Assert.NotNull(tab.Find(".list-section .empty-state")));

        using var http = new HttpClient();
        var reply = """{"contacts": [{"companyName": "Brick Owner LLC", "contactRole": "owner", "isPlanIssuer": true}, {"companyName": "Nobody Inc", "contactRole": "Owner"}]}""";
        (await http.PostAsJsonAsync(ai.Urls.First() + "/test/replies", new { content = reply })).EnsureSuccessStatusCode();
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("Owner: Brick Owner LLC (issues the plans)");
        tab.Find(".add-form-section .btn-outline-primary").Click();
        tab.WaitForAssertion(() => Assert.Contains("Smart Paste Preview (2 contacts)", tab.Find(".modal-title").TextContent));
        tab.Find(".modal-footer .btn-success").Click();

        tab.WaitForAssertion(() => Assert.Equal(["Brick Owner LLC", "", "Owner", "", "PI"],
            tab.FindAll(".list-section tbody tr td").Take(5).Select(td => td.TextContent.Trim())));
        Assert.Single(tab.FindAll(".list-section tbody tr"));
        var sent = (await http.GetFromJsonAsync<System.Text.Json.JsonElement[]>(ai.Urls.First() + "/test/requests"))!.Single();
        Assert.Contains("Brick Owner LLC (issues the plans)", sent.GetProperty("body").GetProperty("messages")[1].ToString());
    }

    private static TestApp AiApp(WebApplication ai)
    {
        var app = new TestApp(settings: new() { [AiService.EndpointConfigurationKey] = ai.Urls.First() + "/v1" });
        app.Get<AppSettingsService>().SetValueAsync(AppSettingsService.OpenAiApiKeySettingKey, "sk-mine").Wait();
        return app;
    }
}
