/*
 * Opens an FPDL file only when its bytes read as text, decodes it, and passes the text to
 * CsvLog.Parse. It then marks every parsed column as FPDL-sourced and puts the experimental-format
 * warning ahead of the parser's own warnings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace AutomotiveLogViewer
{
    /// <summary>
    /// Reads the one compatible .fpdl layout: a file holding a delimited-text datalog. Binary
    /// layouts are refused.
    /// </summary>
    internal static class HondataLog
    {
        internal static LogData Load(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Any NUL or control byte other than tab, LF or CR refuses the whole file. Bytes of
            // 128 and above pass, so UTF-8 text is accepted.
            if (bytes.Any(b => b == 0 || (b < 32 && b != 9 && b != 10 && b != 13)))
                throw new InvalidDataException(Path.GetFileName(path) + " is an unsupported Hondata FPDL layout. Only FPDL files holding a delimited-text datalog can be opened.");
            string text;
            using (StreamReader reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true)) text = reader.ReadToEnd();
            LogData data = CsvLog.Parse(text, Path.GetFileName(path));
            foreach (LogColumn column in data.Columns) column.IsHondataFpdl = true;
            data.Warnings.Insert(0, "Hondata FPDL (experimental): this file was read as a delimited-text datalog, the one compatible layout. Binary FPDL layouts are not decoded.");
            return data;
        }
    }
}
