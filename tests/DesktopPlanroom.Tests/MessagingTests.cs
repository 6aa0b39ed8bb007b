/*
 * Exercises the messaging tab and MessagingService against a seeded database: recipient pickers,
 * template placeholders, mailto URL building, and handing that URL to a mail program found on
 * PATH. Seed inserts one project with bidders, a plan holder, a project contact and an unlinked
 * contact, and the tests read back which addresses each source yields. The UI test changes the
 * process-wide PATH and MAILCLIENT_LOG and restores both in a finally block. The placeholder and
 * mailto tests call the static service methods directly without rendering anything.
 */
using System.Globalization;
using AngleSharp.Dom;
using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components.Web;

namespace DesktopPlanroom.Tests;

public class MessagingTests
{
    /// <summary>Library in Springfield, IL: bidder Acme (twice, primary person Ann), plan holder Beta, a bidder without any address, project contact Arch; Zeta is only a contact.</summary>
    private static int Seed(TestApp app)
    {
        // The IL row is looked up rather than inserted; its name later fills the state in the
        // template body.
        var il = app.Sql("SELECT Id FROM States WHERE Code = 'IL'");
        var county = app.Sql("INSERT INTO Counties (StateId, Name) VALUES ($p0, 'Sangamon')", il);
        var project = app.Sql("""
            INSERT INTO Projects (ProjectName, ProjectNumber, City, StateId, CountyId, BidDate, BidTime, BidLocation)
            VALUES ('Library', 'P-7', 'Springfield', $p0, $p1, $p2, '2:00 PM', 'City Hall')
            """, il, county, new DateTime(2030, 5, 14));
        // The value Sql returns is used as the contact id in the link rows below; passing null
        // stores a company with no address.
        long Contact(string company, string? email) => app.Sql("INSERT INTO Contacts (CompanyName, Email) VALUES ($p0, $p1)", company, email);
        var (acme, beta, arch, quiet) = (Contact("Acme", "office@acme.com"), Contact("Beta", "bids@beta.com"), Contact("Arch Studio", "info@arch.com"), Contact("Quiet Co", null));
        Contact("Zeta Supply", "sales@zeta.com");
        // The first person is flagged primary, and project recipients are expected to use that
        // person's address instead of the company's.
        app.Sql("INSERT INTO ContactPersons (ContactId, FirstName, LastName, Email, IsPrimary) VALUES ($p0, 'Ann', 'Lee', 'ann@acme.com', 1), ($p0, 'Bob', 'Ray', 'bob@acme.com', 0)", acme);
        // The same bidder is linked twice to check that duplicates collapse, and the bidder with
        // no email and no persons is expected to yield no recipient.
        app.Sql("INSERT INTO ProjectBidders (ProjectId, ContactId, IsPlanHolder) VALUES ($p0, $p1, 0), ($p0, $p1, 0), ($p0, $p2, 1), ($p0, $p3, 0)", project, acme, beta, quiet);
        app.Sql("INSERT INTO ProjectContacts (ProjectId, ContactId) VALUES ($p0, $p1)", project, arch);
        return (int)project;
    }

    /// <summary>
    /// Pickers are indexed in page order; the checked mailto URL shows index 0 feeding the To list,
    /// 1 the cc list and 2 the bcc list.
    /// </summary>
    private static IElement Picker(IRenderedComponent<ProjectMessagingTab> tab, int index) => tab.FindAll(".recipient-picker")[index];

    /// <summary>
    /// Takes the last button in document order whose trimmed text matches exactly, so a repeated
    /// label picks the one rendered last instead of throwing.
    /// </summary>
    private static void Click(IRenderedComponent<ProjectMessagingTab> tab, string text) =>
        tab.FindAll("button").Last(b => b.TextContent.Trim() == text).Click();

