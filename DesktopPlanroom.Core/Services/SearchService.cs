using System.Net;
using DesktopPlanroom.Core.Models;
using Microsoft.Data.Sqlite;

namespace DesktopPlanroom.Core.Services;

/// <summary>Full-text queries against the search index.</summary>
public partial class SearchService
{
    private readonly SearchDatabaseService _searchDatabase;
    private readonly DatabaseService _database;

    public SearchService(SearchDatabaseService searchDatabase, DatabaseService database)
    {
        _searchDatabase = searchDatabase;
        _database = database;
    }

    /// <summary>Hits in all projects, best first. The query uses the FTS5 syntax: words, "phrases", OR, NOT, prefix*.</summary>
    public Task<SearchResultSet> SearchAllAsync(string query, int limit, int offset) => SearchAsync(null, query, limit, offset);

    /// <summary>Hits in one project's data and files, best first.</summary>
    public Task<SearchResultSet> SearchProjectAsync(int projectId, string query, int limit, int offset) => SearchAsync(projectId, query, limit, offset);

    private async Task<SearchResultSet> SearchAsync(int? projectId, string query, int limit, int offset)
    {
        var results = new SearchResultSet { Limit = limit };
        await _database.EnsureInitializedAsync();
        await _searchDatabase.EnsureInitializedAsync();
        using var connection = _searchDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        // Hits of projects that no longer exist drop out through the join.
        var from = $"""
            FROM SearchIndex JOIN planroom.Projects p ON p.Id = SearchIndex.ProjectId
            WHERE SearchIndex MATCH $query {(projectId.HasValue ? "AND SearchIndex.ProjectId = $projectId" : "")}
            """;
        // The snippet marks matches with control characters, so the text can be encoded before they become <mark>.
        command.CommandText = $"""
            ATTACH DATABASE $planroom AS planroom;
            SELECT COUNT(*) {from};
            SELECT ItemType, ProjectId, p.ProjectName, p.ProjectNumber, FilePath, PageNumber,
                   snippet(SearchIndex, -1, char(2), char(3), '...', 24)
            {from}
            ORDER BY rank LIMIT $limit OFFSET $offset;
            """;
        command.Parameters.AddWithValue("$planroom", _database.DatabasePath);
        command.Parameters.AddWithValue("$query", query);
        command.Parameters.AddWithValue("$projectId", projectId ?? 0);
        command.Parameters.AddWithValue("$limit", limit);
        command.Parameters.AddWithValue("$offset", offset);
        try
        {
            using var reader = await command.ExecuteReaderAsync();
            await reader.ReadAsync();
            results.TotalHits = reader.GetInt32(0);
            await reader.NextResultAsync();
            while (await reader.ReadAsync())
            {
                var filePath = reader.IsDBNull(4) ? null : reader.GetString(4);
                results.Hits.Add(new SearchHit
                {
                    SourceType = Enum.Parse<SearchSourceType>(reader.GetString(0)),
                    ProjectId = reader.GetInt32(1),
                    ProjectName = reader.GetString(2),
                    ProjectNumber = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath) ?? "",
                    PageNumber = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                    Snippet = WebUtility.HtmlEncode(reader.GetString(6)).Replace("\u0002", "<mark>").Replace("\u0003", "</mark>"),
                });
            }
        }
        catch (SqliteException ex)
        {
            // A query the FTS5 syntax does not allow (an unclosed quote, a stray "-", nothing at all).
            results.HasError = true;
            results.ErrorMessage = $"The search could not be run. Check the search syntax. ({ex.Message})";
        }
        results.HasMore = offset + results.Hits.Count < results.TotalHits;
        return results;
    }
}
