/*
 * Recognizes the first part of a split 7Z or ZIP archive and concatenates all numbered parts in
 * its folder into one new file. It reports through zone whether any part carried an internet mark.
 */
namespace AllaVan {
    using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Text; using System.Threading;
    internal static class Volumes {
        internal static bool First(string path) {
            return path.EndsWith(".7z.001",StringComparison.OrdinalIgnoreCase)||path.EndsWith(".zip.001",StringComparison.OrdinalIgnoreCase);
        }
        internal static void Join(string first,string target,CancellationToken token,out byte[] zone) {
            // For data.7z.001 the prefix is data.7z., which every part must share, ignoring case.
            string prefix=Path.GetFileNameWithoutExtension(first)+".";
            var items=new SortedDictionary<int,string>();
            foreach(string fullName in Directory.EnumerateFiles(Path.GetDirectoryName(first))){
                token.ThrowIfCancellationRequested();
                string name=Path.GetFileName(fullName);
                if(!name.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))continue;
                string suffix=name.Substring(prefix.Length); int value;
                // Only digit suffixes of at least three characters that equal their own D3 form
                // count: 001 and 1000 pass, while 0001, 01 and 000 do not.
                if(suffix.Length>=3&&int.TryParse(suffix,NumberStyles.None,CultureInfo.InvariantCulture,out value)&&value>0&&suffix==value.ToString("D3",CultureInfo.InvariantCulture))items.Add(value,fullName);
            }
            zone=null;
            // CreateNew refuses to overwrite an existing target.
            using(var output=File.Open(target,FileMode.CreateNew,FileAccess.Write)){
                var buffer=new byte[256*1024]; long volumeSize=new FileInfo(first).Length;
                for(int index=1;index<=items.Count;index++){
                    // Parts must run from 1 without gaps; finding 001, 002 and 004 gives Count 3
                    // and fails on the missing 003.
                    string current; if(!items.TryGetValue(index,out current))throw new IOException(L.P("분할 파일이 빠졌습니다. ","Missing volume ")+prefix+index.ToString("D3"));
                    SafePaths.CheckExistingChain(current); if(Archives.ReadInternetMark(current)!=null)zone=Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    using(var input=File.OpenRead(current)){
                        // Every part except the last must match the first part's size, and no part
                        // may be empty.
                        if(input.Length==0||(index<items.Count&&input.Length!=volumeSize))throw new IOException(L.P("분할 파일 크기가 올바르지 않습니다.","A volume has an unexpected size."));
                        int read;while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();output.Write(buffer,0,read);}
                    }
                }
            }
        }
    }
}
