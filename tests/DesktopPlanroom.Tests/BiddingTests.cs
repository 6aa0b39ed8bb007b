/*
 * Drives the project bidding tabs (bidders, bid packages, addenda) and the AI bid-results import
 * page through bUnit, and checks both the rendered markup and what ProjectService reads back from
 * the database. Each test builds its own TestApp, seeds rows with raw SQL, renders a component,
 * then clicks and changes elements found by CSS selector, waiting with a shared timeout where
 * updates arrive asynchronously. The AI-backed tests start a separate web application with
 * ChatTests' helpers, queue its reply before the action that sends a request, and then inspect the
 * requests it received. Accept and ReviewImportAsync hold the Smart Paste and import-wizard click
 * sequences that several tests repeat.
 */
using Bunit;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using Microsoft.AspNetCore.Builder;
using static DesktopPlanroom.Tests.ChatTests;

namespace DesktopPlanroom.Tests;

public class BiddingTests
{
    /// <summary>
    /// Upper bound passed to the waits below, for markup that changes only after an awaited service
    /// or AI call completes.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Bidders_tab_adds_a_picked_contact_edits_and_removes_it_and_shows_results()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Fire Station 9");
        // City and StateId are filled so the results table can later show "Salem, OR"; the state
        // id is looked up by its code rather than fixed.
        app.Sql("INSERT INTO Contacts (CompanyName, City, StateId) VALUES ('Bright Electric', 'Salem', (SELECT Id FROM States WHERE Code = 'OR'))");
        var tab = app.Render<ProjectBiddersTab>(p => p.Add(t => t.ProjectId, projectId));

        // Typing into the picker starts a search whose result rows appear later, so the row is
        // awaited with the timeout before it is clicked.
        tab.WaitForElement(".contact-picker input").Input("bright");
        tab.WaitForElement(".contact-picker-results tbody tr", Wait).Click();
        // Option value "2" is the bidder type that the assertion below reads back as
        // "Subcontractor".
        tab.Find(".add-form-section select").Change("2");
        tab.Find(".add-form-section input[type=number]").Change("1500");
        tab.Find("button:contains('Add Bidder')").Click();
        // The header count confirms that the add finished in the UI; the database is then checked
        // on its own.
        tab.WaitForAssertion(() => Assert.Contains("Current Bidders (1)", tab.Find(".list-section h4").TextContent), Wait);
        var added = (await app.Get<ProjectService>().GetProjectBiddersAsync(projectId)).Single();
        Assert.Equal((1500m, "Subcontractor", true), (added.BidAmount, added.BidderTypeName, added.IsResponsive));

        // An edit keeps the bid date the import wrote.
        app.Sql("UPDATE ProjectBidders SET BidSubmittedDate = $p0", new DateTime(2025, 3, 4));
        // A fresh render makes the tab read the row again, including the bid date written by SQL
        // and the "Salem, OR" location built from the contact's city and state code.
        tab = app.Render<ProjectBiddersTab>(p => p.Add(t => t.ProjectId, projectId));
        tab.WaitForElement(".bid-results-table");
        Assert.Contains("Salem, OR", tab.Find(".bid-results-table tbody").TextContent);
        // The Edit and Delete buttons are reached after switching to the Plan Holders view.
        tab.Find(".view-toggle-section button:contains('Plan Holders')").Click();
        tab.Find("button[title=Edit]").Click();
        tab.Find(".modal input[type=number]").Change("1400");
        tab.Find(".modal textarea").Change("Incl. bond");
        tab.Find(".modal-footer .btn-primary").Click();
        tab.WaitForAssertion(() => Assert.Empty(tab.FindAll(".modal")), Wait);
        var edited = (await app.Get<ProjectService>().GetProjectBiddersAsync(projectId)).Single();
        // The saved amount and note change, while BidSubmittedDate still holds 2025-03-04, so the
        // edit does not overwrite the imported date.
        Assert.Equal((1400m, "Incl. bond", new DateTime(2025, 3, 4)), (edited.BidAmount, edited.BidderNote, edited.BidSubmittedDate));

