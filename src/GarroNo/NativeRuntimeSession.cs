/*
 * Runs one runtime process at a time and turns its lifetime into a start task and later state
 * events. StartAsync checks the package hash, launches the package with redirected output and
 * hands the process to a background Watch task. Watch completes a shared TaskCompletionSource on
 * the ready line or fails it on exit. The process, its watcher and its StartupLog form one run,
 * published and removed together under gate, and whichever of End or Watch takes the run away
 * decides who reports the exit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GarroNo
{
    /// <summary>
    /// Starts the runtime package, MO.Runtime.exe beside the launcher, once its SHA-256 matches
    /// RuntimePackage.Sha256. The start completes when the runtime writes "ready" on its output.
    /// </summary>
    public sealed class NativeRuntimeSession : IRuntimeSession
    {
        private readonly string package;
        private readonly string checksum;
        private readonly TimeSpan timeout;
        /// <summary>
        /// Guards process, watcher and log, which always change together; a null process means no
        /// run.
        /// </summary>
        private readonly object gate = new object();
        private Process process;
        private Task watcher;
        private StartupLog log;

        public event EventHandler<RuntimeStateEventArgs> StateChanged;

        public NativeRuntimeSession()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MO.Runtime.exe"),
                RuntimePackage.Sha256, TimeSpan.FromSeconds(60)) { }

        internal NativeRuntimeSession(string package, string checksum, TimeSpan timeout)
        {
            this.package = package;
            this.checksum = checksum;
            this.timeout = timeout;
        }

        public bool IsActive
        {
            // A process that has exited but has not yet been cleared by Watch already reads as
            // inactive.
            get { lock (gate) return process != null && !process.HasExited; }
        }

        public async Task StartAsync(CancellationToken cancellation)
        {
            StartupLog attempt = StartupLog.Begin();
            string attemptId = attempt == null ? null : attempt.AttemptId;
            // The hash is compared as lower-case hex with no separators, so RuntimePackage.Sha256
            // must use that form or every start fails here without launching.
            if (!File.Exists(package) || Checksum(package) != checksum)
            {
                Record(attempt, "package", null, "runtime.startFailed");
                throw new RuntimeStartException("runtime.startFailed", null, false, attemptId);
            }
            Record(attempt, "package");
            cancellation.ThrowIfCancellationRequested();
            // Continuations run asynchronously, so completing this from the watcher thread does
            // not run the rest of StartAsync on that thread.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Output redirection requires UseShellExecute to be false, and the redirected output
            // is what Watch reads to find the ready line.
            Process started = new Process
            {
                StartInfo = new ProcessStartInfo(package)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(package)
                }
            };
            Record(attempt, "prelaunch");
            try
            {
                started.Start();
            }
            catch (Exception exception)
            {
                started.Dispose();
                Record(attempt, "exception", 52, "runtime.processStart", exception);
                throw new RuntimeStartException(StartupRecovery.ErrorKey(52, null), 52, false, attemptId);
            }
            Record(attempt, "start");
            lock (gate)
            {
                process = started;
                log = attempt;
                // The watcher starts inside the lock, so End never sees a process without its
                // watcher.
                watcher = Task.Run(() => Watch(started, attempt, ready));
            }
            // The delay is linked to the caller's token, so cancellation ends the wait early;
            // cancelling it after ready wins stops the timer.
            using (var delay = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                if (await Task.WhenAny(ready.Task, Task.Delay(timeout, delay.Token)) == ready.Task)
                {
                    delay.Cancel();
                    // An exit before ready surfaces here as its RuntimeStartException.
                    await ready.Task;
                    Record(attempt, "ready");
                    Raise(new RuntimeStateEventArgs(RuntimeState.Running));
                    return;
                }
            }
            // Reaching this point means the delay finished first, through the timeout or the
            // caller's cancellation. The process is killed in both cases, and code 54 is recorded
            // only for a timeout. With the default 60 seconds and no ready line, for example, the
            // start fails with code 54.
            bool cancelled = cancellation.IsCancellationRequested;
            End(cancelled ? "cancel" : "timeout", cancelled ? (uint?)null : 54);
            if (cancelled)
            {
                throw new OperationCanceledException(cancellation);
            }
            throw new RuntimeStartException(StartupRecovery.ErrorKey(54, null), 54, false, attemptId);
        }

        public void Stop()
        {
            End("cancel", null);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Reads the runtime's output until it closes, then reports the exit: before ready as a
        /// failed start, after it through StateChanged unless the run was ended here.
        /// </summary>
        private void Watch(Process started, StartupLog attempt, TaskCompletionSource<bool> ready)
        {
            try
            {
                string line;
                // Only a line equal to "ready" after trimming completes the start, and
                // TrySetResult ignores later ready lines. ReadLine returns null once the process
                // closes its output.
                while ((line = started.StandardOutput.ReadLine()) != null)
                {
                    if (line.Trim() == "ready")
                    {
                        ready.TrySetResult(true);
                    }
                }
                started.WaitForExit();
                // The exit code is reinterpreted without overflow checks, so -1 becomes
                // 4294967295.
                uint code = unchecked((uint)started.ExitCode);
                Record(attempt, "exit", code);
                bool current;
                lock (gate)
                {
                    // When End has already taken this run, current is false and the exit is not
                    // announced.
                    current = process == started;
                    if (current)
                    {
                        process = null;
                        log = null;
                    }
                }
                // TrySetException succeeds only while ready is still pending, so beforeReady
                // separates a failed start from an exit after ready; exit code 0 before ready is
                // still a failed start.
                bool beforeReady = ready.TrySetException(new RuntimeStartException(
                    StartupRecovery.ErrorKey(code, null), code, code == 31,
                    attempt == null ? null : attempt.AttemptId));
                if (current && !beforeReady)
                {
                    // After ready, codes 0 and 45 count as cancellation, with 45 carried along,
                    // and any other code counts as failure; the event is raised on this background
                    // thread.
                    Raise(code == 0 ? new RuntimeStateEventArgs(RuntimeState.Cancelled)
                        : code == 45 ? new RuntimeStateEventArgs(RuntimeState.Cancelled, 45)
                        : new RuntimeStateEventArgs(RuntimeState.Failed, code));
                }
            }
            catch (Exception exception)
            {
                Record(attempt, "exception", null, null, exception);
                ready.TrySetException(new RuntimeStartException("runtime.startFailed"));
            }
            finally
            {
                started.Dispose();
            }
        }

        /// <summary>
        /// Ends the current run, if any, and waits until its watcher has seen the exit.
        /// </summary>
        private void End(string stage, uint? code)
        {
            Process running;
            Task watching;
            StartupLog attempt;
            lock (gate)
            {
                // The run is taken out under the lock, so two concurrent calls cannot both kill it
                // and Watch then sees it as no longer current.
                running = process;
                watching = watcher;
                attempt = log;
                process = null;
                watcher = null;
                log = null;
            }
            if (running == null)
            {
                return;
            }
            Record(attempt, stage, code);
            try
            {
                // Kill throws when the process has already exited or cannot be stopped; both cases
                // are ignored because the wait below follows either way.
                running.Kill();
            }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            // Blocks the caller for up to 10 seconds while the watcher finishes, and records
            // whether it did.
            Record(attempt, "cleanup", null, null, null, watching.Wait(TimeSpan.FromSeconds(10)));
        }

        private void Raise(RuntimeStateEventArgs args)
        {
            EventHandler<RuntimeStateEventArgs> changed = StateChanged;
            if (changed != null)
            {
                changed(this, args);
            }
        }

        private static void Record(StartupLog attempt, string stage, uint? code = null,
            string errorKey = null, Exception exception = null, bool? cleanup = null)
        {
            if (attempt != null)
            {
                attempt.Record(stage, code, errorKey, exception, cleanup);
            }
        }

        private static string Checksum(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                // Example: hash bytes AB 01 print as "AB-01" and end up as "ab01".
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
