/*
 * Tests HeartbeatPolicy with an injected clock. Transient failures open a grace window timed from
 * the first such failure. Rejected and canceled failures neither start nor reset that window, and
 * a success clears it. Classify derives the failure kind from an HTTP status and a server code.
 * Explicit arguments win over the values a LauncherException carries, and a status inside certain
 * message arguments also counts.
 */
using System;
using System.Net.Http;
using Xunit;

namespace GarroNo.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public void GraceCountsFromFirstTransientFailure()
        {
            // The clock lambda captures now, so reassigning now moves the policy's time.
            TimeSpan now = TimeSpan.FromHours(2);
            var policy = new HeartbeatPolicy(() => now);
            // A network error counts as transient and starts the grace window at two hours.
            Assert.Equal(HeartbeatFailureKind.Transient, policy.ObserveFailure(LauncherException.Localized("error.network")));
            now = TimeSpan.FromHours(2.5);
            policy.ObserveFailure(new HttpRequestException());
            Assert.False(policy.GraceExpired);
            // The first failure was at 2h and it is now 2.5h, so 30 minutes remain of a one-hour
            // grace. At 3h the grace has expired.
            Assert.Equal(TimeSpan.FromMinutes(30), policy.RemainingGrace);
            now = TimeSpan.FromHours(3);
            Assert.True(policy.GraceExpired);
            // A success clears all failure state.
            policy.ObserveSuccess();
            Assert.False(policy.HasFailures);
        }

        [Fact]
        public void RejectionsAndCancellationsNeitherStartNorResetGrace()
        {
            TimeSpan now = TimeSpan.Zero;
            var policy = new HeartbeatPolicy(() => now);
            Assert.Equal(HeartbeatFailureKind.Rejected, policy.ObserveFailure(LauncherException.Localized("server.invalid")));
            Assert.Equal(HeartbeatFailureKind.Canceled, policy.ObserveFailure(new OperationCanceledException()));
            // Neither of the two failures above was recorded.
            Assert.False(policy.HasFailures);

            policy.ObserveFailure(LauncherException.Localized("error.timeout"));
            now = TimeSpan.FromMinutes(40);
            policy.ObserveFailure(LauncherException.Localized("error.expired"));
            policy.ObserveFailure(new OperationCanceledException());
            // The later failures keep the start at zero, so the duration is now minus zero, which
            // is 40 minutes.
            Assert.Equal(TimeSpan.FromMinutes(40), policy.FailureDuration);
        }

        [Fact]
        public void StatusTakesPrecedenceOverServerCode()
        {
            // Status 200 with server code 1 is classified as a rejection.
            LauncherException carried = LauncherException.Localized("error.server", "x").WithResponse(200, 1);
            Assert.Equal(HeartbeatFailureKind.Rejected, HeartbeatPolicy.Classify(carried));
            // Explicit arguments win over the values the exception carries.
            Assert.Equal(HeartbeatFailureKind.Transient, HeartbeatPolicy.Classify(carried, 503));
            // Statuses 503, 429 and 408 are transient whatever the server code. Status 200 with
            // code 3 is also transient.
            Assert.Equal(HeartbeatFailureKind.Transient, HeartbeatPolicy.Classify(carried, 429, 1));
            Assert.Equal(HeartbeatFailureKind.Transient, HeartbeatPolicy.Classify(carried, 408, 2));
            Assert.Equal(HeartbeatFailureKind.Transient, HeartbeatPolicy.Classify(carried, 200, 3));
            // A plain exception with only code 9 is a rejection.
            Assert.Equal(HeartbeatFailureKind.Rejected, HeartbeatPolicy.Classify(new Exception(), null, 9));
            // The status in an error.http or error.responseBody argument counts as the status.
            Assert.Equal(HeartbeatFailureKind.Transient, HeartbeatPolicy.Classify(LauncherException.Localized("error.responseBody", 503), null, 1));
            Assert.Equal(HeartbeatFailureKind.Rejected, HeartbeatPolicy.Classify(LauncherException.Localized("error.responseBody", 404), null, 1));
        }
    }
}
