using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ExcelDataReader;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace DesktopPlanroom.Core.Services;

/// <summary>The text of a document the AI helpers read: pdf, docx, xlsx, xls; anything else as plain text (csv, txt).</summary>
internal static class DocumentTextReader
{
    static DocumentTextReader()
    {
        // Old .xls files use Windows code pages, which .NET only knows once this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Spreadsheet rows come one a line with their cells separated by tabs, each sheet under its name.</summary>
    public static Task<string> ReadTextAsync(string path) => Task.Run(() => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => ReadPdf(path),
        ".docx" => ReadDocx(path),
        ".xlsx" => ReadXlsx(path),
        ".xls" => ReadXls(path),
        _ => File.ReadAllText(path),
    });

    private static string ReadPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        return string.Join("\n\n", document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
    }

    private static string ReadDocx(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body;
        return body == null ? "" : string.Join("\n", body.Descendants<Paragraph>().Select(p => p.InnerText));
    }

    private static string ReadXlsx(string path)
    {
        using var workbook = new XLWorkbook(path);
        var text = new StringBuilder();
        foreach (var sheet in workbook.Worksheets)
        {
            text.AppendLine($"[{sheet.Name}]");
            foreach (var row in sheet.RangeUsed()?.Rows() ?? Enumerable.Empty<IXLRangeRow>())
            {
                text.AppendLine(string.Join("\t", row.Cells().Select(cell => cell.GetFormattedString())));
            }
        }
        return text.ToString();
    }

    private static string ReadXls(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var text = new StringBuilder();
        do
        {
            text.AppendLine($"[{reader.Name}]");
            while (reader.Read())
            {
                text.AppendLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i)?.ToString())));
            }
        }
        while (reader.NextResult());
        return text.ToString();
    }
}
