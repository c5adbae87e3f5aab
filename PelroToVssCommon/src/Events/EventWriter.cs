using System;
using System.Diagnostics;

namespace PelroTo.Vss.Common.Events
{
    /// <summary>
    /// Writes entries to the Application event log under the product's event source, which is
    /// created the first time it is missing.
    /// </summary>
    public static class EventWriter
    {
        private const string EventSourceName = "PelroToVSS";
        private const string EventLogName = "Application";

        public static void WriteInformation(string format, params object[] args)
        {
            Write(EventLogEntryType.Information, format, args);
        }

        public static void WriteWarning(string format, params object[] args)
        {
            Write(EventLogEntryType.Warning, format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write(EventLogEntryType.Error, format, args);
        }

        /// <summary>
        /// Text is formatted only when arguments are given, so text that arrives already formatted
        /// keeps its braces as they are.
        /// </summary>
        private static void Write(EventLogEntryType entryType, string format, object[] args)
        {
            var message = args == null || args.Length == 0 ? format : String.Format(format, args);

            if (!EventLog.SourceExists(EventSourceName))
            {
                EventLog.CreateEventSource(EventSourceName, EventLogName);
            }

            EventLog.WriteEntry(EventSourceName, message, entryType);
        }
    }
}
