/*
 * xUnit tests that drive the launcher against local counterparts. The UpdateServer from
 * EvvoFen.Stubs runs on a free loopback port and supplies updates and assets. For the Discord
 * presence protocol, the tests host named pipes themselves. Each test works in fresh temporary
 * folders, writes its inputs through Paths.Under, and checks results by reading files, progress
 * reports or pipe frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvvoFen;
using EvvoFen.Stubs;
using Xunit;

public class LauncherTests {
    static string Folder(){ var d=Path.Combine(Path.GetTempPath(),"evvofen-test-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Port 0 lets the server pick a free port, which is read back from the listener.
    /// </summary>
    static string Serve(string content){ return "https://localhost:"+((IPEndPoint)UpdateServer.Start(0,content).LocalEndpoint).Port+"/"; }
    static void Write(string root,string path,string text){ var f=Paths.Under(root,path); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f,text); }

    [Fact] public void SettingsLoadReadsTheClientSettingsThenOnlyTheSavedPreferences(){
        var root=Folder();
        Write(root,"launcher/settings.json","{\"manifestUrl\":\"https://localhost/manifest.json\",\"warmAssets\":false,\"cacheLimitMB\":512}");
        // preferences.json also tries to change manifestUrl, but Load accepts only its three
        // preference keys. 4096 stays within the clamp.
        Write(root,".evvofen-update/preferences.json","{\"cacheLimitMB\":4096,\"discordPresence\":false,\"manifestUrl\":\"https://elsewhere/\"}");
        var s=Settings.Load(root);
        Assert.Equal("https://localhost/manifest.json",s.manifestUrl);
        Assert.False(s.warmAssets); Assert.False(s.discordPresence); Assert.Equal(4096,s.cacheLimitMB);
    }

    [Fact] public void RecoverMakesAPendingInstallPlayableOnlyWhenEveryFileMatches(){
        var root=Folder(); var updater=new Updater(root,new Settings(),new Transport(root));
        Write(root,"NSCUSTOM.game.exe","game"); Write(root,".evvofen-update/transfers/left.part","x");
        var manifest=new Manifest(); manifest.files.Add(new Entry{path="NSCUSTOM.game.exe",size=4,sha256=Paths.TextHash("game")});
        manifest.files.Add(new Entry{path="launcher/a.txt",size=1,sha256=Paths.TextHash("a")});
        Json.Save(Path.Combine(updater.State,"pending.json"),manifest);
        // "b" has the expected one-byte size, so only the hash check can refuse it. The leftover
        // part file is cleared either way.
        Write(root,"launcher/a.txt","b"); updater.Recover();
        Assert.False(updater.CanPlay); Assert.False(File.Exists(Path.Combine(updater.State,"transfers","left.part")));
        Write(root,"launcher/a.txt","a"); updater.Recover();
        Assert.True(updater.CanPlay); Assert.False(File.Exists(Path.Combine(updater.State,"pending.json")));
    }

    [Fact] public void UpdaterInstallsTheManifestThenFetchesOnlyWhatChangedOrIsDamaged(){
        var content=Folder(); var root=Folder(); Write(content,"client/NSCUSTOM.game.exe","game"); Write(content,"client/launcher/a.txt","first");
        var updater=new Updater(root,new Settings{manifestUrl=Serve(content)+"manifest.json"},new Transport(root));
        // Records each distinct file that got a download report, which fires once before each
        // transfer starts.
        var fetched=new List<string>(); updater.Report=p=>{ if(p.message=="Downloading update" && !fetched.Contains(p.file)) fetched.Add(p.file); };
        Assert.True(updater.Run(false)); Assert.True(updater.CanPlay); Assert.Equal(2,fetched.Count);
        Assert.Equal("first",File.ReadAllText(Path.Combine(root,"launcher","a.txt")));
        // The server lists the manifest afresh, so a.txt gets a new hash and is the only entry
        // queued.
        fetched.Clear(); Write(content,"client/launcher/a.txt","again"); updater.Run(false);
        Assert.Equal(new[]{"launcher/a.txt"},fetched);
        // "AGAIN" is five bytes like "again", so a normal run trusts installed.json and fetches
        // nothing. The full run below hashes the file and restores it.
        fetched.Clear(); Write(root,"launcher/a.txt","AGAIN"); updater.Run(false);
        Assert.Empty(fetched);
        updater.Run(true);
        Assert.Equal(new[]{"launcher/a.txt"},fetched); Assert.Equal("again",File.ReadAllText(Path.Combine(root,"launcher","a.txt")));
    }

    [Fact] public void UpdaterRefusesAFileThatDoesNotMatchItsHashAndReplacesNothing(){
        var content=Folder(); var root=Folder(); Write(root,"NSCUSTOM.game.exe","old!");
        var manifest=new Manifest(); manifest.files.Add(new Entry{path="NSCUSTOM.game.exe",size=4,sha256=Paths.TextHash("new!")});
        // The served body "bad!" has the manifest's four-byte size, so it passes the cap and is
        // refused by the hash check alone. The files/ URL resolves beside static/manifest.json.
        Json.Save(Path.Combine(content,"static","manifest.json"),manifest); Write(content,"static/files/"+Paths.TextHash("new!"),"bad!");
        var updater=new Updater(root,new Settings{manifestUrl=Serve(content)+"static/manifest.json"},new Transport(root));
        Assert.Throws<InvalidDataException>(()=>updater.Run(false));
        Assert.Equal("old!",File.ReadAllText(Path.Combine(root,"NSCUSTOM.game.exe"))); Assert.False(File.Exists(Path.Combine(updater.State,"pending.json")));
    }

    static AssetCache Cache(string install,Settings settings,params string[] files){
        // Each spec is "path=text": the size is the text length and the hash is its SHA-256, so
        // "items/a.txt=first" gives size 5.
        var catalogue=new Manifest(); foreach(var f in files) catalogue.files.Add(new Entry{path=f.Split('=')[0],size=f.Length-f.IndexOf('=')-1,sha256=Paths.TextHash(f.Substring(f.IndexOf('=')+1))});
        Json.Save(Path.Combine(install,"launcher","asset-index.json"),catalogue); return new AssetCache(install,Folder(),settings,new Transport(install));
    }

    [Fact] public void BridgeServesACheckedDownloadAndRefusesARequestWithoutTheToken(){
        var content=Folder(); var install=Folder(); Write(content,"assets/swfpanels/p.swf","FWS panel");
        var settings=new Settings{assetBaseUrl=Serve(content)+"assets/"};
        using(var bridge=new CacheBridge(install,Cache(install,settings,"swfpanels/p.swf=FWS panel"),settings)){
            var url=Json.Read<Dictionary<string,object>>(Path.Combine(install,".evvofen-update","bridge.json"))["baseUrl"].ToString();
            Assert.Equal("FWS panel",new WebClient().DownloadString(url+"asset/swfpanels/p.swf"));
            // IndexOf('/',7) finds the first slash after the scheme. The URL keeps scheme, host
            // and port but drops the rest of baseUrl's path, and the bridge answers 403.
            var refused=Assert.Throws<WebException>(()=>new WebClient().DownloadString(url.Substring(0,url.IndexOf('/',7)+1)+"asset/swfpanels/p.swf"));
            Assert.Equal(HttpStatusCode.Forbidden,((HttpWebResponse)refused.Response).StatusCode);
        }
    }

    [Fact] public void ADownloadWhoseHashDiffersIsRefusedAndTheOlderValidCopyKept(){
        var content=Folder(); var install=Folder(); Write(content,"assets/items/a.txt","first");
        var server=Serve(content); var settings=new Settings{assetBaseUrl=server+"assets/",manifestUrl=server+"manifest.json"};
        var cache=Cache(install,settings,"items/a.txt=first"); var file=cache.Get("items/a.txt","",false);
        // The served bytes are still "first", so asking for the hash of "second" fails
        // verification.
        Assert.Throws<InvalidDataException>(()=>cache.Get("items/a.txt",Paths.TextHash("second"),false));
        Assert.Equal("first",File.ReadAllText(file)); Assert.Equal(file,cache.Get("items/a.txt","",false));
    }

    [Fact] public void TrimDeletesTheLeastRecentlyUsedUntilTheCacheFits(){
        // Three 512 KiB files face a 1 MB limit set directly, bypassing the clamp in
        // Settings.Load.
        var install=Folder(); var files=new[]{"a","b","c"}.Select(n=>"swfpanels/"+n+".txt="+new string(n[0],512*1024)).ToArray();
        foreach(var f in files) Write(install,f.Split('=')[0],f.Split('=')[1]);
        var cache=Cache(install,new Settings{cacheLimitMB=1},files);
        // Reading a again after c leaves b least recently used, so Trim drops b and the remaining
        // two fit in 1 MB.
        var cached=files.Select(f=>cache.Get(f.Split('=')[0],"",false)).ToArray(); cache.Get("swfpanels/a.txt","",false);
        cache.Trim();
        Assert.True(File.Exists(cached[0])); Assert.False(File.Exists(cached[1])); Assert.True(File.Exists(cached[2]));
    }

    /// <summary>
    /// Frames are an int32 opcode, an int32 body length and a UTF-8 JSON body. This returns "opcode
    /// body".
    /// </summary>
    static string Frame(Stream pipe){ var head=new byte[8]; Fill(pipe,head); var body=new byte[BitConverter.ToInt32(head,4)]; Fill(pipe,body); return BitConverter.ToInt32(head,0)+" "+Encoding.UTF8.GetString(body); }
    /// <summary>
    /// Read may return fewer bytes than asked, so it loops; zero means the pipe closed.
    /// </summary>
    static void Fill(Stream pipe,byte[] data){ for(int at=0,n;at<data.Length;at+=n) if((n=pipe.Read(data,at,data.Length-at))==0) throw new EndOfStreamException(); }
    static void Reply(Stream pipe,string json){ var body=Encoding.UTF8.GetBytes(json); pipe.Write(BitConverter.GetBytes(1),0,4); pipe.Write(BitConverter.GetBytes(body.Length),0,4); pipe.Write(body,0,body.Length); }
    static void WithPresence(string prefix,Action<NamedPipeServerStream,DiscordPresence> talk){
        // The server exists before DiscordPresence is built. Each test passes its own prefix so
        // pipe names don't collide.
        using(var pipe=new NamedPipeServerStream(prefix+"0",PipeDirection.InOut,1)){
            var presence=new DiscordPresence(new Settings{discordApplicationId="4242"},42,()=>1234,prefix);
            // The handshake must be opcode 0 carrying client_id 4242, answered with READY. If the
            // exchange takes over 30 seconds, Wait returns false and the assertion fails.
            Assert.True(Task.Run(()=>{ pipe.WaitForConnection(); var hello=Frame(pipe); Assert.StartsWith("0 ",hello); Assert.Contains("\"client_id\":\"4242\"",hello); Reply(pipe,"{\"evt\":\"READY\"}"); talk(pipe,presence); }).Wait(30000));
        }
    }

    [Fact] public void PresenceShakesHandsThenSetsTheActivityAndClearsItOnDispose(){
        WithPresence("evvofen-test-a-",(pipe,presence)=>{
            var activity=Frame(pipe); Assert.Contains("SET_ACTIVITY",activity); Assert.Contains("1234 players online",activity);
            // Dispose sends one more frame whose activity is null.
            Reply(pipe,"{\"evt\":null}"); presence.Dispose(); Assert.Contains("\"activity\":null",Frame(pipe));
        });
    }

    [Fact] public void AnErrorReplyMarksTheActivityRejected(){
        WithPresence("evvofen-test-b-",(pipe,presence)=>{
            Frame(pipe); Reply(pipe,"{\"evt\":\"ERROR\"}");
            // Polls for up to 50 × 100 ms, since the reply is handled asynchronously.
            for(int i=0;i<50 && presence.Status!="Discord rejected the activity";i++) Thread.Sleep(100);
            Assert.Equal("Discord rejected the activity",presence.Status); presence.Dispose();
        });
    }
}
