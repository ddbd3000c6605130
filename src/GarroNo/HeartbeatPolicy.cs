/*
 * Measures how long heartbeat failures have lasted against a grace period, one hour by default,
 * and sorts each failure as Canceled, Rejected or Transient. Only a Transient failure starts the
 * failure clock; later failures leave the start time alone, and a success clears it. Time comes
 * from an injected clock or a Stopwatch, and Now never lets it move backward.
 */
using System;

namespace GarroNo {
    public sealed class HeartbeatPolicy {
        private readonly Func<TimeSpan> clock;
        private readonly TimeSpan grace;
        private TimeSpan? failureStarted;
        private TimeSpan observed;
        public HeartbeatPolicy(Func<TimeSpan> monotonicClock = null, TimeSpan? grace = null) {
            this.grace = grace ?? TimeSpan.FromHours(1);
            if (this.grace <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("grace");
            if (monotonicClock == null) {
                var timer = System.Diagnostics.Stopwatch.StartNew();
                clock = () => timer.Elapsed;
            } else clock = monotonicClock;
            observed = clock();
        }
        /// <summary>
        /// Keeps the highest value seen so far: if the clock reads 10s and then 8s, both calls
        /// return 10s, so durations never turn negative.
        /// </summary>
        private TimeSpan Now() { var value=clock(); if(value>observed) observed=value; return observed; }
        public bool HasFailures { get { return failureStarted.HasValue; } }
        public TimeSpan FailureDuration { get { return failureStarted.HasValue ? Now()-failureStarted.Value : TimeSpan.Zero; } }
        /// <summary>
        /// For example, with a one-hour grace and 40 minutes of failure, 20 minutes remain; past
        /// the hour the result stays at zero.
        /// </summary>
        public TimeSpan RemainingGrace { get { var value=grace-FailureDuration; return value>TimeSpan.Zero ? value : TimeSpan.Zero; } }
        public bool GraceExpired { get { return HasFailures && FailureDuration>=grace; } }
        public void ObserveSuccess() { failureStarted=null; Now(); }
        public HeartbeatFailureKind ObserveFailure(Exception error, int? httpStatus = null, int? serverCode = null) {
            var kind = Classify(error, httpStatus, serverCode);
            // Canceled and Rejected failures neither start nor reset the clock.
            if(kind==HeartbeatFailureKind.Transient && !failureStarted.HasValue) failureStarted=Now();
            return kind;
        }
        /// <summary>
        /// The checks run in order. Explicit arguments take precedence over values from
        /// LauncherException. Status 5xx, 429 and 408 are Transient before server codes are
        /// checked, so 503 with server code 1 is Transient. Codes 1, 2, 4, 5, 6, 7 and 9, with no
        /// status or a status from 200 to 499, are Rejected. The listed resource keys are Rejected,
        /// and anything else is Transient.
        /// </summary>
        public static HeartbeatFailureKind Classify(Exception error, int? httpStatus = null, int? serverCode = null) {
            if(error==null) throw new ArgumentNullException("error");
            if(error is OperationCanceledException) return HeartbeatFailureKind.Canceled;
            LauncherException launcher=error as LauncherException;
            if(launcher!=null) {
                if(!httpStatus.HasValue) httpStatus=launcher.HttpStatus;
                if(!serverCode.HasValue) serverCode=launcher.ServerCode;
            }
            int numeric;
            // For these two resource keys only, the status is read from the first argument when it
            // parses as an integer with invariant culture.
            if(!httpStatus.HasValue && launcher!=null && (launcher.ResourceKey=="error.http" || launcher.ResourceKey=="error.responseBody") && launcher.Arguments.Length>0 && int.TryParse(Convert.ToString(launcher.Arguments[0], System.Globalization.CultureInfo.InvariantCulture), out numeric)) httpStatus=numeric;
            if(httpStatus>=500 || httpStatus==429 || httpStatus==408) return HeartbeatFailureKind.Transient;
            if((!httpStatus.HasValue || (httpStatus>=200 && httpStatus<500)) && (serverCode==1 || serverCode==2 || serverCode==4 || serverCode==5 || serverCode==6 || serverCode==7 || serverCode==9)) return HeartbeatFailureKind.Rejected;
            if(launcher!=null) switch(launcher.ResourceKey) {
                case "server.invalid": case "server.disabled": case "server.repeat": case "server.apiOff": case "server.apiKey": case "server.bound": case "server.count":
                case "error.expired": case "error.authStatus": case "error.deviceMismatch": case "error.cardType": case "error.apiMissing": case "error.apiNewline": case "error.apiInvalid": case "error.cardMissing": case "error.cardLength":
                    return HeartbeatFailureKind.Rejected;
            }
            return HeartbeatFailureKind.Transient;
        }
    }
}