        tab.Find("button[title=Delete]").Click();
        // Delete first opens a confirmation modal, and the danger button confirms it.
        tab.Find(".modal-footer .btn-danger").Click();
        tab.WaitForAssertion(() => Assert.Contains("Current Bidders (0)", tab.Find(".list-section h4").TextContent), Wait);
        Assert.Empty(await app.Get<ProjectService>().GetProjectBiddersAsync(projectId));
    }

    [Fact]
    public async Task Bid_packages_tab_adds_edits_and_removes_packages_with_categories()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Library");
        // The Electrical category id is found by its code, "26", and passed as the select's value,
        // so the test does not depend on a fixed id.
        var electrical = (await app.Get<ContactService>().GetCategoriesAsync()).Single(c => c.Code == "26").CategoryId;
        var tab = app.Render<ProjectBidPackagesTab>(p => p.Add(t => t.ProjectId, projectId));

        // Waiting for this option ensures that the categories have loaded before the select is
        // changed to one of them.
        tab.WaitForElement(".add-form-section option:contains('26 - Electrical')");
        // The first text input is the package number and the second is the name.
        tab.FindAll(".add-form-section input[type=text]")[0].Change("BP-26");
        tab.FindAll(".add-form-section input[type=text]")[1].Change("Wiring");
        tab.Find(".add-form-section select").Change(electrical.ToString());
        tab.Find(".add-form-section input[type=number]").Change("250000");
        tab.Find("button:contains('Add Bid Package')").Click();
        tab.WaitForAssertion(() => Assert.Contains("Electrical", tab.Find(".list-section tbody tr").TextContent), Wait);

        tab.Find("button[title=Edit]").Click();
        tab.FindAll(".modal input[type=text]")[1].Change("Power and lighting");
        // An empty value clears the category: the package keeps its number and estimated value but
        // reads back with a null CategoryName.
        tab.Find(".modal select").Change("");
        tab.Find(".modal-footer .btn-primary").Click();
        tab.WaitForAssertion(() => Assert.Contains("Power and lighting", tab.Find(".list-section tbody").TextContent), Wait);
        var package = (await app.Get<ProjectService>().GetProjectBidPackagesAsync(projectId)).Single();
        Assert.Equal(("BP-26", null, 250000m), (package.PackageNumber, package.CategoryName, package.EstimatedValue));

        tab.Find("button[title=Delete]").Click();
        tab.Find(".modal-footer .btn-danger").Click();
        tab.WaitForAssertion(() => Assert.Contains("Current Bid Packages (0)", tab.Find(".list-section h4").TextContent), Wait);
    }

    [Fact]
    public async Task Addenda_tab_adds_edits_and_removes_addenda_with_types_and_dates()
    {
        using var app = new TestApp();
        var projectId = (int)app.AddProject("Library");
        var tab = app.Render<ProjectAddendaTab>(p => p.Add(t => t.ProjectId, projectId));

        // Waiting for the type options ensures that the addenda types have loaded before the form
        // is filled.
        tab.WaitForElement(".add-form-section option:contains('Bulletin')");
        tab.FindAll(".add-form-section input[type=text]")[0].Change("1");
        tab.FindAll(".add-form-section input[type=text]")[1].Change("Door hardware");
        // No type or date is entered, yet the row is expected to show the type "Addendum" and
        // today's date in MM/dd/yyyy form.
        tab.Find("button:contains('Add Addendum')").Click();
        tab.WaitForAssertion(() => Assert.Contains("Current Addenda (1)", tab.Find(".list-section h4").TextContent), Wait);
        var row = tab.Find(".list-section tbody tr").TextContent;
        Assert.Contains("Addendum", row);
        Assert.Contains(DateTime.Today.ToString("MM/dd/yyyy"), row);

        tab.Find("button[title=Edit]").Click();
        // Option value "2" is the type that the row then shows as "Bulletin".
        tab.Find(".modal select").Change("2");
        tab.FindAll(".modal input[type=text]")[1].Change("Door hardware, rev.");
        tab.Find(".modal-footer .btn-primary").Click();
        tab.WaitForAssertion(() => Assert.Contains("Bulletin", tab.Find(".list-section tbody tr").TextContent), Wait);
        var addendum = (await app.Get<ProjectService>().GetProjectAddendaAsync(projectId)).Single();
        // Only the date part of CreatedDate is compared, so the time of day the row was created
        // does not matter.
        Assert.Equal(("Door hardware, rev.", DateTime.Today), (addendum.Title, addendum.CreatedDate.Date));

        tab.Find("button[title=Delete]").Click();
        tab.Find(".modal-footer .btn-danger").Click();
        tab.WaitForAssertion(() => Assert.Contains("Current Addenda (0)", tab.Find(".list-section h4").TextContent), Wait);

        // Another project on the same tab shows its own addenda.
        var otherId = (int)app.AddProject("Clinic");
        // Raw SQL inserts an addendum of type 1 for the second project only.
        app.Sql("INSERT INTO ProjectAddenda (ProjectId, AddendaTypeId, AddendaNumber, Title) VALUES ($p0, 1, '7', 'Roof drains')", otherId);
        // Rendering the same component instance with a new ProjectId must reload the list for that
        // project rather than keep the first one's rows.
        tab.Render(p => p.Add(t => t.ProjectId, otherId));
        tab.WaitForAssertion(() => Assert.Contains("Roof drains", tab.Find(".list-section tbody tr").TextContent), Wait);
    }

    [Fact]
    public async Task Smart_paste_sends_the_clipboard_text_and_creates_the_accepted_rows_on_each_tab()
    {
        // `await using` disposes the AI application when the test ends, after the app that uses
        // it.
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        var projectId = (int)app.AddProject("Library");
        app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Bright Electric')");
        app.Sql("INSERT INTO ProjectBidPackages (ProjectId, PackageNumber, Name) VALUES ($p0, 'BP-26', 'Electrical')", projectId);
        // Every window.prompt call answers "pasted list"; that is the text Smart Paste is expected
        // to send to the AI, as the check on the first request shows.
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("pasted list");
        var service = app.Get<ProjectService>();

        // The reply is queued before the tab renders. "supplier" and "bp-26" must match the
        // Supplier type and the BP-26 package ignoring case, and "Nowhere Co" matches no contact,
        // so it is skipped with a warning.
        await QueueAsync(ai, new { content = """{"bidders":[{"companyName":"Bright Electric","bidderType":"supplier","bidPackage":"bp-26","bidAmount":1200},{"companyName":"Nowhere Co"}]}""" });
        var bidders = app.Render<ProjectBiddersTab>(p => p.Add(t => t.ProjectId, projectId));
        // The preview counts both rows; after accepting, only the skipped row stays, with its
        // warning.
        Accept(bidders, "Smart Paste Preview (2 bidders)", "Company 'Nowhere Co' not found");
        var bidder = (await service.GetProjectBiddersAsync(projectId)).Single();
        Assert.Equal(("Bright Electric", "Supplier", "Electrical", 1200m), (bidder.CompanyName, bidder.BidderTypeName, bidder.BidPackageName, bidder.BidAmount));
        // The second message of the first request to the AI must carry the pasted text.
        Assert.Contains("pasted list", (await RequestsAsync(ai))[0].GetProperty("body").GetProperty("messages")[1].ToString());

        // A category is matched by name or code, ignoring case; an unknown one leaves none.
        await QueueAsync(ai, new { content = """{"bidPackages":[{"packageNumber":"BP-03","name":"Concrete","category":"03"},{"name":"Lighting","category":"electrical"},{"name":"Misc","category":"Nope"}]}""" });
        // "03" must match a category by code (read back as Concrete), "electrical" must match by
        // name ignoring case, and "Nope" must leave the category null.
        var packages = app.Render<ProjectBidPackagesTab>(p => p.Add(t => t.ProjectId, projectId));
        Accept(packages, "(3 bid packages)");
        var categories = (await service.GetProjectBidPackagesAsync(projectId)).ToDictionary(p => p.Name, p => p.CategoryName);
        Assert.Equal(("Concrete", "Electrical", null), (categories["Concrete"], categories["Lighting"], categories["Misc"]));

        // "Memo" is not a known type, so the assertion expects it to become the default
        // "Addendum".
        await QueueAsync(ai, new { content = """{"addenda":[{"addendaType":"Bulletin","addendaNumber":"1","title":"Door hardware"},{"addendaType":"Memo","title":"Q&A"}]}""" });
        var addenda = app.Render<ProjectAddendaTab>(p => p.Add(t => t.ProjectId, projectId));
        Accept(addenda, "(2 addenda)");
        Assert.Equal(["Bulletin", "Addendum"], (await service.GetProjectAddendaAsync(projectId)).Select(a => a.AddendaTypeName));
    }

    [Fact]
    public async Task Bid_results_import_sends_the_files_text_matches_and_applies_the_results()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        var projectId = (int)app.AddProject("Library");
        // The project's bid date is what the imported bidder rows take as BidSubmittedDate.
        app.Sql("UPDATE Projects SET BidDate = $p0", new DateTime(2025, 5, 1));
        // The import must copy the picked file under this folder, into "Project {id}/Memos/Bid
        // Results", as checked below.
        await app.Get<AppSettingsService>().SetProjectFilesFolderAsync(Path.Combine(app.DataFolder, "files"));
        var package = app.Sql("INSERT INTO ProjectBidPackages (ProjectId, PackageNumber, Name) VALUES ($p0, 'BP-26', 'Electrical')", projectId);
        var bright = app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Bright Electric Inc')");
        app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Acme Concrete')");
        // Bright Electric Inc is already a plan holder, Acme Concrete is only a contact, and New
        // Co does not exist yet, which gives the review badges Existing, Contact and New.
        app.Sql("INSERT INTO ProjectBidders (ProjectId, ContactId, IsPlanHolder) VALUES ($p0, $p1, 1)", projectId, bright);
        // "Bright Electric" must match "Bright Electric Inc". "electrical" must match the package
        // by name and "BP-26" by number, "Paving" matches no package, and "Oregon" is stored as
        // "OR". The alternate bid of -2000 must be kept.
        var results = new[]
        {
            new { companyName = "Bright Electric", state = (string?)null, baseBidAmount = 125000, isResponsive = true, isAwarded = true, bidPackageName = "electrical",
                alternateBids = new object[] { new { name = "Alt 1", amount = -2000 } } },
            new { companyName = "Acme Concrete", state = (string?)null, baseBidAmount = 90000, isResponsive = false, isAwarded = false, bidPackageName = "BP-26", alternateBids = Array.Empty<object>() },
            new { companyName = "New Co", state = (string?)"Oregon", baseBidAmount = 130000, isResponsive = true, isAwarded = false, bidPackageName = "Paving", alternateBids = Array.Empty<object>() },
        };

        var page = await ReviewImportAsync(app, ai, projectId, "Bright Electric,125000", new { results, overallConfidence = 0.9 });
        Assert.Contains("Bright Electric,125000", (await RequestsAsync(ai))[0].GetProperty("body").GetProperty("messages")[1].ToString());
        // One badge per result row, in reply order: Existing, then Contact, then New.
        Assert.Equal(["Existing", "Contact", "New"], page.FindAll("tbody td:last-child > .badge").Select(b => b.TextContent.Trim()));
        page.Find(".wizard-footer .btn-success").Click();
        page.WaitForAssertion(() => Assert.Contains("Successfully imported 3 bid result(s).", page.Find(".modal-body").TextContent), Wait);
        Assert.True(File.Exists(Path.Combine(app.DataFolder, "files", $"Project {projectId}", "Memos", "Bid Results", "bids.csv")));

        var bidders = (await app.Get<ProjectService>().GetProjectBiddersAsync(projectId)).ToDictionary(b => b.CompanyName!);
        var updated = bidders["Bright Electric Inc"];
        Assert.Equal((125000m, true, (int?)package, new DateTime(2025, 5, 1), -2000m), (updated.BidAmount, updated.IsAwarded, updated.BidPackageId, updated.BidSubmittedDate, updated.GetAlternateBids().Single().Amount));
        Assert.Equal((false, (int?)package), (bidders["Acme Concrete"].IsResponsive, bidders["Acme Concrete"].BidPackageId));
        Assert.Equal(("OR", null), (bidders["New Co"].LocationDisplay, bidders["New Co"].BidPackageId));
    }

    [Fact]
    public void Results_rank_responsive_bidders_only_and_take_the_low_bid_from_them()
    {
        using var app = new TestApp();
        var projectId = app.AddProject("Library");
        var package = app.Sql("INSERT INTO ProjectBidPackages (ProjectId, Name) VALUES ($p0, 'Electrical')", projectId);
        // Four bidders on one package. Cheap NR is lowest but not responsive, Low is the lowest
        // responsive bid, Awardee is awarded, and Pending has no amount.
        foreach (var (name, amount, responsive, awarded) in new[] { ("Cheap NR", (decimal?)90, false, false), ("Low", 100, true, false), ("Awardee", 120, true, true), ("Pending", null, true, false) })
        {
            var contact = app.Sql("INSERT INTO Contacts (CompanyName) VALUES ($p0)", name);
            app.Sql("INSERT INTO ProjectBidders (ProjectId, ContactId, BidPackageId, BidAmount, IsResponsive, IsAwarded) VALUES ($p0, $p1, $p2, $p3, $p4, $p5)",
                projectId, contact, package, amount, responsive, awarded);
        }

        var tab = app.Render<ProjectBiddersTab>(p => p.Add(t => t.ProjectId, (int)projectId));

        var rows = tab.WaitForElements(".bid-results-table tbody tr");
        // Cheap NR gets "NR" instead of a rank, so ranks 1 and 2 go to Low and Awardee, and only
        // rank 1 carries the low-bid class.
        Assert.Equal(["NR", "1", "2"], rows.Select(r => r.QuerySelector(".rank-badge")!.TextContent));
        Assert.Contains("low-bid", rows[1].QuerySelector(".rank-badge")!.ClassName);
        var summary = tab.FindAll(".package-summary .company").Select(c => c.TextContent);
        // The package summary names the low bid taken from responsive bidders only, then the
        // awardee.
        Assert.Equal(["(Low)", "(Awardee)"], summary);
        // A bidder with a null amount is not ranked; it is listed as pending.
        Assert.Contains("Pending", tab.Find(".pending-bidders").TextContent);
    }

    [Fact]
    public async Task Import_matches_a_company_row_by_package_and_an_empty_name_to_no_bidder()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        var projectId = (int)app.AddProject("Library");
        var acme = app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Acme')");
        var bright = app.Sql("INSERT INTO Contacts (CompanyName) VALUES ('Bright Electric')");
        foreach (var name in new[] { "Site", "Paving" })
        {
            // Package numbers come from the first letter of the name: "BP-S" for Site and "BP-P"
            // for Paving.
            var package = app.Sql("INSERT INTO ProjectBidPackages (ProjectId, PackageNumber, Name) VALUES ($p0, $p1, $p2)", projectId, "BP-" + name[0], name);
            app.Sql("INSERT INTO ProjectBidders (ProjectId, ContactId, BidPackageId) VALUES ($p0, $p1, $p2)", projectId, acme, package);
        }
        // Bright Electric's row has no package and, as asserted below, receives no amount.
        app.Sql("INSERT INTO ProjectBidders (ProjectId, ContactId) VALUES ($p0, $p1)", projectId, bright);
        // "Acme" and "ACME" must each match Acme's row on the named package, ignoring case. The
        // empty name must match no existing bidder, so it produces a new row with an empty company
        // name.
        var results = new[] { new { companyName = "Acme", bidPackageName = "Paving", baseBidAmount = 200 }, new { companyName = "ACME", bidPackageName = "Site", baseBidAmount = 100 }, new { companyName = "", bidPackageName = "Site", baseBidAmount = 50 } };

        var page = await ReviewImportAsync(app, ai, projectId, "tab", new { results });
        page.Find(".wizard-footer .btn-success").Click();
        page.WaitForElement(".modal-body", Wait);

        var bidders = await app.Get<ProjectService>().GetProjectBiddersAsync(projectId);
        // Acme keeps two separate rows, Site with 100 and Paving with 200, rather than one row
        // taking both amounts.
        Assert.Equal([("Site", 100m), ("Paving", 200m)], bidders.Where(b => b.ContactId == acme).Select(b => (b.BidPackageName!, b.BidAmount!.Value)));
        Assert.Null(bidders.Single(b => b.ContactId == bright).BidAmount);
        Assert.Equal(50m, bidders.Single(b => b.CompanyName == "").BidAmount);
    }

    [Fact]
    public async Task Import_more_matches_the_bidders_the_last_import_created()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        var projectId = (int)app.AddProject("Library");
        // The same reply is used twice: the first time New Co is created, the second time it must
        // already count as an existing bidder.
        var reply = new { results = new[] { new { companyName = "New Co", baseBidAmount = 100 } } };
        var page = await ReviewImportAsync(app, ai, projectId, "New Co,100", reply);
        page.Find(".wizard-footer .btn-success").Click();
        page.WaitForElement(".modal-body", Wait);

        // The second reply is queued before "Import More". The prompt still answers with the csv
        // path set up by ReviewImportAsync, so "Add Files" picks the same file again.
        await QueueAsync(ai, new { content = System.Text.Json.JsonSerializer.Serialize(reply) });
        page.Find("button:contains('Import More')").Click();
        page.Find("button:contains('Add Files')").Click();
        page.WaitForElement(".selected-file");
        page.Find("button:contains('Next: Extract Results')").Click();
        page.WaitForElement(".alert-success", Wait);
        page.Find("button:contains('Next: Review Results')").Click();
        Assert.Equal("Existing", page.Find("tbody td:last-child > .badge").TextContent.Trim());
    }

    /// <summary>Presses Smart Paste, waits for the preview and accepts it.</summary>
    /// <summary>Smart pastes and accepts; the preview then closes, or stays with the skipped row's warning.</summary>
    private static void Accept<T>(IRenderedComponent<T> tab, string previewText, string? skipped = null) where T : Microsoft.AspNetCore.Components.IComponent
    {
        tab.WaitForElement("button:contains('Smart Paste')").Click();
        tab.WaitForAssertion(() => Assert.Contains(previewText, tab.Find(".modal").TextContent), Wait);
        tab.Find(".modal-footer .btn-success").Click();
        // With a skipped row, the modal must be left with exactly one row; Assert.Single fails if
        // accepted rows remain as well.
        if (skipped == null) tab.WaitForAssertion(() => Assert.Empty(tab.FindAll(".modal")), Wait);
        else tab.WaitForAssertion(() => Assert.Contains(skipped, Assert.Single(tab.FindAll(".modal tbody tr")).TextContent), Wait);
    }

    /// <summary>Opens the import page, picks a csv with the text, extracts with the queued reply and opens the review.</summary>
    private static async Task<IRenderedComponent<BidResultsImportAi>> ReviewImportAsync(TestApp app, WebApplication ai, int projectId, string fileText, object reply)
    {
        // The csv is written into the app's data folder, and the import later copies it under the
        // project files folder.
        var file = Path.Combine(app.DataFolder, "bids.csv");
        File.WriteAllText(file, fileText);
        // Any window.prompt answers with the csv path, so "Add Files" selects that file.
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(file);
        // The reply is queued before the page renders, so it is ready for the request made by the
        // extract step.
        await QueueAsync(ai, new { content = System.Text.Json.JsonSerializer.Serialize(reply) });
        var page = app.Render<BidResultsImportAi>(p => p.Add(i => i.ProjectId, projectId));
        page.WaitForElement("button:contains('Add Files')").Click();
        page.WaitForElement(".selected-file");
        page.Find("button:contains('Next: Extract Results')").Click();
        // The success alert marks that extraction has finished before the review step opens.
        page.WaitForElement(".alert-success", Wait);
        page.Find("button:contains('Next: Review Results')").Click();
        return page;
    }
}
