/*
 * Resolves game asset paths to local files and serves them to the client over loopback HTTP.
 * AssetCache.Get returns a bundled install file if there is one, otherwise a cached copy whose
 * metadata still matches, otherwise a verified install copy. Failing all of those, it downloads
 * under a per-path lock, checks the SHA-256 and can fall back to a hash-named URL. CacheBridge
 * listens on a random local port behind a random URL token and answers asset requests through Get.
 * It also queues prefetches that a background thread warms through Get, running low-priority ones
 * only while the client is idle. Trim evicts least recently used entries above the configured
 * budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvvoFen {
    public sealed class AssetCache {
        readonly Dictionary<string, Entry> index=new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        readonly string root, install; readonly Settings settings; readonly Transport net;
        /// <summary>
        /// These are 67 striped locks. A path's lowercased hash picks one, so every spelling of a
        /// path uses the same lock.
        /// </summary>
        readonly object[] locks=Enumerable.Range(0,67).Select(i => new object()).ToArray();
        /// <summary>
        /// Allows at most three foreground downloads at once; background warming does not take a
        /// slot.
        /// </summary>
        readonly SemaphoreSlim foreground=new SemaphoreSlim(3,3);
        public AssetCache(string install,string root,Settings settings,Transport net){
            this.install=install; this.root=Path.GetFullPath(root); this.settings=settings; this.net=net;
            Directory.CreateDirectory(root);
            var catalogue=Path.Combine(install,"launcher","asset-index.json");
            // One bad entry rejects the whole catalogue. The path must pass AssetPath, the size
            // must be 0 to 128 MiB, the hash must be 64 lowercase hex digits, and no path may
            // repeat, compared case-insensitively.
            if(File.Exists(catalogue)){ var m=Json.Read<Manifest>(catalogue); foreach(var e in m.files){ AssetPath(e.path); if(e.size<0 || e.size>134217728 || e.sha256==null || !Regex.IsMatch(e.sha256,"^[0-9a-f]{64}$") || index.ContainsKey(e.path)) throw new Exception("Invalid asset catalogue."); index[e.path]=e; } }
        }
        static readonly string[] Extensions={".swf",".png",".jpg",".jpeg",".mp3",".xml",".json",".txt",".gif"};
        public static string AssetPath(string path){
            Paths.SafeRelative(path);
            // Only the first segment's root and the extension are checked here; the path comes
            // back unchanged.
            if(!Paths.AssetRoots.Contains(path.Split('/')[0]) || !Extensions.Contains(Path.GetExtension(path).ToLowerInvariant())) throw new Exception("Unsupported asset path.");
            return path;
        }
        public string Get(string path,string version,bool background){
            AssetPath(path);
            if(version.Length>256 || version.Any(char.IsControl)) throw new Exception("Invalid asset version.");
            string installed=Paths.Under(install,path);
            var bundled=new[]{"items","enemy","evvofen","dialogue","sounds","materials","consumables","essentials"};
            // These roots are served straight from the install when the file exists, with no lock,
            // metadata or hash check.
            if((bundled.Contains(path.Split('/')[0]) || path.StartsWith("swfpanels/original/",StringComparison.Ordinal)) && File.Exists(installed)) return installed;
            var gate=locks[(path.ToLowerInvariant().GetHashCode() & int.MaxValue)%locks.Length];
            Entry entry; index.TryGetValue(path,out entry);
            // Metadata is stored under .metadata and named by a hash of the lowercased path.
            string cache=Paths.Under(root,path), meta=Paths.Under(root,".metadata/"+Paths.TextHash(path.ToLowerInvariant())+".json");
            lock(gate){
                CacheMeta old=null; try{ old=Json.Read<CacheMeta>(meta); }catch{}
                // A cached file counts as valid only if its size and SHA-256 still match what its
                // metadata recorded.
                bool valid=old!=null && File.Exists(cache) && new FileInfo(cache).Length==old.size && Paths.Hash(cache)==old.sha256;
                string catalog=entry==null?"":entry.sha256;
                // Picks the hash to verify against. A version of 64 hex digits is itself the hash,
                // any other non-empty version gives none, and an empty version takes the catalogue
                // hash, which is empty for uncatalogued paths.
                string desired=version!=""?(Regex.IsMatch(version,"^[0-9a-f]{64}$")?version:""):catalog;
                // Reuse needs the same version string, plus either the wanted hash or, when there
                // is none, an unchanged catalogue hash. Only when both version and wanted hash are
                // empty does a copy expire, 24 hours after its last check. For example, an
                // uncatalogued path requested without a version is fetched again the next day.
                if(valid && old.version==version && (desired!=""?desired==old.sha256:(old.catalogueSha??"")==catalog) && (desired!="" || version!="" || DateTime.UtcNow.Ticks-old.checkedUtc<TimeSpan.FromHours(24).Ticks)) {
                    old.usedUtc=DateTime.UtcNow.Ticks; Json.Save(meta,old); return cache;
                }
                // An install copy that matches the catalogue's size and hash is copied into the
                // cache instead of downloaded.
                if(entry!=null && desired==entry.sha256 && File.Exists(installed) && new FileInfo(installed).Length==entry.size && Paths.Hash(installed)==entry.sha256) {
                    Paths.CopyAtomic(installed,cache);
                    Json.Save(meta,new CacheMeta{path=path,size=entry.size,sha256=entry.sha256,catalogueSha=catalog,version=version,checkedUtc=DateTime.UtcNow.Ticks,usedUtc=DateTime.UtcNow.Ticks});
                    return cache;
                }
                // A unique part file keeps an unverified download away from the cache path.
                var downloaded=cache+"."+Guid.NewGuid().ToString("N")+".part";
                if(!background) foreground.Wait();
                // A hash mismatch always fails. Network and I/O errors fall back to the older
                // cached copy if it was still valid.
                try{
                    // The query carries the caller's version when given, otherwise the wanted
                    // hash.
                    string q=version!=""?"?v="+Uri.EscapeDataString(version):desired!=""?"?v="+desired:"";
                    // Each segment is escaped separately so the slashes still separate path
                    // segments.
                    var escaped=string.Join("/",path.Split('/').Select(Uri.EscapeDataString));
                    var uri=new Uri(Paths.Https(settings.assetBaseUrl.TrimEnd('/')+"/"),escaped+q);
                    // The catalogue size applies only when the catalogue hash is the one wanted;
                    // otherwise downloads are capped at 128 MiB.
                    bool sizeKnown=entry!=null && desired==entry.sha256;
                    try{
                        net.Download(uri,downloaded,sizeKnown?entry.size:134217728,null);
                        if(desired!="" && (Paths.Hash(downloaded)!=desired || (sizeKnown && new FileInfo(downloaded).Length!=entry.size))) throw new InvalidDataException("Asset differs from the requested version.");
                    }catch(Exception ex){ if(desired=="" || !(ex is WebException || ex is IOException || ex is InvalidDataException)) throw; try{ net.Download(new Uri(Paths.Https(settings.manifestUrl),"files/"+desired),downloaded,sizeKnown?entry.size:134217728,null); }catch{ if(ex is InvalidDataException) throw new InvalidDataException("The requested asset version could not be verified.",ex); throw; } }
                    long size=new FileInfo(downloaded).Length; string hash=Paths.Hash(downloaded);
                    // The file is checked again because it may have come from the fallback URL;
                    // anything under 4 bytes is rejected.
                    if(size<4 || (desired!="" && hash!=desired) || (sizeKnown && size!=entry.size)) throw new Exception("Asset verification failed.");
                    // The first three bytes must be a SWF signature: FWS, CWS or ZWS.
                    if(Path.GetExtension(path).Equals(".swf",StringComparison.OrdinalIgnoreCase)){ using(var h=File.OpenRead(downloaded)){ int a=h.ReadByte(),b=h.ReadByte(),c=h.ReadByte(); if(!((a=='C' || a=='F' || a=='Z') && b=='W' && c=='S')) throw new Exception("Invalid SWF asset."); } }
                    Paths.Replace(downloaded,cache);
                    Json.Save(meta,new CacheMeta{path=path,size=size,sha256=hash,catalogueSha=catalog,version=version,checkedUtc=DateTime.UtcNow.Ticks,usedUtc=DateTime.UtcNow.Ticks});
                    return cache;
                }catch(InvalidDataException){ throw; }
                catch(WebException){ if(valid) return cache; throw; }
                catch(IOException){ if(valid) return cache; throw; }
                finally{
                    // The slot is released and the part file removed on every exit path.
                    if(!background) foreground.Release();
                    if(File.Exists(downloaded)) File.Delete(downloaded);
                }
            }
        }
        public void Trim(){
            int held=0;
            // Proceeds only if every stripe lock can be taken at once without waiting, so eviction
            // never overlaps a Get. If any lock is busy, it gives up and releases the locks it
            // already holds.
            try{ foreach(var l in locks){ if(!Monitor.TryEnter(l)) return; held++; } TrimIdle(); }finally{ while(held>0) Monitor.Exit(locks[--held]); }
        }
        private void TrimIdle(){
            string m=Path.Combine(root,".metadata"); if(!Directory.Exists(m)) return;
            var stored=new List<Tuple<string,string,long,long>>();
            foreach(var file in Directory.GetFiles(m,"*.json")){
                // Skips metadata whose file name doesn't match the hash of its own path, or whose
                // asset is missing or unreadable.
                try{ var meta=Json.Read<CacheMeta>(file); string path=AssetPath(meta.path); if(Path.GetFileNameWithoutExtension(file)!=Paths.TextHash(path.ToLowerInvariant())) continue; string asset=Paths.Under(root,path); if(File.Exists(asset)) stored.Add(Tuple.Create(asset,file,new FileInfo(asset).Length,meta.usedUtc)); }catch{}
            }
            // The budget is converted to bytes; a limit of 512 gives 536,870,912.
            long total=stored.Sum(x=>x.Item3); long budget=settings.cacheLimitMB*1024L*1024L;
            // Deletes least recently used entries first. A failed delete leaves the total
            // unchanged, so the next entry is tried.
            foreach(var entry in stored.OrderBy(x=>x.Item4)){
                if(total<=budget) break;
                try{ File.Delete(entry.Item1); File.Delete(entry.Item2); total-=entry.Item3; }catch(IOException){}catch(UnauthorizedAccessException){}
            }
        }
    }
    public sealed class CacheBridge:IDisposable {
        readonly AssetCache cache; readonly Settings settings; readonly TcpListener listener;
        readonly Queue<string[]> high=new Queue<string[]>(), low=new Queue<string[]>();
        /// <summary>
        /// Keys of the form path?version drop duplicate prefetches until warming has finished with
        /// them.
        /// </summary>
        readonly HashSet<string> queued=new HashSet<string>();
        readonly object queueLock=new object(); readonly SemaphoreSlim connections=new SemaphoreSlim(12,12);
        volatile bool stopped,village; long lastDemand; readonly string root,token; public readonly string BaseUrl;
        public CacheBridge(string root,AssetCache cache,Settings settings){
            this.root=root; this.cache=cache; this.settings=settings;
            var secret=new byte[24]; using(var rng=RandomNumberGenerator.Create()) rng.GetBytes(secret);
            // Port 0 lets the system pick a free loopback port; the token is a fresh random value
            // on each run.
            token=Paths.Hex(secret); listener=new TcpListener(IPAddress.Loopback,0); listener.Start(32);
            BaseUrl="http://127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port+"/"+token+"/";
            // Records the URL and process id in bridge.json under the root; Dispose removes the
            // file.
            Json.Save(Paths.Under(root,".evvofen-update/bridge.json"),new{baseUrl=BaseUrl,pid=System.Diagnostics.Process.GetCurrentProcess().Id});
            new Thread(Accept){IsBackground=true,Name="EvvoFen asset bridge"}.Start();
            new Thread(Warm){IsBackground=true,Priority=ThreadPriority.BelowNormal,Name="EvvoFen background assets"}.Start();
        }
        private void Accept(){
            while(!stopped) try{
                var client=listener.AcceptTcpClient();
                // Beyond 12 in-flight requests, a new connection is closed without a response.
                if(!connections.Wait(0)){ client.Close(); continue; }
                ThreadPool.QueueUserWorkItem(_=>{ try{Serve(client);}finally{connections.Release();} });
            }catch(SocketException){ if(stopped) break; }catch(ObjectDisposedException){ break; }
        }
        private void Serve(TcpClient client){
            using(client){
                client.ReceiveTimeout=5000; client.SendTimeout=30000;
                var stream=client.GetStream();
                try{
                    var head=new MemoryStream(); int state=0;
                    // Reads byte by byte until the blank line that ends the headers, up to 8192
                    // bytes. state counts CR LF CR LF: CR moves 0 to 1 and 2 to 3, LF moves 1 to 2
                    // and 3 to 4, and any other byte resets it to 0.
                    while(head.Length<8192){ int b=stream.ReadByte(); if(b<0) return; head.WriteByte((byte)b); state=(state==0||state==2)&&b=='\r'?state+1:(state==1||state==3)&&b=='\n'?state+1:0; if(state==4)break; }
                    var lines=Encoding.ASCII.GetString(head.ToArray()).Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
                    var first=lines[0].Split(' ');
                    // Unterminated headers, non-GET requests and paths without the token all get
                    // 403.
                    if(state!=4 || first.Length!=3 || first[0]!="GET" || !first[1].StartsWith("/"+token+"/",StringComparison.Ordinal)){ Respond(stream,403,Encoding.UTF8.GetBytes("Forbidden"),"text/plain"); return; }
                    // Strips the leading slash, the token and the slash after it.
                    var target=first[1].Substring(token.Length+2); var split=target.IndexOf('?'); string rawPath=split<0?target:target.Substring(0,split), rawQuery=split<0?"":target.Substring(split+1);
                    string route=Uri.UnescapeDataString(rawPath); var query=System.Web.HttpUtility.ParseQueryString(rawQuery); string v=query["v"]??"";
                    // The client sends village=1 to allow low-priority warming.
                    if(route=="state"){ village=query["village"]=="1"; Respond(stream,200,Encoding.UTF8.GetBytes("ok"),"text/plain"); return; }
                    // The path is validated before it is queued. Duplicates are dropped, and
                    // nothing more is accepted once 10,000 keys are pending.
                    if(route.StartsWith("prefetch/",StringComparison.Ordinal)){ string p=AssetCache.AssetPath(route.Substring(9)); bool hi=query["priority"]=="high"; string key=p+"?"+v; lock(queueLock) if(queued.Count<10000 && queued.Add(key)) (hi?high:low).Enqueue(new[]{p,v,key}); Respond(stream,200,Encoding.UTF8.GetBytes("queued"),"text/plain"); return; }
                    if(!route.StartsWith("asset/",StringComparison.Ordinal)){ Respond(stream,404,new byte[0],"text/plain"); return; }
                    // Records recent demand so Warm holds back low-priority work for the next 3
                    // seconds.
                    Interlocked.Exchange(ref lastDemand,DateTime.UtcNow.Ticks);
                    // This is a foreground Get, so it waits for a download slot if the file must
                    // be fetched.
                    string file=cache.Get(route.Substring(6),v,false);
                    using(var source=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)){
                        var header=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: "+source.Length+"\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
                        stream.Write(header,0,header.Length); source.CopyTo(stream);
                    }
                }catch{ try{ Respond(stream,502,Encoding.UTF8.GetBytes("Asset temporarily unavailable"),"text/plain"); }catch{} }
            }
        }
        private static void Respond(Stream stream,int code,byte[] body,string type){
            // Every response closes the connection and forbids caching; the reason phrase is
            // always "Response".
            var head=Encoding.ASCII.GetBytes("HTTP/1.1 "+code+" Response\r\nContent-Type: "+type+"\r\nContent-Length: "+body.Length+"\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            stream.Write(head,0,head.Length); stream.Write(body,0,body.Length);
        }
        private void Warm(){
            while(!stopped){
                string[] work=null;
                // High priority always goes first. Low priority runs only with warmAssets on, the
                // village flag set and no asset request in the last 3 seconds.
                lock(queueLock){ if(high.Count>0) work=high.Dequeue(); else if(settings.warmAssets && village && DateTime.UtcNow.Ticks-Interlocked.Read(ref lastDemand)>TimeSpan.FromSeconds(3).Ticks && low.Count>0) work=low.Dequeue(); }
                if(work==null){ Thread.Sleep(250); continue; }
                // Failures are ignored and the key is released so the asset can be queued again;
                // the 150 ms sleep spaces out background fetches.
                try{ cache.Get(work[0],work[1],true); }catch{} finally{ lock(queueLock) queued.Remove(work[2]); Thread.Sleep(150); }
            }
        }
        public void Dispose(){
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the accept
            // loop.
            stopped=true; listener.Stop();
            // The file is deleted only if it still holds this bridge's token, so a file written by
            // another bridge is left alone.
            try{ var p=Paths.Under(root,".evvofen-update/bridge.json"); if(File.Exists(p)&&File.ReadAllText(p).Contains(token)) File.Delete(p); }catch{}
        }
    }
}
