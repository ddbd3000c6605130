/*
 * Tests the diagnostics parts against temporary folders. These are the coordinator that runs one
 * collection at a time, the Collector's filtering of code-integrity events read from an XML
 * fixture, retention pruning of report folders, text sanitizing, and the UI flow that merges
 * export and failure requests. The Collector reads events from the fixture folder, so each test
 * first writes the events it needs. The UI-flow tests drive collections through
 * TaskCompletionSource objects, so the order in which results are set decides what the flow sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MODiagnostics;
using Xunit;

namespace GarroNo.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Channel name given to ParseEvent and FilterEvents for the extra event fed in after the
        /// first run.
        /// </summary>
        private const string CodeIntegrity = "Microsoft-Windows-CodeIntegrity/Operational";

        /// <summary>
        /// Builds one event element from a record number, an event id, one digit and an EventData
        /// body. The digit completes the correlation ActivityID, so two events built with the same
        /// digit share an activity.
        /// </summary>
        private static string Event(int record, int id, string activity, string data)
        {
            return "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><EventID>" + id + "</EventID><EventRecordID>" + record
                + "</EventRecordID><Correlation ActivityID=\"{00000000-0000-0000-0000-00000000000" + activity + "}\"/></System><EventData>" + data + "</EventData></Event>";
        }

        [Fact]
        public async Task CoordinatorYieldsAcceptedArchiveOneRunAtATime()
        {
            using (var fixture = new TestFolder())
            using (var output = new TestFolder())
            {
                // The gate holds the first run inside the collect delegate, so the second
                // CollectAsync call arrives while a run is still in progress.
                var gate = new ManualResetEventSlim();
                int runs = 0;
                var coordinator = new DiagnosticsCoordinator(output["reports"], directory =>
                {
                    // Counts real invocations of the collect delegate; a second, unjoined run
                    // would make this 2.
                    Interlocked.Increment(ref runs);
                    gate.Wait();
                    // The coordinator supplies the directory to write into, and the delegate's
                    // return value is the archive path.
                    using (var collector = new Collector(directory, fixture.Path)) return collector.Run();
                }, () => DateTime.UtcNow);

                Task<DiagnosticResult> first = coordinator.CollectAsync();
                // While a run is pending, a second request gets the very same task instead of
                // starting another run.
                Assert.Same(first, coordinator.CollectAsync());
                Assert.True(coordinator.IsCollecting);
                // The gate is released only after both calls and the IsCollecting check, so the
                // join is proven to have happened mid-run.
                gate.Set();
                DiagnosticResult result = await first;

                // ErrorCode is the assertion message, so a failed run shows its reason.
                Assert.True(result.Success, result.ErrorCode);
                Assert.Equal(1, runs);
                // The finished archive must pass retention's validation inside the reports folder
                // and must also be stored as LastArchive.
                Assert.True(DiagnosticRetention.ValidateArchive(output["reports"], result.ArchivePath));
                Assert.Equal(result.ArchivePath, coordinator.LastArchive);
            }
        }

        [Fact]
        public void Unrelated3089IsHeldUntilRelatedEventSharesItsActivity()
        {
            using (var fixture = new TestFolder())
            using (var output = new TestFolder())
            using (var collector = new Collector(output.Path, fixture.Path))
            {
                // There are two activities. In activity 1, a 3089 is paired with a 3033 that names
                // a driver file. In activity 2, a 3089 is paired only with a 3004. Records 1 and 2
                // are saved. Record 3 is held back because nothing related shares its activity
                // yet.
                File.WriteAllText(fixture["event-fixture.xml"], "<Events>" + Event(1, 3089, "1", "signature") + Event(2, 3033, "1", @"\Windows\My_Driver.sys")
                    + Event(3, 3089, "2", "signature") + Event(4, 3004, "2", "other") + "</Events>");
                string archive = collector.Run();
                // Dropping the archive path's last four characters (its extension) gives the
                // report folder beside it, where code-integrity.txt is written.
                string saved = Path.Combine(archive.Substring(0, archive.Length - 4), "code-integrity.txt");
                string text = File.ReadAllText(saved);
                Assert.Contains("Record 1 ", text);
                Assert.Contains("Record 2 ", text);
                Assert.DoesNotContain("Record 3 ", text);

                // A later 3033 in activity 2 releases the held record 3, and both are written to
                // the same file. Record 4 stays out, so a 3004 does not count as related.
                collector.FilterEvents(CodeIntegrity, new List<EventItem> { Collector.ParseEvent(CodeIntegrity, Event(5, 3033, "2", "vdB24yUd.sys"), "") });
                text = File.ReadAllText(saved);
                Assert.Contains("Record 3 ", text);
                Assert.Contains("Record 5 ", text);
                Assert.DoesNotContain("Record 4 ", text);
            }
        }

        /// <summary>
        /// Creates a report folder whose name ends in the index as six hex digits. It holds a
        /// summary, an optional extra file and the owner marker. Only the marker's write time is
        /// set to the given time, so retention must take a report's age from the marker.
        /// </summary>
        private static string Report(string root, int index, DateTime written, string extra = null)
        {
            string directory = Path.Combine(root, "MO-Diagnostics-20261201-000000-" + index.ToString("x6"));
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "summary.txt"), "summary");
            if (extra != null) File.WriteAllText(Path.Combine(directory, extra), "kept");
            string marker = Path.Combine(directory, Collector.OwnerMarker);
            File.WriteAllText(marker, Collector.OwnerMagic);
            // The time is set after the file is written, because writing the file would reset its
            // write time.
            File.SetLastWriteTimeUtc(marker, written);
            return directory;
        }

        [Fact]
        public void RetentionPrunesOldAndOverLimitButNeverUnknownContent()
        {
            using (var folder = new TestFolder())
            {
                DateTime now = DateTime.UtcNow;
                // Four days old, so retention deletes it as stale.
                string stale = Report(folder.Path, 100, now.AddDays(-4));
                // Older still, but it holds notes.txt, a file the report layout never has, so
                // retention must leave it in place.
                string unknown = Report(folder.Path, 101, now.AddDays(-5), "notes.txt");
                var recent = new List<string>();
                // Adds MaximumReports recent reports; report i is i hours old, so the last one
                // added is the oldest.
                for (int i = 0; i < DiagnosticRetention.MaximumReports; i++) recent.Add(Report(folder.Path, i, now.AddHours(-i)));

                // Prunes the folder as of now, ahead of writing a new report.
                DiagnosticRetention.Prepare(folder.Path, now);

                Assert.False(Directory.Exists(stale));
                Assert.True(File.Exists(Path.Combine(unknown, "notes.txt")));
                // One place is kept free for the next report: the oldest recent one goes.
                Assert.False(Directory.Exists(recent[recent.Count - 1]));
                Assert.All(recent.GetRange(0, recent.Count - 1), directory => Assert.True(Directory.Exists(directory)));
            }
        }

        /// <summary>
        /// Each case shows one masking rule. The user segment of Windows and Unix profile paths
        /// becomes [user], and a SID becomes [user-sid]. Values after password-like or API-key
        /// labels and after Bearer become [redacted], and Computer element text becomes REDACTED.
        /// Null gives an empty string. A label rule keeps the text up to its separator and drops
        /// the space after it.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Users\alice\AppData\x.log", @"C:\Users\[user]\AppData\x.log")]
        [InlineData("/Users/alice/x.log", "/Users/[user]/x.log")]
        [InlineData("owner S-1-5-21-11-22-33-1001 end", "owner [user-sid] end")]
        [InlineData("  db_password = hunter2", "  db_password =[redacted]")]
        [InlineData("header X-API-Key: abc", "header X-API-Key:[redacted]")]
        [InlineData("Authorization Bearer abc.def", "Authorization Bearer [redacted]")]
        [InlineData("<Computer>PC-1</Computer>", "<Computer>REDACTED</Computer>")]
        [InlineData(null, "")]
        public void SanitizeMasksPersonalValues(string text, string expected)
        {
            Assert.Equal(expected, Collector.Sanitize(text));
        }

        /// <summary>
        /// Each call of the returned delegate adds a new pending run to the list, so tests can
        /// count starts and finish them in order.
        /// </summary>
        private static Func<Task<DiagnosticResult>> Collection(List<TaskCompletionSource<DiagnosticResult>> runs)
        {
            return () => { var run = new TaskCompletionSource<DiagnosticResult>(); runs.Add(run); return run.Task; };
        }

        [Fact]
        public async Task UiFlowRunsOneCollectionAtATime()
        {
            var runs = new List<TaskCompletionSource<DiagnosticResult>>();
            int reveals = 0;
            // The second callback counts reveals; the flow calls it once a save has succeeded.
            var flow = new DiagnosticsUiFlow(Collection(runs), () => reveals++);
            // The second export is requested before the first run has a result.
            Task first = flow.ExportAsync(), second = flow.ExportAsync();
            Assert.Equal("diagnostics.collecting", flow.StatusKey);
            runs[0].SetResult(new DiagnosticResult(true, "report.zip", null));
            await Task.WhenAll(first, second);
            // Only one run was started, so the second export joined the first.
            Assert.Single(runs);
            Assert.True(reveals > 0);
            Assert.Equal("diagnostics.saved", flow.StatusKey);
        }

        [Fact]
        public async Task FailuresDuringRunGiveExactlyOneMorePass()
        {
            var runs = new List<TaskCompletionSource<DiagnosticResult>>();
            var flow = new DiagnosticsUiFlow(Collection(runs), () => { });
            // RecordFailureAsync takes a generation number. While a run is pending, later
            // generations join the same task.
            Task run = flow.RecordFailureAsync(1);
            Assert.Same(run, flow.RecordFailureAsync(2));
            Assert.Same(run, flow.RecordFailureAsync(3));
            // The first run fails. Generations 2 and 3 arrived during it, yet they start only one
            // more pass.
            runs[0].SetResult(new DiagnosticResult(false, null, "collection_failed"));
            // The extra pass succeeds, and the shared task then completes with the saved status.
            runs[1].SetResult(new DiagnosticResult(true, "report.zip", null));
            await run;
            Assert.Equal(2, runs.Count);
            Assert.Equal("diagnostics.saved", flow.StatusKey);
            // A generation already seen starts nothing.
            await flow.RecordFailureAsync(3);
            Assert.Equal(2, runs.Count);
        }

        [Fact]
        public async Task ClosingStopsNewRuns()
        {
            var runs = new List<TaskCompletionSource<DiagnosticResult>>();
            var flow = new DiagnosticsUiFlow(Collection(runs), () => { });
            // Generation 2 arrives mid-run, which would normally schedule another pass.
            Task run = flow.RecordFailureAsync(1);
            Assert.Same(run, flow.RecordFailureAsync(2));
            // BeginClose hands back the pending run so the caller can wait on it.
            Assert.Same(run, flow.BeginClose());
            // Closing waits for a pending save only until its time-out.
            await DiagnosticsUiFlow.WaitForSaveAsync(run, () => Task.FromResult(0));
            // After closing, the pending failure pass is not started and a later export starts
            // nothing, so only one run is ever created.
            runs[0].SetResult(new DiagnosticResult(true, "report.zip", null));
            await run;
            await flow.ExportAsync();
            Assert.Single(runs);
        }
    }
}
