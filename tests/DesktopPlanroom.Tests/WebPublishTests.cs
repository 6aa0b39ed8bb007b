/*
 * Tests web publishing against a stub account server that each test starts fresh, with a TestApp
 * pointed at it and a project-files folder under the test's data folder. Helpers set an account's
 * credits through the stub's test endpoint, create a project with a file of a chosen size in that
 * folder, and render the publish dialog for a project. The tests cover signing in from the
 * dashboard and the credit estimate. They also cover refusal when credits fall short, a successful
 * publish with its link and the lowered balance, and the list of published projects per account.
 */
using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using WebAccountStub;

namespace DesktopPlanroom.Tests;

public sealed class WebPublishTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Built here but only started in InitializeAsync, before TestApp reads its address.
    /// </summary>
    private readonly WebApplication _server = WebAccountServer.Build(["--urls", "http://127.0.0.1:0"]);
    private TestApp _app = null!;
    private string _base = "";

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        _base = _server.Urls.First();
        _app = new TestApp(settings: new() { ["WebAccount:BaseUrl"] = _base });
        // AddProjectWithFile writes under this same folder, so the dialog measures the files
        // created there.
        await _app.Get<AppSettingsService>().SetProjectFilesFolderAsync(Path.Combine(_app.DataFolder, "projects"));
    }

    public async Task DisposeAsync()
    {
        _app.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Sets the account's balance rather than adding to it: after setting 1 and then 0, the account
    /// reports 0.
    /// </summary>
    private async Task GiveCreditsAsync(string email, decimal amount)
    {
        using var http = new HttpClient { BaseAddress = new Uri(_base) };
        (await http.PostAsJsonAsync($"/test/accounts/{email}/credits", new { amount })).EnsureSuccessStatusCode();
    }

    /// <summary>A project with a file of the given size in its folder.</summary>
    private int AddProjectWithFile(string name, string number, int bytes)
    {
        int id = (int)_app.AddProject(name, number);
        // Files go into the project's Plans subfolder named after its id; the bytes are zeros
        // because only the size matters.
        var plans = Directory.CreateDirectory(Path.Combine(_app.DataFolder, "projects", $"Project {id}", "Plans"));
        File.WriteAllBytes(Path.Combine(plans.FullName, "A101.pdf"), new byte[bytes]);
        return id;
    }

    /// <summary>
    /// Loads the project synchronously for the Project parameter; without a callback,
    /// OnPublishComplete does nothing.
    /// </summary>
    private IRenderedComponent<PublishToWebDialog> RenderDialog(int projectId, Action<WebPublishResult>? onPublished = null) =>
        _app.Render<PublishToWebDialog>(p => p
            .Add(d => d.ProjectId, projectId)
            .Add(d => d.Project, _app.Get<ProjectService>().GetProjectByIdAsync(projectId).Result)
            .Add(d => d.OnPublishComplete, onPublished ?? (_ => { })));

    [Fact]
    public void Dashboard_login_button_opens_the_web_account_page_which_signs_in_and_shows_the_account()
    {
        // The dashboard's login button leads to the web-publish page, which shows the sign-in form
        // and then the account.
        var main = _app.Render<Main>();
        main.Find(".ai-login-required button").Click();

        main.Find("#web-login-email").Input("estimator@example.com");
        main.Find("#web-login-password").Input("secret");
        main.Find("form").Submit();

        main.WaitForAssertion(() => Assert.Contains("No projects published yet.", main.Markup), Wait);
        Assert.EndsWith("/web-publish", _app.Get<NavigationManager>().Uri);
        Assert.Equal("estimator@example.com", main.Find(".account-email").TextContent);
        Assert.Equal("0 credits", main.Find(".account-credits").TextContent);
        Assert.Empty(main.FindAll(".modal"));
    }

    [Fact]
    public async Task Dialog_estimates_refuses_an_unpaid_account_then_publishes_copies_the_link_and_lowers_the_balance()
    {
        // 1536 × 1024 bytes is 1.5 MB. From the assertions, the estimate is 2 credits: a 0 balance
        // needs "2 more", and a publish after setting 5 leaves 3.
        int projectId = AddProjectWithFile("City Library", "L-1", 1536 * 1024);
        var web = _app.Get<WebPublishService>();
        await web.LoginAsync("pm@example.com", "pw");

        var unpaid = RenderDialog(projectId);
        unpaid.WaitForAssertion(() => Assert.Contains("1.5 MB", unpaid.Find(".estimate-section").TextContent), Wait);
        Assert.Contains("Insufficient credits. You need 2 more credits.", unpaid.Find(".alert-warning").TextContent);
        Assert.True(unpaid.Find(".modal-footer .btn-primary").HasAttribute("disabled"));

        await GiveCreditsAsync("pm@example.com", 5);
        WebPublishResult? completed = null;
        // A fresh dialog is rendered because the first one read the balance when it loaded.
        var dialog = RenderDialog(projectId, r => completed = r);
        dialog.WaitForAssertion(() => Assert.False(dialog.Find(".modal-footer .btn-primary").HasAttribute("disabled")), Wait);
        dialog.Find(".modal-footer .btn-primary").Click();

        dialog.WaitForAssertion(() => Assert.Contains("Published Successfully!", dialog.Markup), Wait);
        string url = dialog.Find(".url-box a").TextContent;
        // The link is the server address plus a slug made from the project name.
        Assert.Equal($"{_base}/p/city-library-1", url);
        dialog.Find("button[title='Copy URL']").Click();
        Assert.Equal(url, _app.JSInterop.VerifyInvoke("navigator.clipboard.writeText").Arguments.Single());
        Assert.Equal(3m, web.CachedCreditBalance);
        Assert.Equal(3m, completed!.RemainingBalance);
        // The local project records the web id returned for the publish.
        Assert.Equal(completed.ProjectId, (await _app.Get<ProjectService>().GetProjectByIdAsync(projectId))!.WebProjectId);
    }

    [Fact]
    public async Task Publishing_is_refused_when_the_balance_no_longer_covers_the_estimate()
    {
        // A 10-byte file is estimated at 1 credit, which the balance of 1 covers, so the button is
        // enabled.
        int projectId = AddProjectWithFile("Fire Hall", "F-2", 10);
        await GiveCreditsAsync("pm@example.com", 1);
        var web = _app.Get<WebPublishService>();
        await web.LoginAsync("pm@example.com", "pw");
        var dialog = RenderDialog(projectId);
        dialog.WaitForAssertion(() => Assert.False(dialog.Find(".modal-footer .btn-primary").HasAttribute("disabled")), Wait);

        // Dropping the balance to 0 after the dialog loaded shows the check is repeated when
        // publishing, not only when estimating.
        await GiveCreditsAsync("pm@example.com", 0);
        dialog.Find(".modal-footer .btn-primary").Click();

        dialog.WaitForAssertion(() => Assert.Contains(
            "Not enough credits: publishing needs 1 credits and the account has 0.", dialog.Find(".alert-danger").TextContent), Wait);
        Assert.DoesNotContain("Published Successfully!", dialog.Markup);
        Assert.Empty(await web.GetPublishedProjectsAsync());
        // The refused publish left no web id on the local project.
        Assert.Null((await _app.Get<ProjectService>().GetProjectByIdAsync(projectId))!.WebProjectId);
    }

    [Fact]
    public async Task Published_projects_list_holds_the_accounts_own_projects_and_is_empty_when_signed_out()
    {
        int libraryId = AddProjectWithFile("City Library", "L-1", 10);
        int schoolId = AddProjectWithFile("School", "S-9", 10);
        await GiveCreditsAsync("other@example.com", 5);
        await GiveCreditsAsync("pm@example.com", 5);
        var web = _app.Get<WebPublishService>();
        await web.LoginAsync("other@example.com", "pw");
        // Another account publishes first on the same server; the list below must still show only
        // pm's project.
        Assert.True((await web.PublishProjectAsync(schoolId, "school", true, null)).Success);
        await web.LoginAsync("pm@example.com", "pw");
        // Called with an empty second argument; the check below shows the link is then built from
        // the project name.
        Assert.True((await web.PublishProjectAsync(libraryId, "", false, "secret")).Success);

        var page = _app.Render<WebPublish>();

        page.WaitForAssertion(() => Assert.Single(page.FindAll(".published-projects tbody tr")), Wait);
        // The library is the second project published to this server, and its link ends in -2.
        Assert.Equal(["City Library", "L-1", $"{_base}/p/city-library-2"], page.FindAll(".published-projects td").Select(td => td.TextContent));
        await web.LogoutAsync();
        // Once signed out, the list is empty rather than showing the last account's projects.
        Assert.Empty(await web.GetPublishedProjectsAsync());
    }
}
