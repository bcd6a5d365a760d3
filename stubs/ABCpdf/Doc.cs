// Stand-in for ABCpdf (WebSupergoo's HTML-to-PDF renderer, not served by NuGet): only the members the AbcPdf wrapper
// and the PDF handler call. It renders no HTML: the text it is given, and the text of HTML with its tags dropped, is
// written as plain lines on A4 pages of a simple PDF in the chosen standard font.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ABCpdf
{
    public class Doc : IDisposable
    {
        private const int LinesPerPage = 60;
        private readonly List<string> _fonts = new List<string>();
        private readonly StringBuilder _text = new StringBuilder();
        private int _rotate;

        public int Font { get; set; }

        /// <summary>
        /// Always 1 and read-only in this stub; in ABCpdf, Page is a settable ID of the current
        /// page.
        /// </summary>
        public int Page { get { return 1; } }

        public int AddFont(string name)
        {
            _fonts.Add(name);
            return _fonts.Count;
        }

        public int AddText(string text)
        {
            _text.Append(text);
            // Always returns 1; ABCpdf returns the ID of the object it adds.
            return 1;
        }

        public int AddImageHtml(string html)
        {
            return AddText(WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]*>", "")));
        }

        /// <summary>
        /// Only "/Rotate" is kept, and it is applied to every page; ABCpdf stores any value given.
        /// </summary>
        public void SetInfo(int id, string type, string info)
        {
            if (type == "/Rotate")
                _rotate = int.Parse(info, CultureInfo.InvariantCulture);
        }

        public byte[] GetData()
        {
            string[] lines = _text.ToString().Replace("\r\n", "\n").Split('\n');
            int pages = Math.Max(1, (lines.Length + LinesPerPage - 1) / LinesPerPage);
            string font = Font > 0 && Font <= _fonts.Count ? _fonts[Font - 1] : "Helvetica";
            var objects = new List<string>();
            var kids = new StringBuilder();
            for (int p = 0; p < pages; p++)
                kids.Append(4 + 2 * p).Append(" 0 R ");
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /" + font + " /Encoding /WinAnsiEncoding >>");
            for (int p = 0; p < pages; p++)
            {
                var content = new StringBuilder("BT /F1 10 Tf 12 TL 40 800 Td\n");
                for (int i = p * LinesPerPage; i < Math.Min(lines.Length, (p + 1) * LinesPerPage); i++)
                    content.Append('(').Append(lines[i].Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Rotate " + _rotate +
                    " /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * p) + " 0 R >>");
                objects.Add("<< /Length " + Latin1.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            foreach (string obj in objects)
            {
                offsets.Add(Latin1.GetByteCount(pdf.ToString()));
                pdf.Append(offsets.Count).Append(" 0 obj\n").Append(obj).Append("\nendobj\n");
            }
            int xref = Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Latin1.GetBytes(pdf.ToString());
        }

        public void Save(Stream stream)
        {
            byte[] data = GetData();
            stream.Write(data, 0, data.Length);
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, GetData());
        }

        public void Clear()
        {
            _text.Clear();
            _fonts.Clear();
            Font = 0;
            _rotate = 0;
        }

        public void Dispose()
        {
            Clear();
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding(1252);
    }
}
