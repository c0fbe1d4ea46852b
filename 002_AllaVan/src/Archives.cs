/*
 * Opens, tests, extracts and creates archives on Windows, checking every name and path before
 * anything is written. Formats maps a file's extension to one or more handler ids. ArchiveSession
 * opens an archive through SevenZip, first joining split volumes or unwrapping a compressed
 * tarball into a scratch folder. It extracts into a work folder that is moved into place only
 * after all files and times are written. Archives.Create builds new archives by running the
 * console program at SevenZip.ConsolePath with a list file, piping the password on standard input,
 * and SafePaths supplies the name rules, reparse-point checks and numbered free names both
 * directions rely on.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace AllaVan {
/// <summary>
/// Immutable pair of a handler id and its display name, as listed per extension in Formats.
/// </summary>
internal sealed class FormatInfo {
 internal readonly byte Id; internal readonly string Name;
 internal FormatInfo(byte id,string name) { Id=id; Name=name; }
}

/// <summary>
/// Lookup is by the last extension only, so "a.tar.gz" resolves to the GZIP entry; compressed
/// tarballs are recognised separately by IsCompressedTar and BaseName.
/// </summary>
internal static class Formats {
 /// <summary>
 /// File-dialog filter: display text, a bar, then semicolon-separated patterns, followed by an
 /// all-files pair.
 /// </summary>
 internal static readonly string OpenFilter=L.T("압축 파일|*.zip;*.7z.001;*.zip.001;*.zipx;*.7z;*.rar;*.tar;*.tgz;*.tar.gz;*.tbz;*.tbz2;*.tar.bz2;*.txz;*.tar.xz;*.gz;*.bz2;*.xz;*.cab;*.iso;*.arj;*.lzh;*.lha;*.jar;*.egg;*.alz|모든 파일|*.*");
 internal static readonly string[] SaveExtensions={".zip",".7z",".tar",".tar.gz",".tar.bz2",".tar.xz"};
 /// <summary>
 /// Case-insensitive, so ".ZIP" and ".zip" share one entry; each value is an ordered list of
 /// handlers for that extension.
 /// </summary>
 private static readonly Dictionary<string,FormatInfo[]> Types=new Dictionary<string,FormatInfo[]>(StringComparer.OrdinalIgnoreCase);
 static Formats() {
  Add(1,"ZIP",".zip",".zipx",".jar");
  Add(7,"7Z",".7z");
  // 7-Zip has a separate handler for RAR5 and for older RAR files.
  // Try both so either method can be read.
  Types[".rar"]=new[]{new FormatInfo(0xCC,"RAR"),new FormatInfo(3,"RAR")};
  Add(0xEE,"TAR",".tar");
  Add(0xEF,"GZIP",".gz",".gzip",".tgz");
  Add(2,"BZIP2",".bz2",".tbz",".tbz2");
  Add(0x0C,"XZ",".xz",".txz");
  Add(8,"CAB",".cab");
  // Like RAR, ISO images get two handlers in this order, UDF first.
  Types[".iso"]=new[]{new FormatInfo(0xE0,"UDF"),new FormatInfo(0xE7,"ISO")};
  Add(4,"ARJ",".arj");
  Add(6,"LZH",".lzh",".lha");
 }
 /// <summary>
 /// Every listed extension shares one one-element array; Dictionary.Add throws if an extension is
 /// registered twice, which would fail the static constructor.
 /// </summary>
 private static void Add(byte id,string name,params string[] extensions) {
  var value=new[]{new FormatInfo(id,name)};
  foreach(string ext in extensions) Types.Add(ext,value);
 }
 /// <summary>
 /// EGG and ALZ get their own message so they are told apart from unknown types; any other
 /// unregistered extension, including none, throws.
 /// </summary>
 internal static FormatInfo[] ForFile(string path) {
  string ext=Path.GetExtension(path); FormatInfo[] result; if(Types.TryGetValue(ext,out result)) return result;
  if(ext.Equals(".egg",StringComparison.OrdinalIgnoreCase)||ext.Equals(".alz",StringComparison.OrdinalIgnoreCase)) throw new IOException(L.T("이 버전에서는 EGG와 ALZ를 지원하지 않습니다."));
  throw new IOException(L.T("지원하는 압축 파일 형식이 아닙니다."));
 }
 /// <summary>
 /// True for a first split volume, a registered extension, or EGG/ALZ, so those two are offered
 /// even though ForFile later refuses them.
 /// </summary>
 internal static bool IsArchive(string path) { string ext=Path.GetExtension(path); return Volumes.First(path)||Types.ContainsKey(ext)||ext.Equals(".egg",StringComparison.OrdinalIgnoreCase)||ext.Equals(".alz",StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Matches on the lower-cased end of the whole path: "Data.TAR.GZ" and "x.tbz2" match, "x.gz" does
 /// not.
 /// </summary>
 internal static bool IsCompressedTar(string path) { string value=path.ToLowerInvariant(); return value.EndsWith(".tar.gz")||value.EndsWith(".tar.bz2")||value.EndsWith(".tar.xz")||value.EndsWith(".tgz")||value.EndsWith(".tbz")||value.EndsWith(".tbz2")||value.EndsWith(".txz"); }
 /// <summary>
 /// Builds the result-folder name: "photos.7z.001" loses two extensions to give "photos",
 /// "a.tar.gz" gives "a.tar" then "a", and "a.tgz" gives "a".
 /// </summary>
 internal static string BaseName(string path) {
  if(Volumes.First(path)) return Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(path));
  string name=Path.GetFileNameWithoutExtension(path);
  if(IsCompressedTar(path)&&name.EndsWith(".tar",StringComparison.OrdinalIgnoreCase)) return name.Substring(0,name.Length-4);
  return name;
 }
}

/// <summary>
/// Every name component must be storable on Windows, no existing level of a path may be a reparse
/// point, and new names are found by counting up until a free one appears.
/// </summary>
internal static class SafePaths {
 /// <summary>
 /// Whole-name match, case-insensitive, including the superscript-digit forms of COM and LPT.
 /// </summary>
 private static readonly Regex Device=new Regex(@"^(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[1-9¹²³]|LPT[1-9¹²³])$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 private static readonly char[] Invalid=Path.GetInvalidFileNameChars();
 /// <summary>
 /// Turns an archive member name into a relative Windows path: "./docs/a.txt" becomes "docs\a.txt";
 /// leading "." parts are dropped, but the last one is kept so it is still checked.
 /// </summary>
 internal static string Member(string name,bool directory) {
  string value=name.Replace('/','\\'); if(directory) value=value.TrimEnd('\\');
  string[] parts=value.Split('\\'); int index=0; while(index+1<parts.Length && parts[index]==".") index++;
  // A directory entry that is just "." maps to the extraction root and the caller skips the empty
  // result; a file named "." falls through and CheckComponent rejects it.
  if(value==".") { if(directory) return ""; }
  // CheckComponent also rejects ".." (it ends with a dot) and the empty parts made by "a//b" or a
  // leading slash, so the joined result has no parent or rooted parts.
  for(int i=index;i<parts.Length;i++) CheckComponent(parts[i]); return string.Join("\\",parts,index,parts.Length-index);
 }
 internal static void CheckComponent(string part) {
  // Device names are checked on the part before the first dot, so a
  // component such as `AUX.log` is rejected as well.
  int dot=part.IndexOf('.'); string reserved=(dot<0?part:part.Substring(0,dot)).TrimEnd(' ');
  // Rejects empty names, names over 255 characters, invalid filename characters, a trailing dot or
  // space, and device names; "con .txt" is trimmed to "con" and refused.
  if(part.Length==0 || part.Length>255 || part.IndexOfAny(Invalid)>=0 || part.EndsWith(".") || part.EndsWith(" ") || Device.IsMatch(reserved)) throw new IOException(L.T("Windows에 안전하게 저장할 수 없는 이름이 있습니다. ")+part);
 }
 /// <summary>
 /// Walks from the full path up through each parent to the root; levels that don't exist yet are
 /// skipped, and the first existing reparse point throws.
 /// </summary>
 internal static void CheckExistingChain(string target) {
  for(string current=Path.GetFullPath(target); !string.IsNullOrEmpty(current); current=Path.GetDirectoryName(current)) {
   try { if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException(L.T("바로가기 또는 연결된 폴더는 저장 경로에 사용할 수 없습니다. ")+current); }
   catch(FileNotFoundException) { } catch(DirectoryNotFoundException) { }
  }
 }
 /// <summary>
 /// Appends one backslash to the parent before the prefix test, so "C:\work2\x" is not below
 /// "C:\work"; a folder is not below itself.
 /// </summary>
 internal static bool IsBelow(string path,string parent) { return path.StartsWith(parent.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Returns the first free path among "name", "name (2)", "name (3)" up to 9999; only missing-path
 /// exceptions count as free. The name is not reserved, which is why Extract retries its final
 /// move.
 /// </summary>
 internal static string NextFolder(string parent,string name) {
  CheckComponent(name);
  for(int number=1;number<10000;number++) {
   string candidate=Path.Combine(parent,number==1?name:string.Format("{0} ({1})",name,number));
   // Check existence without following a reparse point.
   try { File.GetAttributes(candidate); }
   catch(FileNotFoundException) { return candidate; } catch(DirectoryNotFoundException) { return candidate; }
  }
  throw new IOException(L.T("사용할 수 있는 결과 폴더 이름이 없습니다."));
 }
 /// <summary>
 /// Same numbering for files, with the counter before the extension: "report.txt", then "report
 /// (2).txt".
 /// </summary>
 internal static string NextName(string parent,string name,bool folder) {
  if(folder) return NextFolder(parent,name); CheckComponent(name);
  string stem=Path.GetFileNameWithoutExtension(name),extension=Path.GetExtension(name);
  // A name that is only an extension, such as ".gitignore", is numbered whole: ".gitignore (2)".
  if(stem.Length==0) { stem=name; extension=""; }
  for(int number=1;number<10000;number++) {
   string candidate=Path.Combine(parent,number==1?name:string.Format("{0} ({1}){2}",stem,number,extension));
   // Same no-reparse-following rule as NextFolder.
   try { File.GetAttributes(candidate); }
   catch(FileNotFoundException) { return candidate; } catch(DirectoryNotFoundException) { return candidate; }
  }
  throw new IOException(L.T("사용할 수 있는 결과 폴더 이름이 없습니다."));
 }
}

/// <summary>
/// Holds one opened archive and, when needed, a scratch folder with joined volumes or an unwrapped
/// tarball; Dispose releases both, so it must come after the last read or extract.
/// </summary>
internal sealed class ArchiveSession : IDisposable {
 private readonly SevenZip archive; private readonly string scratch; private readonly byte[] volumeMark;
 internal readonly string Source,Format; internal readonly List<ArchiveEntry> Entries;
 /// <summary>
 /// Split volumes are joined into scratch, a compressed tarball's single inner file is written into
 /// scratch, and anything else is opened in place.
 /// </summary>
 internal ArchiveSession(string source,string password,CancellationToken cancellation) {
  Source=Path.GetFullPath(source);
  // Any failure below disposes what was set up so far, removing the scratch folder, and rethrows.
  try {
   string openedPath=Source;
   if(Volumes.First(Source)) {
    scratch=Archives.WorkFolder(Path.GetTempPath());
    // Join the volumes into one archive file and keep the origin mark for extracts.
    openedPath=Path.Combine(scratch,Path.GetFileNameWithoutExtension(Source));
    Volumes.Join(Source,openedPath,cancellation,out volumeMark);
   } else if(Formats.IsCompressedTar(Source)) {
    // 7-Zip first unwraps only the compression layer.
    scratch=Archives.WorkFolder(Path.GetTempPath()); openedPath=Path.Combine(scratch,"contents.tar");
    using(var outer=new SevenZip(Source,password,cancellation)) {
     List<ArchiveEntry> entries=outer.Entries();
     // The compression layer must hold exactly one file: the tarball.
     if(entries.Count!=1 || entries[0].Directory || entries[0].Special) throw new IOException(L.T("압축된 TAR 파일을 읽을 수 없습니다."));
     outer.Read(entries,false,item=>File.Open(openedPath,FileMode.CreateNew,FileAccess.Write),null);
     // Any format other than GZIP or BZIP2 is reported as XZ.
     Format="TAR."+(outer.Format=="GZIP"?"GZ":outer.Format=="BZIP2"?"BZ2":"XZ");
    }
   }
   // Format is already set for compressed tarballs; otherwise it comes from the opened archive.
   archive=new SevenZip(openedPath,password,cancellation); if(Format==null) Format=archive.Format; Entries=archive.Entries();
  } catch { Dispose(); throw; }
 }
 /// <summary>
 /// Reads one entry into a stream the caller owns; the factory just hands back that stream.
 /// </summary>
 internal void ReadOne(ArchiveEntry entry,Stream target) { archive.Read(new[]{entry},false,item=>target,null); }
 /// <summary>
 /// Reads every entry with the test flag set and no stream factory.
 /// </summary>
 internal void Test(Action<int> progress) { archive.Read(Entries,true,null,progress); }
 internal string Extract(string parent,IList<ArchiveEntry> entries,CancellationToken cancellation,Action<int> progress) { return Extract(parent,entries,cancellation,progress,false); }
 /// <summary>
 /// The work folder is made inside parent so the final Directory.Move stays on one volume; returns
 /// the new numbered folder or, in direct mode, parent itself.
 /// </summary>
 internal string Extract(string parent,IList<ArchiveEntry> entries,CancellationToken cancellation,Action<int> progress,bool direct) {
  parent=Path.GetFullPath(parent); SafePaths.CheckExistingChain(parent);
  // The destination name is picked before any work, so a name that can't be numbered fails early;
  // the final move may still change it.
  string baseName=Formats.BaseName(Source), destination=SafePaths.NextFolder(parent,baseName);
  // An empty selection is refused unless the archive has no entries at all.
  if(entries.Count==0&&Entries.Count!=0) throw new IOException(L.T("풀 파일을 선택해 주세요."));
  var paths=new Dictionary<ArchiveEntry,string>(); var folders=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // work is removed in the finally block; after a successful move it no longer exists and
  // CleanFolder does nothing.
  string work=Archives.WorkFolder(parent);
  try {
   foreach(ArchiveEntry entry in entries) {
    cancellation.ThrowIfCancellationRequested();
    if(entry.Special) throw new IOException(L.T("링크 또는 특수 파일을 풀 수 없습니다. ")+entry.Name);
    // Names are normalised and checked before anything is written; "." directory entries give an
    // empty path and are skipped.
    string relative=SafePaths.Member(entry.Name,entry.Directory);
    if(relative.Length==0) continue;
    string output=Path.GetFullPath(Path.Combine(work,relative));
    // Second check on the full path, after GetFullPath has resolved the combination.
    if(!SafePaths.IsBelow(output,work)) throw new IOException(L.T("압축 해제 위치를 벗어나는 항목입니다."));
    // Two file entries mapping to one path, compared case-insensitively, are refused; repeated
    // directory entries merge in the set.
    paths.Add(entry,output); if(entry.Directory) folders.Add(output); else if(!files.Add(output)) throw new IOException(L.T("같은 경로에 여러 파일이 있습니다. ")+entry.Name);
    // Adds every ancestor up to, but not including, work, so folders the archive doesn't list are
    // still created.
    for(string folder=Path.GetDirectoryName(output); SafePaths.IsBelow(folder,work); folder=Path.GetDirectoryName(folder)) folders.Add(folder);
   }
   // A name used both as file and folder, e.g. entries "a" and "a/b.txt", is refused before any
   // output is made.
   if(files.Overlaps(folders)) throw new IOException(L.T("같은 경로에 파일과 폴더가 함께 있습니다."));
   // The mark kept while joining volumes wins; otherwise the source's Zone.Identifier stream is
   // read, and null means no mark is copied.
   byte[] mark=volumeMark ?? Archives.ReadInternetMark(Source);
   foreach(string folder in folders) Directory.CreateDirectory(folder);
   // Files are opened with CreateNew, so an existing file at a path fails the read instead of
   // being overwritten.
   archive.Read(entries,false,item=>File.Open(paths[item],FileMode.CreateNew,FileAccess.Write),progress);
   // Deepest paths first, so a folder's write time is set after its contents.
   foreach(KeyValuePair<ArchiveEntry,string> pair in paths.OrderByDescending(pair=>pair.Value.Length)) {
    cancellation.ThrowIfCancellationRequested();
    // The mark goes on files only, not folders.
    if(!pair.Key.Directory&&mark!=null) Archives.WriteInternetMark(pair.Value,mark);
    // Times before 1980 are left unset.
    if(pair.Key.Modified!=null && pair.Key.Modified.Value.Year>=1980) {
     if(pair.Key.Directory) Directory.SetLastWriteTimeUtc(pair.Value,pair.Key.Modified.Value); else File.SetLastWriteTimeUtc(pair.Value,pair.Key.Modified.Value);
    }
   }
   // Re-checks the parent chain after the long extraction, before anything leaves the work folder.
   cancellation.ThrowIfCancellationRequested(); SafePaths.CheckExistingChain(parent);
   // Direct mode moves each top-level item into parent under its own numbered name instead of
   // making one result folder.
   if(direct) {
    foreach(string child in Directory.GetFileSystemEntries(work)) {
     cancellation.ThrowIfCancellationRequested(); bool folder=Directory.Exists(child); string target=SafePaths.NextName(parent,Path.GetFileName(child),folder);
     if(folder) Directory.Move(child,target); else File.Move(child,target);
    }
    return parent;
   }
   // No overwrite is allowed: if several extractions choose the same name at once,
   // the loser advances to the next number instead of merging into the first result.
   for(;;) {
    // One move publishes the whole result; if the name was taken meanwhile, NextFolder gives the
    // next one and the move retries. If it returns the same name, the failure was no name clash
    // and is rethrown.
    try { Directory.Move(work,destination); return destination; }
    catch(IOException) { string next=SafePaths.NextFolder(parent,baseName); if(next.Equals(destination,StringComparison.OrdinalIgnoreCase)) throw; destination=next; }
   }
  } finally { Archives.CleanFolder(work); }
 }
 /// <summary>
 /// archive is null if the constructor failed before opening it; CleanFolder ignores a null
 /// scratch.
 /// </summary>
 public void Dispose() { if(archive!=null) archive.Dispose(); Archives.CleanFolder(scratch); }
}

internal static class Archives {
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
 private static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint disposition,uint attributes,IntPtr template);
 /// <summary>
 /// Creates a uniquely named folder, ".allavan-" plus 32 hex digits, under parent.
 /// </summary>
 internal static string WorkFolder(string parent) { string value=Path.Combine(parent,".allavan-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(value); return value; }
 /// <summary>
 /// Best effort: a missing folder and IO or access errors are ignored.
 /// </summary>
 internal static void CleanFolder(string path) { if(path==null||!Directory.Exists(path)) return; try { Directory.Delete(path,true); } catch(IOException) { } catch(UnauthorizedAccessException) { } }
 /// <summary>
 /// Returns null if the Zone.Identifier stream is missing, empty, or the volume can't hold one.
 /// </summary>
 internal static byte[] ReadInternetMark(string path) {
  using(SafeFileHandle handle=OpenMark(path,false)) { if(handle==null) return null; using(var stream=new FileStream(handle,FileAccess.Read)) { if(stream.Length==0) return null;
   // A stream over 8192 bytes is replaced by a minimal mark with ZoneId=3, the Internet zone;
   // smaller ones are read in a loop until full.
   if(stream.Length>8192) return Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n"); byte[] value=new byte[(int)stream.Length]; int offset=0; while(offset<value.Length) { int read=stream.Read(value,offset,value.Length-offset); if(read==0) break; offset+=read; }
   if(offset!=value.Length) throw new IOException(L.T("인터넷 출처 표시를 읽을 수 없습니다.")); return value; } }
 } internal static void WriteInternetMark(string path,byte[] mark) {
  using(SafeFileHandle handle=OpenMark(path,true)) { using(var stream=new FileStream(handle,FileAccess.Write)) stream.Write(mark,0,mark.Length); }
 }
 private static SafeFileHandle OpenMark(string path,bool write) {
  // Win32 CreateFile on the alternate stream: writing uses GENERIC_WRITE with CREATE_ALWAYS,
  // reading GENERIC_READ with OPEN_EXISTING, both sharing reads only.
  SafeFileHandle handle=CreateFile(path+":Zone.Identifier",write ? 0x40000000u : 0x80000000u,1,IntPtr.Zero,write ? 2u : 3u,0x80,IntPtr.Zero); if(!handle.IsInvalid) return handle;
  int error=Marshal.GetLastWin32Error(); handle.Dispose();
  // On read, invalid function, missing file or path, not supported and invalid name mean no mark;
  // write failures and other read errors throw with the Win32 error inside.
  if(!write && (error==1 || error==2 || error==3 || error==50 || error==123)) return null;
  throw new IOException(write ? L.T("인터넷 출처 표시를 저장할 수 없습니다. NTFS 폴더를 선택해 주세요.") : L.T("인터넷 출처 표시를 읽을 수 없습니다."),new Win32Exception(error));
 }
 /// <summary>
 /// Builds the archive in a work folder beside target and moves it into place only after the run
 /// succeeds; returns target, or the first volume's path when splitting.
 /// </summary>
 internal static string Create(string target,string extension,IList<string> source,string password,int level,CancellationToken cancellation,Action<int> progress,int volumeMiB=0) {
  // The password is written as one line to standard input, where a line break would end it early;
  // line breaks and nulls are refused.
  if(!string.IsNullOrEmpty(password) && password.IndexOfAny(new[] {'\r','\n','\0'})>=0) throw new IOException(L.T("암호에 줄바꿈을 넣을 수 없습니다."));
  // ZIP passwords are limited to printable ASCII, space to tilde.
  if(extension==".zip" && !string.IsNullOrEmpty(password) && password.Any(character=>character<' '||character>'~')) throw new IOException(L.T("ZIP 암호는 영문, 숫자, 공백과 기본 기호로 입력해 주세요. 한글 암호는 7Z에서 사용할 수 있습니다."));
  // volumeMiB 0 means no split; splitting is allowed only for ZIP and 7Z, up to 4096 MiB.
  if(volumeMiB<0 || volumeMiB>4096 || (volumeMiB>0 && extension!=".zip" && extension!=".7z")) throw new IOException(L.P("분할 크기나 형식을 확인해 주세요.","Choose ZIP or 7Z and a volume size from 1 to 4096 MiB."));
  target=Path.GetFullPath(target); string parent=Path.GetDirectoryName(target); SafePaths.CheckExistingChain(parent);
  // Split volumes go into a `.parts` folder beside the target. Reject an
  // existing file or folder with that exact name.
  string destination=volumeMiB==0 ? target : target+".parts";
  // Checked once before building; the final File.Move or Directory.Move also fails if something
  // appears there later.
  if(File.Exists(destination) || Directory.Exists(destination)) throw new IOException(L.T("같은 이름이 이미 있습니다. 저장할 이름을 바꿔 주세요."));
  if(source.Count==0) throw new IOException(L.T("압축할 파일이나 폴더를 추가해 주세요."));
  var tops=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  foreach(string raw in source) {
   // Trailing backslashes are trimmed so "C:\data\" gives the name "data"; a bare drive leaves an
   // empty name and is refused.
   string path=Path.GetFullPath(raw).TrimEnd('\\'),name=Path.GetFileName(path);
   if(name.Length==0||path.Length<=2) throw new IOException(L.T("드라이브 전체는 추가할 수 없습니다.")); SafePaths.CheckComponent(name); SafePaths.CheckExistingChain(path);
   // The target may not be a source item or lie inside one, which would make the archive include
   // itself.
   if(SafePaths.IsBelow(target,path) || target.Equals(path,StringComparison.OrdinalIgnoreCase)) throw new IOException(L.T("압축 대상 바깥에 결과 파일을 저장해 주세요."));
   // Items become top-level entries by their last name, so two different paths with one name are
   // refused; the same path twice is kept once.
   string existing; if(tops.TryGetValue(name,out existing) && !existing.Equals(path,StringComparison.OrdinalIgnoreCase)) throw new IOException(L.T("맨 위에 같은 이름의 항목이 있습니다. ")+name);
   tops[name]=path; CheckSourceTree(path,cancellation);
  }
  string work=WorkFolder(parent);
  try {
   // Full source paths go into a UTF-8 list file without BOM, passed as "@" plus its path.
   string list=Path.Combine(work,"items.txt"); File.WriteAllLines(list,tops.Values,new UTF8Encoding(false));
   string volumes=Path.Combine(work,"volumes"); if(volumeMiB>0) Directory.CreateDirectory(volumes);
   string output=Path.Combine(volumeMiB==0 ? work : volumes,Path.GetFileName(target));
   if(Formats.IsCompressedTar(output)) {
    // Build the tarball first, then compress it; neither step can take a password.
    if(!string.IsNullOrEmpty(password)) throw new IOException(L.T("암호를 설정할 수 있는 형식은 ZIP과 7Z입니다."));
    // The intermediate tarball takes the base name: "backup.tar.gz" gives "backup.tar".
    string tarFile=Path.Combine(work,Formats.BaseName(output)+".tar");
    Run(new[] {"-ttar",tarFile,"@"+list},null,work,cancellation,null,"a");
    string method=extension==".tar.gz"?"-tgzip":extension==".tar.bz2"?"-tbzip2":"-txz";
    // Runs in work and names the tarball relatively after "--", so it is never read as a switch
    // and is stored without folders.
    Run(new[] {method,"-mx="+level,output,"--",Path.GetFileName(tarFile)},null,work,cancellation,progress,"a");
   } else {
    var options=new List<string> { "-t"+extension.Substring(1) };
    if(volumeMiB>0) options.Add("-v"+volumeMiB.ToString(CultureInfo.InvariantCulture)+"m");
    if(extension!=".tar") options.Add("-mx="+level);
    // Store ZIP names as UTF-8.
    if(extension==".zip") options.Add("-mcu=on");
    if(!string.IsNullOrEmpty(password)) { if(extension==".zip") options.Add("-mem=AES256"); else if(extension==".7z") options.Add("-mhe=on"); else throw new IOException(L.T("암호를 설정할 수 있는 형식은 ZIP과 7Z입니다.")); options.Add("-p"); }
    options.Add(output); options.Add("@"+list); Run(options,password,work,cancellation,progress,"a");
   }
   cancellation.ThrowIfCancellationRequested(); SafePaths.CheckExistingChain(parent);
   if(volumeMiB==0) { File.Move(output,target); return target; }
   // Volumes are named with .001, .002 and so on; the whole volumes folder becomes the ".parts"
   // folder.
   if(!File.Exists(output+".001")) throw new IOException(L.P("첫 분할 파일을 찾을 수 없습니다.","The first volume is missing.")); Directory.Move(volumes,destination);
   return Path.Combine(destination,Path.GetFileName(target)+".001");
  } finally { CleanFolder(work); }
 }
 /// <summary>
 /// Depth-first walk with an explicit stack: any reparse point, root included, is refused, and
 /// every child name must pass CheckComponent.
 /// </summary>
 private static void CheckSourceTree(string root,CancellationToken cancellation) {
  var stack=new Stack<string>(); stack.Push(root);
  while(stack.Count>0) {
   cancellation.ThrowIfCancellationRequested(); string current=stack.Pop(); FileAttributes attributes=File.GetAttributes(current);
   if((attributes&FileAttributes.ReparsePoint)!=0) throw new IOException(L.T("연결된 항목은 압축할 수 없습니다. ")+current);
   if((attributes&FileAttributes.Directory)!=0) foreach(string child in Directory.EnumerateFileSystemEntries(current)) { SafePaths.CheckComponent(Path.GetFileName(child)); stack.Push(child); }
  }
 }
 /// <summary>
 /// Runs the program once and waits; cancellation kills it and then throws, and a non-zero exit
 /// code throws with the error text, or standard output when that is blank.
 /// </summary>
 internal static void Run(IEnumerable<string> options,string password,string directory,CancellationToken cancellation,Action<int> progress,string command="a") {
  cancellation.ThrowIfCancellationRequested();
  // Fixed switches first: assume yes, no progress indicator, least output, UTF-8 console and list
  // charsets, names taken literally, and -snl/-snh for links.
  var argv=new[] {command,"-y","-bd","-bb0","-sccUTF-8","-scsUTF-8","-spd","-snl","-snh"};
  var info=new ProcessStartInfo(SevenZip.ConsolePath,string.Join(" ",argv.Concat(options).Select(Quote))) { UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=directory,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8 };
  // Only -1 is reported, before the process starts; no percentage is passed on.
  if(progress!=null) progress(-1);
  Task<string> output,error; StreamWriter writer; string outputText,errorText;
  using(Process process=Process.Start(info)) {
   Action stop=() => { try { if(!process.HasExited) process.Kill(); } catch(InvalidOperationException) { } catch(Win32Exception) { } };
   using(cancellation.Register(stop)) {
    // Both pipes are drained asynchronously before input is written or the wait begins, so a full
    // output buffer can't stall the process.
    output=process.StandardOutput.ReadToEndAsync();error=process.StandardError.ReadToEndAsync();
    // Standard input closes right after the password line, or empty, so a "-p" prompt gets the
    // password or end of input.
    using(writer=new StreamWriter(process.StandardInput.BaseStream,new UTF8Encoding(false))) { if(!string.IsNullOrEmpty(password)) writer.WriteLine(password); }
    // Cancellation is checked first, so a killed run throws OperationCanceledException rather than
    // an exit-code error.
    process.WaitForExit(); cancellation.ThrowIfCancellationRequested(); outputText=output.GetAwaiter().GetResult();errorText=error.GetAwaiter().GetResult().Trim();
    // Only the last 700 characters of the reason are kept.
    if(process.ExitCode!=0) { string reason=string.IsNullOrWhiteSpace(errorText) ? outputText.Trim() : errorText; if(reason.Length>700) reason=reason.Substring(reason.Length-700); throw new IOException(L.T("압축 파일을 만들 수 없습니다.")+Environment.NewLine+reason); }
   }
  }
 }
 /// <summary>
 /// Backslashes before a quote are doubled and the quote escaped, and trailing backslashes doubled
 /// before the closing quote: C:\a\ becomes "C:\a\\" and a"b becomes "a\"b".
 /// </summary>
 private static string Quote(string argument) { return "\""+Regex.Replace(argument,@"(\\*)""","$1$1\\\"")+new string('\\',argument.Length-argument.TrimEnd('\\').Length)+"\""; }
}

/// <summary>
/// Mirrors the 24-byte PROPVARIANT: variant type at offset 0, value union at offset 8, read as a
/// number or a pointer.
/// </summary>
[StructLayout(LayoutKind.Explicit,Size=24)]
internal struct PropertyValue {
 [FieldOffset(0)] internal ushort Type; [FieldOffset(8)] internal long Number; [FieldOffset(8)] internal IntPtr Pointer;
 internal string Text { get { return Type==8 && Pointer!=IntPtr.Zero ? Marshal.PtrToStringBSTR(Pointer) : null; } }
 internal bool Flag { get { return Type==11 && (short)Number!=0; } }
 /// <summary>
 /// Type 19 is 32-bit unsigned, so only the low 32 bits count; type 21 is 64-bit unsigned, and
 /// values above long.MaxValue read as negative and give null.
 /// </summary>
 internal long? Integer { get { return Type==19 ? (uint)Number : Type==21&&Number>=0 ? Number : null; } }
 /// <summary>
 /// Type 64 is a FILETIME; zero, negative and over-large values give null instead of throwing.
 /// </summary>
 internal DateTime? Timestamp { get { return Type==64 && Number>0 && Number<=2650467743999999999L ? DateTime.FromFileTimeUtc(Number) : null; } }
}
/// <summary>
/// One item from the archive's entry list; Special items are refused on extraction, and Length and
/// Modified are null when unknown.
/// </summary>
internal sealed class ArchiveEntry {
 internal uint Index; internal string Name; internal bool Directory,Encrypted,Special; internal long? Length; internal DateTime? Modified;
}
}
