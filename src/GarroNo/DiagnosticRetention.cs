/*
 * Keeps a folder of diagnostic reports within a count limit, a size limit and an age limit. A
 * report is a direct child folder with a fixed name pattern, an exact marker file and an optional
 * sibling .zip. Prepare runs before a report is written: it checks the root, creates it and prunes
 * so that one more report still fits. Finalize runs after an archive exists: it drops the report
 * if it is too big, then prunes the others to the full limits while keeping the new one. Inspect
 * is the single gate for both steps, and anything it rejects is left untouched rather than
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MODiagnostics;

namespace GarroNo {
    internal static class DiagnosticRetention {
        /// <summary>
        /// The folder name must be "MO-Diagnostics-", then 8 digits, 6 digits and 6 lowercase hex
        /// characters; \A and \z make the pattern match the whole name only.
        /// </summary>
        private static readonly Regex ReportName = new Regex("\\AMO-Diagnostics-[0-9]{8}-[0-9]{6}-[0-9a-f]{6}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only names that match this pattern are allowed inside runtime-logs: a word, a 16-hex
        /// part, "run-", a number, a second 16-hex part and ".log".
        /// </summary>
        private static readonly Regex RuntimeName = new Regex("\\A[A-Za-z0-9_-]+--[0-9a-fA-F]{16}--run-[0-9]+-[0-9a-fA-F]{16}\\.log\\z", RegexOptions.CultureInvariant);
        private static readonly Regex StartupName = new Regex("\\Astartup-[0-9a-f]{32}\\.jsonl\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only these top-level file names are allowed, ignoring case; the marker file is one of
        /// them, so it is counted in Files and Bytes.
        /// </summary>
        private static readonly HashSet<string> TopNames = new HashSet<string>(new[]{
            ".mo-integrated-report","monitor.txt","summary.txt","system.txt",
            "driver-files.txt","driver-service.txt","code-integrity.txt","service-events.txt"}, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A snapshot taken by Inspect. Written is the later of the marker and archive write times
        /// in UTC, and Bytes is the total size of every listed file plus the archive.
        /// </summary>
        private sealed class Report {
            internal string Directory;
            internal string Archive;
            internal DateTime Written;
            internal long Bytes;
            internal List<string> Files = new List<string>();
            internal List<string> Subdirectories = new List<string>();
        }
        /// <summary>
        /// Prepare subtracts one report and MaximumReportBytes from these limits, which gives 19
        /// reports and 96 MiB and leaves room for one new report of up to 32 MiB.
        /// </summary>
        internal const int MaximumReports = 20;
        internal const long MaximumReportBytes = 32L * 1024L * 1024L;
        internal const long MaximumTotalBytes = 128L * 1024L * 1024L;
        /// <summary>
        /// File.GetAttributes throws if the path does not exist, so callers check for existence
        /// first or catch the exception.
        /// </summary>
        private static bool IsLink(string path) {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        /// <summary>
        /// Walks from the full path up through each parent until Path.GetDirectoryName returns null
        /// at the volume root, and rejects the path if any existing part of it is a reparse point.
        /// </summary>
        private static bool SafeAncestors(string path) {
            for (string part = Path.GetFullPath(path); part != null; part = Path.GetDirectoryName(part)) {
                if ((Directory.Exists(part) || File.Exists(part)) && IsLink(part)) return false;
            }
            return true;
        }
        private static string Root(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new IOException("Absolute diagnostic directory required.");
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            // The trailing separator is trimmed first, so "C:\" becomes "C:" and fails the length
            // check; this rejects volume roots as the diagnostic directory.
            if (full.Length <= 3 || !SafeAncestors(full)) throw new IOException("Diagnostic directory is not safe.");
            return full;
        }
        private static bool DirectChild(string root, string child) {
            // This matches only because Root trimmed the trailing separator, so the result has the
            // same form as what GetDirectoryName returns.
            return string.Equals(Path.GetDirectoryName(Path.GetFullPath(child)), root, StringComparison.OrdinalIgnoreCase);
        }
        private static Report Inspect(string root, string directory) {
            try {
                if (!DirectChild(root, directory) || !ReportName.IsMatch(Path.GetFileName(directory)) || !Directory.Exists(directory) || IsLink(directory)) return null;
                string marker = Path.Combine(directory,".mo-integrated-report");
                if (!File.Exists(marker) || IsLink(marker)) return null;
                using (FileStream stream=new FileStream(marker,FileMode.Open,FileAccess.Read,FileShare.Read))
                using (StreamReader reader=new StreamReader(stream,System.Text.Encoding.ASCII)) {
                    // The marker must hold at most 64 bytes and exactly this ASCII text with one
                    // newline; any other content means the folder is not treated as a report.
                    if (stream.Length > 64 || reader.ReadToEnd() != "MO-INTEGRATED-DIAGNOSTICS-v1\n") return null;
                }
                Report report = new Report{Directory=directory,Archive=directory+".zip",Written=File.GetLastWriteTimeUtc(marker)};
                // Take(33) stops enumeration early, so a folder with more than 32 entries is
                // rejected without listing all of them.
                string[] top = Directory.EnumerateFileSystemEntries(directory).Take(33).ToArray();
                if (top.Length > 32) return null;
                foreach (string entry in top) {
                    if (IsLink(entry)) return null;
                    if (File.Exists(entry)) {
                        if (!TopNames.Contains(Path.GetFileName(entry))) return null;
                        // checked makes an overflowing size sum throw, and the outer catch turns
                        // that into null.
                        report.Files.Add(entry); report.Bytes = checked(report.Bytes + new FileInfo(entry).Length);
                    } else if (Directory.Exists(entry)) {
                        string name=Path.GetFileName(entry);
                        if (name != "runtime-logs" && name != "launcher-logs") return null;
                        // Subfolders get the same early-stop limit, here 64 entries.
                        string[] children=Directory.EnumerateFileSystemEntries(entry).Take(65).ToArray();
                        if (children.Length > 64) return null;
                        foreach (string child in children) {
                            // Each child must be a plain file whose name matches the pattern for
                            // its folder, RuntimeName for runtime-logs and StartupName for
                            // launcher-logs.
                            if (!File.Exists(child) || IsLink(child) || !(name=="runtime-logs"?RuntimeName:StartupName).IsMatch(Path.GetFileName(child))) return null;
                            report.Files.Add(child); report.Bytes = checked(report.Bytes + new FileInfo(child).Length);
                        }
                        report.Subdirectories.Add(entry);
                    } else return null;
                }
                // A directory at the archive path disqualifies the report. An archive file adds to
                // the size, and a newer archive time makes the report count as younger.
                if (Directory.Exists(report.Archive)) return null;
                if (File.Exists(report.Archive)) {
                    if (IsLink(report.Archive)) return null;
                    report.Bytes = checked(report.Bytes + new FileInfo(report.Archive).Length);
                    DateTime archive = File.GetLastWriteTimeUtc(report.Archive);
                    if (archive > report.Written) report.Written = archive;
                }
                return report;
            } catch { return null; }
        }
        private static List<Report> Reports(string root) {
            // Every folder with the prefix counts toward the 256 limit, valid or not. Reports are
            // returned oldest first, which is the order Prune deletes them in.
            string[] directories = Directory.EnumerateDirectories(root,"MO-Diagnostics-*").Take(257).ToArray();
            if (directories.Length > 256) throw new DiagnosticStorageLimitException();
            return directories.Select(path => Inspect(root,path)).Where(report=>report!=null).OrderBy(report=>report.Written).ToList();
        }
        /// <summary>
        /// Inspects the folder again so it deletes what is there now, not the earlier snapshot. The
        /// marker is deleted last, so a removal cut short still leaves a folder that Inspect
        /// accepts and a later prune can finish. Directory.Delete with false succeeds only on
        /// folders already emptied.
        /// </summary>
        private static bool Remove(string root, Report report) {
            try {
                if (!SafeAncestors(root)) return false;
                Report current=Inspect(root,report.Directory);
                if (current == null) return false;
                if (File.Exists(current.Archive)){ if(!MODiagnostics.Collector.SafeTree(root,current.Archive))return false; File.Delete(current.Archive); }
                foreach (string file in current.Files.Where(p=>Path.GetFileName(p)!=".mo-integrated-report")) { if(!MODiagnostics.Collector.SafeTree(root,file))return false; File.Delete(file); }
                foreach (string dir in current.Subdirectories) { if(!MODiagnostics.Collector.SafeTree(root,dir))return false; Directory.Delete(dir,false); }
                string marker=Path.Combine(current.Directory,".mo-integrated-report");
                if(!MODiagnostics.Collector.SafeTree(root,marker))return false;
                File.Delete(marker); Directory.Delete(current.Directory,false); return true;
            } catch { return false; }
        }
        internal static void Prepare(string output, DateTime now) {
            string root=Root(output);
            Directory.CreateDirectory(root);
            // An example: with 19 kept reports at 96 MiB, a new report of 32 MiB brings the total
            // to exactly 20 reports and 128 MiB.
            Prune(root,now,MaximumReports-1,MaximumTotalBytes-MaximumReportBytes,null);
        }
        /// <summary>
        /// Runs in two passes, each on a fresh listing. The first deletes reports more than three
        /// days older than now, converted to UTC. The second deletes the oldest reports until both
        /// limits are met. The keep folder is never deleted.
        /// </summary>
        private static void Prune(string root, DateTime now, int count, long bytes, string keep) {
            List<Report> reports=Reports(root);
            foreach (Report report in reports.Where(r=>r.Directory!=keep && r.Written<now.ToUniversalTime().AddDays(-3))) Remove(root,report);
            reports=Reports(root);
            foreach (Report report in reports.ToArray()) {
                // The limits are checked before each removal, so with 22 reports and a count of 20
                // only the two oldest are removed.
                if (reports.Count<=count && reports.Sum(r=>r.Bytes)<=bytes) break;
                if (report.Directory!=keep && Remove(root,report)) reports.Remove(report);
            }
            // This throws when the limits still cannot be met, for example because a removal
            // failed or the kept report alone is over the byte limit.
            if (reports.Count>count || reports.Sum(r=>r.Bytes)>bytes) throw new DiagnosticStorageLimitException();
        }
        internal static bool ValidateArchive(string output, string archive) {
            if (string.IsNullOrEmpty(archive)) return false;
            string root=Root(output), path=Path.GetFullPath(archive);
            // The ".zip" check is case-sensitive, and the archive must sit directly in the root.
            if(!DirectChild(root,path) || !path.EndsWith(".zip",StringComparison.Ordinal) || !File.Exists(path))return false;
            return Inspect(root,path.Substring(0,path.Length-4))!=null;
        }
        internal static bool Finalize(string output, string archive, DateTime now) {
            // The folder path is the archive path without its last four characters, the ".zip"
            // extension.
            string root=Root(output), directory=archive.Substring(0,archive.Length-4);
            Report report=Inspect(root,directory);
            if(report==null)return false;
            // The size here includes the archive, so a report over 32 MiB is deleted and the
            // caller gets false.
            if(report.Bytes>MaximumReportBytes){Remove(root,report);return false;}
            Prune(root,now,MaximumReports,MaximumTotalBytes,directory);
            // Returns whether the archive still exists after pruning.
            return File.Exists(archive);
        }
    }
}
