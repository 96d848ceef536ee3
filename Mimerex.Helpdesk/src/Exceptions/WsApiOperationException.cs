using System;

namespace Mimerex.Helpdesk.Exceptions
{
    /// <summary>
    /// A web method's refusal or failure, returned to the caller as a SOAP fault.
    /// </summary>
    [Serializable]
    public class WsApiOperationException : Exception
    {
        public WsApiOperationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Used to wrap any failure of a web method, keeping it as InnerException.
        /// </summary>
        public WsApiOperationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
