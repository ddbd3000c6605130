/*
 * Tests StartupRecovery's retry decision and exit-code mapping, and StartupLog's file handling.
 * The log prunes by age and count but leaves names it does not own. It keeps each file under a
 * byte cap in whole JSON lines and records retries only into attempts that already exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace GarroNo.Tests
{
    public class StartupTests
    {
        [Theory]
        [InlineData(31u, true, false, true)]
        [InlineData(31u, false, false, false)]
        [InlineData(30u, true, false, false)]
        [InlineData(31u, true, true, false)]
        public async Task RecoveryRetriesOnlySafe31WithNothingActive(uint code, bool safe, bool activeAfterFailure, bool retried)
        {
            int starts = 0, retries = 0;
            bool active = false;
            Task run = StartupRecovery.StartAsync(
                token =>
                {
                    // Only the first start fails; later starts succeed at once.
                    if (starts++ > 0) return Task.FromResult(0);
                    active = activeAfterFailure;
                    // The throw happens inside Task.Run, so the failure arrives as a faulted task
                    // instead of a synchronous exception.
                    return Task.Run(() => { throw new RuntimeStartException("runtime.componentNotReady", code, safe); });
                },
                () => active, () => true, attempt => { }, failure => retries++, CancellationToken.None,
                (delay, token) => Task.FromResult(0));
            if (retried) await run;
            else await Assert.ThrowsAsync<RuntimeStartException>(() => run);
            Assert.Equal(retried ? 2 : 1, starts);
            Assert.Equal(retried ? 1 : 0, retries);
        }

        [Theory]
        [InlineData(1223u, null, "runtime.cancelled")]
        [InlineData(25u, null, "runtime.gameMissing")]
        [InlineData(29u, null, "runtime.componentState")]
        [InlineData(31u, null, "runtime.componentNotReady")]
        [InlineData(43u, null, "runtime.localState")]
        [InlineData(52u, null, "runtime.processStart")]
        [InlineData(54u, null, "runtime.timeout")]
        [InlineData(38u, null, "runtime.restartGame")]
        [InlineData(0x0001002Au, null, "runtime.driver")]
        [InlineData(30u, null, "runtime.driver")]
        [InlineData(0x0002002Au, "runtime.custom", "runtime.custom")]
        [InlineData(null, "", "runtime.startFailed")]
        public void ErrorKeyMapping(uint? code, string fallback, string expected)
        {
            Assert.Equal(expected, StartupRecovery.ErrorKey(code, fallback));
        }

        [Fact]
        public void LogKeepsAtMostMaximumFilesAndOnlyItsOwn()
        {
            using (var folder = new TestFolder())
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Makes 70 owned files with GUID names; file i is i minutes old.
                string[] names = Enumerable.Range(0, 70).Select(i => "startup-" + Guid.NewGuid().ToString("N") + ".jsonl").ToArray();
                for (int i = 0; i < names.Length; i++)
                {
                    File.WriteAllText(folder[names[i]], "");
                    File.SetLastWriteTimeUtc(folder[names[i]], now.UtcDateTime.AddMinutes(-i));
                }
                // The first file is made four days old so it counts as stale.
                File.SetLastWriteTimeUtc(folder[names[0]], now.UtcDateTime.AddDays(-4));
                // A name without a GUID is not the log's own file and must survive pruning.
                File.WriteAllText(folder["startup-NOT-A-GUID.jsonl"], "");

                // Begin creates the new attempt file and prunes the folder.
                StartupLog log = StartupLog.Begin(folder.Path, () => now);
                Assert.NotNull(log);
                string[] kept = Directory.GetFiles(folder.Path, "startup-*.jsonl").Select(Path.GetFileName).ToArray();
                // MaximumFiles owned files remain, the new one included, plus the foreign file.
                Assert.Equal(StartupLog.MaximumFiles + 1, kept.Length);
                Assert.Contains("startup-NOT-A-GUID.jsonl", kept);
                Assert.Contains("startup-" + log.AttemptId + ".jsonl", kept);
                // The stale file goes first, then the oldest ones beyond the cap.
                Assert.Equal(names.Skip(1).Take(StartupLog.MaximumFiles - 1).OrderBy(n => n), kept.Where(n => names.Contains(n)).OrderBy(n => n));
                // A relative folder gives no log.
                Assert.Null(StartupLog.Begin("relative", () => now));
            }
        }

        [Fact]
        public void LogFileStaysUnderItsByteCapInWholeLines()
        {
            using (var folder = new TestFolder())
            {
                StartupLog log = StartupLog.Begin(folder.Path, () => DateTimeOffset.UtcNow);
                // An unknown stage name is not written.
                log.Record("unknown-stage");
                // 400 records are more than the byte cap can hold.
                for (int i = 0; i < 400; i++) log.Record("exit", (uint)i, "runtime.stopped", new InvalidOperationException(), true);
                string path = folder["startup-" + log.AttemptId + ".jsonl"];
                // The file ends within 400 bytes below the cap.
                Assert.InRange(new FileInfo(path).Length, StartupLog.MaximumFileBytes - 400, StartupLog.MaximumFileBytes);
                string[] lines = File.ReadAllLines(path);
                // Every remaining line parses as JSON, so no line was cut short.
                Assert.All(lines, line => new JavaScriptSerializer().DeserializeObject(line));
                Assert.DoesNotContain(lines, line => line.Contains("unknown-stage"));
            }
        }

        [Fact]
        public void RetryIsRecordedOnlyIntoAnExistingAttempt()
        {
            // No file exists for this new id. RecordRetry must not create one, whether for the id
            // itself or for a path-like id.
            string id = Guid.NewGuid().ToString("N");
            StartupLog.RecordRetry(id);
            StartupLog.RecordRetry("../" + id);
            Assert.False(File.Exists(Path.Combine(StartupLog.Folder, "startup-" + id + ".jsonl")));
        }
    }
}
