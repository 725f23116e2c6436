/*
 * Prints a block of text as monospaced 9-point lines on a named printer through a PrintDocument.
 * The constructor splits the text into lines and hooks PrintPage. Print starts the job, and each
 * PrintPage event draws lines from the shared nextLine cursor until the margin area is full, then
 * asks for another page while lines remain. Dispose releases the document and the font.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace CloudPrinter
{
    internal class PrintHelper : IDisposable
    {
        private readonly PrintDocument document = new PrintDocument();
        private readonly Font font = new Font(FontFamily.GenericMonospace, 9);
        private readonly string[] lines;
        private int nextLine = 0;

        public PrintHelper(string printerName, string text)
        {
            // Null text prints one empty line; carriage returns are dropped so CRLF and LF text
            // split into the same lines.
            lines = (text ?? "").Replace("\r", "").Split('\n');
            document.PrinterSettings.PrinterName = printerName;
            document.DocumentName = "CloudPrinter";
            document.PrintPage += PrintPage;
        }

        public void Print()
        {
            // Resetting the cursor lets the same helper print its text again.
            nextLine = 0;
            document.Print();
        }

        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            float y = e.MarginBounds.Top;
            while (nextLine < lines.Length && y < e.MarginBounds.Bottom)
            {
                SizeF size = e.Graphics.MeasureString(lines[nextLine], font, e.MarginBounds.Width);
                e.Graphics.DrawString(lines[nextLine++], font, Brushes.Black, new RectangleF(e.MarginBounds.Left, y, e.MarginBounds.Width, e.MarginBounds.Bottom - y));
                // A line that wraps within the margin width moves y by its measured height; an
                // empty line still moves one font line.
                y += Math.Max(size.Height, font.GetHeight(e.Graphics));
            }
            e.HasMorePages = nextLine < lines.Length;
        }

        public void Dispose()
        {
            document.Dispose();
            font.Dispose();
        }
    }
}
