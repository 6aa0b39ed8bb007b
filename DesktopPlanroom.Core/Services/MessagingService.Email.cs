using System.Diagnostics;
using System.Text.RegularExpressions;
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

public partial class MessagingService
{
    private static readonly Regex IfBlock = new(@"\{\{#if (\w+)\}\}(.*?)\{\{/if\}\}", RegexOptions.Singleline);
    private static readonly Regex Field = new(@"\{\{(\w+)\}\}");

    /// <summary>An address the message can go to.</summary>
    public class EmailRecipient
    {
        /// <summary>0 for an address typed in by hand.</summary>
        public int ContactId { get; set; }
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string PersonName { get; set; } = "";

        /// <summary>"Plan Holder", "Bidder", "Project Contact", "Contacts" or "Manual Entry"; the picker groups by it.</summary>
        public string Source { get; set; } = "";
    }

    /// <summary>
    /// The project's bidders ("Plan Holder" when flagged so, else "Bidder") and project contacts
    /// ("Project Contact"), each at its company's primary person's address, or the company's own
    /// when that person has none. Companies without any address are left out.
    /// </summary>
    public async Task<List<EmailRecipient>> GetProjectRecipientsAsync(int projectId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT DISTINCT c.ContactId, c.CompanyName,
                   CASE WHEN p.Id IS NULL THEN '' ELSE TRIM(COALESCE(p.FirstName, '') || ' ' || COALESCE(p.LastName, '')) END,
                   TRIM(COALESCE(p.Email, c.Email, '')) AS Address, r.Source, r.SortKey
            FROM (SELECT ContactId, CASE WHEN IsPlanHolder THEN 'Plan Holder' ELSE 'Bidder' END AS Source,
                         CASE WHEN IsPlanHolder THEN 1 ELSE 2 END AS SortKey
                  FROM ProjectBidders WHERE ProjectId = $projectId
                  UNION ALL
                  SELECT ContactId, 'Project Contact', 3 FROM ProjectContacts WHERE ProjectId = $projectId) r
            JOIN Contacts c ON c.ContactId = r.ContactId
            LEFT JOIN ContactPersons p ON p.ContactId = c.ContactId AND p.IsPrimary = 1 AND TRIM(COALESCE(p.Email, '')) <> ''
            WHERE Address <> ''
            ORDER BY r.SortKey, c.CompanyName COLLATE NOCASE
            """;
        command.Parameters.AddWithValue("$projectId", projectId);
        return await ReadRecipientsAsync(command);
    }

    /// <summary>
    /// Company and person addresses of all contacts whose company, person name or address
    /// contains the text, as "Contacts".
    /// </summary>
    public async Task<List<EmailRecipient>> SearchAllContactsAsync(string searchText, int maxResults)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT ContactId, CompanyName, PersonName, Address, 'Contacts' FROM (
                SELECT ContactId, CompanyName, '' AS PersonName, TRIM(COALESCE(Email, '')) AS Address FROM Contacts
                UNION ALL
                SELECT c.ContactId, c.CompanyName, TRIM(COALESCE(p.FirstName, '') || ' ' || COALESCE(p.LastName, '')),
                       TRIM(COALESCE(p.Email, ''))
                FROM ContactPersons p JOIN Contacts c ON c.ContactId = p.ContactId)
            WHERE Address <> '' AND (CompanyName LIKE $like OR PersonName LIKE $like OR Address LIKE $like)
            ORDER BY CompanyName COLLATE NOCASE, PersonName COLLATE NOCASE
            LIMIT $max
            """;
        command.Parameters.AddWithValue("$like", $"%{searchText.Trim()}%");
        command.Parameters.AddWithValue("$max", maxResults);
        return await ReadRecipientsAsync(command);
    }

    /// <summary>Reads rows selected as ContactId, CompanyName, PersonName, Email, Source.</summary>
    private static async Task<List<EmailRecipient>> ReadRecipientsAsync(SqliteCommand command)
    {
        var recipients = new List<EmailRecipient>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var company = reader.GetString(1);
            var person = reader.GetString(2);
            recipients.Add(new EmailRecipient
            {
                ContactId = reader.GetInt32(0),
                CompanyName = company,
                PersonName = person,
                DisplayName = person.Length > 0 ? $"{person} ({company})" : company,
                Email = reader.GetString(3),
                Source = reader.GetString(4),
            });
        }
        return recipients;
    }

    /// <summary>
    /// Fills each <see cref="AvailablePlaceholders"/> field from the project, its state and county
    /// (an absent value gives empty text), and keeps a <c>{{#if Field}}...{{/if}}</c> block's
    /// content only when that field has a value. Other <c>{{...}}</c> text is left as it is.
    /// </summary>
    public static string ReplacePlaceholders(string text, Project project, State? state, County? county)
    {
        var values = new Dictionary<string, string?>
        {
            ["ProjectName"] = project.ProjectName,
            ["ProjectNumber"] = project.ProjectNumber,
            ["BidDate"] = project.BidDate?.ToString("MM/dd/yyyy"),
            ["BidTime"] = project.BidTime,
            ["BidLocation"] = project.BidLocation,
            ["PreBidDate"] = project.PreBidDate?.ToString("MM/dd/yyyy"),
            ["PreBidTime"] = project.PreBidTime,
            ["PreBidLocation"] = project.PreBidLocation,
            ["City"] = project.City,
            ["State"] = state?.Name,
            ["County"] = county?.Name,
            ["Address"] = project.Address,
            ["Description"] = project.Description,
            ["EstimateLow"] = project.EstimateLow?.ToString("C0"),
            ["EstimateHigh"] = project.EstimateHigh?.ToString("C0"),
        };
        text = IfBlock.Replace(text, m => string.IsNullOrWhiteSpace(values.GetValueOrDefault(m.Groups[1].Value)) ? "" : m.Groups[2].Value);
        return Field.Replace(text, m => values.TryGetValue(m.Groups[1].Value, out var value) ? value ?? "" : m.Value);
    }

    /// <summary>
    /// A mailto: address (RFC 6068): the To addresses, then cc, bcc, subject and body as far as
    /// they are given, percent-encoded, with the body's line breaks as CRLF.
    /// </summary>
    public static string GenerateMailtoUrl(IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc, string subject, string body)
    {
        static string Addresses(IEnumerable<string> emails) =>
            string.Join(",", emails.Select(e => Uri.EscapeDataString(e.Trim()).Replace("%40", "@")));

        var fields = new List<string>();
        if (Addresses(cc) is { Length: > 0 } ccList) fields.Add("cc=" + ccList);
        if (Addresses(bcc) is { Length: > 0 } bccList) fields.Add("bcc=" + bccList);
        if (subject.Length > 0) fields.Add("subject=" + Uri.EscapeDataString(subject));
        if (body.Length > 0) fields.Add("body=" + Uri.EscapeDataString(body.ReplaceLineEndings("\r\n")));
        return "mailto:" + Addresses(to) + (fields.Count > 0 ? "?" + string.Join("&", fields) : "");
    }

    /// <summary>Hands the mailto: address to the system, which opens the default mail program; throws when it cannot.</summary>
    public static void OpenEmailClient(string mailtoUrl)
    {
        using var process = Process.Start(new ProcessStartInfo(mailtoUrl) { UseShellExecute = true });
    }
}
