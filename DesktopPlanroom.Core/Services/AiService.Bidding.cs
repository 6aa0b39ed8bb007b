/*
 * Builds extraction prompts for bidding data and turns the model's JSON reply into lists of typed
 * results. The three smart-paste methods each pass a prompt and the name of the list it asks for
 * to ExtractBiddingListAsync. That method appends the shared JSON rules and pulls that one array
 * out of the reply. The bid results import first reads each file's text and adds the project's
 * existing bidders, packages and bidder types as names to match. It then fills in empty lists, so
 * callers get no nulls.
 */
using System.Text;
using System.Text.Json;
using DesktopPlanroom.Core.Models;

namespace DesktopPlanroom.Core.Services;

/// <summary>Extraction for the bidding tabs' smart paste and the bid results import.</summary>
public partial class AiService
{
    /// <summary>
    /// Appended after a newline to every prompt in this file, so all bidding replies share the same
    /// rules for numbers and missing fields.
    /// </summary>
    private const string BiddingJsonRules =
        "Reply with one JSON object only. Amounts are plain numbers without currency signs or thousands separators. " +
        "Leave out a field you cannot find, and never invent a value.";

    /// <summary>
    /// The list name passed here is both the key the prompt asks for and the key
    /// ExtractBiddingListAsync reads, so the two must match, as they do in the two methods below.
    /// </summary>
    public async Task<List<BidderSmartPasteResult>> ExtractBiddersAsync(string? text, byte[]? imageBytes) =>
        await ExtractBiddingListAsync<BidderSmartPasteResult>("bidders", """
            Extract the bidders or plan holders of a construction project from the user's text or image.
            Return {"bidders": [{"companyName", "bidderType", "bidPackage" (number or name), "bidAmount", "bidderNote",
            "isPlanHolder", "isConfirmed", "isMBEWMBE", "isAwarded", "isResponsive" (true unless marked non-responsive),
            "isDropped", "requireSubBond"}]}.
            """, text, imageBytes);

    public async Task<List<BidPackageSmartPasteResult>> ExtractBidPackagesAsync(string? text, byte[]? imageBytes) =>
        await ExtractBiddingListAsync<BidPackageSmartPasteResult>("bidPackages", """
            Extract the bid packages (scopes of work) of a construction project from the user's text or image.
            Return {"bidPackages": [{"packageNumber", "name", "category" (CSI division name or number), "description", "estimatedValue"}]}.
            """, text, imageBytes);

    public async Task<List<AddendumSmartPasteResult>> ExtractProjectAddendaAsync(string? text, byte[]? imageBytes) =>
        await ExtractBiddingListAsync<AddendumSmartPasteResult>("addenda", """
            Extract the addenda (or bulletins, clarifications, pre-bid minutes) of a construction project from the user's text or image.
            Return {"addenda": [{"addendaType", "addendaNumber", "title", "description", "remarks"}]}.
            """, text, imageBytes);

    /// <summary>
    /// Reads the documents' text, sends it with what the project already has, and returns one
    /// result per company per package. Progress is reported as text.
    /// </summary>
    public async Task<AiBidResultExtractionResult> ExtractBidResultsFromDocumentsAsync(AiBidResultExtractionRequest request, IProgress<string> progress)
    {
        // Each file's text follows a === name === line that marks where one document ends and the
        // next begins.
        var documents = new StringBuilder();
        foreach (var path in request.FilePaths)
        {
            progress.Report($"Reading {Path.GetFileName(path)}...");
            documents.AppendLine($"=== {Path.GetFileName(path)} ===").AppendLine(await DocumentTextReader.ReadTextAsync(path));
        }

        progress.Report("Extracting bid results with AI...");
        var context = request.LookupContext;
        // In this $$ raw string, single braces stay literal JSON and only double-braced
        // expressions are interpolated; each lookup list is joined with semicolons, so packages A
        // and B give A; B.
        var prompt = $$"""
            Extract the bid results (bid tabulation, award letters) from the user's documents: one entry per company per bid package.
            Return {"results": [{"companyName", "city", "state" (code or name), "baseBidAmount",
            "alternateBids": [{"name", "amount" (negative for a deduct), "notes"}], "isResponsive" (false only when marked
            non-responsive or rejected), "isAwarded", "bidPackageName", "bidderTypeName", "notes"}], "overallConfidence" (0 to 1), "extractionNotes"}.
            Use these names where a result refers to them:
            Existing bidders: {{string.Join("; ", context.ExistingBidders)}}
            Bid packages: {{string.Join("; ", context.BidPackages)}}
            Bidder types: {{string.Join("; ", context.BidderTypes)}}
            """;
        var reply = await CompleteJsonAsync<JsonElement>(prompt + "\n" + BiddingJsonRules, documents.ToString());
        // The reply is mapped with web defaults, so its camel-case keys bind to the result's
        // properties; a JSON null reply gives an empty result.
        var result = reply.Deserialize<AiBidResultExtractionResult>(JsonSerializerOptions.Web) ?? new();
        // Results and each AlternateBids list become empty when the reply left them out, and
        // company names are trimmed, with null becoming an empty string, so callers can loop and
        // compare without null checks.
        result.Results ??= [];
        foreach (var bid in result.Results)
        {
            bid.CompanyName = bid.CompanyName?.Trim() ?? "";
            bid.AlternateBids ??= [];
        }

        progress.Report($"Extracted {result.Results.Count} bid result(s).");
        return result;
    }

    private async Task<List<T>> ExtractBiddingListAsync<T>(string listName, string prompt, string? text, byte[]? imageBytes)
    {
        // A reply without the list key, or with something other than an array under it, gives an
        // empty list rather than an error.
        var reply = await CompleteJsonAsync<JsonElement>(prompt + "\n" + BiddingJsonRules, text, imageBytes);
        return reply.TryGetProperty(listName, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.Deserialize<List<T>>(JsonSerializerOptions.Web) ?? []
            : [];
    }
}
