/*
 * Builds a read-only diagnostic bundle for MO on the current machine and returns the path of a zip
 * file. It copies the tails of recent run and startup logs from the current user's folders and
 * hashes two driver files found beside each run log. It also pulls related CodeIntegrity and
 * Service Control Manager events from the last 24 hours and queries the services whose names it
 * finds in those logs. Run creates a uniquely named session folder with an owner marker, calls
 * Poll once, writes summary.txt and zips the folder. Text written by the collector passes through
 * Sanitize, and a shared 12-second stopwatch plus the version maps and capture sets limit and
 * deduplicate the work. When a fixture root is given, the log paths point under it, and the live
 * event, registry and service queries are replaced by an XML event fixture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace MODiagnostics {
/// <summary>
/// Holds the state for one collection session. Run creates the session folder that Write, Note and
/// the other file helpers use, so those helpers only work after Run has started. Dispose releases
/// nothing.
/// </summary>
internal sealed class Collector:IDisposable {
 const string Ci="Microsoft-Windows-CodeIntegrity/Operational";
 /// <summary>
 /// Size and count caps. MaxLogBytes is the run-log tail kept (256 KiB). MaxPackages is the number
 /// of newest files taken per poll in each category. MaxTotalLogs is shared by startup and runtime
 /// logs. MaxEvents limits saved events. The Max*Dirs and MaxScannedFiles values bound directory
 /// enumeration.
 /// </summary>
 const int MaxLogBytes=256*1024,MaxEvents=2000,MaxPackages=16,MaxTotalLogs=48,MaxRootDirs=64,MaxPackageDirs=256,MaxScannedFiles=2048,MaxServiceNames=32;
 /// <summary>
 /// Limit on the combined UTF-8 size of everything SaveEvent appends to both event output files.
 /// </summary>
 const long MaxEventOutputBytes=8L*1024*1024;
 /// <summary>
 /// Access masks for OpenSCManager and OpenService: connect to the manager, and query service
 /// status.
 /// </summary>
 const uint ScManagerConnect=1,ServiceQueryStatusAccess=4;
 /// <summary>
 /// Started in Run and read by BudgetExpired. Each capture loop checks it so that the whole
 /// collection stops after about 12 seconds.
 /// </summary>
 readonly Stopwatch budget=new Stopwatch();
 readonly string outputRoot,fixtureRoot;
 /// <summary>
 /// Maps a log id to "length:lastWriteTicks". A file whose size and timestamp are unchanged since
 /// its last copy is skipped.
 /// </summary>
 readonly Dictionary<string,string> logVersions=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// capturedLogs holds the ids of logs already written. eventKeys holds the keys of saved events,
 /// used both for deduplication and for the MaxEvents cap. relatedActivities holds
 /// "channel:activityId" pairs taken from related events.
 /// </summary>
 readonly HashSet<string> capturedLogs=new HashSet<string>(StringComparer.OrdinalIgnoreCase),eventKeys=new HashSet<string>(),relatedActivities=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Code 3089 events that carry an activity id but have no direct match wait here until a related
 /// event with the same channel and activity appears.
 /// </summary>
 readonly IDictionary<string,EventItem> pending=new Dictionary<string,EventItem>();
 /// <summary>
 /// One entry per event channel. Run must add an entry before CaptureEvents or SaveEvent uses that
 /// channel, because both index this dictionary directly.
 /// </summary>
 readonly Dictionary<string,EventStats> stats=new Dictionary<string,EventStats>();
 readonly HashSet<string> warnings=new HashSet<string>();
 readonly Dictionary<string,string> driverHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
 readonly HashSet<string> serviceNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Running total compared against MaxEventOutputBytes in SaveEvent.
 /// </summary>
 long eventOutputBytes;
 bool budgetWarning;
 /// <summary>
 /// Receives a sanitized message together with the captured log and event counts. Poll passes null
 /// as the message to signal a finished snapshot with no text.
 /// </summary>
 public Action<string,int,int> Notify;
 /// <summary>
 /// Starts empty, and every service report Poll builds is non-empty, so the first report is always
 /// appended to driver-service.txt.
 /// </summary>
 string session,previousState="";
 DateTime started;
 int snapshots;
 public Collector(string output,string fixture) { outputRoot=output; fixtureRoot=fixture; }
 public void Dispose() { }
 /// <summary>
 /// Returns true once 12000 ms have elapsed. The warning is issued only the first time, through the
 /// budgetWarning flag.
 /// </summary>
 bool BudgetExpired(){
  if(budget.ElapsedMilliseconds<12000){return false;}
  if(!budgetWarning){budgetWarning=true;Warn("采集达到时间上限，已保存可获取的记录。");}
  return true;
 }
 /// <summary>
 /// Applies the redactions in order. For example, "C:\Users\name\AppData" becomes
 /// "C:\Users\[user]\AppData", "token=abc" becomes "token=[redacted]", and "Bearer xyz" becomes
 /// "Bearer [redacted]". A null input returns an empty string.
 /// </summary>
 public static string Sanitize(string text) {
  if (string.IsNullOrEmpty(text)) { return text ?? ""; }
  text=Regex.Replace(text,@"(?i)(\\Users\\)[^\\\r\n""<>]+","$1[user]");
  text=Regex.Replace(text,@"(?i)(/Users/)[^/\r\n""<>]+","$1[user]");
  text=Regex.Replace(text,@"\bS-1-5-21-\d+-\d+-\d+(?:-\d+)?\b","[user-sid]",RegexOptions.IgnoreCase);
  // When the key part before the first '=' or ':' on a line contains a keyword, everything after
  // that separator on the line is replaced.
  text=Regex.Replace(text,@"(?im)^(\s*[^\r\n=:]*(?:password|passwd|secret|token|card_?key|license_?key|卡密)[^\r\n=:]*[=:])[^\r\n]*","$1[redacted]");
  // Also catches a keyword anywhere in a line when it is followed by at most five characters and
  // then '=' or ':'. The rest of that line is redacted.
  text=Regex.Replace(text,@"(?im)((?:password|passwd|secret|token|api[ _-]*key|x-api-key|card[ _-]*key|license[ _-]*key|卡密|密码)[^=:\r\n]{0,5}[=:])[^\r\n]*","$1[redacted]");
  text=Regex.Replace(text,@"(?i)\bBearer\s+[A-Za-z0-9._~+/-]+=*","Bearer [redacted]");
  // Blanks the machine name element found in event XML.
  return Regex.Replace(text,@"(?i)<Computer>[^<]*</Computer>","<Computer>REDACTED</Computer>");
 }
 /// <summary>
 /// Returns the SHA-256 digest as 64 lowercase hex characters with no dashes.
 /// </summary>
 public static string Hash(byte[] data) { using (SHA256 h=SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(data)).Replace("-","").ToLowerInvariant(); } }
 /// <summary>
 /// Overwrites a file under the session folder, which may include a subfolder, with sanitized text
 /// in UTF-8 with a BOM.
 /// </summary>
 void Write(string name,string text) { File.WriteAllText(Path.Combine(session,name),Sanitize(text),new UTF8Encoding(true)); }
 /// <summary>
 /// Appends a local-time stamped line to monitor.txt, then forwards the same sanitized text with
 /// the current counts to Notify.
 /// </summary>
 void Note(string text) {
  text=Sanitize(text);
  File.AppendAllText(Path.Combine(session,"monitor.txt"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")+" "+text+Environment.NewLine,new UTF8Encoding(true));
  if(Notify!=null) {Notify(text,capturedLogs.Count,eventKeys.Count);}
 }
 /// <summary>
 /// Identical warning texts are recorded only once. The set is also listed at the end of
 /// summary.txt.
 /// </summary>
 void Warn(string text) {if(warnings.Add(text)) {Note(text);}}
 /// <summary>
 /// The order matters: the session folder and its subfolders must exist before any capture writes
 /// into them, and the summary is written before the folder is zipped.
 /// </summary>
 public string Run() {
  started=DateTime.UtcNow;budget.Start();Directory.CreateDirectory(outputRoot);
  // Refuses an output root that is, or sits under, a reparse point.
  if(!SafeTree(outputRoot,outputRoot)){throw new IOException("Diagnostic output is a link.");}
  // The name uses the local time plus six hex characters of a new GUID, so two runs in the same
  // second still get different names.
  session=Path.Combine(outputRoot,"MO-Diagnostics-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
  if(Directory.Exists(session) || File.Exists(session) || File.Exists(session+".zip")) {throw new IOException("Diagnostic report already exists.");}
  Directory.CreateDirectory(session);
  // FileMode.CreateNew fails if the marker already exists. The file holds OwnerMagic as ASCII.
  using(FileStream marker=new FileStream(Path.Combine(session,OwnerMarker),FileMode.CreateNew,FileAccess.Write,FileShare.Read)) {
   byte[] header=Encoding.ASCII.GetBytes(OwnerMagic);marker.Write(header,0,header.Length);
  }
  Directory.CreateDirectory(Path.Combine(session,"runtime-logs"));Directory.CreateDirectory(Path.Combine(session,"launcher-logs"));
  stats[Ci]=new EventStats();stats["System"]=new EventStats();
  Note("正在采集已有诊断记录。");
  Write("system.txt",fixtureRoot==null?SystemInformation():"SELF TEST: fixture only; no live machine queries");
  // Looks back 24 hours from the start time. Passing first as true selects the larger per-channel
  // event limits.
  DateTime since=started.AddHours(-24);Poll(since,true);
  Note("正在整理诊断压缩包。");WriteSummary();
  // The zip sits next to the session folder, contains only the folder's contents, and the folder
  // itself is left in place.
  string zip=session+".zip";ZipFile.CreateFromDirectory(session,zip,CompressionLevel.Optimal,false);return zip;
 }
 /// <summary>
 /// Captures one snapshot. Logs are read first so that the service names they contain are known
 /// before the service query runs.
 /// </summary>
 void Poll(DateTime since,bool first) {
  CaptureStartupLogs();CaptureRuntimeLogs();
  if(fixtureRoot==null) {
   // The limits are 1500 CodeIntegrity and 1000 System events on the first snapshot, and 400 and
   // 300 afterwards.
   if(!BudgetExpired()) CaptureEvents(Ci,since,first?1500:400);
   if(!BudgetExpired()) CaptureEvents("System",since,first?1000:300);
   if(!BudgetExpired()) {
    // Queries the services in sorted order. The report is appended only when it differs from the
    // previous one, so repeated snapshots do not duplicate text.
    string state=string.Join(Environment.NewLine,serviceNames.OrderBy(n=>n).Take(MaxServiceNames).Select(ServiceInformation));
    if(serviceNames.Count==0){state="No validated project service name found in collected logs; unrelated services not queried.";}
    if(state!=previousState) {File.AppendAllText(Path.Combine(session,"driver-service.txt"),DateTime.UtcNow.ToString("O")+Environment.NewLine+Sanitize(state)+Environment.NewLine,new UTF8Encoding(true));previousState=state;}
   }
  } else {
   string file=Path.Combine(fixtureRoot,"event-fixture.xml");
   if(File.Exists(file)) {
    // With XmlResolver set to null, external resources referenced by the fixture are not resolved.
    // Each Event child is parsed as a CodeIntegrity event.
    XmlDocument doc=new XmlDocument();doc.XmlResolver=null;doc.Load(file);List<EventItem> items=new List<EventItem>();
    foreach(XmlNode n in doc.DocumentElement.ChildNodes) {if(n.LocalName=="Event"){items.Add(ParseEvent(Ci,n.OuterXml,"fixture"));}}
    FilterEvents(Ci,items);
   }
  }
  // Counts completed snapshots for the summary.
  snapshots++;if(Notify!=null){Notify(null,capturedLogs.Count,eventKeys.Count);}
 }
 /// <summary>
 /// Returns true when path equals root or lies under it, and no element from path up to root is a
 /// reparse point. For example, with root "C:\A" the prefix is "C:\A\", so "C:\AB" fails both the
 /// prefix and the equality test.
 /// </summary>
 public static bool SafeTree(string root,string path) {
  string prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,full=Path.GetFullPath(path);
  if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase) && !string.Equals(full,prefix.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) {return false;}
  // Walks up through parent folders and stops once the name is shorter than root without its
  // trailing separator, so root itself is checked too.
  for(string cur=full;cur!=null && cur.Length>=prefix.Length-1;cur=Path.GetDirectoryName(cur))
   if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0) {return false;}
  return true;
 }
 /// <summary>
 /// Collects existing roots in a fixed order: fixture, RuntimeData, RuntimeLogs, the shared cache,
 /// then RobRunData under product folders named by 64 hex characters. Each root keeps a guard
 /// folder that later SafeTree checks use.
 /// </summary>
 public static List<LogRoot> DiscoverRoots(string localMO,string shared,string directFixture=null) {
  List<LogRoot> roots=new List<LogRoot>();
  Action<string,string,string> add=(p,guard,label)=>{if(Directory.Exists(p)&&SafeTree(guard,p)){roots.Add(new LogRoot{Path=p,Guard=guard,Label=label});}};
  if(directFixture!=null) { add(directFixture,directFixture,"fixture-legacy"); }
  add(Path.Combine(localMO,"RuntimeData"),localMO,"local-legacy");
  add(Path.Combine(localMO,"RuntimeLogs"),localMO,"local-diagnostics");add(shared,shared,"shared-cache");
  string[] direct=new[]{Path.Combine(localMO,"Runtime"),Path.Combine(localMO,"SecureIntegratedV1","Runtime")};
  for(int i=0;i<direct.Length;i++) {
   string runtime=direct[i];if(!Directory.Exists(runtime) || !SafeTree(localMO,runtime)){continue;}int count=0;
   foreach(string product in Directory.EnumerateDirectories(runtime)) {
    // Looks at only the first 64 subfolders of each runtime folder.
    if(++count>MaxRootDirs){break;}
    // The label combines a prefix taken from the runtime folder's index with the first 12
    // characters of the product hash.
    if(Regex.IsMatch(Path.GetFileName(product),"\\A[0-9a-fA-F]{64}\\z") && SafeTree(localMO,product)){add(Path.Combine(product,"RobRunData"),localMO,(i==0?"local-runtime-":"cloud-runtime-")+Path.GetFileName(product).Substring(0,12));}
   }
  }
  return roots;
 }
 /// <summary>
 /// Accepts one fixed name or the fixed prefix followed by 64 hex characters. Null fails because it
 /// is matched as an empty string.
 /// </summary>
 public static bool ValidServiceName(string name) { return name=="RobRunRecovered_6e344546" || Regex.IsMatch(name??"","\\ARobRun_00395a2c_[0-9a-fA-F]{64}\\z"); }
 public const string OwnerMarker=".mo-integrated-report",OwnerMagic="MO-INTEGRATED-DIAGNOSTICS-v1\n";
 /// <summary>
 /// Matches whole lines of the form "driver_service_name=X" or "existing_matching_driver_service=X
 /// path=...". The "\r?$" lets CRLF lines match. Results are validated, deduplicated ignoring case,
 /// and capped at 32.
 /// </summary>
 public static string[] ExtractServiceNames(string log) { return Regex.Matches(log ?? "",@"(?m)^(?:driver_service_name=(?<service>[^\r\n]+)|existing_matching_driver_service=(?<service>[^ \t\r\n]+)[ \t]+path=\S[^\r\n]*)\r?$").Cast<Match>().Select(m=>m.Groups["service"].Value.Trim()).Where(ValidServiceName).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxServiceNames).ToArray(); }
 void CaptureRuntimeLogs() {
  try {
   // In fixture mode, every path is redirected under the fixture root.
   string realLocal=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),localMO=fixtureRoot==null?Path.Combine(realLocal,"MO"):Path.Combine(fixtureRoot,"mockMO");
   string shared=fixtureRoot==null?@"E:\GPT\Cache\RobRunRecoveredRunner":Path.Combine(fixtureRoot,"shared-cache");
   List<LogRoot> roots=DiscoverRoots(localMO,shared,fixtureRoot);
   List<LogCandidate> items=new List<LogCandidate>();int scannedDirs=0,scannedFiles=0;
   foreach(LogRoot root in roots) {
    if(BudgetExpired()) {
     break;
    }
    // These counters span all roots, so hitting the cap in one root also skips the roots after it.
    if(scannedDirs>=MaxPackageDirs || scannedFiles>=MaxScannedFiles){break;}
    foreach(string package in Directory.EnumerateDirectories(root.Path)) {
     // The counter is increased before the test, so the 257th folder triggers the warning and ends
     // that root's scan.
     if(++scannedDirs>MaxPackageDirs || scannedFiles>=MaxScannedFiles){Warn("已达到本轮目录或文件扫描上限，部分日志可能未收集。");break;}
     // A package folder name must be exactly 16 hex characters.
     if(!Regex.IsMatch(Path.GetFileName(package),"\\A[0-9a-fA-F]{16}\\z") || !SafeTree(root.Guard,package)){continue;}
     foreach(string logPath in Directory.EnumerateFiles(package,"run-*.log")) {
      if(++scannedFiles>MaxScannedFiles){Warn("已达到本轮 2048 份文件扫描上限。");break;}
      // A log name must be "run-<digits>-<16 hex>.log". Other matches of the wildcard are ignored.
      if(!Regex.IsMatch(Path.GetFileName(logPath),"\\Arun-\\d+-[0-9a-fA-F]{16}\\.log\\z") || !SafeTree(root.Guard,logPath)){continue;}
      items.Add(new LogCandidate{File=new FileInfo(logPath),Root=root});
     }
    }
   }if(roots.Count==0){Warn("未找到当前用户的 MO 日志目录；未扫描其他账户或其他磁盘目录。");}
   // Takes the 16 most recently written candidates across all roots.
   List<LogCandidate> fresh=items.OrderByDescending(c=>c.File.LastWriteTimeUtc).Take(MaxPackages).ToList();
   if(items.Count==0) { Warn("尚未发现符合格式的 run 日志。"); }
   foreach(LogCandidate candidate in fresh) {
    if(BudgetExpired()){break;}
    FileInfo logFile=candidate.File;
    try {
    // The id combines root label, package and file name, and becomes the output file name. The
    // version value detects changes.
    string logId=candidate.Root.Label+"--"+logFile.Directory.Name+"--"+logFile.Name,version=logFile.Length+":"+logFile.LastWriteTimeUtc.Ticks;string oldVersion;
    if(logVersions.TryGetValue(logId,out oldVersion) && oldVersion==version) { continue; }
    bool alreadyCaptured=capturedLogs.Contains(logId);
    // New logs stop at 48, but logs that are already captured can still be refreshed.
    if(!alreadyCaptured && capturedLogs.Count>=MaxTotalLogs) { Warn("已达到 48 份运行日志上限。");continue; }
    // Sharing ReadWrite and Delete lets the writing process keep appending to the file, or remove
    // it, while it is being read.
    using(FileStream input=new FileStream(logFile.FullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
     // For example, a 300 KiB file is read from offset 44 KiB, giving exactly 262144 bytes.
     bool trimmed=input.Length>MaxLogBytes;if(trimmed){input.Seek(-MaxLogBytes,SeekOrigin.End);}
     byte[] buffer=new byte[(int)Math.Min(MaxLogBytes,input.Length)];int offset=0,read;
     // Read may return fewer bytes than requested, so the loop continues until the buffer is full
     // or the stream ends.
     while(offset<buffer.Length && (read=input.Read(buffer,offset,buffer.Length-offset))>0){offset+=read;}
     string text=Encoding.UTF8.GetString(buffer,0,offset);
     // The first line of a trimmed tail is probably cut, so it is dropped and a notice is put in
     // its place.
     if(trimmed){int newline=text.IndexOf('\n');text="[仅保留末尾 256 KiB；首个不完整行已略过]\r\n"+(newline>=0?text.Substring(newline+1):"");}
     // Service names stop accumulating at 32, even across several logs.
     foreach(string service in ExtractServiceNames(text)){if(serviceNames.Count<MaxServiceNames) serviceNames.Add(service);}
     string display="source_root="+candidate.Root.Label+"\r\n"+"source_package="+logFile.Directory.Name+"\r\n"+"source_log="+logFile.Name+"\r\n"+"source_last_write_utc="+logFile.LastWriteTimeUtc.ToString("O")+"\r\n"+"source_length="+logFile.Length+"\r\n\r\n";
     // The output keeps the ".log" extension of the source file, which the 4551 scan in
     // WriteSummary relies on. The version is stored only after the write succeeds.
     Write(Path.Combine("runtime-logs",logId),display+text);logVersions[logId]=version;
    }
    bool isNew=capturedLogs.Add(logId);if(isNew){Note("已收集运行日志："+logFile.Name);}
    // Hashes the two fixed driver names if they are present in the same package folder.
    RecordDriver(candidate.Root.Guard,logFile.Directory.FullName,"vdB24yUd.sys");RecordDriver(candidate.Root.Guard,logFile.Directory.FullName,"My_Driver.sys");
    }catch(Exception ex){Warn("运行日志读取失败："+logFile.Name+"；"+ex.GetType().Name+" "+ex.Message);}
   }
  } catch(Exception ex) { Warn("运行目录读取失败："+ex.GetType().Name+" "+ex.Message); }
 }
 /// <summary>
 /// Works like the runtime log capture, but keeps a 64 KiB tail, uses "launcher--" ids counted in
 /// the shared 48-log cap, and ends the loop once that cap is hit.
 /// </summary>
 void CaptureStartupLogs() {
  string realLocal=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
  string localMO=fixtureRoot==null?Path.Combine(realLocal,"MO"):Path.Combine(fixtureRoot,"mockMO");
  string folder=Path.Combine(localMO,"StartupDiagnostics");if(!Directory.Exists(folder)) { return; }
  try {
   if(!SafeTree(localMO,folder)) { Warn("启动日志目录为链接或超出允许范围，已跳过。"); return; }
   List<FileInfo> all=new List<FileInfo>();int scanned=0;
   foreach(string path in Directory.EnumerateFiles(folder,"startup-*.jsonl")) {
    if(++scanned>256) { Warn("启动日志扫描达到 256 份上限。"); break; }
    // Only lowercase 32-hex names are accepted, and only when they resolve inside the MO folder.
    if(Regex.IsMatch(Path.GetFileName(path),"\\Astartup-[0-9a-f]{32}\\.jsonl\\z") && SafeTree(localMO,path)) { all.Add(new FileInfo(path)); }
   }
   foreach(FileInfo file in all.OrderByDescending(f=>f.LastWriteTimeUtc).Take(MaxPackages)) {
    string id="launcher--"+file.Name,version=file.Length+":"+file.LastWriteTimeUtc.Ticks;string oldVersion;
    if(logVersions.TryGetValue(id,out oldVersion) && oldVersion==version) { continue; }
    if(!capturedLogs.Contains(id) && capturedLogs.Count>=MaxTotalLogs) { Warn("已达到 48 份日志总上限。"); break; }
    using(FileStream input=new FileStream(file.FullName,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
     bool trimmed=input.Length>64*1024;if(trimmed){input.Seek(-64*1024,SeekOrigin.End);}
     byte[] buffer=new byte[(int)Math.Min(64*1024,input.Length)];int offset=0,read;
     while(offset<buffer.Length && (read=input.Read(buffer,offset,buffer.Length-offset))>0){offset+=read;}
     string text=Encoding.UTF8.GetString(buffer,0,offset);
     if(trimmed){int newline=text.IndexOf('\n');text=newline>=0?text.Substring(newline+1):"";Warn("启动日志超过 64 KiB，已只保留完整尾行。");}
     Write(Path.Combine("launcher-logs",file.Name),text);
    }logVersions[id]=version;if(capturedLogs.Add(id)){Note("已收集启动日志："+file.Name);}
   }
  } catch(Exception ex) { Warn("启动日志读取失败："+ex.GetType().Name); }
 }
 /// <summary>
 /// Skips a driver file whose size and timestamp are unchanged. The 16 MiB cap is checked both
 /// before and after opening, because the file can change between the two checks.
 /// </summary>
 void RecordDriver(string root,string dir,string name) {
  string file=Path.Combine(dir,name);if(!File.Exists(file) || !SafeTree(root,file)){return;}
  FileInfo info=new FileInfo(file);string version=info.Length+":"+info.LastWriteTimeUtc.Ticks;string oldVersion;
  if(driverHashes.TryGetValue(file,out oldVersion) && oldVersion==version){return;}
  if(info.Length>16*1024*1024){Warn("驱动文件超过 16 MiB，未计算哈希。");return;}
  using(FileStream input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
   long length=input.Length;
   if(length>16*1024*1024){Warn("驱动文件打开后超过 16 MiB，未计算哈希。");return;}
   byte[] data=new byte[(int)length];int offset=0,read;
   while(offset<data.Length && (read=input.Read(data,offset,data.Length-offset))>0){offset+=read;}
   // A short read, or an extra byte after the expected length, means the file changed while it was
   // being read. No hash is recorded in that case.
   if(offset!=data.Length || input.ReadByte()!=-1){Warn("驱动文件读取期间大小变化，未记录哈希。");return;}
   string hash=Hash(data);
   // The line is sanitized, so user names in the path are masked.
   File.AppendAllText(Path.Combine(session,"driver-files.txt"),Sanitize("file="+file+"\r\nlength="+info.Length+"\r\nsha256="+hash+"\r\nlast_write_utc="+info.LastWriteTimeUtc.ToString("O")+"\r\n\r\n"),new UTF8Encoding(true));
  }
  // The version is stored only after a successful hash, so a skipped or failed file is tried again
  // on the next poll.
  driverHashes[file]=version;
 }
 /// <summary>
 /// Reads the channel newest-first from the given start time. Records are collected into a batch
 /// and then passed to FilterEvents. Any failure is counted in the channel stats and does not stop
 /// the other captures.
 /// </summary>
 void CaptureEvents(string channel,DateTime since,int limit) {
  EventStats stat=stats[channel];
  try {
   // On the System channel, only events from the Service Control Manager provider are requested.
   string utc=since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),filter="*[System[TimeCreated[@SystemTime >= '"+utc+"']"+(channel=="System"?" and Provider[@Name='Service Control Manager']":"")+"]]";
   EventLogQuery query=new EventLogQuery(channel,PathType.LogName,filter){ReverseDirection=true};List<EventItem> batch=new List<EventItem>();
   using(EventLogReader reader=new EventLogReader(query)) {
    // Runs limit+1 times: reaching index limit with a non-null record proves more events exist,
    // which marks the batch as capped.
    for(int i=0;i<=limit;i++) {
     if(BudgetExpired()) { break; }
     using(EventRecord record=reader.ReadEvent(TimeSpan.FromSeconds(2))) {
      if(record==null) { break; }
      if(i==limit) { stat.Capped=true;Warn(channel+" 查询达到单批上限，部分较早事件可能未收集。"); break; }
      // Events whose XML is longer than 131072 characters are skipped without being parsed.
      string xml=record.ToXml();if(xml.Length>131072) { Warn(channel+" 存在超大事件，已跳过。");continue; }
      string description="";
      // FormatDescription is called only for events that are related to the project.
      if(Related(xml)) { try { description=record.FormatDescription()??"";} catch(Exception ex) { description="Description unavailable: "+ex.GetType().Name; } }
      batch.Add(ParseEvent(channel,xml,description));stat.Scanned++;
     }
    }
   }FilterEvents(channel,batch);
  } catch(Exception ex) { stat.Failures++;stat.LastError=ex.GetType().Name+" "+ex.Message; Warn(channel+" 读取失败："+stat.LastError+"；如为权限不足，可先保存当前报告；缺少权限的系统记录不会阻止其他日志导出。"); }
 }
 /// <summary>
 /// Matches either driver file name, either project service name form, or a "\MO\RuntimeData\"
 /// path, ignoring case.
 /// </summary>
 public static bool Related(string text) { return Regex.IsMatch(text??"","(?i)(?:\\b(?:My_Driver|vdB24yUd)\\.sys\\b|\\bRobRunRecovered_6e344546\\b|\\bRobRun_00395a2c_[0-9a-f]{64}\\b|\\\\MO\\\\RuntimeData\\\\)"); }
 /// <summary>
 /// Throws if the System element is missing. A missing or unparsable id or record number becomes 0.
 /// An all-zero activity GUID is treated as no activity. The key uses the first 16 hex characters
 /// of the XML hash.
 /// </summary>
 public static EventItem ParseEvent(string channel,string xml,string description) {
  XmlDocument doc=new XmlDocument();doc.XmlResolver=null;doc.LoadXml(xml);
  XmlNamespaceManager ns=new XmlNamespaceManager(doc.NameTable);ns.AddNamespace("e","http://schemas.microsoft.com/win/2004/08/events/event");
  XmlNode sys=doc.SelectSingleNode("/e:Event/e:System",ns);if(sys==null){throw new InvalidDataException("Event System is missing");}
  Func<string,string> text=n=>{XmlNode node=sys.SelectSingleNode("e:"+n,ns);return node==null?"":node.InnerText;};
  int id;int.TryParse(text("EventID"),out id);long record;long.TryParse(text("EventRecordID"),out record);
  XmlNode correlation=sys.SelectSingleNode("e:Correlation",ns);string activity=correlation==null||correlation.Attributes["ActivityID"]==null?"":correlation.Attributes["ActivityID"].Value;if(activity=="{00000000-0000-0000-0000-000000000000}"){activity="";}
  return new EventItem{Channel=channel,Xml=xml,Description=description,Id=id,Record=record,Activity=activity,Key=channel+":"+record+":"+Hash(Encoding.UTF8.GetBytes(xml)).Substring(0,16)};
 }
 /// <summary>
 /// The first pass gathers activities from every related event, so an event is matched regardless
 /// of where it sits in the batch. Unmatched 3089 events wait in pending and are saved by a later
 /// pass when their activity turns up.
 /// </summary>
 public void FilterEvents(string channel,List<EventItem> batch) {
  foreach(EventItem item in batch){if(Related(item.Xml) && !string.IsNullOrEmpty(item.Activity)){relatedActivities.Add(channel+":"+item.Activity);}}
  foreach(EventItem item in batch) {
   bool wanted=Related(item.Xml)||(!string.IsNullOrEmpty(item.Activity)&&relatedActivities.Contains(channel+":"+item.Activity));
   if(wanted){SaveEvent(item);} else if(item.Id==3089 && !string.IsNullOrEmpty(item.Activity)) {
    // An existing key can always be updated, but new keys stop at 1500.
    if(pending.ContainsKey(item.Key) || pending.Count<1500) { pending[item.Key]=item; }
    else { Warn("签名关联缓存已达到 1500 条；部分没有直接文件名的签名事件可能未收集。"); }
   }
  }
  // Iterates over a copy because matched items are removed from pending inside the loop.
  foreach(EventItem item in pending.Values.ToArray()) if(relatedActivities.Contains(item.Channel+":"+item.Activity)) {SaveEvent(item);pending.Remove(item.Key);}
 }
 /// <summary>
 /// Ignores duplicates, stops after 2000 events, and rejects an entry that would push the sanitized
 /// output past 8 MiB. The subtraction form compares against the remaining space.
 /// </summary>
 void SaveEvent(EventItem e) {
  if(eventKeys.Count>=MaxEvents || eventKeys.Contains(e.Key)) {return;}
  string file=e.Channel==Ci?"code-integrity.txt":"service-events.txt";
  string output=Sanitize("\r\n===== Event "+e.Id+" / Record "+e.Record+" / Activity "+e.Activity+" =====\r\n"+e.Description+"\r\n"+e.Xml+"\r\n");
  int bytes=Encoding.UTF8.GetByteCount(output);
  if(bytes>MaxEventOutputBytes-eventOutputBytes){Warn("系统事件达到 8 MiB 上限，部分记录未收集。");return;}
  eventOutputBytes+=bytes;
  eventKeys.Add(e.Key);stats[e.Channel].Related++;
  File.AppendAllText(Path.Combine(session,file),output,new UTF8Encoding(true));
  Note("已捕获系统事件："+(e.Channel==Ci?"CodeIntegrity":"服务")+" / "+e.Id);
 }
 /// <summary>
 /// Reads the 64-bit view without expanding environment variables. A missing key or value prints a
 /// placeholder, and any exception is reported inline instead of being thrown.
 /// </summary>
 static string ReadRegistry(string path,params string[] names) {
  StringBuilder b=new StringBuilder();b.AppendLine(@"HKLM\"+path);
  try {
   using(RegistryKey machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)) using(RegistryKey key=machine.OpenSubKey(path,false)) {
    foreach(string name in names) {
     object value=key==null?null:key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
     b.AppendLine("  "+name+"="+(value==null?"<未配置/不存在；不等于关闭>":Convert.ToString(value)));
    }
   }
  } catch(Exception ex) { b.AppendLine("  READ_ERROR="+ex.GetType().Name+" "+ex.Message); }
  return b.ToString();
 }
 /// <summary>
 /// Records runtime, time zone, elevation and selected policy-related registry values. Failures are
 /// written into the text instead of stopping the report.
 /// </summary>
 static string SystemInformation() {
  StringBuilder b=new StringBuilder();
  b.AppendLine("Collector=1.1.0\r\nCapturedUTC="+DateTime.UtcNow.ToString("O"));
  b.AppendLine("OS64Bit="+Environment.Is64BitOperatingSystem+"\r\nProcess64Bit="+Environment.Is64BitProcess+"\r\nCLR="+Environment.Version);
  b.AppendLine("TimeZone="+TimeZoneInfo.Local.Id+"\r\nCurrentUTCOffset="+TimeZoneInfo.Local.GetUtcOffset(DateTime.Now));
  try { using(WindowsIdentity identity=WindowsIdentity.GetCurrent()) { b.AppendLine("Elevated="+(new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))); } }
  catch(Exception ex) { b.AppendLine("ElevationRead="+ex.GetType().Name); }
  b.AppendLine(ReadRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion","ProductName","DisplayVersion","CurrentBuildNumber","UBR","InstallationType"));
  b.AppendLine("下列为配置值，只作线索；不能单凭注册表判断正在生效的拦截策略。");
  b.AppendLine(ReadRegistry(@"SYSTEM\CurrentControlSet\Control\DeviceGuard","EnableVirtualizationBasedSecurity"));
  b.AppendLine(ReadRegistry(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity","Enabled"));
  b.AppendLine(ReadRegistry(@"SYSTEM\CurrentControlSet\Control\CI\Config","VulnerableDriverBlocklistEnable"));
  b.AppendLine(ReadRegistry(@"SYSTEM\CurrentControlSet\Control\CI\Policy","VerifiedAndReputablePolicyState"));
  b.AppendLine(ReadRegistry(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State","UEFISecureBootEnabled"));
  return b.ToString();
 }
 /// <summary>
 /// Invalid names are never queried. Registry values are read first, then the live status from the
 /// service manager. Handles are closed in finally blocks.
 /// </summary>
 static string ServiceInformation(string name) {
  if(!ValidServiceName(name)) { return "Invalid project service name; no query performed."; }
  StringBuilder b=new StringBuilder();b.AppendLine("service="+name);
  b.AppendLine(ReadRegistry(@"SYSTEM\CurrentControlSet\Services\"+name,"ImagePath","Type","Start","ErrorControl"));
  IntPtr scm=OpenSCManager(null,null,ScManagerConnect);
  if(scm==IntPtr.Zero){b.AppendLine("SCM_QUERY_ERROR="+Marshal.GetLastWin32Error());return b.ToString();}
  try {
   IntPtr service=OpenService(scm,name,ServiceQueryStatusAccess);
   // Win32 error 1060 is the code Windows returns when no such service is installed.
   if(service==IntPtr.Zero){b.AppendLine("SERVICE_QUERY_ERROR="+Marshal.GetLastWin32Error()+" (1060 means service absent)");return b.ToString();}
   try {
    ServiceStatus status;
    // The state is printed as the raw numeric value returned by Windows.
    if(QueryServiceStatus(service,out status)){b.AppendLine("State="+status.State+"\r\nWin32ExitCode="+status.Win32Exit+"\r\nServiceExitCode="+status.ServiceExit);}else{b.AppendLine("STATUS_QUERY_ERROR="+Marshal.GetLastWin32Error());}
   } finally { CloseServiceHandle(service); }
  } finally { CloseServiceHandle(scm); }
  return b.ToString();
 }
 /// <summary>
 /// Builds summary.txt from the counters, per-channel stats and collected warnings. It must run
 /// before the session folder is zipped.
 /// </summary>
 void WriteSummary() {
  StringBuilder b=new StringBuilder();
  b.AppendLine("MO 只读诊断报告 / Collector 1.1.0");
  b.AppendLine("StartedUTC="+started.ToString("O")+"\r\nFinishedUTC="+DateTime.UtcNow.ToString("O")+"\r\nSnapshots="+snapshots);
  // Startup logs are identified by their id prefix. The remaining captured logs are counted as
  // runtime logs.
  int launcherCount=capturedLogs.Count(k=>k.StartsWith("launcher--",StringComparison.Ordinal));
  b.AppendLine("RuntimeLogs="+(capturedLogs.Count-launcherCount)+"\r\nStartupLogs="+launcherCount+"\r\nCollectedLogs="+capturedLogs.Count+"\r\nRelatedEvents="+eventKeys.Count);
  b.AppendLine("\r\n范围：当前用户 MO\\RuntimeData、MO\\RuntimeLogs、MO\\Runtime 或 MO\\SecureIntegratedV1\\Runtime 中64位哈希目录下 RobRunData，以及 E:\\GPT\\Cache\\RobRunRecoveredRunner 的16位包目录。仅合法 run 日志：每轮最近16份，累计最多48份，每份末尾256KiB。最多各64个runtime目录、本轮256个包目录和2048个文件。只读取相关 CodeIntegrity / Service Control Manager 事件，以及日志中符合项目命名的最多32个服务。未枚举全部服务或其他用户目录。");
  b.AppendLine("不读取 MO\\Config、卡密配置、设备标识文件，不读取进程内存，不安装或启动驱动，不更改系统策略，不执行目标软件，不联网或自动上传。");
  b.AppendLine("另收集当前用户 MO\\StartupDiagnostics\\startup-<32位小写GUID>.jsonl：最近16份、每份末尾64KiB，与其他日志共用48份总上限。未部署新版登录器时该目录可不存在。");
  b.AppendLine("用户名路径、用户SID、Computer字段和常见凭据字段已遮盖；错误码、包ID、事件关联ID保留。文件名与安装路径仍可能出现在诊断内容中。");
  b.AppendLine("本次仅采集一份快照，系统事件总量上限8 MiB；源程序未写入或已清理的日志无法恢复。事件扫描/数量有上限，不保证收集所有系统事件。注册表值不等同于实际运行策略。原始文件未改动。");
  foreach(KeyValuePair<string,EventStats> kv in stats) {b.AppendLine("\r\nChannel="+kv.Key+"\r\nScanned="+kv.Value.Scanned+" (overlapping queries may repeat)\r\nRelated="+kv.Value.Related+"\r\nReadFailures="+kv.Value.Failures+"\r\nBatchLimitReached="+kv.Value.Capped+"\r\nLastError="+kv.Value.LastError);}
  b.AppendLine("\r\n没有匹配事件不能证明没有被拦截。读取无权限、事件被清除、日志未启用、时间窗口或条数限制均会影响结果。");
  // Scans the already written runtime log copies, so only the saved tails are searched.
  if(Directory.GetFiles(Path.Combine(session,"runtime-logs"),"*.log").Any(f=>File.ReadAllText(f).Contains("driver_failure_win32=4551"))) {b.AppendLine("\r\n已发现 driver_failure_win32=4551：Windows 系统完整性策略拒绝驱动启动；具体规则请结合 code-integrity.txt 判断。");}
  if(warnings.Count>0) {b.AppendLine("\r\n采集提示：");foreach(string warning in warnings) {b.AppendLine("- "+warning);}}
  Write("summary.txt",b.ToString());
 }
 [DllImport("advapi32.dll",EntryPoint="OpenSCManager",CharSet=CharSet.Unicode,SetLastError=true)] static extern IntPtr OpenSCManager(string machine,string database,uint access);
 [DllImport("advapi32.dll",EntryPoint="OpenService",CharSet=CharSet.Unicode,SetLastError=true)] static extern IntPtr OpenService(IntPtr manager,string name,uint access);
 [DllImport("advapi32.dll",EntryPoint="QueryServiceStatus",SetLastError=true)] static extern bool QueryServiceStatus(IntPtr service,out ServiceStatus status);
 [DllImport("advapi32.dll",EntryPoint="CloseServiceHandle")] static extern bool CloseServiceHandle(IntPtr handle);
 /// <summary>
 /// Sequential layout of seven 32-bit fields, matching the Windows SERVICE_STATUS structure that
 /// QueryServiceStatus fills.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] struct ServiceStatus {public uint Type,State,Controls,Win32Exit,ServiceExit,Checkpoint,WaitHint;}
}
}
