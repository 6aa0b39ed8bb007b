namespace DesktopPlanroom.Services;

/// <summary>What ClipboardService.GetContentAsync read: text, an image (PNG), both or neither.</summary>
public class ClipboardContent
{
    public string? Text { get; set; }
    public byte[]? ImageBytes { get; set; }

    public bool IsEmpty => string.IsNullOrWhiteSpace(Text) && (ImageBytes == null || ImageBytes.Length == 0);
}
