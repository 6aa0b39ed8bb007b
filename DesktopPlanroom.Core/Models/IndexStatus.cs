namespace DesktopPlanroom.Core.Models;

/// <summary>What the search indexer is doing now.</summary>
public class IndexStatus
{
    public int QueueCount { get; set; }
    public bool IsRunning { get; set; }
    public string? CurrentFile { get; set; }
}