    [Fact]
    public void Picks_recipients_fills_a_template_opens_the_mail_client_and_clears()
    {
        using var app = new TestApp();
        var projectId = Seed(app);
        var templateId = app.Sql("SELECT Id FROM EmailTemplates WHERE Name = 'Invitation to Bid'");
        var tab = app.Render<ProjectMessagingTab>(p => p.Add(t => t.ProjectId, projectId));
        // Templates load asynchronously, so the test waits for the select to reach four options
        // before using the tab.
        tab.WaitForAssertion(() => Assert.Equal(4, tab.FindAll("select option").Count), TimeSpan.FromSeconds(10));

        tab.Find("button[title='Add all bidders and plan holders']").Click();
        tab.Find("button[title='Add all project contacts']").Click();
        // Bulk adds list the plan holder, then the bidder under its primary person's name, then
        // the project contact; the duplicate and address-less bidders add nothing.
        Assert.Equal(["Beta", "Ann Lee (Acme)", "Arch Studio"], Picker(tab, 0).QuerySelectorAll(".recipient-name").Select(e => e.TextContent));
        tab.FindAll(".recipient-search-input")[1].Input("zeta");
        tab.WaitForAssertion(() => Assert.Contains("Zeta Supply", Picker(tab, 1).QuerySelector(".result-item")?.TextContent), TimeSpan.FromSeconds(10));
        // Results are picked on mousedown, not on click.
        Picker(tab, 1).QuerySelector(".result-item")!.MouseDown();
        tab.FindAll(".recipient-search-input")[2].Input("x@y.org");
        // An address that matches no contact shows a "Press" hint, and Enter then adds it as a raw
        // bcc recipient.
        tab.WaitForAssertion(() => Assert.Contains("Press", Picker(tab, 2).TextContent), TimeSpan.FromSeconds(10));
        tab.FindAll(".recipient-search-input")[2].KeyDown(new KeyboardEventArgs { Key = "Enter" });
        // The counts are per picker: three To, one cc and one bcc.
        Assert.Equal(["3", "1", "1"], tab.FindAll(".stat-value").Select(e => e.TextContent));

        tab.Find("select").Change(templateId.ToString());
        // Choosing the template fills the subject and body from the project's fields, with the
        // state name taken from the IL row.
        Assert.Equal("Invitation to Bid: Library", tab.Find("input[placeholder='Email subject']").GetAttribute("value"));
        Assert.Equal("You are invited to bid on Library (P-7) in Springfield, Illinois.\n\nBids are due 05/14/2030 2:00 PM at City Hall.\n",
            tab.Find("textarea").GetAttribute("value"));

        // Without any mail program the preview stays open; the stand-in then receives the address.
        var log = Path.Combine(app.DataFolder, "mailto.log");
        var stub = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(stub.FullName, "stubs", "MailClient"))) stub = stub.Parent!;
        var path = Environment.GetEnvironmentVariable("PATH");
        Click(tab, "Preview");
        try
        {
            Environment.SetEnvironmentVariable("MAILCLIENT_LOG", log);
            // With PATH pointing only at the data folder, no mail program can be launched, so the
            // preview modal must stay open.
            Environment.SetEnvironmentVariable("PATH", app.DataFolder);
            Click(tab, "Open in Email Client");
            Assert.NotEmpty(tab.FindAll(".modal"));
            // The stubs directory is prepended with a colon, the Unix PATH separator; this launch
            // succeeds and the modal closes.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stub.FullName, "stubs", "MailClient") + ":" + path);
            Click(tab, "Open in Email Client");
            Assert.Empty(tab.FindAll(".modal"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("MAILCLIENT_LOG", null);
        }
        // The URL is read from the file named by MAILCLIENT_LOG; the body's line breaks appear as
        // CRLF escapes.
        tab.WaitForAssertion(() => Assert.Equal(
            "mailto:bids@beta.com,ann@acme.com,info@arch.com?cc=sales@zeta.com&bcc=x@y.org&subject=Invitation%20to%20Bid%3A%20Library"
            + "&body=You%20are%20invited%20to%20bid%20on%20Library%20%28P-7%29%20in%20Springfield%2C%20Illinois.%0D%0A%0D%0ABids%20are%20due%2005%2F14%2F2030%202%3A00%20PM%20at%20City%20Hall.%0D%0A",
            File.ReadAllText(log).Trim()), TimeSpan.FromSeconds(10));

        // Clear empties all three pickers, the subject and the counts.
        Click(tab, "Clear");
        Assert.Empty(tab.FindAll(".recipient-chip"));
        Assert.Equal("", tab.Find("input[placeholder='Email subject']").GetAttribute("value"));
        Assert.Equal(["0", "0", "0"], tab.FindAll(".stat-value").Select(e => e.TextContent));
    }

    /// <summary>
    /// Twelve contacts match but only ten are shown, so the arrow keys must stop on the tenth shown
    /// result and not reach the hidden ones; Enter then adds that result.
    /// </summary>
    [Fact]
    public void Picker_keys_step_through_the_results_as_shown_ten_per_source()
    {
        using var app = new TestApp();
        var projectId = Seed(app);
        for (var i = 1; i <= 12; i++) app.Sql("INSERT INTO Contacts (CompanyName, Email) VALUES ($p0, $p1)", $"Firm {i:00}", $"f{i}@firm.com");
        var tab = app.Render<ProjectMessagingTab>(p => p.Add(t => t.ProjectId, projectId));

        tab.WaitForElement(".recipient-search-input").Input("firm");
        tab.WaitForAssertion(() => Assert.Equal(10, Picker(tab, 0).QuerySelectorAll(".result-item").Length), TimeSpan.FromSeconds(10));
        // Twelve presses outnumber the ten shown items, and the highlight is expected to stay on
        // the last one.
        for (var i = 0; i < 12; i++) tab.FindAll(".recipient-search-input")[0].KeyDown(new KeyboardEventArgs { Key = "ArrowDown" });
        Assert.Contains("Firm 10", Picker(tab, 0).QuerySelector(".result-item.highlighted")?.TextContent);
        tab.FindAll(".recipient-search-input")[0].KeyDown(new KeyboardEventArgs { Key = "Enter" });
        Assert.Equal(["Firm 10"], Picker(tab, 0).QuerySelectorAll(".recipient-name").Select(e => e.TextContent));
    }

    /// <summary>
    /// The expected order is plan holder, bidder, project contact; the bidder appears once with its
    /// primary person's address, and the bidder without an address is left out.
    /// </summary>
    [Fact]
    public async Task Project_recipients_take_the_primary_persons_address_once_per_company_and_role()
    {
        using var app = new TestApp();
        var projectId = Seed(app);
        var messaging = app.Get<MessagingService>();

        var recipients = await messaging.GetProjectRecipientsAsync(projectId);
        Assert.Equal(["Plan Holder bids@beta.com", "Bidder ann@acme.com", "Project Contact info@arch.com"], recipients.Select(r => $"{r.Source} {r.Email}"));
        // A contact search returns the company row followed by each of its persons, and the second
        // argument caps the count, as the limit-of-one call shows.
        Assert.Equal(["Acme office@acme.com", "Ann Lee (Acme) ann@acme.com", "Bob Ray (Acme) bob@acme.com"],
            (await messaging.SearchAllContactsAsync("acme", 30)).Select(r => $"{r.DisplayName} {r.Email}"));
        Assert.Single(await messaging.SearchAllContactsAsync("acme", 1));
    }

    [Fact]
    public void Placeholders_fill_every_listed_field_and_keep_if_blocks_only_for_present_values()
    {
        // Dates and money are formatted with the current culture, so the test pins it to en-US and
        // restores it afterwards.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        try
        {
            var project = new Project
            {
                ProjectName = "Library", ProjectNumber = "P-7", BidDate = new DateTime(2030, 5, 14), BidTime = "2:00 PM", BidLocation = "City Hall",
                PreBidDate = new DateTime(2030, 5, 1), PreBidTime = "10:00 AM", PreBidLocation = "Site", City = "Springfield",
                Address = "1 Main St", Description = "New branch", EstimateLow = 1500000m, EstimateHigh = 2000000m,
            };
            // Joining every placeholder key with bars fills each listed field in one call; the
            // state and county names come from the objects passed in, not from the project.
            var all = string.Join("|", MessagingService.AvailablePlaceholders.Select(p => p.Key));
            Assert.Equal("Library|P-7|05/14/2030|2:00 PM|City Hall|05/01/2030|10:00 AM|Site|Springfield|Illinois|Sangamon|1 Main St|New branch|$1,500,000|$2,000,000",
                MessagingService.ReplacePlaceholders(all, project, new State { Name = "Illinois" }, new County { Name = "Sangamon" }));

            // If blocks survive only when their field has a value: the County block drops with a
            // null county, a null state prints nothing, and the unknown token is left as written.
            var text = "{{#if PreBidDate}}Pre-bid {{PreBidDate}}\n{{/if}}{{#if County}}in {{County}}{{/if}}[{{State}}{{EstimateLow}}] {{Unknown}}";
            Assert.Equal("Pre-bid 05/01/2030\n[$1,500,000] {{Unknown}}", MessagingService.ReplacePlaceholders(text, project, null, null));
            // An empty project drops the pre-bid block and leaves the estimate blank, so only the
            // literal brackets and the unknown token remain.
            Assert.Equal("[] {{Unknown}}", MessagingService.ReplacePlaceholders(text, new Project(), null, null));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Mailto_encodes_several_recipients_subject_and_body()
    {
        // Addresses are trimmed and escaped like other text (plus, ampersand, question mark). Hash
        // and percent signs are escaped too, both LF and CRLF become %0D%0A, and non-ASCII text
        // goes out as UTF-8 percent escapes.
        Assert.Equal("mailto:a@x.com,b%2Btag@y.org?cc=c%26d@z.com,e@z.com&bcc=f%3Fg@w.com,h@w.com&subject=Bids%20%26%20Addenda%20%232"
            + "&body=Line%201%0D%0ALine%202%20100%25%0D%0A%C3%A9",
            MessagingService.GenerateMailtoUrl(["a@x.com", " b+tag@y.org "], ["c&d@z.com", "e@z.com"], ["f?g@w.com", "h@w.com"],
                "Bids & Addenda #2", "Line 1\nLine 2 100%\r\né"));
        // Empty cc and bcc lists and an empty body leave their parameters out entirely.
        Assert.Equal("mailto:a@x.com?subject=Hi", MessagingService.GenerateMailtoUrl(["a@x.com"], [], [], "Hi", ""));
    }
}
