/*
 * Edits a ZIP or 7Z archive by copying it into a work folder, running an external add or delete
 * command on that copy, and swapping the copy in with File.Replace. It also decodes image entries
 * for a size-capped preview. Edit holds a per-session named mutex keyed on the archive path while
 * EditLocked runs. EditLocked checks the source against the caller's size and time stamp, tests
 * the copy before and after the command, and confirms the source bytes are unchanged before
 * replacing it.
 */
namespace AllaVan {
    using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading;
    using System.Windows.Media.Imaging;
    internal static class ArchiveTools {
        internal static string Edit(string source,string[] additions,ArchiveEntry[] removals,long length,DateTime modified,CancellationToken token,Action<int> progress){
            // Hashing the uppercased full path gives one mutex name for spellings that differ only
            // in case or relative form, and the hex digest keeps backslashes out of the kernel
            // object name.
            string lockName; using(var hash=SHA256.Create())lockName=BitConverter.ToString(hash.ComputeHash(Encoding.Unicode.GetBytes(Path.GetFullPath(source).ToUpperInvariant()))).Replace("-","");
            using(var gate=new Mutex(false,@"Local\CalrirenArchiveEdit-"+lockName)){
                // A zero timeout makes a second editor fail at once instead of queuing; an
                // abandoned mutex still grants ownership, so an editor that crashed does not block
                // the archive.
                bool owns;try{owns=gate.WaitOne(0);}catch(AbandonedMutexException){owns=true;}
                if(!owns)throw new IOException(L.P("다른 창에서 편집 중입니다.","Another window is editing this archive."));
                try{return EditLocked(source,additions,removals,length,modified,token,progress);}finally{gate.ReleaseMutex();}
            }
        }
        static string EditLocked(string source,string[] additions,ArchiveEntry[] removals,long length,DateTime modified,CancellationToken token,Action<int> progress){
            string ext=Path.GetExtension(source).ToLowerInvariant();
            if(ext!=".zip"&&ext!=".7z")throw new IOException(L.P("ZIP과 7Z만 편집할 수 있습니다.","Editing is available for ZIP and 7Z."));
            source=Path.GetFullPath(source);SafePaths.CheckExistingChain(source);
            string work=Archives.WorkFolder(Path.GetDirectoryName(source));
            // Twelve hex digits of a new GUID keep repeated backups beside the source distinct;
            // this backup path is what the method returns.
            string edited=Path.Combine(work,"edited"+ext),backup=source+"."+Guid.NewGuid().ToString("N").Substring(0,12)+".bak";
            try{
                // The source stays open until the final hash check, and sharing only Read and
                // Delete keeps other openers from writing to it meanwhile.
                using(var before=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){
                    // The caller's length and UTC write time act as a version stamp from when the
                    // entries were listed; a mismatch means the chosen indexes may be stale.
                    if(before.Length!=length||File.GetLastWriteTimeUtc(source)!=modified)throw new IOException(L.P("파일이 변경되었습니다. 다시 열어 주세요.","The archive changed. Open it again."));
                    using(var output=File.Open(edited,FileMode.CreateNew,FileAccess.Write)){
                        var buffer=new byte[256*1024];int read;
                        while((read=before.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();output.Write(buffer,0,read);}
                    }
                    // The copy is opened and tested before any change, so a damaged archive is
                    // rejected before the command runs.
                    using(var check=new ArchiveSession(edited,null,token)){
                        if(check.Entries.Any(e=>e.Encrypted||e.Special))throw new IOException(L.P("암호 또는 특수 항목이 있는 압축은 편집할 수 없습니다.","Archives with encryption or special entries cannot be edited."));
                        foreach(var entry in removals){
                            // Each removal must still match by index and name; index 5 in a copy
                            // with 5 entries fails the bound check, and a different name at that
                            // index fails the name check.
                            if(entry.Index>=(uint)check.Entries.Count||check.Entries[(int)entry.Index].Name!=entry.Name)throw new IOException(L.P("선택한 항목이 변경되었습니다.","The selected entry changed."));
                            SafePaths.Member(entry.Name,entry.Directory);
                        }
                        check.Test(progress);
                    }
                    // Additions take precedence: when any are given, only they go into the list
                    // and removals are ignored for this run.
                    string selection=Path.Combine(work,"selection.txt");bool update=additions.Length>0;
                    if(update){
                        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Each added path must exist, must not be the archive itself, and must
                        // have a file name unique ignoring case, so a\x.txt and b\X.TXT together
                        // are refused.
                        foreach(var item in additions){var path=Path.GetFullPath(item);SafePaths.CheckExistingChain(path);if(!File.Exists(path)||path.Equals(source,StringComparison.OrdinalIgnoreCase)||!names.Add(Path.GetFileName(path)))throw new IOException(L.P("추가할 파일과 이름을 확인해 주세요.","Check the input files for duplicates or invalid paths."));}
                    }else if(removals.Length==0)throw new IOException(L.P("삭제할 항목을 선택하세요.","Select entries to remove."));
                    // The list holds one path per addition as given, or one entry name per
                    // removal, in UTF-8 without a byte-order mark, and is passed with the @
                    // list-file syntax.
                    File.WriteAllLines(selection,update?additions:removals.Select(e=>e.Name).ToArray(),new UTF8Encoding(false));
                    // The archive type comes from the extension without its dot; the update switch
                    // is added only when adding, and the command is a or d.
                    var args=new List<string>{"-t"+ext.Substring(1)};if(update)args.Add("-up1q1r2x2y2z2w2");args.Add(edited);args.Add("@"+selection);
                    Archives.Run(args,null,work,token,progress,update?"a":"d");
                    using(var check=new ArchiveSession(edited,null,token))check.Test(progress);
                    var mark=Archives.ReadInternetMark(source);if(mark!=null)Archives.WriteInternetMark(edited,mark);
                    using(var after=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))using(var hash=SHA256.Create()){
                        // The original handle is rewound and hashed against a fresh handle; any
                        // difference aborts before the replace.
                        before.Position=0;if(!hash.ComputeHash(before).SequenceEqual(hash.ComputeHash(after)))throw new IOException(L.P("파일이 변경되었습니다. 다시 열어 주세요.","The archive changed. Open it again."));
                        token.ThrowIfCancellationRequested();
                    }
                }
                // This runs only after every handle on the source is closed; the original moves to
                // the backup name, and the finally block clears the work folder even on failure.
                File.Replace(edited,source,backup);return backup;
            }finally{Archives.CleanFolder(work);}
        }
        internal static bool ImageName(string name){
            // Only the final extension is compared, ignoring case: photo.PNG passes, while
            // photo.png.txt and names without an extension do not.
            string ext=Path.GetExtension(name);return new[]{".jpg",".jpeg",".png",".gif",".bmp"}.Contains(ext,StringComparer.OrdinalIgnoreCase);
        }
        internal static BitmapSource Preview(ArchiveSession session,ArchiveEntry requested){
            // The entry is looked up again by index and name, so a selection taken from a
            // different listing is refused.
            ArchiveEntry entry=session.Entries.FirstOrDefault(e=>e.Index==requested.Index&&e.Name==requested.Name);
            // An unknown length is refused as well as one over 32 MiB, so only entries reporting
            // at most 32 MiB are read into memory.
            if(entry==null||entry.Special||entry.Directory||!ImageName(entry.Name)||entry.Length==null||entry.Length.Value>32L*1024*1024)throw new IOException(L.P("미리보기는 32 MiB 이하의 일반 이미지 파일을 지원합니다.","Preview supports regular image files up to 32 MiB."));
            using(var memory=new MemoryStream()){
                session.ReadOne(entry,memory);
                using(var stream=new MemoryStream(memory.ToArray(),false)){
                    // DelayCreation reads the dimensions without decoding the whole image.
                    var frame=BitmapFrame.Create(stream,BitmapCreateOptions.DelayCreation,BitmapCacheOption.None);
                    // The product is taken in long: a 50000 by 50000 image is 2.5 billion pixels,
                    // beyond int, and is refused against the 48 million cap.
                    if((long)frame.PixelWidth*frame.PixelHeight>48000000L)throw new IOException(L.P("미리보기는 4,800만 화소 이하를 지원합니다.","Preview supports images up to 48 megapixels."));
                    int width=frame.PixelWidth,height=frame.PixelHeight;
                    stream.Position=0;var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;
                    // Only the longer side is capped at 1400 and the other scales with it; 4000 by
                    // 3000 decodes 1400 wide, and 3000 by 4000 decodes 1400 high.
                    if(Math.Max(width,height)>1400){if(width>=height)image.DecodePixelWidth=1400;else image.DecodePixelHeight=1400;}
                    // OnLoad decodes fully during EndInit, so the stream can be disposed on
                    // return, and Freeze lets the image be used from other threads.
                    image.StreamSource=stream;image.EndInit();image.Freeze();return image;
                }
            }
        }
    }
}
