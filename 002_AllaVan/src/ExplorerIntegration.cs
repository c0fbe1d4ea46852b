/*
 * Writes or removes the registry entries, under the given root, for an archive file type with its
 * icon and open command, Open With entries for a fixed list of extensions, extract verbs on those
 * extensions, and a pack verb on all files and folders. Apply first clears an older set of names,
 * then creates or deletes each entry depending on install, and can notify the shell afterwards.
 */
namespace AllaVan {
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    internal static class ExplorerIntegration {
        const string Classes=@"Software\Classes\";
        const string ProgId="Evrania.Archive";
        const string Capabilities=@"Software\EvmeDex\Capabilities";
        const string RegistrationName="다룸 압축";
        const string LegacyProgId="Local.CalrirenArchiveTool.Archive";
        const string LegacyCapabilities=@"Software\CalrirenArchiveTool\Capabilities";
        const string LegacyRegistrationName="AllaVan Archive Manager";
        static readonly string[] LegacyVerbs={"CalrirenArchiveTool.Extract","CalrirenArchiveTool.Extract1Here","CalrirenArchiveTool.Extract2Folder"};
        static readonly string[] Extensions={".zip",".7z",".rar",".tar",".gz",".tgz",".bz2",".tbz",".tbz2",".xz",".txz",".cab",".lzh",".lha",".arj",".zipx",".jar",".iso"};
        [DllImport("shell32.dll")]static extern void SHChangeNotify(uint change,uint flags,IntPtr first,IntPtr second);
        internal static void Apply(RegistryKey root,string executable,bool install,bool notify){
            // The executable path is quoted so paths with spaces survive in command lines and icon
            // references.
            string exe="\""+Path.GetFullPath(executable)+"\"";
            // Legacy names are removed on both install and uninstall, so older menu entries never
            // sit beside the current ones.
            RemoveLegacy(root);
            if(install){
                Set(root,Classes+ProgId,"",L.P("압축 파일","Archive"));
                Set(root,Classes+ProgId,"FriendlyTypeName",L.P("압축 파일","Archive"));
                Set(root,Classes+ProgId+@"\DefaultIcon","",exe+",0");
                Set(root,Classes+ProgId+@"\shell\open\command","",exe+" --open \"%1\"");
                Set(root,Capabilities,"ApplicationName",RegistrationName);
                Set(root,Capabilities,"ApplicationDescription",L.P("파일 압축 및 해제","Create and extract archives"));
                Set(root,Capabilities,"ApplicationIcon",exe+",0");
                Set(root,@"Software\RegisteredApplications",RegistrationName,Capabilities);
            }
            foreach(string ext in Extensions){
                string open=Classes+ext+@"\OpenWithProgids";
                string explorer=@"Software\Classes\SystemFileAssociations\"+ext+@"\shell\";
                if(install){
                    // The Open With entry is an empty value of kind None named after the type id;
                    // only its presence matters.
                    using(var key=root.CreateSubKey(open))key.SetValue(ProgId,new byte[0],RegistryValueKind.None);
                    // This key lies under the Capabilities path, so the tree deletion on uninstall
                    // removes these values too.
                    Set(root,@"Software\EvmeDex\Capabilities\FileAssociations",ext,ProgId);
                }else RemoveValue(root,open,ProgId);
                // Extract verbs go under SystemFileAssociations so they show for each extension
                // whichever program owns it.
                Verb(root,explorer+"Evrania.Extract1Here",L.P("다룸 압축으로 여기에 풀기","Extract here with EvmeDex"),exe,"--extract-here",install);
                Verb(root,explorer+"Evrania.Extract2Folder",L.P("다룸 압축으로 압축 이름 폴더에 풀기","Extract to archive-name folder with EvmeDex"),exe,"--extract",install);
            }
            // The pack verb uses the Player multi-select model on every file and on folders,
            // unlike the single-selection extract verbs.
            foreach(string target in new[]{"*","Directory"})Verb(root,Classes+target+@"\shell\Evrania.Pack",L.P("다룸 압축으로 압축","Compress with EvmeDex"),exe,"--pack",install,"Player");
            if(!install){
                RemoveValue(root,@"Software\RegisteredApplications",RegistrationName);
                root.DeleteSubKeyTree(Capabilities,false);
                root.DeleteSubKeyTree(Classes+ProgId,false);
            }
            // The shell is told to refresh associations only when notify is set.
            if(notify)SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
        }
        static void RemoveLegacy(RegistryKey root){
            foreach(string ext in Extensions){
                RemoveValue(root,Classes+ext+@"\OpenWithProgids",LegacyProgId);
                foreach(string verb in LegacyVerbs)root.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\"+ext+@"\shell\"+verb,false);
            }
            foreach(string target in new[]{"*","Directory"})root.DeleteSubKeyTree(Classes+target+@"\shell\CalrirenArchiveTool.Pack",false);
            RemoveValue(root,@"Software\RegisteredApplications",LegacyRegistrationName);
            root.DeleteSubKeyTree(LegacyCapabilities,false);
            root.DeleteSubKeyTree(Classes+LegacyProgId,false);
        }
        /// <summary>
        /// Uninstall deletes the whole verb key with its command subkey; install writes label,
        /// icon, selection model and a command passing the option and the quoted %1 target.
        /// </summary>
        static void Verb(RegistryKey root,string key,string label,string exe,string option,bool install,string multiSelect="Single"){
            if(!install){root.DeleteSubKeyTree(key,false);return;}
            Set(root,key,"MUIVerb",label);Set(root,key,"Icon",exe+",0");Set(root,key,"MultiSelectModel",multiSelect);Set(root,key+@"\command","",exe+" "+option+" \"%1\"");
        }
        /// <summary>
        /// CreateSubKey opens or creates each missing level, so writes succeed on a registry
        /// without these keys.
        /// </summary>
        static void Set(RegistryKey root,string key,string name,string value){using(var opened=root.CreateSubKey(key))opened.SetValue(name,value,RegistryValueKind.String);}
        /// <summary>
        /// A missing key or value is ignored, so removal can run repeatedly without error.
        /// </summary>
        static void RemoveValue(RegistryKey root,string key,string name){using(var opened=root.OpenSubKey(key,true))if(opened!=null)opened.DeleteValue(name,false);}
    }
}
