using System;
using System.IO;
using EvvoFen;
using Xunit;

public class LauncherTests {
    static string Folder(){ var d=Path.Combine(Path.GetTempPath(),"evvofen-test-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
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
}
