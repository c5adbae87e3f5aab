using System;

namespace PelroTo.Vss.Common.Exceptions
{
    /// <summary>
    /// Raised when the stored cluster configuration cannot be read.
    /// </summary>
    public class ConfigurationException : ApplicationException
    {
        public ConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
