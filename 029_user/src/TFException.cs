/*
 * An exception that carries a FAILED_REASON code alongside its message and optional inner
 * exception.
 */
using System;

namespace user
{
    public class TFException : Exception
    {
        public FAILED_REASON Reason { get; set; }

        public TFException()
        {
        }

        public TFException(String message, FAILED_REASON R)
            : base(message)
        {
            Reason = R;
        }

        public TFException(String message, FAILED_REASON R, Exception inner)
            : base(message, inner)
        {
            Reason = R;
        }
    }
}
