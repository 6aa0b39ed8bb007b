/*
 * Pages through the projects that match the list's filters, and deletes projects. ProjectFilter
 * builds the WHERE clause and adds its own parameters, $today and $tomorrow included, to the
 * command it is given. Both SearchProjectsAsync and GetProjectCountAsync embed it, so a page and
 * the total count apply the same filter. Each result's BidStatus is then worked out in C# from its
 * bid date against today.
 */
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

public partial class ProjectService
{
    /// <summary>
    /// One page of the projects that pass the filters: upcoming bids first (soonest first), then
    /// past bids (latest first), then those without a bid date.
    /// </summary>
    public async Task<List<ProjectSearchResult>> SearchProjectsAsync(string? searchTerm, int? phaseTypeId, int? statusTypeId,
        int? projectTypeId, int? stateId, int? countyId, BidStatus bidStatus, int page, int pageSize)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // ProjectFilter runs while this text is being built, so its parameters, $today among them,
        // are on the command before ORDER BY uses them. With bids on days +2, +5, -1 and -3 from
        // today and one with no date, the order is +2, +5, -1, -3, then the undated one. The CASE
        // gives NULL for past bids, so past bids fall through to BidDate DESC.
        command.CommandText = $"""
            SELECT p.Id, p.ProjectNumber, p.ProjectName, p.City, s.Name, ph.Name, st.Name, pt.Name, p.BidDate, p.BidTime
            FROM Projects p
            LEFT JOIN States s ON s.Id = p.StateId
            LEFT JOIN PhaseTypes ph ON ph.Id = p.PhaseTypeId
            LEFT JOIN StatusTypes st ON st.Id = p.StatusTypeId
            LEFT JOIN ProjectTypes pt ON pt.Id = p.ProjectTypeId
            {ProjectFilter(command, searchTerm, phaseTypeId, statusTypeId, projectTypeId, stateId, countyId, bidStatus)}
            ORDER BY p.BidDate IS NULL, p.BidDate < $today, CASE WHEN p.BidDate >= $today THEN p.BidDate END, p.BidDate DESC, p.Id DESC
            LIMIT $limit OFFSET $offset
            """;
        command.Parameters.AddWithValue("$limit", Math.Max(1, pageSize));
        // Page and page size are clamped to at least 1. Page 3 of size 25 skips 50 rows, and page
        // 0 is read as page 1.
        command.Parameters.AddWithValue("$offset", (Math.Max(1, page) - 1) * Math.Max(1, pageSize));

        var results = new List<ProjectSearchResult>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
            DateTime? bidDate = reader.IsDBNull(8) ? null : reader.GetDateTime(8);
            // A bid due today is labelled Today, although the Bidding filter (BidDate >= today)
            // also returns it.
            results.Add(new ProjectSearchResult
            {
                Id = reader.GetInt32(0),
                ProjectNumber = Text(1),
                ProjectName = Text(2),
                City = Text(3),
                StateName = Text(4),
                PhaseName = Text(5),
                StatusName = Text(6),
                ProjectTypeName = Text(7),
                BidDate = bidDate,
                BidTime = Text(9),
                BidStatus = bidDate == null ? BidStatus.Tbd
                    : bidDate.Value.Date == DateTime.Today ? BidStatus.Today
                    : bidDate.Value.Date < DateTime.Today ? BidStatus.Archived
                    : BidStatus.Bidding,
            });
        }
        return results;
    }

    /// <summary>Deletes the project; its notes and contact links go with it (ON DELETE CASCADE).</summary>
    public async Task DeleteProjectAsync(int projectId)
    {
        await _database.EnsureInitializedAsync();
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Projects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", projectId);
        await command.ExecuteNonQueryAsync();
        // Indexing a project that is gone removes it from the index.
        _searchIndexing?.QueueProject(projectId);
    }

    /// <summary>
    /// The WHERE clause of the projects list (over Projects as p) with its parameters: the search
    /// term in the name, number or city, the lookup ids, and the bid status by the bid date
    /// against today.
    /// </summary>
    private static string ProjectFilter(SqliteCommand command, string? searchTerm, int? phaseTypeId, int? statusTypeId,
        int? projectTypeId, int? stateId, int? countyId, BidStatus bidStatus)
    {
        var conditions = new List<string>();
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            conditions.Add("(p.ProjectName LIKE $term OR p.ProjectNumber LIKE $term OR p.City LIKE $term)");
            // The trimmed term is wrapped in % for a substring match. SQLite's LIKE ignores case
            // for ASCII letters.
            command.Parameters.AddWithValue("$term", $"%{searchTerm.Trim()}%");
        }
        // Each id that has a value adds an equality test, with a parameter named after its column.
        // A null id adds no condition.
        foreach (var (column, value) in new[] { ("PhaseTypeId", phaseTypeId), ("StatusTypeId", statusTypeId), ("ProjectTypeId", projectTypeId), ("StateId", stateId), ("CountyId", countyId) })
        {
            if (value.HasValue)
            {
                conditions.Add($"p.{column} = ${column}");
                command.Parameters.AddWithValue("$" + column, value.Value);
            }
        }
        // All, and any other value, gives "1", which is always true. So the clause is never empty,
        // and with no filters it reads "WHERE 1". Today covers the span from today's midnight up
        // to tomorrow's.
        conditions.Add(bidStatus switch
        {
            BidStatus.Bidding => "p.BidDate >= $today",
            BidStatus.Today => "p.BidDate >= $today AND p.BidDate < $tomorrow",
            BidStatus.Archived => "p.BidDate < $today",
            BidStatus.Tbd => "p.BidDate IS NULL",
            _ => "1",
        });
        // Both dates are bound even when no condition uses them, because the search's ORDER BY
        // needs $today.
        command.Parameters.AddWithValue("$today", DateTime.Today);
        command.Parameters.AddWithValue("$tomorrow", DateTime.Today.AddDays(1));
        return "WHERE " + string.Join(" AND ", conditions);
    }
}
