/*
 * Exception carrying a numeric error code and message, taken from a SOAP fault's detail or
 * supplied directly.
 */
using System;
using System.Web.Services.Protocols;
using System.Xml;

namespace GartaZo
{
    public class BrasavexException : Exception
    {
        private int errorCode;
        private string msg;

        public int ErrorCode { get { return errorCode; } }
        public override string Message { get { return msg; } }

        internal BrasavexException(SoapException ex)
            : base(ex.Message, ex)
        {
            try
            {
                // Expects the detail's first child to hold the code as its first child and the
                // message as its second.
                XmlNode detail = ex.Detail.ChildNodes[0];
                XmlNode codeNode = detail.ChildNodes[0];
                XmlNode msgNode = detail.ChildNodes[1];

                errorCode = int.Parse(codeNode.InnerText);
                msg = msgNode.InnerText;

            }
            catch
            {
                // Any failure while reading the detail falls back to code -1 and the SOAP message.
                // Such failures include a null Detail, too few children or a non-numeric code.
                errorCode = -1;
                msg = ex.Message;
            }
        }

        /// <summary>Creates an exception with a specified error code and message.</summary>
        public BrasavexException(int errorCode, string errorMsg)
        {
            this.errorCode = errorCode;
            msg = errorMsg;
        }
    }
}
