// Stand-in for the game client, NSCUSTOM.game.exe, a host program that can't be had here. Started
// by the launcher in the client folder, it asks the launcher's asset bridge for what the game
// would: the village state, one prefetch, every catalogue asset and one that only the asset
// server has. Each answer (path, status, bytes) is shown in a window that stays until closed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EvvoFen.Stubs {
    static class Game {
        const string ServerOnly="essentials/extra.xml";
        [STAThread] static void Main(){
            var list=new ListBox{Dock=DockStyle.Fill,Font=new Font(FontFamily.GenericMonospace,9)};
            var form=new Form{Text="NSCUSTOM.game stand-in",ClientSize=new Size(640,320)}; form.Controls.Add(list);
            form.Shown+=delegate{ new Thread(()=>{
                var json=new JavaScriptSerializer(); var paths=new List<string>();
                try{
                    var bridge=(string)json.Deserialize<Dictionary<string,object>>(File.ReadAllText(".evvofen-update/bridge.json"))["baseUrl"];
                    foreach(Dictionary<string,object> e in (IEnumerable)json.Deserialize<Dictionary<string,object>>(File.ReadAllText("launcher/asset-index.json"))["files"]) paths.Add((string)e["path"]);
                    var asks=new List<string>{"state?village=1"}; if(paths.Count>0) asks.Add("prefetch/"+paths[0]);
                    paths.Add(ServerOnly); foreach(var p in paths) asks.Add("asset/"+p);
                    foreach(var ask in asks){ var answer=Ask(bridge+ask); form.BeginInvoke(new Action(()=>list.Items.Add(ask.PadRight(44)+answer))); }
                }catch(Exception ex){ form.BeginInvoke(new Action(()=>list.Items.Add("error: "+ex.Message))); }
            }){IsBackground=true}.Start(); };
            Application.Run(form);
        }
        static string Ask(string url){
            try{ using(var web=new WebClient()) return "200  "+web.DownloadData(url).Length+" bytes"; }
            catch(WebException ex){ var r=ex.Response as HttpWebResponse; return r!=null?((int)r.StatusCode).ToString():ex.Message; }
        }
    }
}
