using System.Text;

namespace MilaVan.Core;

/// <summary>One usable row of a CSV file.</summary>
public sealed record CsvSnippet(string Name, string Abbreviation, string Text);

/// <summary>
/// Reads snippets from CSV (RFC 4180): abbreviation, text and an optional name per row. A first
/// row that names those columns is a header.
/// </summary>
public static class CsvImport
{
    /// <summary>The usable rows; throws <see cref="FormatException"/> when there are none.</summary>
    public static IReadOnlyList<CsvSnippet> Parse(string text)
    {
        List<List<string>> rows = Rows(text);
        // A header is recognised by its first two cells, in any letter case.
        if (rows.Count > 0 && rows[0].Count >= 2
            && rows[0][0].Trim().Equals("abbreviation", StringComparison.OrdinalIgnoreCase)
            && rows[0][1].Trim().Equals("text", StringComparison.OrdinalIgnoreCase))
            rows.RemoveAt(0);

        List<CsvSnippet> snippets = new();
        foreach (List<string> row in rows)
        {
            // A row without text has nothing to make a snippet of; a snippet may have no abbreviation,
            // and one whose abbreviation cannot be used is left to the import, which skips it.
            if (row.Count < 2 || string.IsNullOrWhiteSpace(row[1]))
                continue;
            snippets.Add(new CsvSnippet(row.Count > 2 ? row[2].Trim() : "", row[0].Trim(),
                row[1].ReplaceLineEndings("\n")));
        }
        return snippets.Count > 0 ? snippets : throw new FormatException("No row has a text.");
    }

    /// <summary>The first line that is not blank, trimmed; empty when there is none.</summary>
    public static string FirstLine(string text) =>
        text.ReplaceLineEndings("\n").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    /// <summary>
    /// The cells of every row. A quoted cell may hold commas, line breaks and doubled quotes;
    /// a quote inside an unquoted cell is kept as it is.
    /// </summary>
    static List<List<string>> Rows(string text)
    {
        List<List<string>> rows = new();
        List<string> row = new();
        StringBuilder cell = new();
        bool quoted = false, wasQuoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') cell.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"' && cell.Length == 0 && !wasQuoted)
            {
                quoted = wasQuoted = true;
            }
            else if (c == ',')
            {
                row.Add(cell.ToString());
                cell.Clear();
                wasQuoted = false;
            }
            else if (c is '\r' or '\n')
            {
                // CRLF ends the row once.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else
            {
                cell.Append(c);
            }
        }
        EndRow();
        return rows;

        void EndRow()
        {
            row.Add(cell.ToString());
            // A blank line is no row.
            if (row.Count > 1 || row[0].Length > 0 || wasQuoted) rows.Add(row);
            row = new();
            cell.Clear();
            wasQuoted = false;
        }
    }
}
