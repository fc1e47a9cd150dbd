/*
 * Holds the data shapes shared by the updater and its callers, along with helpers they rely on.
 * Json wraps JavaScriptSerializer and saves by writing a temporary file beside the target and
 * swapping it in. Paths hashes files as lowercase hex SHA-256 and turns manifest paths into full
 * paths under a root only after SafeRelative accepts them. Settings fills its public fields from
 * two JSON files by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EvvoFen {
    public sealed class ProgressInfo { public string message,file; public long done,total; public int filesDone,filesTotal; public double bytesPerSecond; }
    public sealed class Entry { public string path,sha256; public long size; }
    public sealed class Manifest { public List<Entry> files=new List<Entry>(); }
    public sealed class CacheMeta { public string path,sha256,catalogueSha,version; public long size,checkedUtc,usedUtc; }
    public sealed class ThemeButton:Button {
        bool primary;
        /// <summary>
        /// Primary switches between the accent colour and the dark default background that the
        /// constructor also sets.
        /// </summary>
        public bool Primary{ get{ return primary; } set{ primary=value; BackColor=value?Color.FromArgb(222,88,36):Color.FromArgb(48,34,59); } }
        /// <summary>
        /// UseMnemonic is off so an ampersand in the text shows as written.
        /// </summary>
        public ThemeButton(){ FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0; BackColor=Color.FromArgb(48,34,59); ForeColor=Color.White; Font=new Font("Segoe UI",11,FontStyle.Bold); Cursor=Cursors.Hand; UseMnemonic=false; }
    }
    public static class Json {
        /// <summary>
        /// The length cap is lifted so large manifests and indexes parse.
        /// </summary>
        static JavaScriptSerializer Serializer(){ return new JavaScriptSerializer{MaxJsonLength=int.MaxValue}; }
        public static string Encode(object value){ return Serializer().Serialize(value); }
        public static T Parse<T>(string text){ return Serializer().Deserialize<T>(text); }
        public static T Read<T>(string path){ return Parse<T>(File.ReadAllText(path)); }
        public static void Save(string path,object value){ Paths.AtomicText(path,Encode(value)); }
    }
    public static class Paths {
        public static readonly string[] AssetRoots={"items","enemy","evvofen","dialogue","sounds","materials","consumables","essentials","swfpanels"};
        /// <summary>
        /// Turns "AB-CD" from BitConverter into "abcd", the lowercase form manifests must use.
        /// </summary>
        public static string Hex(byte[] bytes){ return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
        public static string Hash(string file){ using(var s=File.OpenRead(file)) using(var h=SHA256.Create()) return Hex(h.ComputeHash(s)); }
        public static string TextHash(string text){ using(var h=SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text))); }
        public static string SafeRelative(string path){
            // Rejects "a//b", "/a", "a/", "./a", "../a", "C:x" and any backslash. Only
            // forward-slash paths made of plain named segments pass.
            if(string.IsNullOrEmpty(path) || path.IndexOfAny(new[]{'\\',':'})>=0 || path.Split('/').Any(p=>p=="" || p=="." || p=="..")) throw new Exception("Unsafe path: "+path);
            return path;
        }
        public static string Under(string root,string relative){ return Path.GetFullPath(Path.Combine(root,SafeRelative(relative).Replace('/',Path.DirectorySeparatorChar))); }
        public static void AtomicText(string path,string text){ var temp=Temporary(path); File.WriteAllText(temp,text); Replace(temp,path); }
        public static void CopyAtomic(string from,string to){ var temp=Temporary(to); File.Copy(from,temp); Replace(temp,to); }
        /// <summary>
        /// The temporary file sits beside the target, so File.Replace works within one volume. Its
        /// GUID keeps concurrent writers apart.
        /// </summary>
        static string Temporary(string path){ Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); return path+"."+Guid.NewGuid().ToString("N")+".tmp"; }
        /// <summary>
        /// File.Replace needs an existing target and File.Move throws on one, hence the check. No
        /// backup is kept.
        /// </summary>
        public static void Replace(string from,string to){ if(File.Exists(to)) File.Replace(from,to,null); else File.Move(from,to); }
        /// <summary>
        /// Trailing backslashes are doubled so they do not escape the closing quote.
        /// </summary>
        public static string Quote(string arg){ return "\""+Regex.Replace(arg,@"(\\+)$","$1$1")+"\""; }
        public static Uri Https(string url){
            Uri uri;
            // An empty setting gets its own message, while http or relative addresses are refused
            // as not https.
            if(!Uri.TryCreate(url,UriKind.Absolute,out uri) || uri.Scheme!=Uri.UriSchemeHttps) throw new Exception(url==""?"No server address is set.":"Not an https address: "+url);
            return uri;
        }
    }
    public sealed class Settings {
        public string manifestUrl="",assetBaseUrl="",newsUrl="",onlineCountUrl="",discordApplicationId="",discordImage="",discordPlayUrl="",discordInviteUrl="";
        public bool warmAssets=true,discordPresence=true; public int cacheLimitMB=2048;
        /// <summary>
        /// The client's launcher/settings.json may set any field; the user's preferences.json only
        /// the three the settings dialog saves.
        /// </summary>
        public static Settings Load(string root){
            var s=new Settings();
            Read(s,Paths.Under(root,"launcher/settings.json"),null);
            Read(s,Paths.Under(root,".evvofen-update/preferences.json"),new[]{"warmAssets","discordPresence","cacheLimitMB"});
            // Clamps the cache limit to 256..16384 MB, so 100 becomes 256 and 20000 becomes 16384.
            s.cacheLimitMB=Math.Max(256,Math.Min(16384,s.cacheLimitMB)); return s;
        }
        static void Read(Settings s,string path,string[] only){
            if(!File.Exists(path)) return;
            // Keys are matched to public field names case-sensitively, and unknown keys are
            // ignored. Values are converted to the field's type, so a JSON number fills an int.
            foreach(var pair in Json.Read<Dictionary<string,object>>(path)){ var field=typeof(Settings).GetField(pair.Key); if(field!=null && (only==null || only.Contains(pair.Key))) field.SetValue(s,Convert.ChangeType(pair.Value,field.FieldType)); }
        }
    }
}
