// Stand-in for the chat app's local IPC pipe, a host program that can't be had here. It listens
// on discord-ipc-0, answers the handshake with READY (an error without a client_id) and each
// SET_ACTIVITY with the activity, and prints each activity it is given or that it was cleared.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace EvvoFen.Stubs {
    static class ChatApp {
        static readonly JavaScriptSerializer json=new JavaScriptSerializer();
        static void Main(){
            while(true) using(var pipe=new NamedPipeServerStream("discord-ipc-0",PipeDirection.InOut,1)){
                Console.WriteLine("Waiting on discord-ipc-0"); pipe.WaitForConnection();
                try{
                    while(true){
                        var head=Read(pipe,8); int op=BitConverter.ToInt32(head,0);
                        var body=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Read(pipe,BitConverter.ToInt32(head,4))));
                        if(op==0){ bool ok=body.ContainsKey("client_id"); Console.WriteLine(ok?"Handshake from application "+body["client_id"]:"Handshake without client_id"); Write(pipe,ok?(object)new{cmd="DISPATCH",evt="READY",data=new{v=1}}:new{cmd="DISPATCH",evt="ERROR",data=new{message="client_id is missing"}}); }
                        else if(op==1 && "SET_ACTIVITY".Equals(body["cmd"])){ var activity=((Dictionary<string,object>)body["args"])["activity"]; Console.WriteLine(activity==null?"Activity cleared":"Activity: "+json.Serialize(activity)); Write(pipe,new{cmd="SET_ACTIVITY",data=activity,nonce=body["nonce"]}); }
                    }
                }catch(EndOfStreamException){ Console.WriteLine("Connection closed"); }catch(IOException ex){ Console.WriteLine("Connection lost: "+ex.Message); }
            }
        }
        static byte[] Read(Stream s,int size){ var data=new byte[size]; for(int at=0,n;at<size;at+=n) if((n=s.Read(data,at,size-at))==0) throw new EndOfStreamException(); return data; }
        static void Write(Stream s,object reply){ var body=Encoding.UTF8.GetBytes(json.Serialize(reply)); s.Write(BitConverter.GetBytes(1),0,4); s.Write(BitConverter.GetBytes(body.Length),0,4); s.Write(body,0,body.Length); s.Flush(); }
    }
}
