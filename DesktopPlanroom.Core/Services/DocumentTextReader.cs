using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace DesktopPlanroom.Core.Services;

/// <summary>The plain text of a document the AI helpers read: pdf, docx, xlsx, csv or txt.</summary>
internal static class DocumentTextReader
{
    public static async Task<string> ReadTextAsync(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf":
                using (var pdf = PdfDocument.Open(path))
                {
                    return string.Join("\n\n", pdf.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
                }
            case ".docx":
                using (var word = WordprocessingDocument.Open(path, false))
                {
                    var body = word.MainDocumentPart?.Document?.Body;
                    return body == null ? "" : string.Join("\n", body.Descendants<Paragraph>().Select(p => p.InnerText));
                }
            case ".xlsx":
                using (var workbook = new XLWorkbook(path))
                {
                    return string.Join("\n\n", workbook.Worksheets.Select(sheet =>
                        sheet.Name + "\n" + string.Join("\n", sheet.RowsUsed().Select(row =>
                            string.Join("\t", row.CellsUsed().Select(cell => cell.GetFormattedString()))))));
                }
            case ".csv":
            case ".txt":
                return await File.ReadAllTextAsync(path);
            default:
                throw new NotSupportedException($"{Path.GetFileName(path)}: only PDF, Word (.docx), Excel (.xlsx), CSV and text files can be read.");
        }
    }
}
