/*
 * Runs at most one diagnostic collection at a time for the UI. Failure reports and export requests
 * share the task that is in flight. A failure that arrives during a run sets pendingFailure, which
 * makes the run loop collect once more. StatusKey moves from the hint to collecting and then to
 * saved or failed, or openFailed, and StateChanged is raised on every change. BeginClose blocks
 * new runs and further repeats, and returns the current task so it can be awaited, optionally with
 * the time limit in WaitForSaveAsync.
 */
using System;
using MODiagnostics;

namespace GarroNo {
    internal sealed class DiagnosticsUiFlow {
        private readonly Func<System.Threading.Tasks.Task<DiagnosticResult>> collect;
        private readonly Action reveal;
        private System.Threading.Tasks.Task processing;
        private bool pendingFailure;
        private bool closing;
        private bool lastSucceeded;
        internal event EventHandler StateChanged;
        internal string StatusKey { get; private set; }
        internal System.Threading.Tasks.Task CurrentTask { get { return processing; } }
        internal bool IsCollecting { get { return processing != null && !processing.IsCompleted; } }
        /// <summary>
        /// Generations must strictly increase: a duplicate or older generation is ignored.
        /// </summary>
        private long lastFailureGeneration = long.MinValue;
        internal DiagnosticsUiFlow(Func<System.Threading.Tasks.Task<DiagnosticResult>> collector, Action showDirectory) {
            if (collector == null || showDirectory == null) throw new ArgumentNullException();
            collect = collector;
            reveal = showDirectory;
            StatusKey = "diagnostics.hint";
        }
        internal System.Threading.Tasks.Task RecordFailureAsync(long generation) {
            if (closing || generation <= lastFailureGeneration) return System.Threading.Tasks.Task.FromResult(false);
            lastFailureGeneration = generation;
            // No second run starts. The flag makes the current run loop once more, and the caller
            // awaits that same task.
            if (IsCollecting) { pendingFailure = true; return processing; }
            return EnsureCollection();
        }
        internal async System.Threading.Tasks.Task ExportAsync() {
            if (closing) return;
            await EnsureCollection();
            // Reveals the folder only if the most recent collection succeeded; a failure to open
            // it changes only the status.
            if (!closing && lastSucceeded) {
                try { reveal(); } catch { StatusKey = "diagnostics.openFailed"; Notify(); }
            }
        }
        private System.Threading.Tasks.Task EnsureCollection() {
            if (IsCollecting) return processing;
            if (closing) return System.Threading.Tasks.Task.FromResult(false);
            // The run completes this source in its finally block, so the task that callers await
            // finishes even when collection throws, and it never faults.
            var finished = new System.Threading.Tasks.TaskCompletionSource<bool>();
            processing = finished.Task;
            RunCollectionAsync(finished);
            return processing;
        }
        private async void RunCollectionAsync(System.Threading.Tasks.TaskCompletionSource<bool> finished) {
            try {
                do {
                    // The flag is cleared before each collection, so only failures reported during
                    // this pass cause another pass.
                    pendingFailure = false;
                    StatusKey = "diagnostics.collecting"; Notify();
                    try {
                        DiagnosticResult result=await collect();
                        lastSucceeded = result != null && result.Success;
                    } catch { lastSucceeded=false; }
                    StatusKey = lastSucceeded ? "diagnostics.saved" : "diagnostics.failed"; Notify();
                } while (pendingFailure && !closing);
            } catch { lastSucceeded=false; StatusKey="diagnostics.failed"; Notify(); }
            finally { finished.TrySetResult(true); Notify(); }
        }
        internal static async System.Threading.Tasks.Task WaitForSaveAsync(System.Threading.Tasks.Task pending, Func<System.Threading.Tasks.Task> timeout=null) {
            if (pending == null || pending.IsCompleted) return;
            if (timeout == null) timeout=() => System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5));
            // Returns when the save finishes or the timeout elapses, by default after five
            // seconds, whichever comes first; the save itself keeps running.
            await System.Threading.Tasks.Task.WhenAny(pending, timeout());
        }
        internal System.Threading.Tasks.Task BeginClose() { closing=true; pendingFailure=false; return processing; }
        /// <summary>
        /// Calls each handler on its own and discards its exception, so one failing handler neither
        /// skips the others nor breaks a run.
        /// </summary>
        private void Notify() { var changed=StateChanged; if(changed!=null) foreach(var item in changed.GetInvocationList()){ var handler=(EventHandler)item; try{handler(this,EventArgs.Empty);}catch{} } }
    }
}
