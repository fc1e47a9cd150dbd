/*
 * Brings a client folder into line with a manifest fetched over HTTPS. Run validates every entry,
 * queues those whose local copy is missing, mis-sized or not confirmed by hash, and downloads each
 * one by its hash through Transport. Transport streams the body into a capped part file and moves
 * it into place only when it is whole. Each download is checked against its size and hash before
 * it replaces anything. Recover clears leftover transfers and promotes pending.json once every
 * listed file matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoFen {
    /// <summary>
    /// HTTP GETs with a size cap. Downloads go to a temporary file under folder and are moved onto
    /// the target only when whole.
    /// </summary>
    public sealed class Transport {
        readonly string folder;
        public Transport(string folder){ this.folder=folder; }
        /// <summary>
        /// Copy throws once more than limit bytes arrive, so an oversized reply fails before the
        /// memory buffer grows past the cap.
        /// </summary>
        public string Text(Uri uri,int limit){ var body=new MemoryStream(); using(var r=WebRequest.Create(uri).GetResponse()) using(var s=r.GetResponseStream()) Copy(s,body,limit,null); return Encoding.UTF8.GetString(body.ToArray()); }
        public void Download(Uri uri,string file,long limit,Action<long> progress){
            var temp=Path.Combine(folder,".evvofen-update","transfers",Guid.NewGuid().ToString("N")+".part"); Directory.CreateDirectory(Path.GetDirectoryName(temp));
            try{
                using(var r=WebRequest.Create(uri).GetResponse()) using(var s=r.GetResponseStream()) using(var o=File.Create(temp)) Copy(s,o,limit,progress);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))); Paths.Replace(temp,file);
            }finally{ if(File.Exists(temp)) File.Delete(temp); }
        }
        static void Copy(Stream from,Stream to,long limit,Action<long> progress){
            var buffer=new byte[81920]; long total=0; int n;
            // The total is checked before each chunk is written, so with limit 100 a 120-byte body
            // throws without writing past the cap. progress receives the running total, not the
            // chunk size.
            while((n=from.Read(buffer,0,buffer.Length))>0){ total+=n; if(total>limit) throw new IOException("The download is larger than expected."); to.Write(buffer,0,n); if(progress!=null) progress(total); }
        }
    }
    /// <summary>
    /// Brings the client folder to the manifest. State/installed.json records the manifest of a
    /// complete install; while files are being replaced it is absent and State/pending.json holds
    /// the manifest being installed.
    /// </summary>
    public sealed class Updater {
        readonly string root; readonly Settings settings; readonly Transport net;
        public Action<ProgressInfo> Report;
        public Updater(string root,Settings settings,Transport net){ this.root=root; this.settings=settings; this.net=net; }
        public string State{ get{ var s=Path.Combine(root,".evvofen-update"); Directory.CreateDirectory(s); return s; } }
        /// <summary>
        /// installed.json is deleted while files are being replaced, so an interrupted install
        /// stays unplayable until Recover or a later Run completes.
        /// </summary>
        public bool CanPlay{ get{ return File.Exists(Path.Combine(root,"NSCUSTOM.game.exe")) && File.Exists(Path.Combine(root,".evvofen-update","installed.json")); } }
        void Tell(ProgressInfo p){ if(Report!=null) Report(p); }
        /// <summary>
        /// The SHA-256 is computed only when hash is true and the size already matches.
        /// </summary>
        bool Matches(Entry e,bool hash){ var f=Paths.Under(root,e.path); return File.Exists(f) && new FileInfo(f).Length==e.size && (!hash || Paths.Hash(f)==e.sha256); }
        public bool Run(bool full){
            Tell(new ProgressInfo{message="Checking for updates"});
            var source=Paths.Https(settings.manifestUrl); var manifest=Json.Parse<Manifest>(net.Text(source,16777216));
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths.Under rejects unsafe paths. Hashes must be 64 lowercase hex digits, the form
            // Paths.Hex produces. An entry "A.txt" next to "a.txt" is refused as a duplicate.
            foreach(var e in manifest.files){ Paths.Under(root,e.path); if(e.size<0 || e.sha256==null || !Regex.IsMatch(e.sha256,"^[0-9a-f]{64}$") || !seen.Add(e.path)) throw new Exception("Invalid manifest."); }
            string installed=Path.Combine(State,"installed.json"),pending=Path.Combine(State,"pending.json");
            var known=new Dictionary<string,string>();
            // A missing or unreadable installed.json leaves known empty, so a normal run queues
            // every entry.
            try{ foreach(var e in Json.Read<Manifest>(installed).files) known[e.path]=e.sha256; }catch{}
            // Without full, a file is trusted when installed.json records its hash and the size
            // matches; Repair hashes every file.
            var todo=new List<Entry>(); int checkedFiles=0;
            foreach(var e in manifest.files){
                if(full) Tell(new ProgressInfo{message="Checking files",file=e.path,filesDone=checkedFiles++,filesTotal=manifest.files.Count});
                // A file recorded with hash X and still the right size is skipped when the
                // manifest says X. If the manifest now says Y, the file is queued even though its
                // size matches.
                string h; if(!Matches(e,full) || (!full && !(known.TryGetValue(e.path,out h) && h==e.sha256))) todo.Add(e);
            }
            long total=todo.Sum(e=>e.size),done=0; var clock=Stopwatch.StartNew(); bool replacing=false;
            for(int i=0;i<todo.Count;i++){
                var e=todo[i]; var staged=Path.Combine(State,"transfers",e.sha256+".staged");
                // With 300 bytes of earlier entries done and 50 received, the report says 350 of
                // total. The 0.001 s floor keeps the rate finite right after the clock starts.
                Action<long> progress=n=>Tell(new ProgressInfo{message="Downloading update",file=e.path,done=done+n,total=total,filesDone=i,filesTotal=todo.Count,bytesPerSecond=(done+n)/Math.Max(0.001,clock.Elapsed.TotalSeconds)});
                progress(0);
                try{
                    net.Download(new Uri(source,"files/"+e.sha256),staged,e.size,progress);
                    // A short or altered body throws here, before anything under root is replaced.
                    if(new FileInfo(staged).Length!=e.size || Paths.Hash(staged)!=e.sha256) throw new InvalidDataException("The download of "+e.path+" does not match the manifest.");
                    // A run that fails before its first verified file keeps installed.json and
                    // writes no pending.json.
                    if(!replacing){ File.Delete(installed); Json.Save(pending,manifest); replacing=true; }
                    var target=Paths.Under(root,e.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); Paths.Replace(staged,target);
                }finally{ if(File.Exists(staged)) File.Delete(staged); }
                done+=e.size;
            }
            if(replacing) Paths.Replace(pending,installed); else Json.Save(installed,manifest);
            return true;
        }
        /// <summary>
        /// Finishes an install that was interrupted after its last file was replaced.
        /// </summary>
        public void Recover(){
            var transfers=Path.Combine(State,"transfers");
            // A file still locked elsewhere is skipped rather than failing recovery.
            if(Directory.Exists(transfers)) foreach(var f in Directory.GetFiles(transfers)) try{ File.Delete(f); }catch(IOException){}
            var pending=Path.Combine(State,"pending.json");
            if(File.Exists(pending) && Json.Read<Manifest>(pending).files.All(e=>Matches(e,true))) Paths.Replace(pending,Path.Combine(State,"installed.json"));
        }
    }
}
