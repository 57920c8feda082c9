// Stand-in for the EvoPdf HTML-to-PDF/JPG converter: fetches the page (cookies sent), waits the
// conversion delay and writes the page's text as a plain Letter PDF or a JPEG. No licence key is
// valid here, so every output carries an unlicensed mark.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvoPdf
{
    public class PdfPageSize
    {
        public static readonly PdfPageSize Letter = new PdfPageSize(612, 792);
        internal readonly float Width, Height;
        PdfPageSize(float width, float height) { Width = width; Height = height; }
    }

    public class PdfSecurityOptions
    {
        public bool CanCopyContent = true;
        public bool CanPrint = true;
    }

    public class PdfDocumentOptions
    {
        public int JpegCompressionLevel;
        public bool EmbedFonts, ShowFooter, ShowHeader, LiveUrlsEnabled;
        public float TopMargin, RightMargin, LeftMargin, BottomMargin;
        public PdfPageSize PdfPageSize = PdfPageSize.Letter;
    }

    public abstract class ConverterBase
    {
        protected const string UnlicensedMark = "EvoPdf stand-in: UNLICENSED - the licence key is not valid";
        public string LicenseKey;
        public int ConversionDelay = 2;
        public int NavigationTimeout = 60;
        public NameValueCollection HttpRequestCookies = new NameValueCollection();

        protected string Load(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = NavigationTimeout * 1000;
            List<string> cookies = new List<string>();
            foreach (string name in HttpRequestCookies) cookies.Add(name + "=" + HttpRequestCookies[name]);
            if (cookies.Count > 0) req.Headers[HttpRequestHeader.Cookie] = string.Join("; ", cookies);
            string html;
            using (WebResponse resp = req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                html = r.ReadToEnd();
            return html;
        }

        /// <summary>The page's text as lines, the unlicensed mark first.</summary>
        protected List<string> Text(string html)
        {
            if (html == null) throw new ArgumentNullException("html");
            Thread.Sleep(Math.Max(0, ConversionDelay) * 1000);
            string s = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<(br|/p|/div|/h\d|/tr|/li|/title|/table)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", " "));
            List<string> lines = new List<string> { UnlicensedMark, "" };
            foreach (string l in s.Split('\n'))
            {
                string t = Regex.Replace(l, @"\s+", " ").Trim();
                if (t.Length > 0) lines.Add(t);
            }
            return lines;
        }
    }

    public class PdfConverter : ConverterBase
    {
        public PdfSecurityOptions PdfSecurityOptions = new PdfSecurityOptions();
        public PdfDocumentOptions PdfDocumentOptions = new PdfDocumentOptions();
        /// <summary>
        /// This stub never reads JavaScriptEnabled, PdfSecurityOptions, EmbedFonts, ShowHeader,
        /// ShowFooter, LiveUrlsEnabled or JpegCompressionLevel. EvoPdf applies these to the PDF it
        /// renders, for example by setting the copy and print permissions.
        /// </summary>
        public bool JavaScriptEnabled;

        public void SavePdfFromUrlToFile(string url, string fileName) { Write(Text(Load(url)), fileName); }

        /// <summary>
        /// baseUrl is ignored in this stub, whereas EvoPdf uses it to resolve relative URLs of
        /// images, styles and links in the HTML string.
        /// </summary>
        public void SavePdfFromHtmlStringToFile(string html, string fileName, string baseUrl) { Write(Text(html), fileName); }

        /// <summary>
        /// Only the extracted text is written here, as Helvetica lines. EvoPdf instead renders the
        /// page layout with its images and styles as a browser would.
        /// </summary>
        void Write(List<string> text, string fileName)
        {
            PdfDocumentOptions o = PdfDocumentOptions;
            float w = o.PdfPageSize.Width, h = o.PdfPageSize.Height, size = 10, lead = 12;
            int perLine = Math.Max(10, (int)((w - o.LeftMargin - o.RightMargin) / (size * 0.5f)));
            List<string> lines = new List<string>();
            foreach (string t in text)
                for (int i = 0; i == 0 || i < t.Length; i += perLine) lines.Add(t.Substring(i, Math.Min(perLine, t.Length - i)));
            int perPage = Math.Max(1, (int)((h - o.TopMargin - o.BottomMargin) / lead));

            // objects: 1 catalog, 2 pages, 3 font, then a page and its content for each page
            List<string> objs = new List<string> { null, null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            List<string> kids = new List<string>();
            for (int first = 0; first < lines.Count; first += perPage)
            {
                StringBuilder c = new StringBuilder();
                c.AppendFormat("BT /F1 {0} Tf {1} TL {2} {3} Td\n", size, lead, o.LeftMargin, h - o.TopMargin - size);
                for (int i = first; i < Math.Min(lines.Count, first + perPage); i++)
                {
                    string esc = lines[i].Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                    c.AppendFormat("{0}({1}) Tj {2}T*\n", lines[i] == ConverterBase.UnlicensedMark ? "1 0 0 rg " : "", esc,
                        lines[i] == ConverterBase.UnlicensedMark ? "0 g " : "");
                }
                c.Append("ET");
                objs.Add(string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", w, h, objs.Count + 2));
                kids.Add(string.Format("{0} 0 R", objs.Count));
                objs.Add(string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", Latin1.GetByteCount(c.ToString()), c));
                if (first + perPage < lines.Count) lines.Insert(first + perPage, ConverterBase.UnlicensedMark);
            }
            objs[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            objs[1] = string.Format("<< /Type /Pages /Kids [{0}] /Count {1} >>", string.Join(" ", kids), kids.Count);

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(Latin1.GetByteCount(pdf.ToString()));
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objs[i]);
            }
            int xref = Latin1.GetByteCount(pdf.ToString());
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objs.Count + 1);
            foreach (int off in offsets) pdf.AppendFormat("{0:D10} 00000 n \n", off);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objs.Count + 1, xref);
            File.WriteAllBytes(fileName, Latin1.GetBytes(pdf.ToString()));
        }

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    }

    public class ImgConverter : ConverterBase
    {
        public void SaveImageFromUrlToFile(string url, ImageFormat format, string fileName) { Write(Text(Load(url)), format, fileName); }

        /// <summary>
        /// baseUrl is ignored here too, and the image is drawn from the text alone rather than
        /// rendered from the page as in EvoPdf.
        /// </summary>
        public void SaveImageFromHtmlStringToFile(string html, ImageFormat format, string fileName, string baseUrl) { Write(Text(html), format, fileName); }

        void Write(List<string> lines, ImageFormat format, string fileName)
        {
            int lead = 18;
            using (Bitmap bmp = new Bitmap(1024, Math.Min(8000, Math.Max(300, lines.Count * lead + 40))))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font(FontFamily.GenericSansSerif, 11, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                for (int i = 0; i < lines.Count; i++)
                    g.DrawString(lines[i], font, i == 0 ? Brushes.Red : Brushes.Black, new RectangleF(20, 20 + i * lead, 984, lead));
                bmp.Save(fileName, format);
            }
        }
    }
}
