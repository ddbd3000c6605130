/*
 * Two data carriers: event arguments that report a runtime state with an optional exit code and
 * error key, and an exception for a failed start. Each value is set once in the constructor and
 * cannot be changed from outside.
 */
using System;

namespace GarroNo
{
    public sealed class RuntimeStateEventArgs : EventArgs
    {
        public RuntimeState State { get; private set; }
        /// <summary>
        /// Null when no exit code was supplied.
        /// </summary>
        public uint? ExitCode { get; private set; }
        public string ErrorKey { get; private set; }

        public RuntimeStateEventArgs(RuntimeState state, uint? exitCode = null, string errorKey = null)
        {
            State = state;
            ExitCode = exitCode;
            ErrorKey = errorKey;
        }
    }

    public sealed class RuntimeStartException : Exception
    {
        public uint? ExitCode { get; private set; }
        public string ErrorKey { get; private set; }
        /// <summary>
        /// Defaults to false unless the caller passes true.
        /// </summary>
        public bool RetrySafeAfterCleanup { get; private set; }
        public string DiagnosticId { get; private set; }

        public RuntimeStartException(string errorKey, uint? exitCode = null, bool retrySafeAfterCleanup = false,
            string diagnosticId = null)
            : base(errorKey)
        {
            ErrorKey = errorKey;
            ExitCode = exitCode;
            RetrySafeAfterCleanup = retrySafeAfterCleanup;
            DiagnosticId = diagnosticId;
        }
    }
}
