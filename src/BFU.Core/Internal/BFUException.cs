using System;

namespace BFU.Core
{
    /// <summary>
    /// BFU exception.
    /// </summary>
    public class BFUException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BFUException"/> class.
        /// </summary>
        public BFUException() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BFUException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        public BFUException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BFUException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public BFUException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
