/*
 * Tests the contact list, edit, delete, picker and AI import pages and the ContactService queries,
 * seeding rows with raw SQL through TestApp and driving the rendered components with bUnit. Many
 * pages load data asynchronously, so assertions wait with WaitForAssertion, and buttons are found
 * by their text through Click, which waits for a matching enabled button. The AI features run
 * against the same OpenAI stub as the chat tests. Here, though, QueueAsync serializes each reply
 * to JSON and sends it as the text content of the assistant's answer, because smart paste and
 * import read the model's answer as a JSON document.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using Bunit;
using ClosedXML.Excel;
using DesktopPlanroom.Components;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using OpenAiStub;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DesktopPlanroom.Tests;

public class ContactsTests
{
    /// <summary>
    /// Returns the new contact's id; a missing city or phone is stored as null.
    /// </summary>
    private static long AddContact(TestApp app, string name, string? city = null, string? phone = null) =>
        app.Sql("INSERT INTO Contacts (CompanyName, City, Phone1) VALUES ($p0, $p1, $p2)", name, city, phone);

    /// <summary>
    /// Retries until the first enabled button whose text contains the given text exists, capturing
    /// it inside the assertion. This is a substring match in document order, so text shared by two
    /// buttons picks the earlier one.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> page, string text) where T : IComponent
    {
        IElement? button = null;
        page.WaitForAssertion(() => Assert.NotNull(button = page.FindAll("button").FirstOrDefault(b => b.TextContent.Contains(text) && !b.HasAttribute("disabled"))));
        button!.Click();
    }

    /// <summary>
    /// Collapses whitespace runs and trims, so text spread over several elements or lines compares
    /// as one line.
    /// </summary>
    private static string Text(IElement element) => Regex.Replace(element.TextContent, @"\s+", " ").Trim();

    private static List<string> Companies(IRenderedComponent<Contacts> page) =>
        page.FindAll("td.company-name").Select(td => td.TextContent).ToList();

    [Fact]
    public void Contact_list_searches_sorts_pages_and_shows_the_saved_notice()
    {
        using var app = new TestApp();
        for (int i = 1; i <= 60; i++)
        {
            // Even-numbered firms are in Austin and odd ones in Waco; phones end in the four-digit
            // firm number, e.g. Firm 42 gets 555-000-0042.
            AddContact(app, $"Firm {i:D2}", i % 2 == 0 ? "Austin" : "Waco", $"555-000-{i:D4}");
        }
        // The saved=true flag shows the success notice, and the page then drops it from the
        // address.
        app.Get<NavigationManager>().NavigateTo("/contacts?saved=true");

        var page = app.Render<Contacts>();
        // The default page size is 50, so 60 contacts fill a first page of 50.
        page.WaitForAssertion(() => Assert.Equal(50, Companies(page).Count));
        Assert.Contains("Contact saved successfully!", page.Find(".alert-success").TextContent);
        Assert.Equal("http://localhost/contacts", app.Get<NavigationManager>().Uri);
        Assert.Equal("Showing 1 - 50 of 60 contacts", page.Find(".page-info").TextContent);

        page.Find("select").Change("25");
        page.WaitForAssertion(() => Assert.Equal(25, Companies(page).Count));
        // At 25 per page, the 60 contacts make three pages, drawn as seven pagination items.
        Assert.Equal(7, page.FindAll(".pagination li").Count);
        page.Find(".page-jump input").Change("3");
        page.Find(".page-jump button").Click();
        // Page 3 at 25 per page holds rows 51–60.
        page.WaitForAssertion(() => Assert.Equal(["Firm 51", "Firm 52"], Companies(page).Take(2)));

        // Column 1 sorts by city. Firm 02 coming first shows that sorting also returns to page
        // one, and a second click reverses the order, putting Waco first.
        page.FindAll("th.sortable")[1].Click();
        page.WaitForAssertion(() => Assert.Equal("Firm 02", Companies(page)[0]));
        page.FindAll("th.sortable")[1].Click();
        page.WaitForAssertion(() => Assert.Equal("Firm 01", Companies(page)[0]));
        // Column 2 sorts by phone: ascending starts at Firm 01, descending at Firm 60.
        page.FindAll("th.sortable")[2].Click();
        page.WaitForAssertion(() => Assert.Equal("Firm 01", Companies(page)[0]));
        page.FindAll("th.sortable")[2].Click();
        page.WaitForAssertion(() => Assert.Equal("Firm 60", Companies(page)[0]));

        // "0-0042" appears only in Firm 42's phone, and pressing Enter runs the search.
        page.Find("input.search-input").Input("0-0042");
        page.Find("input.search-input").KeyUp(new KeyboardEventArgs { Key = "Enter" });
        page.WaitForAssertion(() => Assert.Equal(["Firm 42"], Companies(page)));
        Click(page, "Clear");
        // Clear brings back the full list and keeps the chosen page size of 25.
        page.WaitForAssertion(() => Assert.Equal(25, Companies(page).Count));
    }

    [Fact]
    public async Task New_contact_is_saved_with_persons_phones_and_categories_then_edited_with_notes()
    {
        using var app = new TestApp();
        var nav = app.Get<NavigationManager>();
        var page = app.Render<ContactEdit>();
        var trade = app.Sql("SELECT Id FROM Categories WHERE Name = 'Lighting'");
        page.WaitForElement("form");

        page.Find("form").Submit();
        // An empty submit is stopped by validation before anything is saved.
        Assert.Contains("Company name is required.", page.Find(".validation-message").TextContent);

        page.FindAll("form input")[0].Change("Bright Electric");
        page.Find("input[type=tel]").Input("(512) 555-0101");
        page.Find("input[type=tel]").Blur();
        // On blur the phone is rewritten from "(512) 555-0101" to dashed form.
        Assert.Equal("512-555-0101", page.Find("input[type=tel]").GetAttribute("value"));
        // The Lighting checkbox, id cat_{id}, only exists once the division 26 accordion is
        // expanded.
        page.FindAll(".accordion-button").First(b => b.TextContent.Contains("26 - Electrical")).Click();
        page.Find($"#cat_{trade}").Change(true);
        // The first person row is filled in; Add Person then adds a second row for Bob.
        page.Find(".persons-table input").Change("Ann");
        page.FindAll(".persons-table input")[1].Change("Lee");
        Click(page, "Add Person");
        page.FindAll(".persons-table tbody tr")[1].QuerySelector("input")!.Change("Bob");
        page.Find("form").Submit();

        // A successful save returns to the list with the saved flag.
        page.WaitForAssertion(() => Assert.Equal("http://localhost/contacts?saved=true", nav.Uri));
        var contact = (await app.Get<ContactService>().GetContactByIdAsync((int)app.Sql("SELECT MAX(ContactId) FROM Contacts")))!;
        // Ann Lee becomes the primary contact without her radio button being touched, as the first
        // person.
        Assert.Equal(("Bright Electric", "512-555-0101", "Ann Lee"), (contact.CompanyName, contact.Phone1, contact.PrimaryContactName));
        Assert.Equal(["Ann Lee", "Bob"], contact.ContactPersons.Select(p => p.FullName));
        Assert.Equal(trade, contact.Categories.Single().CategoryId);

        var edit = app.Render<ContactEdit>(p => p.Add(x => x.ContactId, contact.ContactId));
        edit.WaitForAssertion(() => Assert.Equal("Bright Electric", edit.Find("h2").TextContent));
        Assert.True(edit.Find($"#cat_{trade}").HasAttribute("checked"));
        // A note is added on its own, before the form is saved again.
        edit.Find("textarea").Change("Called about the library bid");
        Click(edit, "Add Note");
        edit.WaitForAssertion(() => Assert.Equal("Called about the library bid", edit.Find(".note-text").TextContent));
        // Choosing the second row's radio button makes Bob primary.
        edit.FindAll(".persons-table tbody tr")[1].QuerySelector("input[type=radio]")!.Change(true);
        edit.FindAll("form input")[0].Change("Bright Electric Co");
        edit.Find("form").Submit();

        // Waits until the rename has been written, since the reload below reads the database.
        edit.WaitForAssertion(() => Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Contacts WHERE CompanyName = 'Bright Electric Co'")));
        contact = (await app.Get<ContactService>().GetContactByIdAsync(contact.ContactId))!;
        Assert.Equal(("Bob", 2, 1), (contact.PrimaryContactName, contact.PersonCount, contact.Notes.Count));
        edit = app.Render<ContactEdit>(p => p.Add(x => x.ContactId, contact.ContactId));
        // A fresh render is needed to find the note's delete button; clicking it removes the only
        // note.
        edit.WaitForElement(".note-item button").Click();
        edit.WaitForAssertion(() => Assert.Equal(0, app.Sql("SELECT COUNT(*) FROM ContactNotes")));
    }

    [Fact]
    public async Task Typing_a_known_company_name_warns_with_a_link_to_it_but_not_on_its_own_page()
    {
        using var app = new TestApp();
        var id = AddContact(app, "Acme Roofing");
        var page = app.Render<ContactEdit>();
        page.WaitForElement("form");

        // Padded, lower-case input still matches the stored name; the longer wait allows for the
        // duplicate lookup, which happens after typing.
        page.FindAll("form input")[0].Input(" acme roofing ");
        page.WaitForAssertion(() => Assert.Equal($"/contacts/edit/{id}", page.Find(".alert-warning a").GetAttribute("href")), TimeSpan.FromSeconds(5));

        // Following the link reuses the page for the found contact, which is not its own duplicate.
        page.Render(p => p.Add(x => x.ContactId, (int)id));
        page.WaitForAssertion(() => Assert.Equal("Acme Roofing", page.Find("h2").TextContent));
        Assert.Empty(page.FindAll(".alert-warning"));
        page.FindAll("form input")[0].Input("Acme Roofing");
        // Leaves time for any pending lookup to finish, so the absence of a warning is not checked
        // too early.
        await Task.Delay(800);
        Assert.Empty(page.FindAll(".alert-warning"));
    }

    [Fact]
    public void Phones_are_formatted_as_the_page_does_and_a_partial_number_is_refused()
    {
        using var app = new TestApp();
        var page = app.Render<ContactEdit>();
        page.WaitForElement("form");
        // Ten digits with any separators become XXX-XXX-XXXX, a leading 1 is dropped from eleven
        // digits, seven digits are only partly grouped, and two digits stay as typed.
        foreach (var (typed, shown) in new[] { ("5551234567", "555-123-4567"), ("555.123.4567", "555-123-4567"), ("1 555 123 4567", "555-123-4567"), ("5551234", "555-123-4"), ("55", "55") })
        {
            page.Find("input[type=tel]").Input(typed);
            page.Find("input[type=tel]").Blur();
            Assert.Equal(shown, page.Find("input[type=tel]").GetAttribute("value"));
        }

        page.FindAll("form input")[0].Change("Partial Phone Co");
        // A partial number gets through the blur formatting but is refused on submit.
        page.Find("input[type=tel]").Input("555 1234");
        page.Find("form").Submit();
        Assert.Contains("Phone 1 must be in XXX-XXX-XXXX format", page.Find(".alert-danger").TextContent);
        page.Find("input[type=tel]").Input("");
        // The third tel input is Phone 3; only it holds a bad value now.
        page.FindAll("input[type=tel]")[2].Input("12345");
        page.Find("form").Submit();
        Assert.Contains("Phone 3 must be", page.Find(".alert-danger").TextContent);
        // Neither refused submit saved a row.
        Assert.Equal(0, app.Sql("SELECT COUNT(*) FROM Contacts"));
    }

    [Fact]
    public void Usage_tab_lists_the_projects_where_the_contact_is_a_project_contact_or_a_bidder()
    {
        using var app = new TestApp();
        var contact = AddContact(app, "Stone Masons");
        var library = app.AddProject("Library", "P-1");
        var clinic = app.AddProject("Clinic", "P-2");
        // Only Clinic gets a city, state, bid date and the Bidding phase; Library has none of
        // them.
        app.Sql("UPDATE Projects SET City = 'Austin', StateId = (SELECT Id FROM States WHERE Code = 'TX'), BidDate = $p0, PhaseTypeId = (SELECT Id FROM PhaseTypes WHERE Name = 'Bidding') WHERE Id = $p1", new DateTime(2030, 5, 1), clinic);
        // Library links the contact as its architect, and Clinic has it as the awarded bidder on
        // its Masonry package at 125,000.
        app.Sql("INSERT INTO ProjectContacts (ProjectId, ContactId, ProjectContactTypeId) VALUES ($p0, $p1, (SELECT Id FROM ProjectContactTypes WHERE Name = 'Architect'))", library, contact);
        var package = app.Sql("INSERT INTO ProjectBidPackages (ProjectId, Name) VALUES ($p0, 'Masonry')", clinic);
        app.Sql("INSERT INTO ProjectBidders (ProjectId, ContactId, BidPackageId, BidAmount, IsAwarded) VALUES ($p0, $p1, $p2, 125000, 1)", clinic, contact, package);

        var page = app.Render<ContactEdit>(p => p.Add(x => x.ContactId, (int)contact));
        page.WaitForElement(".nav-tabs");
        Click(page, "Project Usage");

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".usage-table tbody tr").Count));
        var rows = page.FindAll(".usage-table tbody tr");
        Assert.Equal($"/projects/{clinic}/edit", rows[0].QuerySelector("a")!.GetAttribute("href"));
        var cells = rows[0].QuerySelectorAll("td").Select(td => td.TextContent).ToList();
        // Cell 2 (package and amount) is checked on its own; the rest are the name joined with the
        // number, the role, the location, the bid date, and the phase joined with the award.
        Assert.Equal(["ClinicP-2", "Bidder", "Austin, TX", "May 1, 2030", "BiddingAwarded"], cells.Where((_, i) => i != 2));
        Assert.Contains("125,000", cells[2]);
        Assert.StartsWith("Masonry", cells[2]);
        // Library has no location, bid date or phase, shown as a dash, TBD and empty text.
        Assert.Equal(["LibraryP-1", "Project Contact", "Architect", "—", "TBD", ""], rows[1].QuerySelectorAll("td").Select(td => td.TextContent));
        Click(page, "Contact Info");
        // Returning to the info tab removes the usage table.
        Assert.Empty(page.FindAll(".usage-table"));
    }

    [Fact]
    public void Delete_page_shows_the_contact_and_deletes_it_with_everything_attached()
    {
        using var app = new TestApp();
        var contact = app.Sql("INSERT INTO Contacts (CompanyName, City, StateId) VALUES ('Old Co', 'Austin', (SELECT Id FROM States WHERE Code = 'TX'))");
        app.Sql("INSERT INTO ContactPersons (ContactId, FirstName, IsPrimary) VALUES ($p0, 'Ann', 1)", contact);
        app.Sql("INSERT INTO ContactNotes (ContactId, NoteText, CreatedDate) VALUES ($p0, 'n', $p1)", contact, DateTime.Now);
        // The contact has one person, one note and one project link.
        app.Sql("INSERT INTO ProjectContacts (ProjectId, ContactId) VALUES ($p0, $p1)", app.AddProject("Library"), contact);

        var page = app.Render<ContactDelete>(p => p.Add(x => x.ContactId, (int)contact));
        page.WaitForElement(".delete-card");
        Assert.Equal(["Old Co", "Ann", "Austin, TX"], page.FindAll(".summary-item span").Select(s => s.TextContent));
        // Warnings count persons and notes; the project link is not mentioned but is removed too,
        // as the total below shows.
        Assert.Equal(["1 contact person(s) will also be deleted.", "1 note(s) will also be deleted."], page.FindAll(".related-data-warning").Select(w => w.TextContent.Trim()));
        Click(page, "Yes, Delete Contact");

        page.WaitForAssertion(() => Assert.Equal("http://localhost/contacts", app.Get<NavigationManager>().Uri));
        // Sums the rows left in all four tables, which must be zero.
        Assert.Equal(0, app.Sql("SELECT (SELECT COUNT(*) FROM Contacts) + (SELECT COUNT(*) FROM ContactPersons) + (SELECT COUNT(*) FROM ContactNotes) + (SELECT COUNT(*) FROM ProjectContacts)"));
    }

    [Fact]
    public void Overview_card_links_to_the_contact_edit_route()
    {
        using var app = new TestApp();
        var card = app.Render<ContactOverviewCard>(p => p.Add(x => x.ContactId, 7).Add(x => x.Title, "Acme"));
        // Reads ContactEdit's route templates, so changing that route without changing the card
        // fails here.
        var routes = typeof(ContactEdit).GetCustomAttributes(typeof(RouteAttribute), false).Cast<RouteAttribute>().Select(r => r.Template);
        Assert.Equal("/contacts/edit/7", card.Find("a").GetAttribute("href"));
        Assert.Contains("/contacts/edit/{ContactId:int}", routes);
    }

    [Fact]
    public void Picker_finds_by_company_filters_by_letter_picks_and_clears()
    {
        using var app = new TestApp();
        AddContact(app, "Bright Electric", "Austin");
        var zenith = AddContact(app, "Zenith Glass");
        AddContact(app, "Brick Works");
        app.Sql("INSERT INTO ContactPersons (ContactId, FirstName, LastName, IsPrimary) VALUES ($p0, 'Zoe', 'Ray', 1)", zenith);
        var picked = new List<int>();
        var picker = app.Render<ContactPicker>(p => p.Add(x => x.SelectedContactIdChanged, id => picked.Add(id)));

        picker.Find("input").Input("bri");
        // "bri" matches two companies by substring, listed by name.
        picker.WaitForAssertion(() => Assert.Equal(["Brick Works", "Bright Electric"], picker.FindAll("tbody tr td:nth-child(2)").Select(td => td.TextContent)), TimeSpan.FromSeconds(5));
        picker.FindAll(".alpha-btn").Single(b => b.TextContent.Trim() == "Z").Click();
        // The letter Z replaces the search; the row shows the company and then its primary
        // person's name.
        picker.WaitForAssertion(() => Assert.Equal(["Zenith Glass", "Zoe Ray"], picker.FindAll("tbody tr td").Skip(1).Take(2).Select(td => td.TextContent)));
        picker.Find("tbody tr").Click();
        picker.WaitForAssertion(() => Assert.Contains("Zenith Glass", picker.Find(".selected-contact-display").TextContent));
        // Picking raises the callback with the contact's id, and clearing raises it with 0.
        Assert.Equal([(int)zenith], picked);

        picker.Find(".picker-clear").Click();
        picker.WaitForAssertion(() => Assert.Empty(picker.FindAll(".selected-contact-display")));
        Assert.Equal([(int)zenith, 0], picked);

        var preset = app.Render<ContactPicker>(p => p.Add(x => x.SelectedContactId, (int)zenith));
        // A preset id shows that contact's company name in the input.
        preset.WaitForAssertion(() => Assert.Equal("Zenith Glass", preset.Find("input").GetAttribute("value")));
    }

    [Fact]
    public void Picker_letter_lists_every_company_starting_with_it_past_a_hundred_inner_matches()
    {
        using var app = new TestApp();
        for (int i = 0; i < 101; i++)
        {
            // These 101 names contain an S but do not start with one.
            AddContact(app, $"Ace Supply {i:D3}");
        }
        AddContact(app, "Stone Works");
        var picker = app.Render<ContactPicker>();
        // The letter buttons are waited for after a search has been typed.
        picker.Find("input").Input("works");
        picker.WaitForElement(".alpha-btn", TimeSpan.FromSeconds(5));

        picker.FindAll(".alpha-btn").Single(b => b.TextContent.Trim() == "S").Click();
        // Only Stone Works may be listed for S, so names that merely contain S, more than a
        // hundred of them, must not crowd it out.
        picker.WaitForAssertion(() => Assert.Equal(["Stone Works"], picker.FindAll("tbody tr td:nth-child(2)").Select(td => td.TextContent)));
    }

    [Fact]
    public async Task Smart_paste_sends_the_pasted_text_and_accept_fills_the_form()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        // The prompt returns the text the user pasted.
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("Lone Star Plumbing, 12 Main St, Austin TX, call Ann Lee 512-555-0199");
        await QueueAsync(ai, new
        {
            contacts = new[]
            {
                new
                {
                    // The reply has a lower-case state, one person not marked primary, a known
                    // category in other case next to an unknown one, and a warning.
                    companyName = "Lone Star Plumbing", phone1 = "512-555-0199", street = "12 Main St", city = "Austin", state = "tx",
                    contactPersons = new[] { new { firstName = "Ann", lastName = "Lee", isPrimary = false } },
                    categories = new[] { "plumbing fixtures", "Unknown trade" }, validationWarning = "No e-mail found.",
                },
            },
        });
        var page = app.Render<ContactEdit>();
        page.WaitForElement("form");

        Click(page, "Smart Paste");
        page.WaitForElement(".modal", TimeSpan.FromSeconds(10));
        Assert.Contains("No e-mail found.", page.Find(".modal .alert-warning").TextContent);
        Assert.Contains("Lone Star Plumbing", page.Find(".modal table").TextContent);
        // The pasted text, phone number included, went to the stub in the request body.
        Assert.Contains("512-555-0199", (await RequestsAsync(ai)).Single().GetProperty("body").GetRawText());
        Click(page, "Accept & Fill Form");

        Assert.Empty(page.FindAll(".modal"));
        Assert.Equal("Lone Star Plumbing", page.FindAll("form input")[0].GetAttribute("value"));
        Assert.Equal("512-555-0199", page.Find("input[type=tel]").GetAttribute("value"));
        // "tx" is matched to the TX row's id.
        Assert.Equal(app.Sql("SELECT Id FROM States WHERE Code = 'TX'").ToString(), page.FindAll("select")[0].GetAttribute("value"));
        // The only person is made primary even though the reply says otherwise.
        Assert.True(page.Find(".persons-table input[type=radio]").HasAttribute("checked"));
        // Only the known category is checked; the unknown one is dropped.
        Assert.Equal(["Plumbing Fixtures"], page.FindAll("input[type=checkbox][checked]").Select(c => c.NextElementSibling!.TextContent[11..]));
    }

    [Fact]
    public async Task Smart_paste_of_another_state_without_a_matching_county_drops_the_old_county()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult("Buckeye Roofing, Austin TX");
        await QueueAsync(ai, new { contacts = new[] { new { companyName = "Buckeye Roofing", state = "TX", county = "Cuyahoga County" } } });
        var page = app.Render<ContactEdit>();
        page.WaitForElement("form");
        // The form starts in Ohio, Franklin County, before the paste.
        page.FindAll("select")[0].Change(app.Sql("SELECT Id FROM States WHERE Code = 'OH'").ToString());
        page.FindAll("select")[1].Change(app.Sql("SELECT c.Id FROM Counties c JOIN States s ON s.Id = c.StateId WHERE s.Code = 'OH' AND c.Name = 'Franklin County'").ToString());

        Click(page, "Smart Paste");
        page.WaitForElement(".modal", TimeSpan.FromSeconds(10));
        Click(page, "Accept & Fill Form");
        page.Find("form").Submit();
        // The pasted county is not in Texas, so the save keeps TX and clears the old county
        // instead of keeping Franklin.
        page.WaitForAssertion(() => Assert.Equal(1, app.Sql("SELECT COUNT(*) FROM Contacts WHERE StateId = (SELECT Id FROM States WHERE Code = 'TX') AND CountyId IS NULL")));
    }

    [Fact]
    public async Task Import_reads_each_document_flags_duplicates_and_imports_the_selected_contacts()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        AddContact(app, "Bright Electric LLC");
        // Five files in five formats, each holding its own distinct text.
        var folder = Directory.CreateTempSubdirectory("dp-docs-").FullName;
        var files = new[] { "a.txt", "b.csv", "c.docx", "d.xlsx", "e.pdf" }.Select(f => Path.Combine(folder, f)).ToArray();
        File.WriteAllText(files[0], "Txt Framing");
        File.WriteAllText(files[1], "Company,Phone\nCsv Paving,555");
        using (var word = WordprocessingDocument.Create(files[2], DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            word.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Docx Roofing")))));
        }
        using (var workbook = new XLWorkbook())
        {
            // The text sits in cell C2 of a sheet named Bidders.
            workbook.AddWorksheet("Bidders").Cell(2, 3).Value = "Xlsx Glazing";
            workbook.SaveAs(files[3]);
        }
        var pdf = new PdfDocumentBuilder();
        // A one-page PDF whose text is drawn in standard Helvetica.
        pdf.AddPage(PageSize.Letter).AddText("Pdf Masonry", 12, new PdfPoint(40, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(files[4], pdf.Build());
        // The prompt answers with all five paths joined by semicolons.
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(string.Join(";", files));
        // One contact only partly matches the existing "Bright Electric LLC". The other gives its
        // state by full name, a lower-case category and two people, the second primary; 0.85
        // overall is shown as 85%.
        await QueueAsync(ai, new
        {
            contacts = new object[]
            {
                new { companyName = "Bright Electric", confidence = 0.9 },
                new
                {
                    companyName = "Pdf Masonry", state = "Texas", phone = "512-555-0100", suggestedCategoryName = "unit masonry", confidence = 0.8,
                    people = new[] { new { firstName = "Al", isPrimary = false }, new { firstName = "Bo", isPrimary = true } },
                },
            },
            overallConfidence = 0.85,
        });

        var page = app.Render<ContactNewAi>();
        page.WaitForElement("h2");
        Click(page, "Add Files");
        Assert.Equal(5, page.FindAll(".file-item").Count);
        Click(page, "Next: Extract Contacts");
        page.WaitForAssertion(() => Assert.Contains("Found 2 contact(s). Confidence: 85%", Text(page.Find(".alert-success"))), TimeSpan.FromSeconds(10));
        var sent = (await RequestsAsync(ai)).Single().GetProperty("body").GetRawText();
        // One request carries every file's text, plus "Unit Masonry" and "Plan Room", which no
        // file contains.
        Assert.All(new[] { "Txt Framing", "Csv Paving", "Docx Roofing", "Xlsx Glazing", "Pdf Masonry", "Unit Masonry", "Plan Room" }, text => Assert.Contains(text, sent));

        Click(page, "Next: Review Contacts");
        // The duplicate card is flagged and not selected, so only one contact is offered for
        // import.
        Assert.Equal(["Bright Electric", "Pdf Masonry"], page.FindAll(".review-card .company-name").Select(c => c.TextContent));
        Assert.Contains("Matches existing: Bright Electric LLC", Text(page.Find(".review-card.duplicate")));
        Click(page, "Import 1 Contact(s)");

        page.WaitForAssertion(() => Assert.Contains("Successfully imported 1 contact(s).", page.Find(".modal-body").TextContent));
        var imported = (await app.Get<ContactService>().SearchContactsAsync("Pdf Masonry")).Contacts.Single();
        imported = (await app.Get<ContactService>().GetContactByIdAsync(imported.ContactId))!;
        // Bo is primary, both people are saved, the category is matched to its stored name, and
        // "Texas" resolves to TX.
        Assert.Equal(("Bo", 2, "Unit Masonry", "TX"), (imported.PrimaryContactName, imported.PersonCount, imported.Categories.Single().Name,
            (await app.Get<ContactService>().GetStatesAsync()).Single(s => s.Id == imported.StateId).Code));
    }

    [Fact]
    public async Task Import_matches_duplicates_by_exact_name_partial_name_or_phone()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        AddContact(app, "Acme Steel Fabricators", phone: "512-555-0001");
        AddContact(app, "Apex Concrete");
        var file = Path.Combine(Directory.CreateTempSubdirectory("dp-docs-").FullName, "list.txt");
        File.WriteAllText(file, "list");
        app.JSInterop.Setup<string?>("prompt", _ => true).SetResult(file);
        await QueueAsync(ai, new
        {
            contacts = new[]
            {
                new { companyName = "APEX CONCRETE", phone = (string?)null }, new { companyName = "Acme Steel", phone = (string?)null },
                new { companyName = "Lone Star Paving", phone = (string?)"512-555-0001" }, new { companyName = "Lone Star Fencing", phone = (string?)"512-555-0002" },
            },
        });

        var page = app.Render<ContactNewAi>();
        page.WaitForElement("h2");
        Click(page, "Add Files");
        Click(page, "Next: Extract Contacts");
        page.WaitForElement(".alert-success", TimeSpan.FromSeconds(10));
        Click(page, "Next: Review Contacts");

        page.WaitForAssertion(() =>
        {
            var cards = page.FindAll(".review-card");
            Assert.Equal([true, true, true, false], cards.Select(c => c.ClassList.Contains("duplicate")));
            // The phone match points at Acme Steel Fabricators, not at a name match.
            Assert.Equal(["Apex Concrete", "Acme Steel Fabricators", "Acme Steel Fabricators"], cards.Take(3).Select(c => c.QuerySelector(".duplicate-info strong")!.TextContent));
            // Only the card with no match starts selected.
            Assert.Equal([false, false, false, true], cards.Select(c => c.ClassList.Contains("selected")));
        });
    }

    [Fact]
    public async Task Search_matches_persons_and_every_phone_pages_and_sorts_only_known_columns()
    {
        using var app = new TestApp();
        var contacts = app.Get<ContactService>();
        var a = AddContact(app, "b company", "Waco");
        AddContact(app, "A Company", "Austin");
        AddContact(app, "C Company");
        app.Sql("UPDATE Contacts SET Phone3 = '555-777-0003' WHERE ContactId = $p0", a);
        app.Sql("INSERT INTO ContactPersons (ContactId, FirstName, LastName) VALUES ($p0, 'Mary', 'Jones')", a);

        // A search finds a contact through a person's name and through its third phone.
        Assert.Equal(["b company"], (await contacts.SearchContactsAsync("mary jo")).Contacts.Select(c => c.CompanyName));
        Assert.Equal(["b company"], (await contacts.SearchContactsAsync("777")).Contacts.Select(c => c.CompanyName));
        // With the exact-match flag, case is still ignored but "b company" is not matched.
        Assert.Equal(["A Company"], (await contacts.SearchContactsAsync("a company", exactMatch: true)).Contacts.Select(c => c.CompanyName));
        // A sort column that is not a known column must not reach the SQL; the table survives, and
        // with three contacts at two per page the second page holds one row.
        var page = await contacts.SearchContactsAsync(null, "CompanyName; DROP TABLE Contacts", false, 2, 2);
        Assert.Equal("A Company", page.Contacts.Single().CompanyName);
        Assert.Equal((3, 2, true, false), (page.TotalCount, page.TotalPages, page.HasPreviousPage, page.HasNextPage));
        // Mary Jones is reported as primary contact without being flagged primary, while a contact
        // with no persons gets null.
        Assert.Equal("Mary Jones", (await contacts.SearchContactsAsync("b comp")).Contacts.Single().PrimaryContactName);
        Assert.Null((await contacts.SearchContactsAsync("A Comp")).Contacts.Single().PrimaryContactName);
        // The company name lookup trims and ignores case, and passing the contact's own id
        // excludes it.
        Assert.Equal(a, (await contacts.GetContactByCompanyNameAsync(" B COMPANY "))!.ContactId);
        Assert.Null(await contacts.GetContactByCompanyNameAsync("b company", (int)a));
    }

    private static async Task<WebApplication> StartAiAsync()
    {
        var server = OpenAiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        return server;
    }

    private static TestApp NewApp(WebApplication ai)
    {
        var app = new TestApp(settings: new() { [AiService.EndpointConfigurationKey] = ai.Urls.First() + "/v1" });
        // Same setup as the chat tests, but with the key "sk-test".
        app.Get<AppSettingsService>().SetValueAsync(AppSettingsService.OpenAiApiKeySettingKey, "sk-test").GetAwaiter().GetResult();
        return app;
    }

    private static async Task QueueAsync(WebApplication ai, object reply)
    {
        // Wraps the reply as JSON text in the content field, so it arrives as the text of the
        // model's answer.
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(ai.Urls.First() + "/test/replies", new { content = JsonSerializer.Serialize(reply) })).EnsureSuccessStatusCode();
    }

    private static async Task<JsonElement[]> RequestsAsync(WebApplication ai)
    {
        using var http = new HttpClient();
        return (await http.GetFromJsonAsync<JsonElement[]>(ai.Urls.First() + "/test/requests"))!;
    }
}
