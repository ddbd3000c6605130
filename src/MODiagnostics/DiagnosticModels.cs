/*
 * Field-only holders for event entries, event scan counts, log root descriptions and candidate log
 * files, with no methods.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace MODiagnostics {
    internal sealed class EventItem { public string Channel, Xml, Description, Activity, Key; public int Id; public long Record; }
    internal sealed class EventStats { public int Scanned, Related, Failures; public bool Capped; public string LastError=""; }
    internal sealed class LogRoot { public string Path, Guard, Label; }
    internal sealed class LogCandidate { public FileInfo File; public LogRoot Root; }
}
