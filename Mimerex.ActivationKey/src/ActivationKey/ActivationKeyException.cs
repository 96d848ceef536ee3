using System;

namespace Mimerex.ActivationKey
{
    /// <summary>
    /// Thrown when an activation key cannot be decoded or a license module is not valid.
    /// </summary>
    [Serializable]
    public class ActivationKeyException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ActivationKeyException() :
            base("The activation key is not valid.")
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Error message</param>
        public ActivationKeyException(string message) :
            base(message)
        {
        }
    }
}
