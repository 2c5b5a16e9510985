/*
 * CsvLog turns a delimited text export into a LogData of numeric channels. It tries comma, tab and
 * semicolon on a bounded prefix of the text and picks one. It then splits the whole text into
 * records, handling quotes. The header is the widest mostly-text row that has numeric rows after
 * it. Each column becomes an array of doubles: clock strings become seconds, On/Off becomes 1/0,
 * and any other cell becomes a NaN gap. Columns with no usable value are dropped. Time-named
 * columns are then tried as the X axis through LogData.GetAxis, and all notes are gathered in one
 * warnings list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AutomotiveLogViewer
{
    /// <summary>Parses a finite numeric CSV export without changing the samples.</summary>
    public static class CsvLog
    {
        /// <summary>Reads one CSV file. Nonnumeric cells are preserved as gaps and numeric standalone clocks are identified.</summary>
        public static LogData Load(string path)
        {
            // The third argument lets a byte order mark override the UTF-8 default, so UTF-16
            // exports also decode.
            using (var reader = new StreamReader(path, Encoding.UTF8, true))
            {
                return Parse(reader.ReadToEnd(), Path.GetFileName(path));
            }
        }

        /// <summary>
        /// Finds the first contiguous header/data block, tolerating metadata and unit/description rows.
        /// Column names are trimmed and made unique; no current-time value is selected silently.
        /// </summary>
        public static LogData Parse(string text, string fileName)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("This file is empty.");
            // Text passed straight to Parse may still start with a byte order mark; left in place,
            // it would stick to the first column name.
            text = text.TrimStart('\uFEFF');
            char delim = DetectDelimiter(text);
            var records = ReadRecords(text, delim);
            int headerIndex = FindHeader(records, delim);
            if (headerIndex < 0) throw new InvalidDataException("No column header followed by numeric samples was found. Export a CSV with a header row and at least one numeric data row.");
            string[] header = records[headerIndex];
            var data = new List<string[]>();
            var warnings = new List<string>();
            int skippedMetadata = 0;
            for (int r = headerIndex + 1; r < records.Count; r++)
            {
                if (records[r].All(string.IsNullOrWhiteSpace)) continue;
                // Only rows before the first sample are counted as unit or description rows. Once
                // samples have started, a row with no numeric cell is kept and every cell in it
                // becomes a gap.
                if (data.Count == 0 && !records[r].Any(v => IsValue(v, delim))) { skippedMetadata++; continue; }
                // A width mismatch anywhere after the header stops loading. r + 1 is the 1-based
                // record number, which counts blank lines too.
                if (records[r].Length != header.Length) throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                    "CSV record {0} has {1} fields; the header has {2}. Check the export delimiter and quoting. No data has been changed.",
                    r + 1, records[r].Length, header.Length));
                data.Add(records[r]);
            }
            if (data.Count == 0) throw new InvalidDataException("The header has no data samples.");
            // headerIndex counts every record above the header, and a blank line counts as a
            // one-field record.
            if (headerIndex > 0) warnings.Add("Skipped " + headerIndex + " metadata record(s) before the header.");
            if (skippedMetadata > 0) warnings.Add("Skipped " + skippedMetadata + " unit/description record(s) before the samples.");

            var columns = new List<LogColumn>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int invalidCells = 0, ignored = 0;
            for (int c = 0; c < header.Length; c++)
            {
                string name = header[c].Trim();
                if (name.Length == 0) name = "Column " + (c + 1);
                // Names are compared case-insensitively. Headers "Speed" and "speed" become
                // "Speed" and "speed (2)". A name stays reserved even if its column is later
                // dropped as nonnumeric.
                string unique = name; int dup = 2;
                while (!names.Add(unique)) unique = name + " (" + dup++ + ")";

                // A column is marked as a clock as soon as any one cell parses as HH:MM:SS or
                // MM:SS. A cell with a colon never parses as a plain number.
                bool hasClockColon = data.Any(r => r[c].Contains(":") && IsValue(r[c], delim));
                bool hasOnOff = data.Any(r => IsOnOff(r[c]));
                // The On/Off mapping applies only when every nonblank cell is On or Off. In a
                // column that mixes On with numbers, the On cells become bad gaps.
                bool onOff = hasOnOff && data.All(r => string.IsNullOrWhiteSpace(r[c]) || IsOnOff(r[c]));
                var values = new double[data.Count];
                // Only valid cells update min and max, so every kept column has finite bounds.
                int valid = 0, bad = 0; double min = double.PositiveInfinity, max = double.NegativeInfinity;
                for (int r = 0; r < data.Count; r++)
                {
                    if (onOff && IsOnOff(data[r][c]))
                    {
                        double value = string.Equals(data[r][c].Trim(), "On", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                        values[r] = value;
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                        valid++;
                    }
                    else if (TryValue(data[r][c], delim, out double value))
                    {
                        values[r] = value;
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                        valid++;
                    }
                    else
                    {
                        values[r] = double.NaN;
                        // Blank cells become gaps but are not counted as bad; they are counted
                        // separately after the loop.
                        if (!string.IsNullOrWhiteSpace(data[r][c])) bad++;
                    }
                }
                if (valid == 0) { ignored++; continue; }
                // bad is added only for kept columns, so the cell warnings never include cells of
                // dropped columns.
                invalidCells += bad;
                columns.Add(new LogColumn
                {
                    Name = unique,
                    Values = values,
                    // HH:MM:SS can be a physical clock or an elapsed measurement timestamp.
                    IsClock = hasClockColon,
                    Minimum = min,
                    Maximum = max
                });
                if (onOff) warnings.Add(unique + ": On/Off status is plotted as 1/0; empty cells remain gaps.");
            }
            if (columns.Count == 0) throw new InvalidDataException("No numeric channels were found.");
            if (ignored > 0) warnings.Add("Ignored " + ignored + " nonnumeric column(s).");
            if (invalidCells > 0) warnings.Add(invalidCells + " nonnumeric/nonfinite cell(s) in numeric channels are shown as gaps, not zero.");
            int gapCells = columns.Sum(c => c.Values.Count(double.IsNaN));
            // Every NaN in a kept column is either a bad cell or a blank one. For example, 3 NaN
            // cells with 1 bad cell give 2 empty cells.
            if (gapCells > invalidCells) warnings.Add((gapCells - invalidCells) + " empty cell(s) in numeric channels are shown as gaps.");

            // A SuggestedTimeColumn of -1 means no time axis was chosen.
            var result = new LogData { FileName = fileName, Columns = columns, Warnings = warnings, RowCount = data.Count, SuggestedTimeColumn = -1, Delimiter = delim };
            // Time channels with the finest unit first; the first complete, increasing one becomes the X axis.
            foreach (int i in Enumerable.Range(0, columns.Count).OrderBy(c => TimeUnitSeconds(columns[c].Name)))
            {
                if (!IsTimeName(columns[i].Name)) continue;
                // A column is rejected only when GetAxis throws InvalidDataException. Its message
                // becomes a warning and the next candidate is tried. Any other exception type
                // propagates.
                try { result.GetAxis(i); result.SuggestedTimeColumn = i; break; }
                catch (InvalidDataException ex) { warnings.Add(columns[i].Name + ": " + ex.Message); }
            }
            if (result.SuggestedTimeColumn < 0) warnings.Add("No complete, increasing time channel was detected. X axis uses sample index.");
            return result;
        }

        internal static bool IsTimeName(string name)
        {
            string k = name.Trim().ToLowerInvariant();
            // For example, "Time (s)" matches "time (" and "Elapsed_ms" matches "elapsed". "Times"
            // and "t_ms" do not match.
            return k == "t" || k == "sec" || k == "seconds" || k == "timestamp" || k == "time" ||
                   k.StartsWith("time ") || k.StartsWith("time(") || k.StartsWith("time[") ||
                   k.StartsWith("elapsed") || k.StartsWith("timestamp ") || k == "time_ms" || k == "time_us";
        }

        internal static double TimeUnitSeconds(string name)
        {
            string k = name.Trim().ToLowerInvariant();
            // Only the exact names time_us and time_ms rank as finer units. "Time (ms)" still
            // returns 1.
            if (k == "time_us") return 1e-6;
            if (k == "time_ms") return 1e-3;
            return 1;
        }

        static bool IsValue(string text, char delimiter)
        {
            double value;
            return TryValue(text, delimiter, out value);
        }

        static bool IsOnOff(string text)
        {
            return string.Equals(text.Trim(), "On", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(text.Trim(), "Off", StringComparison.OrdinalIgnoreCase);
        }

        static bool TryValue(string text, char delimiter, out double value)
        {
            text = text.Trim(); value = double.NaN;
            // HH:MM:SS or MM:SS.fff. Do not use TimeSpan.TryParse, which also accepts
            // day values and can misread ordinary elapsed clocks such as 11:42:10.456.
            if (text.Contains(":"))
            {
                // "01:02:03.5" gives 3600 + 120 + 3.5 = 3723.5. "75:10" is read as MM:SS and gives
                // 4510, because only the three-part form limits minutes to under 60.
                string[] parts = text.Split(':');
                // NumberStyles.None rejects signs and inner spaces in the hour and minute parts.
                // Seconds may use a decimal comma, so "00:01,5" is 1.5, and a negative second is
                // refused by the range check. A four-part value such as 1:2:3:4 is rejected.
                if (((parts.Length == 2 || parts.Length == 3) &&
                     double.TryParse(parts[parts.Length - 1].Replace(',', '.'), NumberStyles.Float,
                                     CultureInfo.InvariantCulture, out double sec) &&
                     int.TryParse(parts[parts.Length - 2], NumberStyles.None,
                                     CultureInfo.InvariantCulture, out int minutes)))
                {
                    int hours = 0;
                    if (parts.Length == 3 && !int.TryParse(parts[0], NumberStyles.None,
                                                           CultureInfo.InvariantCulture, out hours)) return false;
                    if (sec >= 0 && sec < 60 && minutes >= 0 && (parts.Length == 2 || minutes < 60) && hours >= 0)
                    {
                        value = hours * 3600.0 + minutes * 60.0 + sec;
                        return true;
                    }
                }
                // Text with a colon that is not a valid clock is never retried as a plain number.
                return false;
            }
            // Some tools write one-neutral-decimal measurements as 1,0. When the file
            // itself does not use comma as its delimiter, a pure decimal comma is data
            // and must not look like a multiple-column row. This deliberately treats
            // every file consistently. Mixed formats such as 1.234,567 remain rejected.
            if (delimiter != ',' && text.Contains(',') && !text.Contains('.')) text = text.Replace(',', '.');
            // The invariant culture parses "NaN" and "Infinity", so they are rejected here and
            // become gaps.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        // A real header is text above a contiguous finite numeric block.
        static int FindHeader(List<string[]> records, char delimiter)
        {
            int found = -1, foundLength = -1;
            // Only the first 100 records are tried, and never the last one, since a header needs
            // at least one record after it.
            for (int r = 0; r < Math.Min(records.Count - 1, 100); r++)
            {
                string[] header = records[r];
                // A candidate needs at least two fields, and at least half of them (rounded up)
                // must be nonblank non-numeric text. With 5 fields, that means 3.
                if (header.Length < 2 || header.Count(s => !string.IsNullOrWhiteSpace(s) && !IsValue(s, delimiter)) < (header.Length + 1) / 2) continue;
                int matchingRows = 0;
                // Up to five following records are checked. Only those with the header's width
                // count, and one numeric cell is enough.
                for (int d = r + 1; d < Math.Min(records.Count, r + 6); d++)
                {
                    if (records[d].Length != header.Length) continue;
                    int numbers = records[d].Count(s => IsValue(s, delimiter));
                    if (numbers > 0) matchingRows++;
                }
                // Keep scanning subsequent sections. A later header with more columns
                // must not lose to the first table in a combined CSV export.
                if (matchingRows > 0 && header.Length > foundLength) { found = r; foundLength = header.Length; }
            }
            // found is -1 when no candidate qualified.
            return found;
        }

        static char DetectDelimiter(string text)
        {
            // If no candidate yields a header, comma is returned and Parse then reports that no
            // header was found. On equal width, the earlier candidate (comma, tab, semicolon)
            // wins. Decimal commas in a candidate's samples show that comma is not the delimiter,
            // so that candidate beats comma whatever the width.
            char best = ','; int score = -1;
            // The candidate order sets the tie-break: with equal width, comma beats tab and tab
            // beats semicolon.
            foreach (char c in new[] { ',', '\t', ';' })
            {
                // Records can be very large. Detect from a bounded prefix, cut back to
                // its last complete line, without reading the whole file.
                string sample = text.Length <= 65536 ? text : text.Substring(0, 65536);
                int lastBreak = sample.LastIndexOf('\n');
                // A cut that lands inside a quoted field leaves an unterminated quote. The catch
                // below then skips that candidate.
                if (text.Length > 65536 && lastBreak > 0) sample = sample.Substring(0, lastBreak + 1);
                List<string[]> records;
                try { records = ReadRecords(sample, c); }
                catch (InvalidDataException) { continue; }
                int header = FindHeader(records, c);
                if (header < 0) continue;
                int width = records[header].Length;
                // This can be true only for tab or semicolon. With comma as the delimiter, IsValue
                // keeps the comma, and the value fails to parse.
                bool decimalComma = records.Skip(header + 1).Take(5).Any(r => r.Any(v => v.Contains(',') && IsValue(v, c)));
                // For example, comma gives width 3 and semicolon gives width 2 with "1,5" among
                // its samples, so semicolon wins. A later candidate that is merely wider still
                // replaces a decimal-comma winner.
                if (width > score || (decimalComma && best == ',')) { score = width; best = c; }
            }
            return best;
        }

        // Supports delimiters, CRLF/LF, empty fields, and escaped quotes.
        static List<string[]> ReadRecords(string text, char delimiter)
        {
            var result = new List<string[]>();
            var row = new List<string>();
            var field = new StringBuilder();
            // afterQuote marks text between a closing quote and the next delimiter or line end.
            // Whitespace there is dropped; any other character is an error.
            bool quoted = false, afterQuote = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        // Inside quotes, a doubled quote is a literal quote, and delimiters and
                        // line breaks are field text.
                        if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                        else { quoted = false; afterQuote = true; }
                    }
                    else field.Append(ch);
                }
                else if (ch == delimiter || ch == '\r' || ch == '\n')
                {
                    row.Add(field.ToString()); field.Clear(); afterQuote = false;
                    // CRLF counts as one break, and a lone CR also ends a record. An empty line
                    // becomes a one-field record holding "".
                    if (ch != delimiter) { result.Add(row.ToArray()); row.Clear(); if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; }
                }
                else if (ch == '"' && field.Length == 0 && !afterQuote) quoted = true;
                else
                {
                    if (afterQuote && !char.IsWhiteSpace(ch)) throw new InvalidDataException("Unexpected text after a closing CSV quote near record " + (result.Count + 1) + ".");
                    if (!afterQuote) field.Append(ch);
                }
            }
            if (quoted) throw new InvalidDataException("An unterminated quoted field was found near record " + (result.Count + 1) + ".");
            // This adds a last record that has no line break after it. Text ending in a newline
            // adds no empty extra record.
            if (field.Length > 0 || row.Count > 0 || afterQuote) { row.Add(field.ToString()); result.Add(row.ToArray()); }
            return result;
        }
    }
}
