/*
 * Declares the contracts for language selection, diagnostic collection and a cancellable runtime
 * session, the enums for heartbeat failure kinds and runtime states, and a constant digest for the
 * runtime package.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarroNo {
    public interface ILanguageService {
        string CurrentLanguage { get; }
        string Preference { get; }
        bool CanSelectLanguage { get; }
        bool SupportsAutomaticSelection { get; }
        event EventHandler LanguageChanged;
        void SelectLanguage(string preference);
    }

    internal interface IDiagnosticsService {
        Task<DiagnosticResult> CollectAsync();
        bool IsCollecting { get; }
        Task<DiagnosticResult> CurrentTask { get; }
        string OutputDirectory { get; }
        string LastArchive { get; }
    }

    /// <summary>
    /// Sessions are disposable, and StartAsync takes a cancellation token that is separate from the
    /// synchronous Stop call.
    /// </summary>
    public interface IRuntimeSession : IDisposable {
        event EventHandler<RuntimeStateEventArgs> StateChanged;
        bool IsActive { get; }
        Task StartAsync(CancellationToken cancellation);
        void Stop();
    }

    public enum HeartbeatFailureKind { Transient, Rejected, Canceled }
    public enum RuntimeState { Stopped, Starting, Running, Failed, Cancelled }

    internal static class RuntimePackage {
        /// <summary>
        /// A SHA-256 digest written as 64 lowercase hex characters.
        /// </summary>
        public const string Sha256 = "5aca147835387bd84aab27971ecec43e67181281157702c3df068faf06b66141";
    }
}
