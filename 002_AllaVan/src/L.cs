/*
 * Chooses Korean or English UI text once per process from a stored preference or the UI culture.
 * It translates strings and loaded window markup into English through a Korean-keyed table
 * embedded in the assembly.
 */
namespace AllaVan {
    using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Xml;
    using System.Windows;using System.Windows.Markup;using Microsoft.Win32;
    internal static class L {
        /// <summary>
        /// Preference 1 forces Korean, 2 forces English and 0 follows the UI culture; being static
        /// readonly, a saved change applies only in a later process.
        /// </summary>
        static readonly bool Korean=Preference==1||(Preference==0&&CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="ko");
        const string SettingsKey=@"HKEY_CURRENT_USER\Software\CalrirenArchiveTool";
        internal static int Preference { get {
            object value=Registry.GetValue(SettingsKey,"Language",0);
            // A missing key, a non-integer value or one outside 0 to 2 reads as 0.
            return value is int && (int)value >= 0 && (int)value <= 2 ? (int)value : 0;
        } }
        internal static void SavePreference(int index){Registry.SetValue(SettingsKey,"Language",index,RegistryValueKind.DWord);}
        internal static string P(string ko,string en){return Korean ? ko : en;}
        static readonly Lazy<Dictionary<string,string>> English=new Lazy<Dictionary<string,string>>(ReadEnglish);
        /// <summary>
        /// Korean text is the lookup key, and untranslated strings fall back to the Korean
        /// original.
        /// </summary>
        internal static string T(string ko){if(Korean)return ko;string value;return English.Value.TryGetValue(ko,out value)?value:ko;}
        static Dictionary<string,string> ReadEnglish(){
            var values=new Dictionary<string,string>(StringComparer.Ordinal);
            using(Stream stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("en.tsv"))
            using(var reader=new StreamReader(stream)){string line;while((line=reader.ReadLine())!=null){int pos=line.IndexOf('\t');if(pos>0)values.Add(line.Substring(0,pos),line.Substring(pos+1));}}
            return values;
        }
        internal static Window LoadWindow(Stream layout){
            var doc=new XmlDocument();doc.Load(layout);
            if(!Korean){
                // Only attribute values exactly matching a table key are replaced; element text
                // content is left unchanged.
                foreach(XmlElement element in doc.SelectNodes("//*"))foreach(XmlAttribute attribute in element.Attributes)if(English.Value.ContainsKey(attribute.Value))attribute.Value=T(attribute.Value);
                doc.DocumentElement.SetAttribute("FontFamily","Segoe UI");
            }
            using(var reader=new XmlNodeReader(doc))return (Window)XamlReader.Load(reader);
        }
    }
}
