/*
 * Drives the real TypeManagement and EmailTemplates pages inside TestApp and checks each on-screen
 * change against the database with direct SQL. The type tests loop over every lookup category:
 * they count its rows, then add, rename and delete a row, and check that blank and duplicate names
 * and in-use rows are refused. They also check that a pending edit is dropped when the page's
 * TypeName parameter changes. The template test covers create, edit and delete, the protection of
 * system templates, and the placeholder list that the seeded templates rely on.
 */
using Bunit;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;

namespace DesktopPlanroom.Tests;

public class SettingsTests
{
    /// <summary>
    /// Maps each TypeName value the page accepts to the table behind it, so the loop can count and
    /// query that table's rows directly.
    /// </summary>
    private static readonly Dictionary<string, string> TypeTables = new()
    {
        ["phase"] = "PhaseTypes", ["status"] = "StatusTypes", ["project"] = "ProjectTypes", ["plans-status"] = "PlansStatusTypes",
        ["addenda"] = "AddendaTypes", ["bidder"] = "BidderTypes", ["project-contact"] = "ProjectContactTypes", ["document"] = "DocumentTypes",
    };

    /// <summary>
    /// Trimmed text of the first cell of each body row, in on-screen order; the First and Last
    /// checks below depend on that order following the sort order.
    /// </summary>
    private static List<string> RowNames(IRenderedComponent<TypeManagement> page) =>
        page.FindAll("tbody tr td:first-child").Select(td => td.TextContent.Trim()).ToList();

    /// <summary>
    /// Assumes the form's first three inputs are name, description and sort order, in that order;
    /// reordering them would break every test that calls this.
    /// </summary>
    private static void Fill(IRenderedComponent<TypeManagement> page, string name, string description, int sortOrder)
    {
        page.FindAll("form input")[0].Change(name);
        page.FindAll("form input")[1].Change(description);
        page.FindAll("form input")[2].Change(sortOrder.ToString());
        page.Find("form").Submit();
    }

    [Fact]
    public void Each_type_menu_entry_lists_adds_edits_and_deletes_its_own_rows()
    {
        using var app = new TestApp();
        foreach (var (typeName, table) in TypeTables)
        {
            var page = app.Render<TypeManagement>(p => p.Add(x => x.TypeName, typeName));
            // The page loads its rows asynchronously, so the assertion is retried until the row
            // count matches the table's count.
            page.WaitForAssertion(() => Assert.Equal(app.Sql($"SELECT COUNT(*) FROM {table}"), RowNames(page).Count));

            // Sort order 99 is meant to place the new row after the seeded ones, which the Last
            // check confirms.
            Fill(page, "Zeta", "added", 99);
            page.WaitForAssertion(() => Assert.Equal("Zeta", RowNames(page).Last()));
            Assert.Contains("created successfully", page.Find(".alert-success").TextContent);

            // Edit on the last row, which is the Zeta row just added, must fill the form with its
            // current values.
            page.FindAll("tbody tr").Last().QuerySelector("button[title=Edit]")!.Click();
            Assert.Equal("Zeta", page.FindAll("form input")[0].GetAttribute("value"));
            // Sort order 0 moves the renamed row to the top of the list.
            Fill(page, "Alpha", "renamed", 0);
            page.WaitForAssertion(() => Assert.Equal("Alpha", RowNames(page).First()));
            Assert.Equal(1, app.Sql($"SELECT COUNT(*) FROM {table} WHERE Name = 'Alpha' AND Description = 'renamed' AND SortOrder = 0"));

            // Delete only opens a confirmation modal; the row is removed when its danger button is
            // pressed.
            page.FindAll("tbody tr").First().QuerySelector("button[title=Delete]")!.Click();
            page.Find(".modal .btn-danger").Click();
            page.WaitForAssertion(() => Assert.DoesNotContain("Alpha", RowNames(page)));
            // Neither name is left, which shows the edit renamed the row in place rather than
            // inserting a copy.
            Assert.Equal(0, app.Sql($"SELECT COUNT(*) FROM {table} WHERE Name IN ('Zeta', 'Alpha')"));
        }

        // An empty or blank name, or one already in the list, is refused.
        var phases = app.Render<TypeManagement>(p => p.Add(x => x.TypeName, "phase"));
        // Waits for the list to load so the duplicate check below runs against the seeded rows.
        phases.WaitForAssertion(() => Assert.NotEmpty(RowNames(phases)));
        // A name of only spaces counts as empty and is stopped by form validation before any save.
        Fill(phases, "  ", "", 1);
        Assert.Contains("Type name is required.", phases.Find(".validation-message").TextContent);
        // Lowercase "design" is refused against the seeded "Design", so the duplicate check
        // ignores case.
        Fill(phases, "design", "", 1);
        phases.WaitForAssertion(() => Assert.Contains("already exists", phases.Find(".alert-danger").TextContent));
        // Both refused submits left the phase table at six rows.
        Assert.Equal(6, app.Sql("SELECT COUNT(*) FROM PhaseTypes"));
    }

