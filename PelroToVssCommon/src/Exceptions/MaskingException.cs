using System;

namespace PelroTo.Vss.Common.Exceptions
{
    /// <summary>
    /// Defines an exception that occurs as a result of configuring access to storage volumes.
    /// </summary>
    public class MaskingException : ApplicationException
    {
        /// <summary>
        /// Carries only a message; callers supply the full description.
        /// </summary>
        public MaskingException(string message)
            : base(message)
        { }
    }
}
