using System;

namespace PelroTo.Vss.ConfigTool
{
    /// <summary>
    /// Unhandled exceptions thrown from the view model should use this interface to log offenses
    /// prior to termination.
    /// </summary>
    public interface IExceptionService
    {
        /// <summary>
        /// Controls the behavior following an unhandled exception.
        /// </summary>
        void LogUnhandledExceptionAndTerminate(Exception ex);
    }
}
