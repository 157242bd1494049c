/*
 * An exception that pairs its message with a ServerErrorCodes value, so callers can tell failures
 * apart by code.
 */
using System;

namespace SelraNia.Server.Utilities
{
    public enum ServerErrorCodes
    {
        ExternalFormIdInvalid
    }

    public class LogicException : Exception
    {
        public LogicException(string message, ServerErrorCodes code) : base(message)
        {
            this.Code = code;
        }

        public ServerErrorCodes Code { get; private set; }
    }
}
