using System;

namespace Mimerex.Helpdesk.Exceptions
{
    /// <summary>
    /// The request's Azure AD token is missing, invalid or expired, or names no known person.
    /// </summary>
    [Serializable]
    public class InvalidAadTokenException : Exception
    {
        /// <summary>
        /// Message-only form; the overload below keeps the exception that rejected the token as
        /// InnerException.
        /// </summary>
        public InvalidAadTokenException(string message)
            : base(message)
        {
        }

        public InvalidAadTokenException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
