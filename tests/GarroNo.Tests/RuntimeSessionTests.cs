/*
 * Starts a real child process through NativeRuntimeSession and checks its state events, exit
 * reporting, the single retry of exit code 31 through StartupRecovery, and refusal on a checksum
 * mismatch. Each test sets MO_RUNTIME_EXIT before starting to choose how the child behaves.
 * Startup log files under StartupLog.Folder are read back by diagnostic id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarroNo.Tests
{
    /// <summary>
    /// Runs the runtime stand-in (stubs/Runtime), built beside the tests as MO.Runtime.exe. Its
    /// MO_RUNTIME_EXIT variable is process-wide, so these tests share one class.
    /// </summary>
    public class RuntimeSessionTests
    {
        /// <summary>
        /// Path of the executable in the test output folder.
        /// </summary>
        private static readonly string Package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MO.Runtime.exe");

        /// <summary>
        /// Sets the exit behaviour, then builds a session that expects this file's SHA-256 as
        /// lowercase hex with no dashes and uses a 30-second time-out.
        /// </summary>
        private static NativeRuntimeSession StandIn(string exit)
        {
            Environment.SetEnvironmentVariable("MO_RUNTIME_EXIT", exit);
            using (FileStream stream = File.OpenRead(Package))
            using (SHA256 sha = SHA256.Create())
            {
                string checksum = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                return new NativeRuntimeSession(Package, checksum, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Each start attempt writes one JSON-lines file named after its diagnostic id.
        /// </summary>
        private static string Log(string attemptId)
        {
            return File.ReadAllText(Path.Combine(StartupLog.Folder, "startup-" + attemptId + ".jsonl"));
        }

        [Fact]
        public async Task StartReachesRunningAndStopEndsIt()
        {
            using (NativeRuntimeSession session = StandIn(null))
            {
                var states = new List<RuntimeStateEventArgs>();
                // The list is locked because the events may be raised on another thread.
                session.StateChanged += (sender, e) => { lock (states) states.Add(e); };
                await session.StartAsync(CancellationToken.None);
                Assert.True(session.IsActive);
                // Starting raises exactly one Running event.
                Assert.Equal(RuntimeState.Running, Assert.Single(states).State);

                // Stop takes effect at once, and the short delay gives any late event a chance to
                // arrive.
                session.Stop();
                Assert.False(session.IsActive);
                await Task.Delay(200);
                // An ended run reports nothing more.
                Assert.Single(states);
            }
        }

        [Theory]
        [InlineData("ready:7", RuntimeState.Failed, 7u)]
        [InlineData("ready:0", RuntimeState.Cancelled, null)]
        [InlineData("ready:45", RuntimeState.Cancelled, 45u)]
        public async Task ExitAfterReadyIsReported(string exit, RuntimeState state, uint? code)
        {
            using (NativeRuntimeSession session = StandIn(exit))
            {
                var ended = new TaskCompletionSource<RuntimeStateEventArgs>();
                session.StateChanged += (sender, e) => { if (e.State != RuntimeState.Running) ended.TrySetResult(e); };
                await session.StartAsync(CancellationToken.None);
                // The 10-second bound makes a missing end event fail the test instead of hanging
                // it.
                Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(10000)));
                RuntimeStateEventArgs result = await ended.Task;
                Assert.Equal(state, result.State);
                Assert.Equal(code, result.ExitCode);
                Assert.False(session.IsActive);
            }
        }

        [Fact]
        public async Task ExitCode31BeforeReadyIsRetriedOnce()
        {
            using (NativeRuntimeSession session = StandIn("31"))
            {
                int attempts = 0;
                RuntimeStartException retried = null;
                // The arguments are the start delegate, the active check, a third delegate that
                // returns true, the attempt callback, and the retry callback, which logs into the
                // failed attempt. The delay function completes at once, so no real wait happens
                // between attempts.
                RuntimeStartException error = await Assert.ThrowsAsync<RuntimeStartException>(() => StartupRecovery.StartAsync(
                    token => session.StartAsync(token), () => session.IsActive, () => true,
                    attempt => attempts = attempt,
                    failure => { retried = failure; StartupLog.RecordRetry(failure.DiagnosticId); },
                    CancellationToken.None, (delay, token) => Task.FromResult(0)));

                // Two attempts run: the first failure is retried and the second is thrown.
                Assert.Equal(2, attempts);
                Assert.True(retried.RetrySafeAfterCleanup);
                Assert.Equal(31u, retried.ExitCode);
                Assert.Equal("runtime.componentNotReady", retried.ErrorKey);
                Assert.Contains("\"stage\":\"retry\"", Log(retried.DiagnosticId));
                Assert.Equal(31u, error.ExitCode);
                // Each attempt gets its own diagnostic id and log file.
                Assert.NotEqual(retried.DiagnosticId, error.DiagnosticId);
                Assert.False(session.IsActive);
            }
        }

        [Fact]
        public async Task WrongChecksumRefusesWithoutStarting()
        {
            // The launcher's own start expects RuntimePackage.Sha256, which the stand-in lacks.
            Environment.SetEnvironmentVariable("MO_RUNTIME_EXIT", null);
            using (NativeRuntimeSession session = new NativeRuntimeSession())
            {
                // The default session's expected checksum does not match this file, so start fails
                // at the package stage and never reaches prelaunch.
                RuntimeStartException error = await Assert.ThrowsAsync<RuntimeStartException>(() => session.StartAsync(CancellationToken.None));
                Assert.False(session.IsActive);
                string log = Log(error.DiagnosticId);
                Assert.Contains("\"stage\":\"package\"", log);
                Assert.DoesNotContain("\"stage\":\"prelaunch\"", log);
            }
        }
    }
}
