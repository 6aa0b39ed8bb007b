namespace DesktopPlanroom.Core.Models;

/// <summary>Where a search hit was found: the project's own data, or a page of one of its files.</summary>
public enum SearchSourceType
{
    ProjectInfo,
    Document,
}

/// <summary>One page of search hits, with the total number of matches.</summary>
public class SearchResultSet
{
    public List<SearchHit> Hits { get; set; } = [];
    public int TotalHits { get; set; }
    public bool HasMore { get; set; }
    /// <summary>The page size asked for.</summary>
    public int Limit { get; set; }
    public bool HasError { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SearchHit
{
    public int ProjectId { get; set; }
    public string ProjectName { get; set; } = "";
    public string ProjectNumber { get; set; } = "";
    public SearchSourceType SourceType { get; set; }
    public string FileName { get; set; } = "";
    /// <summary>Absolute path of the file; null for project data.</summary>
    public string? FilePath { get; set; }
    /// <summary>The PDF page the hit is on; null for project data and text files.</summary>
    public int? PageNumber { get; set; }
    /// <summary>HTML: the encoded text around the match, the matched words inside &lt;mark&gt;.</summary>
    public string Snippet { get; set; } = "";
}
