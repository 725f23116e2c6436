// Stand-in for the FastReport report engine, which is not served here and is not rebuilt: only what CloudPrinter calls.
// Load reads the template as XML, Prepare lays the registered tables out as plain text lines (the report's name first),
// Export writes those lines, Print and TextExportPrint.PrintStream put them on the named printer through PrintDocument.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Xml.Linq;
using FastReport.Export.Text;

namespace FastReport
{
    public class PrintSettings
    {
        public string Printer { get; set; }
        public bool ShowDialog { get; set; } = true;
    }

    public class Report : IDisposable
    {
        private string name;
        private string prepared = "";
        private readonly List<KeyValuePair<string, DataTable>> tables = new List<KeyValuePair<string, DataTable>>();

        public bool AutoFillDataSet { get; set; }
        public PrintSettings PrintSettings { get; } = new PrintSettings();

        public void Load(string fileName)
        {
            XDocument template = XDocument.Load(fileName);
            name = (string)template.Root.Attribute("ReportInfo.Name") ?? Path.GetFileNameWithoutExtension(fileName);
        }

        public void RegisterData(DataTable data, string name)
        {
            tables.Add(new KeyValuePair<string, DataTable>(name, data));
        }

        public bool Prepare()
        {
            StringBuilder text = new StringBuilder(name).Append('\n');
            foreach (var table in tables)
                foreach (DataRow row in table.Value.Rows)
                {
                    string line = table.Key + ":";
                    foreach (DataColumn column in table.Value.Columns)
                    {
                        string field = " " + column.ColumnName + "=" + row[column];
                        if (line.Length + field.Length > 64)
                        {
                            text.Append(line).Append('\n');
                            line = " ";
                        }
                        line += field;
                    }
                    text.Append(line).Append('\n');
                }
            prepared = text.ToString();
            return true;
        }

        /// <summary>
        /// The export argument is ignored, while FastReport formats through its settings; here the
        /// prepared lines go out as UTF-8.
        /// </summary>
        public void Export(TextExport export, Stream stream)
        {
            byte[] data = Encoding.UTF8.GetBytes(prepared);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// ShowDialog is never read, so no print dialog appears, unlike FastReport's Print when it
        /// is true.
        /// </summary>
        public void Print()
        {
            TextExportPrint.Print(PrintSettings.Printer, name, prepared);
        }

        /// <summary>
        /// Empty, unlike FastReport's Report, which releases its resources here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace FastReport.Export.Text
{
    public class TextExport
    {
    }

    public static class TextExportPrint
    {
        public static void PrintStream(string printer, string documentName, int copies, Stream stream)
        {
            stream.Position = 0;
            string text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            for (int i = 0; i < copies; i++)
                Print(printer, documentName, text);
        }

        internal static void Print(string printer, string documentName, string text)
        {
            string[] lines = text.Replace("\r", "").Split('\n');
            int next = 0;
            using (Font font = new Font(FontFamily.GenericMonospace, 8))
            using (PrintDocument document = new PrintDocument())
            {
                document.PrinterSettings.PrinterName = printer;
                document.DocumentName = documentName;
                document.PrintPage += (s, e) =>
                {
                    float y = e.MarginBounds.Top;
                    while (next < lines.Length && y < e.MarginBounds.Bottom)
                    {
                        SizeF size = e.Graphics.MeasureString(lines[next], font, e.MarginBounds.Width);
                        e.Graphics.DrawString(lines[next++], font, Brushes.Black, new RectangleF(e.MarginBounds.Left, y, e.MarginBounds.Width, e.MarginBounds.Bottom - y));
                        y += Math.Max(size.Height, font.GetHeight(e.Graphics));
                    }
                    e.HasMorePages = next < lines.Length;
                };
                document.Print();
            }
        }
    }
}

namespace FastReport.Utils
{
    public class ReportSettings
    {
        public bool ShowProgress { get; set; } = true;
    }

    public static class Config
    {
        public static ReportSettings ReportSettings { get; } = new ReportSettings();
    }
}
