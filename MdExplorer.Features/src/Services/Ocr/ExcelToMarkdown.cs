/*
 * Opens a workbook read-only through the Open XML SDK and builds Markdown text: a title line, then
 * a heading and a pipe table for each visible worksheet that has at least one non-empty cell.
 * Convert first loads the shared strings and the sets of style indexes that mean dates or
 * percentages. It then passes each cell through Reference for its position and Value for its text,
 * and gathers the results in sorted maps before writing them out. Hidden sheets and cut-down
 * sheets are reported by appending to the caller's warnings list.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Globalization;
using System.Linq;
using System.Text; using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Porta un .xlsx da <c>File</c> a Markdown. La struttura: un titolo,
/// un <c>## Foglio</c> per ogni foglio visibile, e una tabella Markdown per quelli che hanno
/// come minimo una cella. Le formule sono il risultato, non la formula; le date sono tornate
/// date.
/// </summary>
public static class ExcelToMarkdown
{
    /// <summary>
    /// Righe e colonne riportate per foglio: un foglio da mezzo milione di righe non è una
    /// «pagina», è un archivio.
    /// </summary>
    public const int MaxRows = 500;
    /// <summary>
    /// The column cap is counted from the leftmost filled column of the sheet, not from column A.
    /// </summary>
    public const int MaxColumns = 40;

    /// <summary>
    /// Returns the Markdown and appends notices to warnings, which must not be null; nothing here
    /// catches an exception from opening the file.
    /// </summary>
    public static string Convert(string xlsxPath, string title, List<string> warnings)
    {
        var markdown = new StringBuilder();
        // OneLine turns whitespace runs into single spaces, so a title with line breaks still fits
        // on one heading line.
        markdown.Append("# ").Append(OneLine(title)).Append('\n');

        using var spreadsheet = SpreadsheetDocument.Open(xlsxPath, false);
        var workbook = spreadsheet.WorkbookPart!;
        // Value looks shared strings up by position; with no shared-string table every
        // shared-string cell resolves to empty and is skipped.
        var shared = workbook.SharedStringTablePart?.SharedStringTable?
            .Elements<SharedStringItem>()
            .Select(Text)
            .ToList() ?? new List<string>();
        // Both sets hold positions in the CellFormats list, which is what Cell.StyleIndex points
        // to.
        var dateStyles = DateStyles(workbook.WorkbookStylesPart?.Stylesheet, out var percentStyles);

        int written = 0;
        int hidden = 0;
        foreach (var sheet in workbook.Workbook.Sheets!.Elements<Sheet>())
        {
            // A sheet with no State is visible; every other state is counted as hidden and
            // skipped.
            if (sheet.State != null && sheet.State.Value != SheetStateValues.Visible)
            {
                hidden++;
                continue;
            }

            // A part that is not a worksheet is skipped without being counted as hidden.
            var part = workbook.GetPartById(sheet.Id!) as WorksheetPart;
            if (part == null)
            {
                continue;
            }

            // Sorted maps keep rows and columns ascending whatever the XML order, so First and
            // Last give the minimum and maximum.
            var byRow = new SortedDictionary<int, SortedDictionary<int, string>>();
            foreach (var row in part.Worksheet.Descendants<Row>())
            {
                var cursor = 0;
                foreach (var cell in row.Elements<Cell>())
                {
                    // A cell without a reference takes the column after the previous one: after
                    // B2, such a cell gets column 3.
                    var (rowIndex, column) = Reference(cell.CellReference?.Value, (int)(row.RowIndex?.Value ?? 0), ++cursor);
                    cursor = column;
                    var value = Value(cell, shared, dateStyles, percentStyles);
                    // Blank cells are not stored; a row whose cells are all blank never enters
                    // byRow.
                    if (value.Length == 0)
                    {
                        continue;
                    }
                    if (!byRow.TryGetValue(rowIndex, out var cells))
                    {
                        byRow[rowIndex] = cells = new SortedDictionary<int, string>();
                    }
                    // A repeated reference overwrites the earlier value.
                    cells[column] = value;
                }
            }

            // A sheet with no filled cells gets neither a heading nor a table.
            if (byRow.Count == 0)
            {
                continue;
            }

            written++;
            var name = OneLine(sheet.Name?.Value ?? string.Empty);
            markdown.Append("\n## ").Append(name).Append("\n\n");

            // With filled columns 3–5 in one row and 2–4 in another, first is 2, last is 5 and the
            // table has 4 columns.
            int first = byRow.Values.Min(cells => cells.Keys.First());
            int last = byRow.Values.Max(cells => cells.Keys.Last());
            int columns = Math.Min(last - first + 1, MaxColumns);
            // Only filled rows are kept, so gaps close up: rows 1 and 10 become two consecutive
            // table lines.
            var rows = byRow.Take(MaxRows).ToList();

            // The cut is reported both in warnings and as a quote above the table.
            if (byRow.Count > MaxRows || last - first + 1 > MaxColumns)
            {
                var cut = UiText.Say(
                    $"Il foglio «{name}» ha {byRow.Count} righe e {last - first + 1} colonne: qui ci sono le prime {rows.Count} righe e {columns} colonne.",
                    $"The sheet \"{name}\" has {byRow.Count} rows and {last - first + 1} columns: here are the first {rows.Count} rows and {columns} columns.");
                warnings.Add(cut);
                markdown.Append("> ").Append(cut).Append("\n\n");
            }

            for (int r = 0; r < rows.Count; r++)
            {
                markdown.Append('|');
                // Columns missing from a row are written as empty cells, so every line has the
                // same number of cells.
                for (int column = first; column < first + columns; column++)
                {
                    markdown.Append(' ').Append(rows[r].Value.TryGetValue(column, out var value) ? Escape(value) : string.Empty).Append(" |");
                }
                markdown.Append('\n');
                // The first kept row becomes the header. A sheet with a single row yields a header
                // and separator only.
                if (r == 0)
                {
                    // È l'intestazione: la prima riga piena fa da intestazione, come negli import.
                    markdown.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", columns))).Append('\n');
                }
            }
        }

        // Without any written sheet, a placeholder line is added after the title.
        if (written == 0)
        {
            markdown.Append('\n').Append(UiText.Say("_Il file Excel non ha celle piene._", "_The Excel file has no filled cells._")).Append('\n');
        }
        if (hidden > 0)
        {
            warnings.Add(UiText.Say(
                $"L'Excel «{OneLine(title)}» ha {hidden} fogli nascosti: non sono stati convertiti.",
                $"The Excel file \"{OneLine(title)}\" has {hidden} hidden sheets: they were not converted."));
        }

        return markdown.ToString();
    }

    /// <summary>
    /// Text types are returned trimmed. Numbers are shown as dates or times when the style marks
    /// them as such, as percentages for percent styles, and otherwise in invariant notation.
    /// </summary>
    private static string Value(Cell cell, List<string> shared, HashSet<uint> dateStyles, HashSet<uint> percentStyles)
    {
        var raw = cell.CellValue?.Text ?? string.Empty;
        var type = cell.DataType?.Value;

        if (type == CellValues.SharedString)
        {
            // An index that does not parse or is out of range gives empty text, so the cell is
            // dropped.
            return int.TryParse(raw, out var i) && i >= 0 && i < shared.Count ? shared[i].Trim() : string.Empty;
        }
        if (type == CellValues.InlineString)
        {
            return (cell.InlineString?.InnerText ?? string.Empty).Trim();
        }
        if (type == CellValues.Boolean)
        {
            // Any raw value other than "1" is shown as false.
            return raw == "1" ? UiText.Say("VERO", "TRUE") : UiText.Say("FALSO", "FALSE");
        }
        if (type == CellValues.String || type == CellValues.Error || type == CellValues.Date)
        {
            return raw.Trim();
        }

        // Numero, formula o vuoto: si guarda il risultato.
        if (raw.Length == 0 || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            // Empty or non-numeric raw text is returned as it stands, trimmed.
            return raw.Trim();
        }

        uint style = cell.StyleIndex?.Value ?? 0;
        // The bounds keep FromOADate inside its accepted range. For example, 0.25 gives
        // "06:00:00", 45000 gives a date only, and 45000.5 gives that date with 12:00:00.
        if (dateStyles.Contains(style) && number >= 0 && number < 2958466)
        {
            var date = DateTime.FromOADate(number);
            return number < 1
                ? date.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                : date.TimeOfDay == TimeSpan.Zero
                    ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        // 0.125 with a percent style gives "12.5%". Other numbers use up to 15 decimals with a dot
        // and no grouping.
        return percentStyles.Contains(style)
            ? (number * 100).ToString("0.############", CultureInfo.InvariantCulture) + "%"
            : number.ToString("0.###############", CultureInfo.InvariantCulture);
    }

    private static HashSet<uint> DateStyles(Stylesheet? styles, out HashSet<uint> percentStyles)
    {
        var dates = new HashSet<uint>();
        percentStyles = new HashSet<uint>();
        if (styles?.CellFormats is null)
        {
            return dates;
        }

        var custom = styles.NumberingFormats?.Elements<NumberingFormat>()
            .Where(format => format.NumberFormatId != null)
            .ToDictionary(format => format.NumberFormatId!.Value, format => format.FormatCode?.Value ?? string.Empty)
            ?? new Dictionary<uint, string>();

        uint index = 0;
        foreach (var format in styles.CellFormats.Elements<CellFormat>())
        {
            // A format without NumberFormatId is treated as id 0.
            uint id = format.NumberFormatId?.Value ?? 0;
            if (custom.TryGetValue(id, out var code))
            {
                // Un formato personalizzato è in formato Excel: solo i segni di data/ora lo rendono
                // una data (le parentesi quadre possono voler dire colore o valuta).
                var stripped = Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", string.Empty);
                // A date or time letter takes precedence over a percent sign.
                if (Regex.IsMatch(stripped, "[dmyhs]", RegexOptions.IgnoreCase))
                {
                    dates.Add(index);
                }
                else if (stripped.Contains('%'))
                {
                    percentStyles.Add(index);
                }
            }
            else if (id is >= 14 and <= 22 or >= 45 and <= 47)
            {
                // Built-in ids 14–22 and 45–47 are the standard date and time formats.
                dates.Add(index);
            }
            else if (id is 9 or 10)
            {
                // Built-in ids 9 and 10 are "0%" and "0.00%".
                percentStyles.Add(index);
            }
            // The index advances for every format, so it stays aligned with StyleIndex.
            index++;
        }
        return dates;
    }

    /// <summary>
    /// Uses the plain text when present, otherwise joins the rich-text runs.
    /// </summary>
    private static string Text(SharedStringItem item)
        => item.Text?.Text ?? string.Concat(item.Elements<Run>().Select(run => run.Text?.Text ?? string.Empty));

    /// <summary>«C3» → riga 3, colonna 3; una cella senza riferimento prende la riga della sua riga e la colonna successiva.</summary>
    private static (int Row, int Column) Reference(string? reference, int row, int next)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return (row, next);
        }
        int column = 0;
        int i = 0;
        while (i < reference.Length && char.IsLetter(reference[i]))
        {
            // Letters are read as base 26 with A = 1, so "AB" gives 1 × 26 + 2 = 28.
            column = column * 26 + (char.ToUpperInvariant(reference[i]) - 'A' + 1);
            i++;
        }
        // Digits that do not parse fall back to the row's own index, and a reference without
        // letters falls back to next.
        return (int.TryParse(reference.Substring(i), out var r) ? r : row, column == 0 ? next : column);
    }

    /// <summary>
    /// Backslashes are doubled before pipes are escaped, so the added escapes are not doubled
    /// again. CRLF is folded before LF becomes &lt;br&gt;, which keeps the cell on one table line.
    /// </summary>
    private static string Escape(string text) => text
        .Replace("\\", "\\\\").Replace("|", "\\|").Replace("\r\n", "\n").Replace("\n", "<br>").Trim();

    private static string OneLine(string text) => Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
}
