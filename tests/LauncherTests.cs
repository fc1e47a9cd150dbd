using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using EvvoFen;
using EvvoFen.Stubs;
using Xunit;

public class LauncherTests {
    static string Folder(){ var d=Path.Combine(Path.GetTempPath(),"evvofen-test-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    static string Serve(string content){ return "https://localhost:"+((IPEndPoint)UpdateServer.Start(0,content).LocalEndpoint).Port+"/"; }
    static void Write(string root,string path,string text){ var f=Paths.Under(root,path); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f,text); }

    [Fact] public void SettingsLoadReadsTheClientSettingsThenOnlyTheSavedPreferences(){
        var root=Folder();
        Write(root,"launcher/settings.json","{\"manifestUrl\":\"https://localhost/manifest.json\",\"warmAssets\":false,\"cacheLimitMB\":512}");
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
        Write(root,"launcher/a.txt","b"); updater.Recover();
        Assert.False(updater.CanPlay); Assert.False(File.Exists(Path.Combine(updater.State,"transfers","left.part")));
        Write(root,"launcher/a.txt","a"); updater.Recover();
        Assert.True(updater.CanPlay); Assert.False(File.Exists(Path.Combine(updater.State,"pending.json")));
    }

    [Fact] public void UpdaterInstallsTheManifestThenFetchesOnlyWhatChangedOrIsDamaged(){
        var content=Folder(); var root=Folder(); Write(content,"client/NSCUSTOM.game.exe","game"); Write(content,"client/launcher/a.txt","first");
        var updater=new Updater(root,new Settings{manifestUrl=Serve(content)+"manifest.json"},new Transport(root));
        var fetched=new List<string>(); updater.Report=p=>{ if(p.message=="Downloading update" && !fetched.Contains(p.file)) fetched.Add(p.file); };
        Assert.True(updater.Run(false)); Assert.True(updater.CanPlay); Assert.Equal(2,fetched.Count);
        Assert.Equal("first",File.ReadAllText(Path.Combine(root,"launcher","a.txt")));
        fetched.Clear(); Write(content,"client/launcher/a.txt","again"); updater.Run(false);
        Assert.Equal(new[]{"launcher/a.txt"},fetched);
        fetched.Clear(); Write(root,"launcher/a.txt","AGAIN"); updater.Run(false);
        Assert.Empty(fetched);
        updater.Run(true);
        Assert.Equal(new[]{"launcher/a.txt"},fetched); Assert.Equal("again",File.ReadAllText(Path.Combine(root,"launcher","a.txt")));
    }

    [Fact] public void UpdaterRefusesAFileThatDoesNotMatchItsHashAndReplacesNothing(){
        var content=Folder(); var root=Folder(); Write(root,"NSCUSTOM.game.exe","old!");
        var manifest=new Manifest(); manifest.files.Add(new Entry{path="NSCUSTOM.game.exe",size=4,sha256=Paths.TextHash("new!")});
        Json.Save(Path.Combine(content,"static","manifest.json"),manifest); Write(content,"static/files/"+Paths.TextHash("new!"),"bad!");
        var updater=new Updater(root,new Settings{manifestUrl=Serve(content)+"static/manifest.json"},new Transport(root));
        Assert.Throws<InvalidDataException>(()=>updater.Run(false));
        Assert.Equal("old!",File.ReadAllText(Path.Combine(root,"NSCUSTOM.game.exe"))); Assert.False(File.Exists(Path.Combine(updater.State,"pending.json")));
    }
}
