/*
 * Builds the input documents for the conversion tests: Pdf returns a minimal one-page PDF as ASCII
 * bytes, and Word and Excel write Open XML packages to a given path. Pdf appends numbered objects
 * and records each one's offset, then ends with a cross-reference table and trailer that point
 * back at those offsets. Word adds its style, numbering, image and hyperlink parts first, because
 * the body refers to them by style id, numbering id and relationship id. The small helpers at the
 * end build the runs, bulleted paragraphs, table rows and inline-string cells.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using OpenMcdf;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace MdExplorer.Tests.Conversion;

/// The documents the conversion tests read: a one-page pdf of text lines, a Word document (heading,
/// list, table, link, image, and optionally an attached pdf), an Excel workbook.
static class TestDocuments
{
    public static byte[] Pdf(params string[] lines)
    {
        // Sets a 28-point F1 font, starts at (72, 700) with a leading of 40, and emits each line
        // as "(text) Tj T* ". With two lines, the first sits at y 700 and the second at y 660.
        var content = "BT /F1 28 Tf 72 700 Td 40 TL " + string.Concat(lines.Select(line => $"({line}) Tj T* ")) + "ET";
        // Objects are numbered from 1 in array order: catalog, page tree, page, font, content
        // stream. The references 2 0 R to 5 0 R depend on this order. The stream Length uses
        // content.Length, which equals the byte count only because the content is ASCII.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the object is appended. Since the output is ASCII, the
            // StringBuilder length in chars equals the byte offset that the xref entry needs. The
            // first object starts at 9, right after "%PDF-1.4\n".
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // Records where the keyword xref begins, for the startxref line in the trailer.
        var xref = pdf.Length;
        // The table starts at object 0, the free-list head with generation 65535, followed by one
        // entry per object, which gives objects.Length + 1 entries.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Offsets are zero-padded to ten digits, so 9 becomes 0000000009.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    public static void Word(string path, byte[]? attachedPdf = null)
    {
        // The using disposes the document when the method returns, and that saves the package to
        // path.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        // Defines paragraph style id Heading1, which the heading paragraph in the body references.
        main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(
            new W.Style(new W.StyleName { Val = "heading 1" }) { StyleId = "Heading1", Type = W.StyleValues.Paragraph });
        // Abstract numbering 1 has a bullet at level 0 and is bound to numbering instance 1.
        // Bullet paragraphs point at instance 1, level 0.
        main.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering(
            new W.AbstractNum(new W.Level(new W.NumberingFormat { Val = W.NumberFormatValues.Bullet }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
            new W.NumberingInstance(new W.AbstractNumId { Val = 1 }) { NumberID = 1 });
        var image = main.AddImagePart(ImagePartType.Png);
        image.FeedData(new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==")));
        // Creates an external hyperlink relationship; its Id is what the Hyperlink element in the
        // body carries.
        var link = main.AddHyperlinkRelationship(new Uri("https://example.org/"), true);

        var body = new W.Body(
            new W.Paragraph(new W.ParagraphProperties(new W.ParagraphStyleId { Val = "Heading1" }), Run("Quarterly report")),
            Bullet("First point"), Bullet("Second point"),
            new W.Table(Row("Name", "Value"), Row("Alpha", "42")),
            new W.Paragraph(new W.Hyperlink(Run("Example site")) { Id = link.Id }),
            new W.Paragraph(new W.Run(new W.Drawing { InnerXml =
                $"""<wp:inline xmlns:wp="http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"><wp:extent cx="9525" cy="9525"/><wp:docPr id="1" name="Box" descr="A red box"/><a:graphic xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main"><a:graphicData uri="http://schemas.openxmlformats.org/drawingml/2006/picture"><pic:pic xmlns:pic="http://schemas.openxmlformats.org/drawingml/2006/picture"><pic:nvPicPr><pic:cNvPr id="0" name="box.png"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships" r:embed="{main.GetIdOfPart(image)}"/></pic:blipFill><pic:spPr/></pic:pic></a:graphicData></a:graphic></wp:inline>""" })));

        if (attachedPdf != null)
        {
            // An embedded pdf as Word keeps it: a compound file whose CONTENTS stream is the pdf.
            var file = Path.GetTempFileName();
            // The storage and stream are disposed at the end of this using block, before the temp
            // file is read back below, so the bytes fed into the part are the completed compound
            // file.
            using (var root = RootStorage.Create(file))
            using (var contents = root.CreateStream("CONTENTS"))
                contents.Write(attachedPdf, 0, attachedPdf.Length);
            // The OLE object element refers to this part through its relationship id in r:id.
            var embedded = main.AddEmbeddedObjectPart("application/vnd.openxmlformats-officedocument.oleObject");
            embedded.FeedData(new MemoryStream(File.ReadAllBytes(file)));
            body.Append(new W.Paragraph(new W.Run(new W.EmbeddedObject { InnerXml =
                $"""<v:shape xmlns:v="urn:schemas-microsoft-com:vml" id="_x0000_i1025" style="width:40pt;height:40pt"><v:imagedata xmlns:o="urn:schemas-microsoft-com:office:office" o:title="Delivery note"/></v:shape><o:OLEObject xmlns:o="urn:schemas-microsoft-com:office:office" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships" Type="Embed" ProgID="AcroExch.Document.DC" ShapeID="_x0000_i1025" DrawAspect="Icon" ObjectID="_1" r:id="{main.GetIdOfPart(embedded)}"/>""" })));
        }
        // The body is assigned last, so it includes the paragraph that may have been appended for
        // the attached PDF.
        main.Document = new W.Document(body);
    }

    public static void Excel(string path)
    {
        // Writes a workbook with one sheet named Sales. It has a header row Item/Qty and a row
        // holding Apples and the number 3.
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new X.Workbook();
        var sheet = workbook.AddNewPart<WorksheetPart>();
        sheet.Worksheet = new X.Worksheet(new X.SheetData(
            new X.Row(Text("A1", "Item"), Text("B1", "Qty")) { RowIndex = 1 },
            new X.Row(Text("A2", "Apples"), new X.Cell(new X.CellValue(3)) { CellReference = "B2" }) { RowIndex = 2 }));
        // The worksheet is reachable from the workbook only through this Sheets entry, which links
        // the part by its relationship id.
        workbook.Workbook.AppendChild(new X.Sheets(new X.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Sales" }));
    }

    /// <summary>
    /// A run holding a single text element.
    /// </summary>
    static W.Run Run(string text) => new(new W.Text(text));

    /// <summary>
    /// The numbering reference ties the paragraph to instance 1, level 0, defined in the numbering
    /// part above.
    /// </summary>
    static W.Paragraph Bullet(string text) => new(
        new W.ParagraphProperties(new W.NumberingProperties(new W.NumberingLevelReference { Val = 0 }, new W.NumberingId { Val = 1 })), Run(text));

    /// <summary>
    /// One table cell per string; each cell holds one paragraph with one run.
    /// </summary>
    static W.TableRow Row(params string[] cells) => new(cells.Select(cell => new W.TableCell(new W.Paragraph(Run(cell)))));

    /// <summary>
    /// An inline string keeps the text in the cell itself, so the workbook needs no shared string
    /// part.
    /// </summary>
    static X.Cell Text(string reference, string text) =>
        new(new X.InlineString(new X.Text(text))) { CellReference = reference, DataType = X.CellValues.InlineString };
}
