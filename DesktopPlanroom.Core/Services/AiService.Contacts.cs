/*
 * Asks the model for company contacts and returns the typed reply, working either from one paste
 * of text and/or an image or from the text of several documents. Both prompts embed PersonJson for
 * a company's people, so the person fields match the ones used by the project document extraction.
 * The document path reads all files first and builds one prompt from the lookup lists. It then
 * turns missing contacts and people lists into empty ones.
 */
using System.Text;
using System.Text.Json;
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class AiService
{
    /// <summary>
    /// Inserted into the $$ raw-string prompts through the double-braced PersonJson; its single
    /// braces stay literal there.
    /// </summary>
    private const string PersonJson = """{"firstName": "", "lastName": "", "email": "", "phone": "", "position": "", "isPrimary": false}""";

    /// <summary>
    /// Reads the companies in pasted text and/or an image (PNG) for a new contact; the page uses the
    /// first. Failures of the call come through as exceptions.
    /// </summary>
    public async Task<List<ContactSmartPasteResult>?> ExtractContactDataAsync(string? text, byte[]? imageBytes)
    {
        const string prompt = $$"""
            You read company contact information for a construction bidding contact list from what the
            user pasted (text and/or an image). Reply with JSON only, in this shape:
            {"contacts": [{"companyName": "", "email": "", "website": "", "phone1": "", "phone2": "", "phone3": "", "phone4": "",
              "street": "", "city": "", "state": "", "county": "", "zipCode": "", "contactPersons": [{{PersonJson}}],
              "categories": ["construction trades the company works in, e.g. Electrical"], "validationWarning": ""}]}
            Use null for anything not given. Write phone numbers as XXX-XXX-XXXX. validationWarning is a short
            note when something is missing or uncertain, else null.
            """;
        var reply = await CompleteJsonAsync<SmartPasteReply>(prompt, text, imageBytes);
        // Contacts stays null when the reply has no contacts member, so callers must handle a null
        // list.
        return reply.Contacts;
    }

    /// <summary>
    /// Reads the text of each document and asks for the companies and people in them, using the
    /// lookup names for categories and roles. Progress messages name the step.
    /// </summary>
    public async Task<AiContactExtractionResult> ExtractContactsFromDocumentsAsync(AiContactExtractionRequest request, IProgress<string> progress)
    {
        var documents = new StringBuilder();
        // Copied to a list so the total is known for the "i of n" progress messages; each
        // document's text follows a === Document: name === line.
        var paths = request.FilePaths.ToList();
        for (int i = 0; i < paths.Count; i++)
        {
            progress.Report($"Reading {Path.GetFileName(paths[i])} ({i + 1} of {paths.Count})...");
            documents.Append($"=== Document: {Path.GetFileName(paths[i])} ===\n{await DocumentTextReader.ReadTextAsync(paths[i])}\n\n");
        }

        // A missing lookup context is replaced with a new default one, so the prompt can still be
        // built.
        var lookup = request.LookupContext ?? new AiContactLookupContext();
        // With InferCategories off, the model is told to leave the category null, so no trade is
        // suggested.
        var categoryRule = request.InferCategories
            ? $"suggestedCategoryName: the company's trade, exactly one of these names when one fits, else null: {string.Join("; ", lookup.Categories)}."
            : "suggestedCategoryName: always null.";
        var prompt = $$"""
            You extract the companies (contractors, suppliers, owners, architects, ...) and their people from
            construction documents such as bid lists and directories. Reply with JSON only, in this shape:
            {"contacts": [{"companyName": "", "projectRole": "", "suggestedCategoryName": "", "street": "", "city": "",
              "state": "", "zipCode": "", "phone": "", "email": "", "website": "", "people": [{{PersonJson}}], "confidence": 0.0}],
             "overallConfidence": 0.0, "extractionNotes": ""}
            Use null for anything not given. Write phone numbers as XXX-XXX-XXXX. Confidences are 0 to 1.
            projectRole: the company's role on the project when stated, one of: {{string.Join("; ", lookup.ContactTypes)}}; else null.
            {{categoryRule}}
            """;

        progress.Report("Extracting contacts with AI...");
        var result = await CompleteJsonAsync<AiContactExtractionResult>(prompt, documents.ToString());
        // Missing contacts or people lists become empty, so callers can loop over them directly.
        result.Contacts ??= [];
        foreach (var contact in result.Contacts)
        {
            contact.People ??= [];
        }
        return result;
    }

    private sealed class SmartPasteReply
    {
        public List<ContactSmartPasteResult>? Contacts { get; set; }
    }
}
