/*
 * Exception whose ErrorCode, set only in the constructor, is what handlers return in failure XML.
 */
using System;

namespace SignageWin.Exceptions
{
    public class SignageWinException : Exception
    {
        public string ErrorCode { get; private set; }

        public SignageWinException(string code, string Message) : base(Message)
        {
            this.ErrorCode = code;
        }

    }
}
