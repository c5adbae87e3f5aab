using System;

namespace PelroTo.Vss.Common.Exceptions
{
    /// <summary>
    /// Defines an exception that carries a VSS error code.
    /// </summary>
    public class VssException : ApplicationException
    {
        /// <summary>
        /// The code lets callers map the failure to a specific VSS result.
        /// </summary>
        public VssException(VssErrorCode errorCode, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public VssErrorCode ErrorCode { get; private set; }
    }
}
