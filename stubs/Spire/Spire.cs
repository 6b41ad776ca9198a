// Stand-in for the Spire.Pdf, Spire.Presentation and Spire.Xls libraries (commercial document renderers that
// no package registry serves), with only the members the storage node's preview code calls. It renders
// nothing: loading and saving a document throw NotSupportedException, so a preview answers with its error
// page. The license key is taken as given and not evaluated.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Spire
{
    static class NoRenderer
    {
        public static Exception Error(string what)
        {
            return new NotSupportedException(what + ": no document renderer in this build");
        }
    }
}

namespace Spire.License
{
    public static class LicenseProvider
    {
        public static string LicenseKey;
        public static void SetLicenseKey(string Key) { LicenseKey = Key; }
    }
}

namespace Spire.Pdf
{
    public enum FileFormat { PDF, HTML }
    public enum PdfPageLayout { SinglePage, TwoPageLeft }

    public class PdfViewerPreferences
    {
        public PdfPageLayout PageLayout { get; set; }
    }

    public class PdfDocument : IDisposable
    {
        public List<object> Pages = new List<object>();
        public PdfViewerPreferences ViewerPreferences = new PdfViewerPreferences();

        public void LoadFromStream(Stream Source) { throw NoRenderer.Error("PDF LoadFromStream"); }
        public void LoadFromFile(string FileName) { throw NoRenderer.Error("PDF LoadFromFile"); }
        public Image SaveAsImage(int PageIndex) { throw NoRenderer.Error("PDF SaveAsImage"); }
        public Image SaveAsImage(int PageIndex, Spire.Pdf.Graphics.PdfImageType Type) { throw NoRenderer.Error("PDF SaveAsImage"); }
        public void SaveToFile(string FileName, FileFormat Format) { throw NoRenderer.Error("PDF SaveToFile"); }
        public void Dispose() { }
    }
}

namespace Spire.Pdf.Graphics
{
    public enum PdfImageType { Bitmap, Metafile }
}

namespace Spire.Presentation
{
    public enum FileFormat { Auto, PDF }

    public class Slide
    {
        public Image SaveAsImage() { throw NoRenderer.Error("Slide SaveAsImage"); }
    }

    public class Presentation : IDisposable
    {
        public List<Slide> Slides = new List<Slide>();

        public void LoadFromStream(Stream Source, FileFormat Format) { throw NoRenderer.Error("Presentation LoadFromStream"); }
        public void SaveToFile(string FileName, FileFormat Format) { throw NoRenderer.Error("Presentation SaveToFile"); }
        public void Dispose() { }
    }
}

namespace Spire.Xls
{
    public class Worksheet
    {
        public void SaveToHtml(string FileName) { throw NoRenderer.Error("Worksheet SaveToHtml"); }
    }

    public class Workbook
    {
        public List<Worksheet> Worksheets = new List<Worksheet>();

        public void LoadFromStream(Stream Source) { throw NoRenderer.Error("Workbook LoadFromStream"); }
    }
}

namespace Spire.Xls.Core.Spreadsheet
{
}
