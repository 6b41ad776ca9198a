// Stand-in for the GemBox.Document, GemBox.Spreadsheet and GemBox.Email libraries (commercial document
// renderers that no package registry serves), with only the members the storage node's preview code calls.
// It renders nothing: loading, saving and rendering a document throw NotSupportedException, so a preview
// answers with its error page. A document made in code (an empty file's) has its sections and one page.
// License keys are taken as given and not evaluated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace GemBox
{
    static class NoRenderer
    {
        public static Exception Error(string what)
        {
            return new NotSupportedException(what + ": no document renderer in this build");
        }
    }
}

namespace GemBox.Document
{
    public static class ComponentInfo
    {
        public static string LicenseKey;
        public static void SetLicense(string Key) { LicenseKey = Key; }
    }

    public class LoadOptions
    {
        readonly string m_Format;
        LoadOptions(string Format) { m_Format = Format; }
        public override string ToString() { return m_Format; }
        public static LoadOptions DocDefault { get { return new LoadOptions("doc"); } }
        public static LoadOptions DocxDefault { get { return new LoadOptions("docx"); } }
        public static LoadOptions RtfDefault { get { return new LoadOptions("rtf"); } }
        public static LoadOptions PdfDefault { get { return new LoadOptions("pdf"); } }
        public static LoadOptions XmlDefault { get { return new LoadOptions("xml"); } }
        public static LoadOptions TxtDefault { get { return new LoadOptions("txt"); } }
        public static LoadOptions HtmlDefault { get { return new LoadOptions("html"); } }
    }

    public class SaveOptions
    {
        public static HtmlSaveOptions HtmlDefault { get { return new HtmlSaveOptions(); } }
        public static SaveOptions DocxDefault { get { return new SaveOptions(); } }
    }

    public class HtmlSaveOptions : SaveOptions
    {
        public bool EmbedImages { get; set; }
    }

    public enum ImageSaveFormat { Jpeg, Png }

    public class ImageSaveOptions : SaveOptions
    {
        public int PageNumber { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public ImageSaveFormat Format { get; set; }
    }

    public class Paragraph
    {
        public string Text;
        public Paragraph(DocumentModel Document, string Text) { this.Text = Text; }
    }

    public class Section
    {
        public List<Paragraph> Blocks = new List<Paragraph>();
        public Section(DocumentModel Document, params Paragraph[] Blocks) { this.Blocks.AddRange(Blocks); }
    }

    public class ContentPosition
    {
        public void LoadText(string Text, LoadOptions Options) { throw NoRenderer.Error("LoadText " + Options); }
    }

    public class ContentRange
    {
        public ContentPosition End { get { return new ContentPosition(); } }
    }

    public class DocumentModelPage
    {
        public double Width { get { return 816; } }
        public double Height { get { return 1056; } }
    }

    public class DocumentModelPaginator
    {
        public List<DocumentModelPage> Pages = new List<DocumentModelPage> { new DocumentModelPage() };
    }

    public class DocumentModel
    {
        public List<Section> Sections = new List<Section>();
        public ContentRange Content { get { return new ContentRange(); } }

        public static DocumentModel Load(Stream Source, LoadOptions Options) { throw NoRenderer.Error("Load " + Options); }
        public DocumentModelPaginator GetPaginator() { return new DocumentModelPaginator(); }
        public void Save(string FileName) { throw NoRenderer.Error("Save"); }
        public void Save(Stream Target, SaveOptions Options) { throw NoRenderer.Error("Save"); }
        public void Save(HttpResponseBase Response, string FileName, SaveOptions Options) { throw NoRenderer.Error("Save"); }
        public void Save(TextWriter Target, string FileName, SaveOptions Options) { throw NoRenderer.Error("Save"); }
    }
}

namespace GemBox.Document.Tables
{
}

namespace GemBox.Document.Lists
{
}

namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        public static string LicenseKey;
        public static void SetLicense(string Key) { LicenseKey = Key; }
    }

    public class LoadOptions
    {
        readonly string m_Format;
        LoadOptions(string Format) { m_Format = Format; }
        public override string ToString() { return m_Format; }
        public static LoadOptions XlsDefault { get { return new LoadOptions("xls"); } }
        public static LoadOptions XlsxDefault { get { return new LoadOptions("xlsx"); } }
        public static LoadOptions OdsDefault { get { return new LoadOptions("ods"); } }
        public static LoadOptions CsvDefault { get { return new LoadOptions("csv"); } }
    }

    public enum ImageSaveFormat { Jpeg, Png }
    public enum SelectionType { ActiveSheet, EntireFile }

    public class SaveOptions
    {
    }

    public class ImageSaveOptions : SaveOptions
    {
        public int PageNumber { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public ImageSaveFormat Format { get; set; }
        public SelectionType SelectionType { get; set; }
    }

    public class ExcelPrintOptions
    {
        public bool PrintHeadings { get; set; }
        public bool PrintGridlines { get; set; }
        public bool FitToPage { get; set; }
        public bool Portrait { get; set; }
        public int FitWorksheetWidthToPages { get; set; }
        public int FitWorksheetHeightToPages { get; set; }
    }

    public class ExcelColumn
    {
        public int Width { get; set; }
    }

    public class ExcelWorksheet
    {
        public ExcelPrintOptions PrintOptions = new ExcelPrintOptions();
        public List<ExcelColumn> Columns = new List<ExcelColumn>();
        public List<object> Rows = new List<object>();
    }

    public class ExcelFile
    {
        public List<ExcelWorksheet> Worksheets = new List<ExcelWorksheet>();

        public static ExcelFile Load(Stream Source, LoadOptions Options) { throw NoRenderer.Error("Load " + Options); }
        public void Save(string FileName) { throw NoRenderer.Error("Save"); }
        public void Save(Stream Target, SaveOptions Options) { throw NoRenderer.Error("Save"); }
        public void Save(Stream Target, string FileName, SaveOptions Options) { throw NoRenderer.Error("Save"); }
        public void Save(HttpResponseBase Response, string FileName, SaveOptions Options) { throw NoRenderer.Error("Save"); }
    }
}

namespace GemBox.Email
{
    public static class ComponentInfo
    {
        public static string LicenseKey;
        public static void SetLicense(string Key) { LicenseKey = Key; }
    }

    public enum MailMessageFormat { Eml, Msg }

    public class MailMessage
    {
        public string BodyHtml { get; set; }
        public string BodyText { get; set; }
        public GemBox.Email.Mime.MimeEntity MimeEntity = new GemBox.Email.Mime.MimeEntity();

        public static MailMessage Load(Stream Source, MailMessageFormat Format) { throw NoRenderer.Error("Load " + Format); }
    }
}

namespace GemBox.Email.Mime
{
    public enum HeaderId { Other, From, To, Cc }

    public class Header
    {
        public HeaderId Id { get; set; }
        public string Name { get; set; }
        public string Body { get; set; }
    }

    public class MimeEntity
    {
        public List<Header> Headers = new List<Header>();
    }
}