    /// <summary>
    /// Two projects reference the Design phase, so both the page and the service must block its
    /// deletion and report a usage count of 2.
    /// </summary>
    [Fact]
    public async Task A_type_in_use_shows_its_usage_and_cannot_be_deleted()
    {
        using var app = new TestApp();
        var designId = app.Sql("SELECT Id FROM PhaseTypes WHERE Name = 'Design'");
        // Both inserted rows bind the same $p0, so each project points at Design.
        app.Sql("INSERT INTO Projects (ProjectName, PhaseTypeId) VALUES ('Library', $p0), ('Pool', $p0)", designId);

        var page = app.Render<TypeManagement>(p => p.Add(x => x.TypeName, "phase"));

        // The second body row is Design's row in the page's order.
        var row = page.WaitForElement("tbody tr:nth-child(2)");
        Assert.Equal("2", row.QuerySelector(".badge")!.TextContent);
        Assert.NotNull(row.QuerySelector("button[disabled][title^='Cannot delete']"));
        // Calls the service directly, so the refusal is proven below the UI's disabled button as
        // well.
        var (success, message) = await app.Get<SettingsService>().DeleteAsync(LookupTypeCategory.Phase, (int)designId);
        Assert.False(success);
        Assert.Contains("used by 2 record(s)", message);
        // Nothing references bidder types in a fresh database, so their usage counts sum to 0.
        Assert.Equal(0, (await app.Get<SettingsService>().GetAllAsync(LookupTypeCategory.Bidder)).Sum(t => t.UsageCount));
    }

    /// <summary>
    /// Re-rendering with a different TypeName while a phase row is being edited must reset the form
    /// to add mode for the new type.
    /// </summary>
    [Fact]
    public void Switching_types_drops_an_edit_begun_on_another_type()
    {
        using var app = new TestApp();
        var page = app.Render<TypeManagement>(p => p.Add(x => x.TypeName, "phase"));
        page.WaitForAssertion(() => Assert.Contains("Design", RowNames(page)));
        page.FindAll("tbody tr")[1].QuerySelector("button[title=Edit]")!.Click();

        // Swaps the parameter on the same rendered instance rather than rendering a new page.
        page.Render(p => p.Add(x => x.TypeName, "status"));
        page.WaitForAssertion(() => Assert.Contains("On Hold", RowNames(page)));
        Assert.Contains("Add New Status Type", page.Find("h3").TextContent);
        // If the phase edit had carried over, this submit would rename that phase row; instead it
        // must add a status type called Design.
        Fill(page, "Design", "", 9);

        page.WaitForAssertion(() => Assert.Contains("Design", RowNames(page)));
        Assert.Contains("On Hold", RowNames(page));
        // The phase table still holds exactly one Design, so the phase row was neither renamed nor
        // copied.
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM PhaseTypes WHERE Name = 'Design'"));
    }

    [Fact]
    public async Task Email_templates_are_listed_created_edited_and_deleted_and_system_ones_kept()
    {
        using var app = new TestApp();
        var page = app.Render<EmailTemplates>();
        // Three seeded templates are marked as system templates, and none of them may offer a
        // Delete button.
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".template-card.system-template").Count));
        Assert.Empty(page.FindAll(".system-template button[title=Delete]"));
        Assert.Equal(12, page.FindAll(".placeholder-item").Count);
        Assert.Equal("{{ProjectName}}", page.Find(".placeholder-item code").TextContent);

        page.Find(".header-actions .btn-primary").Click();
        // Saving the empty add modal must show the name-required error without closing the modal.
        page.Find(".modal .btn-primary").Click();
        Assert.Contains("Template name is required.", page.Find(".alert-danger").TextContent);
        // The first text input is the name and the second is the subject.
        page.Find(".modal input[type=text]").Change("Walkthrough");
        page.FindAll(".modal input[type=text]")[1].Change("Site walk: {{ProjectName}}");
        page.Find(".modal textarea").Change("Meet at {{Address}}");
        page.Find(".modal .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".template-card").Count));
        var card = page.FindAll(".template-card").Last();
        Assert.Contains("Site walk: {{ProjectName}}", card.TextContent);
        // The new template takes sort order 4, after the three seeded ones, and is not a system
        // template.
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM EmailTemplates WHERE Name = 'Walkthrough' AND SortOrder = 4 AND IsSystemTemplate = 0"));

        // Editing the first card, a system template, renames it but keeps it flagged as a system
        // template.
        page.FindAll(".template-card")[0].QuerySelector("button[title=Edit]")!.Click();
        page.Find(".modal input[type=text]").Change("Invitation (ours)");
        page.Find(".modal .btn-primary").Click();
        page.WaitForAssertion(() => Assert.Contains("Invitation (ours)", page.Find(".system-template").TextContent));
        Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM EmailTemplates WHERE Name = 'Invitation (ours)' AND IsSystemTemplate = 1"));

        // The last card is the Walkthrough template added above, which is not a system template
        // and so can be deleted.
        page.FindAll(".template-card").Last().QuerySelector("button[title=Delete]")!.Click();
        page.Find(".modal .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".template-card").Count));
        Assert.Equal(0, app.Sql("SELECT COUNT(*) FROM EmailTemplates WHERE Name = 'Walkthrough'"));

        // Every field the seeded templates use is among the placeholders offered.
        var used = (await app.Get<MessagingService>().GetAllTemplatesAsync())
            .SelectMany(t => System.Text.RegularExpressions.Regex.Matches(t.Subject + t.Body, @"\{\{(\w+)\}\}").Select(m => m.Value));
        // m.Value keeps the braces, as in "{{ProjectName}}", which matches the placeholder keys
        // shown on the page.
        Assert.All(used, p => Assert.Contains(p, MessagingService.AvailablePlaceholders.Select(a => a.Key)));
    }
}
