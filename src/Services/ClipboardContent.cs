namespace DesktopPlanroom.Services;

/// <summary>What the clipboard held: text, an image (PNG bytes), both or neither.</summary>
public class ClipboardContent
{
    public string? Text { get; set; }
    public byte[]? ImageBytes { get; set; }

    public bool IsEmpty => string.IsNullOrWhiteSpace(Text) && (ImageBytes == null || ImageBytes.Length == 0);
}
