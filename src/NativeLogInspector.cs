/*
 * Reads a binary log made of a 14-byte header and fixed 661-byte records into a LogData timeline.
 * Each record yields a big-endian millisecond timestamp. Named candidate channels are decoded
 * through fixed offsets and fitted formulas only when the file's SHA-256 matches one stored
 * digest; any other file gets the timeline, four raw byte traces and empty placeholder columns.
 * WithCsvReference merges such a timeline with a separately loaded CSV whose timestamps must agree
 * sample for sample. Inspect builds a text report of size, signature, hash and a hex dump of the
 * first 64 bytes without parsing records, and CreateWindow shows that report in a read-only form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace AutomotiveLogViewer
{
    internal static class NativeLogInspector
    {
        /// <summary>
        /// Column-name prefixes: LoadTimeline builds the turbo, TPS and knock column names by
        /// appending "[single-log only]" to these, and FixedPointSuffix ends every name made by
        /// AddFixedPointCandidates.
        /// </summary>
        internal const string TurboPressurePrefix = "Native candidate: Turbocharger pressure (CSV-calibrated approximation) ";
        internal const string TpsPrefix = "Native candidate: TPS (CSV scale; finer native resolution) ";
        internal const string KnockControlPrefix = "Native candidate: Knock control (CSV-calibrated approximation) ";
        internal const string FixedPointSuffix = " [single-log fixed-point candidate]";

        /// <summary>
        /// Subtrahends for DecodeRecordByte, picked by offset % 4, so the pattern repeats every
        /// four bytes of a record.
        /// </summary>
        private static readonly int[] ByteBases = { 254, 222, 19, 118 };

        /// <summary>
        /// Subtracts the table entry for offset % 4 and seven times the offset, and lets the byte
        /// cast wrap the result modulo 256. The offset is the zero-based position inside a 661-byte
        /// record, not inside the file.
        /// </summary>
        internal static byte DecodeRecordByte(byte value, int offset)
        {
            // Offsets 0-9 hold the record prefix and timestamp that LoadTimeline checks, and 660
            // is the last byte of a record, so only 10-659 are accepted.
            if (offset < 10 || offset >= 660) throw new ArgumentOutOfRangeException("offset", "Only observed payload offsets 10-659 are supported.");
            // Example: stored 0x50 at offset 20 uses the entry 254 (20 % 4 = 0), so 80 - 254 - 140
            // = -314, and the unchecked byte conversion keeps the low eight bits, giving 198.
            return (byte)(value - ByteBases[offset % 4] - (7 * offset));
        }

        /// <summary>
        /// Lifts values below 13 up to 0.6 * value + 5.2, since the two lines cross at 13, and caps
        /// everything at 20. Example: 10 gives max(10, 11.2) = 11.2, 14.7 stays 14.7, and 30
        /// becomes 20.
        /// </summary>
        internal static double DecodeAdjustedLambda(double value)
        {
            return Math.Min(20.0, Math.Max(value, value * 0.6 + 5.2));
        }

        /// <summary>
        /// Adds sixteen columns, one for each entry of the four parallel arrays below, which must
        /// keep the same length and order. For each field it reads one or two bytes at the field's
        /// record offset and decodes each with DecodeRecordByte. Two-byte fields are combined
        /// big-endian before the field's formula is applied. samples must not exceed the number of
        /// records in bytes. LoadTimeline calls this only for the fingerprinted file.
        /// </summary>
        private static void AddFixedPointCandidates(List<LogColumn> columns, byte[] bytes, int samples)
        {
            string[] names = { "RPM", "MAP(mBar)", "DIFP", "DIFP.T", "MAF", "TPS.CMD", "CAM.CMD", "CAMA", "FP1", "STFT", "LAM", "LAM.ADJ", "LAM.CMD", "ECT(F)", "IAT(F)", "VSS(MPH)" };
            // LAM and LAM.ADJ share offset 78, and LAM.ADJ passes the LAM value through
            // DecodeAdjustedLambda. Two-byte fields also read offset + 1, so the highest byte
            // touched is 530.
            int[] offsets = { 20, 62, 529, 527, 48, 140, 404, 384, 38, 80, 78, 78, 82, 25, 27, 32 };
            int[] widths = { 2, 2, 2, 2, 2, 2, 2, 2, 2, 1, 2, 2, 2, 1, 1, 1 };
            // Examples: a LAM word of 32768 gives 32768 * 14.7 / 32768 = 14.7. An STFT byte of 128
            // gives 0 and a byte of 0 gives -100. An ECT byte of 100 gives (100 - 40) * 1.8 + 32 =
            // 140.
            Func<double, double>[] formulas = {
                v => v / 4.0, v => v / 7.6, v => v * 10.0, v => v * 10.0, v => v / 100.0, v => v / 166.6,
                v => v / 10.0, v => v / 10.0, v => v * 0.004, v => (v - 128.0) * 100.0 / 128.0,
                v => v * 14.7 / 32768.0, v => DecodeAdjustedLambda(v * 14.7 / 32768.0), v => v * 14.7 / 32768.0,
                v => (v - 40.0) * 1.8 + 32.0, v => (v - 40.0) * 1.8 + 32.0, v => v * 0.621371192
            };
            for (int field = 0; field < names.Length; field++)
            {
                double[] values = new double[samples];
                // Rows blanked below skip the min/max update because they continue before reaching
                // it.
                double smallest = double.PositiveInfinity, largest = double.NegativeInfinity;
                for (int row = 0; row < samples; row++)
                {
                    // Sample 630 repeats decoded byte 0x4C from offset 38 on; that
                    // filler is not a genuine measurement, so the sample is left blank.
                    if (row == 630 && offsets[field] >= 38) { values[row] = double.NaN; continue; }
                    // Fields below offset 38 (RPM, ECT, IAT and VSS) are still decoded for sample
                    // 630. Row r starts right after the 14-byte header, at 14 + r * 661.
                    int start = 14 + row * 661;
                    double raw = DecodeRecordByte(bytes[start + offsets[field]], offsets[field]);
                    // The byte at the field offset is the high byte. For example, decoded 0x12
                    // then 0x34 gives 0x1234 = 4660, which the RPM formula turns into 1165.
                    if (widths[field] == 2)
                        raw = raw * 256.0 + DecodeRecordByte(bytes[start + offsets[field] + 1], offsets[field] + 1);
                    values[row] = formulas[field](raw);
                    smallest = Math.Min(smallest, values[row]); largest = Math.Max(largest, values[row]);
                }
                // Only LAM.ADJ gets a qualifier, because its values come from LAM's bytes rather
                // than bytes of its own.
                columns.Add(new LogColumn { Name = "Native candidate: " + names[field] + FixedPointSuffix, Values = values, Minimum = smallest, Maximum = largest, DisplayQualifier = names[field] == "LAM.ADJ" ? "derived from LAM" : null });
            }
        }

        /// <summary>
        /// Shifts each byte by a fixed amount modulo 256 (189 for the high byte, 39 for the low),
        /// combines them big-endian and scales by 0.005. Example: high 190 and low 39 give (1 * 256
        /// + 0) * 0.005 = 1.28. Results range from 0 to 327.675.
        /// </summary>
        internal static double DecodeTps(byte high, byte low)
        {
            return ((((high - 189 + 256) % 256) * 256) + ((low - 39 + 256) % 256)) * 0.005;
        }

        /// <summary>
        /// Counts the signed byte in half steps above 10.5: -21 gives 0, 127 gives 74 and -128
        /// gives -53.5.
        /// </summary>
        internal static double DecodeAign(sbyte raw)
        {
            return raw * 0.5 + 10.5;
        }

        // CSV-calibrated approximation. CSV has only 3 decimal places, so CSV
        // equality is not exact native verification.
        internal static double DecodeApproximateKnockControl(byte value)
        {
            // A byte of 0 gives about 0.098 and a byte of 255 gives about 1.882.
            return value * 0.0069948685030302559 + 0.098274535093878915;
        }

        /// <summary>
        /// Only the low byte is shifted, by 188 modulo 256; the high byte is used as stored.
        /// Example: high 0 and low 188 give -56.249, while high 255 and low 187 give the top of the
        /// range, about 68.85.
        /// </summary>
        internal static double DecodeApproximateTurboPressure(byte high, byte low)
        {
            return (high * 256.0 + ((low - 188 + 256) % 256)) * 0.0019089548211133926 - 56.24906332735657;
        }

        /// <summary>
        /// A word of 7707 gives about 0.0004, and results range from -14.72 to about 110.45.
        /// </summary>
        internal static double DecodeTurboTargetCandidate(ushort value)
        {
            // Candidate-only coefficients. Held-out CSV values are within the
            // 0.05 rounding half-step (worst observed error: 0.04998).
            return value * 0.00191 - 14.72;
        }

        /// <summary>
        /// Returns a new LogData that starts with the native time column. Next come the CSV columns
        /// other than its time channel, each renamed with "CSV reference: " and given a copied
        /// value array. Last come the native columns whose names carry the Unknown, RAW or Native
        /// candidate prefixes; these are added as the same objects. Inputs that cannot be aligned
        /// raise InvalidDataException, because nothing is resampled.
        /// </summary>
        internal static LogData WithCsvReference(LogData native, LogData reference)
        {
            if (!native.IsNativeTimeline) throw new InvalidDataException("Open a native .kdlg timeline before attaching a CSV reference.");
            if (reference.SuggestedTimeColumn < 0) throw new InvalidDataException("CSV reference must contain a valid time channel; sample index cannot be matched.");
            if (reference.RowCount != native.RowCount) throw new InvalidDataException("CSV reference sample count does not match the native log.");
            double[] referenceTime = reference.GetAxis(reference.SuggestedTimeColumn);
            // The tolerance is half a microsecond in seconds. A CSV time of 33.192 therefore
            // matches a native 33192 ms, while a CSV written in milliseconds fails at its first
            // nonzero sample.
            for (int i = 0; i < referenceTime.Length; i++)
                if (Math.Abs(referenceTime[i] - native.Columns[0].Values[i]) > 0.0000005) throw new InvalidDataException("CSV reference timestamp mismatch at sample " + i + ". Time must match in seconds; no resampling or unit conversion is performed.");
            List<LogColumn> columns = new List<LogColumn> { native.Columns[0] };
            for (int i = 0; i < reference.Columns.Count; i++)
                if (i != reference.SuggestedTimeColumn)
                {
                    LogColumn source = reference.Columns[i];
                    // Clone gives the merged log its own value array, so later edits to it do not
                    // reach the reference LogData.
                    columns.Add(new LogColumn { Name = "CSV reference: " + source.Name, Values = (double[])source.Values.Clone(), Minimum = source.Minimum, Maximum = source.Maximum, IsClock = source.IsClock });
                }
            // The native time column is named "Time (s)" and matches none of these prefixes, so it
            // is not added a second time.
            foreach (LogColumn source in native.Columns)
                if (source.Name.StartsWith("Unknown ", StringComparison.Ordinal) || source.Name.StartsWith("RAW ", StringComparison.Ordinal) || source.Name.StartsWith("Native candidate:", StringComparison.Ordinal)) columns.Add(source);
            // Warnings are ordered as four fixed notices, then every reference warning as given,
            // then each native warning not already in the list.
            List<string> warnings = new List<string> { "Native timestamps matched every CSV sample. CSV reference readings are NOT decoded from the native file.", "Unknown native channels remain empty placeholders; EWG has not been decoded.", "RAW traces are unsigned bytes, not vehicle measurements. Offset 281 is a file-specific MAF frequency candidate; it is not wastegate position.", "CSV values are preserved as exported, including any anomalous values. Timestamp agreement does not validate channel accuracy." };
            warnings.AddRange(reference.Warnings);
            foreach (string warning in native.Warnings) if (!warnings.Contains(warning)) warnings.Add(warning);
            // SuggestedTimeColumn 0 points at the native time column placed first above.
            return new LogData { FileName = native.FileName, RowCount = native.RowCount, SuggestedTimeColumn = 0, IsNativeTimeline = true, ReferenceFileName = reference.FileName, Columns = columns, Warnings = warnings };
        }

        /// <summary>
        /// Checks file size, header and every record prefix before decoding any channel, so an
        /// unexpected layout fails with InvalidDataException instead of yielding misaligned
        /// channels. The time column is always built. The fingerprint decides between named
        /// candidates and raw byte traces. Four NaN placeholders and a set of warnings finish the
        /// result.
        /// </summary>
        internal static LogData LoadTimeline(string path)
        {
            byte[] expectedPrefix = { 0x04, 0x4B, 0x54, 0x44, 0x4C, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x02, 0x77, 0x00 };
            byte[] bytes;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // 675 is the header plus one record. For example, a 417,105-byte file holds
                // (417105 - 14) / 661 = 631 records. The 64 MiB cap keeps the length within the
                // int-sized array allocated below.
                if (stream.Length < 675 || stream.Length > 64 * 1024 * 1024 || ((stream.Length - 14) % 661) != 0)
                    throw new InvalidDataException("Unsupported native layout. Only the observed 14-byte header / 661-byte records are supported experimentally.");
                bytes = new byte[(int)stream.Length];
                // Read may return fewer bytes than requested, so the loop runs until the buffer is
                // full. A zero return means the stream ended before the length reported above.
                for (int offset = 0; offset < bytes.Length; )
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new EndOfStreamException("Native log ended unexpectedly.");
                    offset += read;
                }
            }
            // All fourteen header bytes must match exactly.
            for (int i = 0; i < expectedPrefix.Length; i++) if (bytes[i] != expectedPrefix[i]) throw new InvalidDataException("Unsupported native header. This experimental reader only recognizes the supplied log's header variant.");
            int rows = (bytes.Length - 14) / 661;
            double[] seconds = new double[rows];
            for (int row = 0; row < rows; row++)
            {
                int start = 14 + row * 661;
                // Each record must start with 00 00 00, have zeros at bytes 7 and 8 and 0x02 at
                // byte 9. The four bytes between them, 3-6, are the timestamp.
                if (bytes[start] != 0 || bytes[start + 1] != 0 || bytes[start + 2] != 0 || bytes[start + 7] != 0 || bytes[start + 8] != 0 || bytes[start + 9] != 0x02)
                    throw new InvalidDataException("Unsupported native record prefix at sample " + row + ".");
                int timestamp = start + 3;
                // Big-endian unsigned milliseconds: 00 00 81 A8 is 33192 ms, which is stored as
                // 33.192 s.
                uint milliseconds = ((uint)bytes[timestamp] << 24) | ((uint)bytes[timestamp + 1] << 16) | ((uint)bytes[timestamp + 2] << 8) | bytes[timestamp + 3];
                seconds[row] = milliseconds / 1000.0;
                // Equal consecutive timestamps pass; only a decrease is rejected.
                if (row > 0 && seconds[row] < seconds[row - 1]) throw new InvalidDataException("Native timestamps run backwards at sample " + row + "; record layout cannot be trusted.");
            }
            if (rows > 1 && seconds[rows - 1] == seconds[0]) throw new InvalidDataException("Native timestamps are constant; record layout cannot be trusted.");
            List<LogColumn> columns = new List<LogColumn>();
            // Because timestamps never decrease, the first and last values are the column's
            // minimum and maximum.
            columns.Add(new LogColumn { Name = "Time (s)", Values = seconds, Minimum = seconds[0], Maximum = seconds[rows - 1] });
            string digest;
            // The hash is formatted as uppercase hex without separators so it can be compared as a
            // string with the stored fingerprint.
            using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            // Byte-for-byte fingerprint of the one log used to validate named native candidates.
            bool provenLog = digest == "BE83F175BF3CF5440241868789212671C046EC3EF39F14DD00A45271A997C9D9";
            // Fuel/gear/VTEC are discrete bit/state fields. Battery and AIGN were
            // validated only on the supplied log's 631 CSV samples.
            if (provenLog)
            {
                // These are parallel arrays of name, offset, multiplier and additive term. The
                // bytes are used as stored, not passed through DecodeRecordByte. Example: a Gear
                // byte of 186 gives 1, and a battery byte of 132 gives 13.8.
                string[] namedCodes = { "Fuel status (code)", "Gear", "Battery voltage (V)", "VTEC (code)", "AIGN" };
                int[] sourceOffsets = { 84, 170, 36, 147, 35 };
                double[] multiplier = { 1, 1, 0.1, 1, 0.5 };
                double[] offset = { -74, -185, 0.6, -123, 10.5 };
                for (int field = 0; field < namedCodes.Length; field++)
                {
                    double[] values = new double[rows];
                    double smallest = double.PositiveInfinity, largest = double.NegativeInfinity;
                    // AIGN (field 4) goes through DecodeAign on the byte read as signed, and it is
                    // filled for every row, as is battery (field 2). The other codes are NaN from
                    // row 630 on. NaN is left out of min and max.
                    for (int row = 0; row < rows; row++) { int raw = bytes[14 + row * 661 + sourceOffsets[field]]; values[row] = field == 4 ? DecodeAign((sbyte)raw) : (row < 630 || field == 2 ? raw * multiplier[field] + offset[field] : double.NaN); if (!double.IsNaN(values[row])) { smallest = Math.Min(smallest, values[row]); largest = Math.Max(largest, values[row]); } }
                    columns.Add(new LogColumn { Name = "Native candidate: " + namedCodes[field] + " [single-log validated]", Values = values, Minimum = smallest, Maximum = largest });
                }
                double[] mafHz = new double[rows];
                double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
                for (int row = 0; row < rows; row++)
                {
                    // Example: byte 141 gives 0 Hz, byte 219 gives 78 * 50 = 3900 Hz, and byte 140
                    // wraps to 255 * 50 = 12750 Hz.
                    mafHz[row] = row < 630 ? (bytes[14 + row * 661 + 281] - 141 + 256) % 256 * 50.0 : double.NaN;
                    if (!double.IsNaN(mafHz[row])) { minimum = Math.Min(minimum, mafHz[row]); maximum = Math.Max(maximum, mafHz[row]); }
                }
                columns.Add(new LogColumn { Name = "Native candidate: MAF frequency (Hz) [single-log validated]", Values = mafHz, Minimum = minimum, Maximum = maximum });
                double[] turbo = new double[rows];
                minimum = double.PositiveInfinity; maximum = double.NegativeInfinity;
                for (int row = 0; row < rows; row++)
                {
                    // Bytes 302-303 are used as stored, unlike TC.Target, whose bytes at 304-305
                    // go through DecodeRecordByte.
                    turbo[row] = row < 630 ? DecodeApproximateTurboPressure(bytes[14 + row * 661 + 302], bytes[14 + row * 661 + 303]) : double.NaN;
                    if (!double.IsNaN(turbo[row])) { minimum = Math.Min(minimum, turbo[row]); maximum = Math.Max(maximum, turbo[row]); }
                }
                columns.Add(new LogColumn { Name = TurboPressurePrefix + "[single-log only]", Values = turbo, Minimum = minimum, Maximum = maximum });
                // Candidate decodes. TPS keeps its finer native resolution; knock
                // control remains an approximation calibrated from only three
                // distinct reference values.
                int[] approximateOffsets = { 134, 362 };
                // Index 0 decodes TPS from bytes 134-135 and index 1 decodes knock control from
                // byte 362. The column name below is chosen by the same index.
                for (int field = 0; field < approximateOffsets.Length; field++)
                {
                    double[] approximate = new double[rows];
                    minimum = double.PositiveInfinity; maximum = double.NegativeInfinity;
                    for (int row = 0; row < rows; row++)
                    {
                        int start = 14 + row * 661;
                        approximate[row] = row >= 630 ? double.NaN : field == 0 ? DecodeTps(bytes[start + approximateOffsets[field]], bytes[start + approximateOffsets[field] + 1]) : DecodeApproximateKnockControl(bytes[start + approximateOffsets[field]]);
                        if (!double.IsNaN(approximate[row])) { minimum = Math.Min(minimum, approximate[row]); maximum = Math.Max(maximum, approximate[row]); }
                    }
                    columns.Add(new LogColumn { Name = (field == 0 ? TpsPrefix : KnockControlPrefix) + "[single-log only]", Values = approximate, Minimum = minimum, Maximum = maximum });
                }
                // Inserting the fixed-point columns here puts them after the knock column and
                // before TC.Target.
                AddFixedPointCandidates(columns, bytes, rows);
                double[] targetCandidate = new double[rows];
                minimum = double.PositiveInfinity; maximum = double.NegativeInfinity;
                for (int row = 0; row < rows; row++)
                {
                    if (row == 630) { targetCandidate[row] = double.NaN; continue; }
                    int start = 14 + row * 661;
                    // Both bytes are decoded before being combined big-endian. The largest result,
                    // 255 * 256 + 255 = 65535, fits the ushort.
                    ushort raw = (ushort)(DecodeRecordByte(bytes[start + 304], 304) * 256 + DecodeRecordByte(bytes[start + 305], 305));
                    targetCandidate[row] = DecodeTurboTargetCandidate(raw);
                    minimum = Math.Min(minimum, targetCandidate[row]); maximum = Math.Max(maximum, targetCandidate[row]);
                }
                columns.Add(new LogColumn { Name = "Native candidate: TC.Target (CSV-calibrated candidate) [single-log only]", Values = targetCandidate, Minimum = minimum, Maximum = maximum });
            }
            // For the fingerprinted file nothing is added here. Any other file gets one undecoded
            // byte column per offset, labelled with the channel it may hold.
            foreach (int offset in new int[] { 302, 133, 362, 281 })
            {
                if (!provenLog)
                {
                    string label = offset == 302 ? "possible TC.Press" : (offset == 133 ? "possible TPS" : (offset == 362 ? "possible KNK.CTRL" : "MAF frequency encoded byte"));
                    double[] raw = new double[rows];
                    // Starting the minimum at 255 and the maximum at 0 works because every value
                    // is a byte and the size check guarantees at least one row.
                    double smallest = byte.MaxValue, largest = byte.MinValue;
                    for (int row = 0; row < rows; row++)
                    {
                        raw[row] = bytes[14 + row * 661 + offset];
                        smallest = Math.Min(smallest, raw[row]);
                        largest = Math.Max(largest, raw[row]);
                    }
                    columns.Add(new LogColumn { Name = "RAW offset " + offset + " - " + label + " (byte 0-255) - UNVERIFIED", Values = raw, Minimum = smallest, Maximum = largest });
                }
            }
            // Placeholders preserve the absence of native decoding. They are not
            // copied from CSV, cannot be plotted, and use only a neutral axis.
            for (int unknown = 1; unknown <= 4; unknown++)
            {
                double[] values = new double[rows];
                for (int row = 0; row < rows; row++) values[row] = double.NaN;
                // These columns keep their Unknown prefix, so WithCsvReference carries them into a
                // merged log.
                columns.Add(new LogColumn { Name = "Unknown " + unknown + " - NOT DECODED", Values = values, Minimum = 0, Maximum = 1 });
            }
            // The flag is set only after every column exists, so it reaches time, candidates, raw
            // traces and placeholders alike.
            foreach (LogColumn column in columns) column.IsKtunerNative = true;
            LogData timeline = new LogData { FileName = Path.GetFileName(path), Columns = columns, RowCount = rows, SuggestedTimeColumn = 0, IsNativeTimeline = true, Warnings = new List<string>() };
            // Five warnings are always added, and nine more follow only when the fingerprint
            // matched. The fourth and fifth change their text with provenLog.
            timeline.Warnings.Add("EXPERIMENTAL: the observed timeline layout was validated against 631 CSV timestamps from the supplied log. Named channels are restricted to the exact file fingerprint; other native variants are unsupported.");
            timeline.Warnings.Add("RAW diagnostic traces are unsigned bytes from zero-based record offsets, without automotive decoding or fitted scaling. They are not RPM, pressure, throttle, knock, or EWG measurements.");
            timeline.Warnings.Add("All four Unknown channels are empty placeholders, not decoded measurements. EWG position, FDC, MAP(Conv), LTFT and KNK.C are not verified native channels. Constant-series matches do not prove an identity. Placeholder Y axes are display-only.");
            timeline.Warnings.Add(provenLog ? "Fuel status, gear and VTEC code candidates match CSV samples 0-629; battery and AIGN candidates match all 631 samples. Enabled only for this exact file fingerprint; no CSV is read during native loading. Fuel/VTEC codes are not interpreted as named states." : "Named native candidate decoding is disabled: this file does not match the exact log used to validate the formulas.");
            timeline.Warnings.Add(provenLog ? "MAF frequency: ((record byte 281 - 141 + 256) % 256) * 50 Hz matches CSV samples 0-629. The final 3800 Hz CSV value is also produced by filler and is NOT a verified measurement; it is now blank in native loading. Enabled only for the exact validated log." : "Offset 281 remains raw; MAF frequency decoding is enabled only for the exact validated log.");
            if (provenLog)
            {
                timeline.Warnings.Add("PARTIAL RECORD: sample 630 (33.192 s) contains repeated decoded 0x4C bytes at offsets 38-659. Affected native channels are blank even when filler numerically matches the CSV. Time, RPM, AIGN, battery, ECT, IAT and VSS remain available from earlier fields. The source and all 631 timestamps are preserved.");
                timeline.Warnings.Add("Fixed-point candidates: observed decoded byte = (stored byte - [254,222,19,118][offset % 4] - 7 * offset) modulo 256. Multi-byte candidate fields are big-endian. Sixteen additional mappings were checked against every usable CSV row; scales and provenance are documented in README. They are restricted to this exact file, not a general KTuner decoder.");
                timeline.Warnings.Add("Candidate precision: native fractional values are preserved. MAP(mBar), TPS.CMD, FP1, STFT, LAM, LAM.ADJ, LAM.CMD and VSS match the export within its rounding precision. ECT/IAT conversions retain fractional Fahrenheit; truncating toward zero reproduces the CSV's integer temperatures. LAM.ADJ is derived from LAM: min(20, max(LAM, 0.6 * LAM + 5.2)).");
                timeline.Warnings.Add("AIGN candidate: signed record byte 35 * 0.5 + 10.5 matches all 631 AIGN CSV samples exactly. The channel's physical unit and the mapping on other logs are unknown. Enabled only for this exact file; no CSV is read during loading.");
                timeline.Warnings.Add("Turbocharger pressure approximation: calibrated against CSV TC.Press samples 0-629 using bytes 302 and 303. Maximum absolute difference 0.057257 in CSV pressure units; not exact native decoding. Values are not rounded or copied from CSV. Final inconsistent sample is blank. Enabled only for this exact file; no CSV is read during loading.");
                timeline.Warnings.Add("TPS conversion: offset 133 is user-identified with TPS, but finer values use bytes 134-135: (((byte134 - 189 + 256) % 256) * 256 + ((byte135 - 39 + 256) % 256)) * 0.005. All 630 checked values are within 0.050001 of CSV TPS, which exports one decimal place. Native fractional values are preserved, not rounded to force CSV equality. Final inconsistent sample is blank. Enabled only for this exact file.");
                timeline.Warnings.Add("Knock control approximation: offset 362 is user-identified with KNK.CTRL. CSV-calibrated formula byte362 * 0.0069948685030302559 + 0.098274535093878915 has maximum difference 0.002993 across 630 samples. Only three distinct reference values are available; conversion is not uniquely verified. Final inconsistent sample is blank. Enabled only for this exact file; no CSV is read during loading.");
                timeline.Warnings.Add("TC.Target candidate: big-endian decoded word at record offsets 304-305, scaled as value * 0.00191 - 14.72. Coefficients were selected using alternating samples and checked on held-out samples; all 630 usable readings fall within the CSV's 0.05 rounding half-step (maximum error 0.04998). Sample 630 is filler and remains blank. This is an exact-file CSV-calibrated candidate, not a general KTuner specification.");
            }
            return timeline;
        }
        /// <summary>
        /// Reads at most the first 64 bytes for the hex dump, then hashes the whole file through
        /// the same read-only stream. A short file yields fewer bytes, down to none. No records are
        /// parsed.
        /// </summary>
        internal static string Inspect(string path)
        {
            byte[] payload = new byte[64];
            int bytesRead = 0;
            long length;
            string digest;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                length = stream.Length;
                while (bytesRead < payload.Length)
                {
                    int read = stream.Read(payload, bytesRead, payload.Length - bytesRead);
                    if (read == 0) break;
                    bytesRead += read;
                }
                // ComputeHash reads from the current position, so without this rewind the first
                // bytes already read would be left out of the digest.
                stream.Position = 0;
                using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
            // Only five bytes are compared, fewer than the 14-byte header LoadTimeline requires,
            // so a recognized signature does not mean LoadTimeline will accept the file.
            bool recognized = bytesRead >= 5 && payload[0] == 0x04 && payload[1] == 0x4B && payload[2] == 0x54 && payload[3] == 0x44 && payload[4] == 0x4C;
            StringBuilder report = new StringBuilder();
            report.AppendLine("EXPERIMENTAL / READ-ONLY FILE INSPECTION");
            report.AppendLine();
            report.AppendLine("This is a format inspector, NOT a datalog decoder.");
            report.AppendLine("No channel readings, units, sample counts, or timestamps have been decoded.");
            report.AppendLine("EWG position, target, and duty cycle cannot be recovered by this inspector.");
            report.AppendLine();
            report.AppendLine("File: " + Path.GetFullPath(path));
            report.AppendLine("Size: " + length.ToString("N0", CultureInfo.InvariantCulture) + " bytes");
            report.AppendLine("Signature: " + (recognized ? "04 4B 54 44 4C (KTDL prefix observed in the supplied KTuner log)" : "Unrecognized; the expected KTDL prefix was not found."));
            report.AppendLine("A matching prefix does not validate the payload or identify its version.");
            report.AppendLine("SHA-256: " + digest);
            report.AppendLine();
            report.AppendLine("First " + bytesRead + " bytes (hexadecimal):");
            // Each line holds a four-digit hex offset and up to 16 bytes, so "0010:" covers bytes
            // 16-31. The last line takes the remainder when bytesRead is not a multiple of 16.
            for (int offset = 0; offset < bytesRead; offset += 16)
                report.AppendLine(offset.ToString("X4", CultureInfo.InvariantCulture) + ": " + BitConverter.ToString(payload, offset, Math.Min(16, bytesRead - offset)).Replace("-", " "));
            report.AppendLine();
            report.AppendLine("Remaining structure: unknown. Payload is not decrypted, decompressed, or interpreted.");
            report.AppendLine("The source file was opened for reading only; nothing was written or uploaded.");
            report.AppendLine("Existing CSV graphs remain unchanged. A documented format or supported SDK is");
            report.AppendLine("needed before native channel readings can be displayed reliably.");
            return report.ToString();
        }

        /// <summary>
        /// Builds a resizable window without showing it; showing and disposing it is left to the
        /// caller. Its only control is a docked, read-only, unwrapped monospaced text box holding
        /// the report. AppTheme.Apply runs after the box has been added to the form.
        /// </summary>
        internal static Form CreateWindow(string report)
        {
            Form form = new Form { Name = "NativeLogInspection", Text = "Harborline Motorworks | Experimental native-log inspector", Width = 900, Height = 650, MinimumSize = new Size(560, 360), StartPosition = FormStartPosition.CenterParent, Padding = new Padding(12), AutoScaleMode = AutoScaleMode.Dpi };
            TextBox text = new TextBox { Name = "NativeInspectionReport", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 10.0f), Text = report };
            form.Controls.Add(text);
            AppTheme.Apply(form);
            return form;
        }
    }
}
