using System;

namespace PelroTo.Vss.Common.Tracing
{
    /// <summary>
    /// Traces entry to a method when made and exit from it when disposed, so a using block spans
    /// the traced call.
    /// </summary>
    public sealed class MethodTracer : IDisposable
    {
        private readonly string _methodName;

        public MethodTracer(string callerName, string methodName)
        {
            _methodName = String.Format("{0}.{1}", callerName, methodName);
            TraceWriter.TraceEnter(_methodName);
        }

        public void Dispose()
        {
            TraceWriter.TraceExit(_methodName);
        }
    }
}
