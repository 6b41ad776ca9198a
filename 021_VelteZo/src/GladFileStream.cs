/*
 * Keeps one loaded document in memory together with its key, its path and the time it was last
 * used. A constructor stores either raw bytes or one already opened document object (word,
 * spreadsheet, presentation, PDF or PDF preview). Touch refreshes the access time, and IsStaled
 * reports whether more than a minute has passed since then. Purge releases the preview's temporary
 * files and the presentation.
 */
using GemBox.Document;
using GemBox.Spreadsheet;
using Spire.Pdf;
using Spire.Presentation;
using System;

namespace VelteZo
{
    class GladFileStream
    {
        public byte[] m_Stream = null;

        /// <summary>
        /// Set when the object is created and reset by Touch; IsStaled measures elapsed time from
        /// this value.
        /// </summary>
        public DateTime m_LastAccess = DateTime.Now;
        public string m_Key = null;

        public string m_Path = null;
        
        public DocumentModel m_Document = null;
        public ExcelFile m_Excel = null;
        public Presentation m_PPT = null;
        public PdfDocument m_PDF = null;
        public PdfPreview m_PdfPreview = null;
        public Spire.Xls.Workbook m_WorkBook = null;
        public string m_Token = null;
        public string m_User = null;

        public string m_RequestUserId = null;
        
        /// <summary>
        /// Each constructor sets one payload field plus the key and path, so after construction at
        /// most one payload field is non-null.
        /// </summary>
        public GladFileStream(byte[] s, string k, string p)
        {
            m_Stream = s;
            m_Key = k;
            m_Path = p;
        }

        public GladFileStream(DocumentModel d, string k, string p)
        {
            //We have conversion
            m_Document = d;

            m_Key = k;
            m_Path = p;
        }

        public GladFileStream(ExcelFile d, string k, string p)
        {
            m_Excel = d;

            m_Key = k;
            m_Path = p;
        }

        public GladFileStream(Spire.Xls.Workbook d, string k, string p)
        {
            m_WorkBook = d;

            m_Key = k;
            m_Path = p;
        }
        
        public GladFileStream(Presentation d, string k, string p)
        {
            m_PPT = d;

            m_Key = k;
            m_Path = p;
        }

        public GladFileStream(PdfDocument d, string k, string p)
        {
            m_PDF = d;

            m_Key = k;
            m_Path = p;
        }

        public GladFileStream(PdfPreview d, string k, string p)
        {
            m_PdfPreview = d;

            m_Key = k;
            m_Path = p;
        }

        /// <summary>
        /// Removes the PdfPreview temporary files and disposes the presentation. The word document
        /// reference is only dropped, and the other document fields are left as they are.
        /// </summary>
        public void Purge()
        {
            if (m_PdfPreview != null)
                m_PdfPreview.Purge();
            
            // An exception from Dispose is swallowed, and in that case the null assignment below
            // is skipped, so m_PPT keeps its reference.
            try
            {
                if (m_PPT != null)
                    m_PPT.Dispose();

                m_PPT = null;
            }
            catch (Exception mex)
            {

            }
            
            //We have conversion
            try
            {
                if (m_Document != null)
                {
                    m_Document = null;
                }
            }
            catch (Exception mex)
            {
                
            }
        }

        public void Touch()
        {
            m_LastAccess = DateTime.Now;
        }

        public bool IsStaled()
        {
            // Strictly greater than one minute: at exactly 60 seconds after the last Touch this
            // returns false, and at 61 seconds it returns true.
            if ((DateTime.Now - m_LastAccess).TotalMinutes > 1)
                return true;

            return false;
        }
    }
}
