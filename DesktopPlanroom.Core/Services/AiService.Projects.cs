/*
 * Extracts project data for new projects in three ways: a smart paste of one project, a smart
 * paste of its contacts, and a document import that asks only for the parts the request turns on.
 * Each method sends a prompt through CompleteJsonAsync and binds the reply to a small record or to
 * the result type. The document import reads every file's text first. It then builds one prompt
 * from a fragment for each requested part and finally fills in empty lists, so callers need no
 * null checks.
 */
using System.Text;
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

public partial class AiService
{
    /// <summary>A project's details read from pasted text or an image; null when the reply holds none.</summary>
    public async Task<ProjectSmartPasteResult?> ExtractProjectDataAsync(string? text, byte[]? imageBytes)
    {
        // The reply is bound to ProjectReply, so only its project member is kept.
        var reply = await CompleteJsonAsync<ProjectReply>("""
            You read construction bid announcements. Extract the project the user's text or image describes.
            Answer only with JSON: {"project": {"projectName": "", "projectNumber": "", "description": "", "projectType": "",
            "phase": "", "status": "", "address": "", "address2": "", "city": "", "state": "", "county": "", "zipCode": "",
            "bidDate": "YYYY-MM-DD", "bidTime": "2:00 PM", "bidLocation": "", "preBidDate": "YYYY-MM-DD", "preBidTime": "",
            "preBidLocation": "", "estimateLow": 0, "estimateHigh": 0, "estimateDescription": "", "plansStatus": "",
            "plansCount": 0, "specsCount": 0, "projectUrl": "", "notes": "", "internalNotes": ""}}
            Use null for anything not given; estimates are plain numbers in dollars; county is the full name, as in "Travis County".
            """, text, imageBytes);
        // Null when the reply has no project member.
        return reply.Project;
    }

    /// <summary>The project contacts (company and role) found in pasted text or an image; empty when none.</summary>
    public async Task<List<ProjectContactSmartPasteResult>?> ExtractProjectContactsAsync(string? text, byte[]? imageBytes)
    {
        var reply = await CompleteJsonAsync<ContactsReply>("""
            You read construction bid documents. Find the companies named in the user's text or image that have a
            role on the project (owner, architect, engineer, plan room, construction manager, ...).
            Answer only with JSON: {"contacts": [{"companyName": "...", "contactRole": "Owner", "notes": "...",
            "isPlansFrom": false, "isPlanIssuer": false}]}. contactRole is a short role name such as Owner, Architect,
            Engineer, Plan Room or Other; isPlansFrom is true for the company the plans are obtained from, isPlanIssuer
            for the one issuing them. Leave out anything not given.
            """, text, imageBytes);
        // A missing contacts member gives an empty list, so this never returns null despite the
        // nullable return type.
        return reply.Contacts ?? [];
    }

    /// <summary>
    /// Reads the text of each document and asks for the parts the request names: the project, its
    /// contacts, its bid packages and a folder of the project for each file, using the lookup
    /// names. Progress messages name the step.
    /// </summary>
    public async Task<AiExtractionResult> ExtractFromDocumentsAsync(AiExtractionRequest request, IProgress<string> progress)
    {
        var documents = new StringBuilder();
        // Listed once so the total is known for the "i of n" progress messages.
        var paths = request.FilePaths.ToList();
        for (int i = 0; i < paths.Count; i++)
        {
            progress.Report($"Reading {Path.GetFileName(paths[i])} ({i + 1} of {paths.Count})...");
            documents.Append($"=== Document: {Path.GetFileName(paths[i])} ===\n{await DocumentTextReader.ReadTextAsync(paths[i])}\n\n");
        }

        // A missing lookup context is replaced by a new default one, so the lists below can still
        // be joined.
        var lookup = request.LookupContext ?? new AiLookupContext();
        // Holds one JSON member fragment per requested part; the flags below decide which parts
        // are asked for, and the lookup names are joined with semicolons into the allowed values.
        var asks = new List<string>();
        if (request.ExtractProject)
        {
            asks.Add($$"""
                "project": {"projectName": "", "description": "", "address": "", "city": "", "state": "", "zipCode": "",
                  "countyName": "", "bidDate": "YYYY-MM-DD", "bidTime": "2:00 PM", "bidLocation": "", "preBidDate": "YYYY-MM-DD",
                  "preBidTime": "", "preBidLocation": "", "estimateLow": 0, "estimateHigh": 0, "projectTypeName": "", "confidence": 0.0}
                  (projectTypeName one of: {{string.Join("; ", lookup.ProjectTypes)}})
                """);
        }
        if (request.ExtractContacts)
        {
            asks.Add($$"""
                "contacts": [{"companyName": "", "projectRole": "", "street": "", "city": "", "state": "", "zipCode": "", "phone": "",
                  "email": "", "website": "", "notes": "", "isPlansFrom": false, "isPlanIssuer": false, "people": [{{PersonJson}}],
                  "confidence": 0.0}] (projectRole one of: {{string.Join("; ", lookup.ContactTypes)}})
                """);
        }
        if (request.ExtractBidPackages)
        {
            asks.Add("""
                "bidPackages": [{"packageNumber": "", "name": "", "description": "", "estimatedValue": 0}]
                """);
        }
        // Asks for one folder per document, matched by file name; null keeps the file at the top
        // level.
        if (request.ClassifyFiles)
        {
            asks.Add($$"""
                "fileClassifications": [{"fileName": "", "suggestedFolder": ""}] (one per document, by its file name;
                  suggestedFolder one of: {{string.Join("; ", lookup.DocumentTypes)}}, or null to keep it at the top)
                """);
        }
        // The fragments are joined with a comma and a newline and followed by the two members
        // every reply carries; with no flag set, only overallConfidence and extractionNotes are
        // asked for.
        var prompt = $$"""
            You read the documents of a construction project put out to bid. Reply with JSON only, with these members:
            {{string.Join(",\n", asks)}},
            "overallConfidence": 0.0, "extractionNotes": ""
            Use null for anything not given; estimates are plain numbers in dollars; confidences are 0 to 1.
            """;

        progress.Report("Extracting project information with AI...");
        var result = await CompleteJsonAsync<AiExtractionResult>(prompt, documents.ToString());
        // Lists the request did not ask for, or that the reply left out, become empty, as does
        // each contact's people list, so callers can loop over them without null checks.
        result.Contacts ??= [];
        result.BidPackages ??= [];
        result.FileClassifications ??= [];
        foreach (var contact in result.Contacts)
        {
            contact.People ??= [];
        }
        return result;
    }

    /// <summary>
    /// These records wrap the smart-paste replies; each has one member, the project or the contact
    /// list.
    /// </summary>
    private sealed record ProjectReply(ProjectSmartPasteResult? Project);

    private sealed record ContactsReply(List<ProjectContactSmartPasteResult>? Contacts);
}
