/*
 * Exception whose Message is the given text. The base message comes from the wrapped exception
 * when one is passed.
 */
using System;

namespace GartaZo
{
    public class SDKException : Exception
    {
        private string msg;
        public override string Message { get { return msg; } }

        public SDKException(string msg, Exception ex)
            : base(ex.Message, ex)
        {
            this.msg = msg;
        }

        public SDKException(string msg)
        {
            this.msg = msg;
        }
    }
}
