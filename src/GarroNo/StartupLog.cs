/*
 * Keeps one JSON-lines log file per startup attempt in a shared folder and runs startup with a
 * single guarded retry. StartupLog.Begin prunes the folder, creates an empty file named from a new
 * GUID and records "begin". Record then appends one JSON object per line, and RecordRetry adds a
 * "retry" line to an existing attempt's file by id. Folder work and appends share one process-wide
 * lock, and errors are swallowed, so a failed Begin yields null. StartupRecovery.StartAsync calls
 * the start callback up to twice, retrying only when CanRetry allows it, and ErrorKey maps an exit
 * code to a "runtime." key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GarroNo;

internal sealed class StartupLog
{
    /// <summary>
    /// Serializes pruning, file creation and appends across every StartupLog instance in this
    /// process.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Matches only "startup-" plus 32 lowercase hex digits plus ".jsonl", the form Guid "N" ids
    /// produce, so TryDelete never removes other files.
    /// </summary>
    private static readonly Regex Name = new(
        @"\Astartup-[0-9a-f]{32}\.jsonl\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Record silently drops any stage not in this set.
    /// </summary>
    private static readonly HashSet<string> Stages = new(StringComparer.Ordinal)
    {
        "begin", "package", "prelaunch", "hostconnected", "handshake",
        "start", "ready", "exit", "cancel", "exception", "cleanup", "retry", "timeout"
    };
    internal const int MaximumFiles = 64;
    internal const int MaximumFileBytes = 65536;
    // The diagnostics Collector reads startup logs from this folder.
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MO", "StartupDiagnostics");

    private readonly string root;
    private readonly string file;
    private readonly Func<DateTimeOffset> clock;
    internal readonly string AttemptId;

    /// <summary>
    /// Does no I/O; the file path is derived from the id alone.
    /// </summary>
    private StartupLog(string directory, string id, Func<DateTimeOffset> now)
    {
        root = Path.GetFullPath(directory);
        AttemptId = id;
        file = Path.Combine(root, "startup-" + id + ".jsonl");
        clock = now;
    }

    /// <summary>
    /// Any exception while resolving Folder also yields null, so callers must accept a null log.
    /// </summary>
    internal static StartupLog Begin()
    {
        try
        {
            return Begin(
                Folder,
                () => DateTimeOffset.UtcNow);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for a blank or relative directory, a null clock, a reparse-point folder, more
    /// than 512 candidate files, or 64 files still present after pruning.
    /// </summary>
    internal static StartupLog Begin(string directory, Func<DateTimeOffset> now)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory) || now == null)
            {
                return null;
            }
            var log = new StartupLog(
                directory, Guid.NewGuid().ToString("N"), now);
            lock (Gate)
            {
                Directory.CreateDirectory(log.root);
                if (IsReparse(log.root))
                {
                    return null;
                }
                // Taking 513 bounds the enumeration while still telling "more than 512" apart from
                // exactly 512.
                var before = Directory.EnumerateFiles(log.root, "startup-*.jsonl")
                    .Take(513).ToArray();
                if (before.Length > 512)
                {
                    return null;
                }
                var existing = before.Where(p => Name.IsMatch(Path.GetFileName(p)) && !IsReparse(p))
                    .Select(p => new FileInfo(p)).ToList();
                // Files last written more than three days before the injected clock's time are
                // deleted first.
                var cutoff = now().UtcDateTime.AddDays(-3);
                foreach (var old in existing.Where(p => p.LastWriteTimeUtc < cutoff))
                {
                    TryDelete(log.root, old.FullName);
                }
                // Deletions can fail silently, so survivors are re-checked on disk and sorted
                // newest first.
                existing = existing.Where(p => File.Exists(p.FullName))
                    .OrderByDescending(p => p.LastWriteTimeUtc)
                    .ToList();
                // Keeps the 63 newest so the new file makes 64; with 70 survivors, the 7 oldest
                // are deleted.
                foreach (var excess in existing.Skip(MaximumFiles - 1))
                {
                    TryDelete(log.root, excess.FullName);
                }
                // Recounts on disk because TryDelete may have skipped or failed some deletions.
                if (existing.Count(p => File.Exists(p.FullName)) >= MaximumFiles)
                {
                    return null;
                }
                // CreateNew throws if the name already exists, giving null; the empty file must
                // exist because Record only appends to existing files.
                using (new FileStream(
                    log.file, FileMode.CreateNew, FileAccess.Write,
                    FileShare.Read))
                {
                }
            }
            log.Record("begin");
            return log;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only appends to a file that already exists under Folder and never creates one; malformed ids
    /// are ignored.
    /// </summary>
    internal static void RecordRetry(string id)
    {
        try
        {
            if (id == null || !Regex.IsMatch(id, @"\A[0-9a-f]{32}\z"))
            {
                return;
            }
            var log = new StartupLog(
                Folder, id,
                () => DateTimeOffset.UtcNow);
            if (File.Exists(log.file))
            {
                log.Record("retry", 31);
            }
        }
        catch
        {
        }
    }

    internal void Record(
        string stage, uint? code = null, string errorKey = null,
        Exception exception = null, bool? cleanup = null)
    {
        try
        {
            // Unknown stages are ignored rather than written.
            if (!Stages.Contains(stage))
            {
                return;
            }
            var data = new Dictionary<string, object>();
            data["utc"] = clock().ToUniversalTime().ToString("O");
            data["attempt_id"] = AttemptId;
            data["stage"] = stage;
            data["runtime_sha256"] = RuntimePackage.Sha256;
            data["launcher_version"] = Assembly.GetExecutingAssembly()
                .GetName().Version.ToString();
            data["launcher_build"] = "local-state-repair-20261119";
            if (code.HasValue)
            {
                data["exit_code"] = code.Value;
            }
            // An error key is kept only when it is "runtime." plus 1 to 48 letters; any other key
            // is omitted from the line.
            if (errorKey != null && Regex.IsMatch(
                errorKey, @"\Aruntime\.[A-Za-z]{1,48}\z"))
            {
                data["error_key"] = errorKey;
            }
            if (exception != null)
            {
                var kind = exception.GetType().Name;
                // The pattern admits generic type names such as "List`1"; anything else is written
                // as "Exception".
                data["exception_type"] = Regex.IsMatch(
                    kind, @"\A[A-Za-z0-9_`]{1,80}\z") ? kind : "Exception";
                data["hresult"] = exception.HResult;
            }
            if (cleanup.HasValue)
            {
                data["cleanup_confirmed"] = cleanup.Value;
            }
            // UTF-8 without a BOM plus a trailing newline makes each call exactly one JSON line.
            var bytes = new UTF8Encoding(false).GetBytes(
                new JavaScriptSerializer().Serialize(data) + "\n");
            lock (Gate)
            {
                // Rechecked under the lock so a file deleted or replaced by a reparse point since
                // Begin is not written.
                if (!File.Exists(file) || IsReparse(root) || IsReparse(file))
                {
                    return;
                }
                using (var stream = new FileStream(
                    file, FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    // A line that would push the file past 65536 bytes is dropped whole, not
                    // truncated, so appends never exceed the cap.
                    if (stream.Length + bytes.Length > MaximumFileBytes)
                    {
                        return;
                    }
                    // FileMode.Open starts at offset 0, so the seek is needed to append instead of
                    // overwrite.
                    stream.Seek(0, SeekOrigin.End);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// GetAttributes throws for a missing path; every caller sits inside a try.
    /// </summary>
    private static bool IsReparse(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    private static void TryDelete(string directory, string path)
    {
        try
        {
            // The parent folder must equal root as an exact string, so only matching files
            // directly inside root are deleted.
            if (Path.GetDirectoryName(Path.GetFullPath(path)) != directory
                || !Name.IsMatch(Path.GetFileName(path)) || IsReparse(path))
            {
                return;
            }
            File.Delete(path);
        }
        catch
        {
        }
    }
}

internal static class StartupRecovery
{
    internal const int MaximumAttempts = 2;
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// True only for a first-attempt failure with exit code 31 that is marked retry-safe while no
    /// session is active; a failure on attempt 2 always gives false.
    /// </summary>
    internal static bool CanRetry(
        int attempt, RuntimeStartException failure, bool active)
    {
        return attempt == 1 && failure != null && failure.ExitCode == 31
            && failure.RetrySafeAfterCleanup && !active;
    }

    internal static async System.Threading.Tasks.Task StartAsync(
        Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> start,
        Func<bool> isActive,
        Func<bool> canContinue,
        Action<int> beforeAttempt,
        Action<RuntimeStartException> beforeRetry,
        System.Threading.CancellationToken token,
        Func<TimeSpan, System.Threading.CancellationToken,
            System.Threading.Tasks.Task> delay = null)
    {
        if (start == null || isActive == null || canContinue == null
            || beforeAttempt == null || beforeRetry == null)
        {
            throw new ArgumentNullException("Startup recovery callbacks are required.");
        }
        // The default delay is Task.Delay, so the token also cancels the wait between attempts.
        delay = delay ?? ((duration, cancellation) =>
            System.Threading.Tasks.Task.Delay(duration, cancellation));
        for (var attempt = 1; attempt <= MaximumAttempts; attempt++)
        {
            // Cancellation, canContinue and an active session are all checked before every
            // attempt, including the retry.
            token.ThrowIfCancellationRequested();
            if (!canContinue())
            {
                throw new OperationCanceledException(token);
            }
            if (isActive())
            {
                throw new InvalidOperationException(
                    "A runtime session is still active.");
            }
            beforeAttempt(attempt);
            RuntimeStartException retry = null;
            try
            {
                await start(token);
                return;
            }
            catch (RuntimeStartException exception)
            {
                // Cancellation during a failed start surfaces as OperationCanceledException
                // instead of the start failure.
                token.ThrowIfCancellationRequested();
                // Because CanRetry rejects attempt 2, the loop ends only by returning or throwing
                // and never falls through silently.
                if (!CanRetry(attempt, exception, isActive()) || !canContinue())
                {
                    throw;
                }
                retry = exception;
            }
            // beforeRetry runs before the delay, so its effects happen before the second attempt
            // begins.
            beforeRetry(retry);
            await delay(RetryDelay, token);
        }
    }

    /// <summary>
    /// A null code falls through every branch to the fallback, and an empty fallback gives
    /// "runtime.startFailed".
    /// </summary>
    internal static string ErrorKey(uint? code, string fallback)
    {
        if (code == 1223U)
        {
            return "runtime.cancelled";
        }
        if (code == 25U)
        {
            return "runtime.gameMissing";
        }
        if (code == 29U)
        {
            return "runtime.componentState";
        }
        if (code == 31U)
        {
            return "runtime.componentNotReady";
        }
        if (code == 43U)
        {
            return "runtime.localState";
        }
        if (code == 52U)
        {
            return "runtime.processStart";
        }
        if (code == 54U)
        {
            return "runtime.timeout";
        }
        if (code == 33U
            || code == 34U
            || code == 38U
            || code == 39U)
        {
            return "runtime.restartGame";
        }
        // Codes from 0x10000 to 0x1FFFF match the mask; for example 0x10005 & 0xffff0000 equals
        // 0x10000. The exact codes above are tested first, so they never reach this branch.
        if (code.HasValue && ((code.Value & 0xffff0000U) == 0x10000U
            || code == 30U))
        {
            return "runtime.driver";
        }
        return string.IsNullOrEmpty(fallback) ? "runtime.startFailed" : fallback;
    }
}
