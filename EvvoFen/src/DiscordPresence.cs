/*
 * Publishes a rich-presence activity through the local Discord IPC named pipe. A background loop
 * connects, sends the handshake and starts a reader thread that answers pings and sets Status from
 * replies. Once Status reads "Connected", the loop resends the activity every 15 seconds until the
 * link drops, then retries after a pause. All pipe writes go through the shared pipe field under
 * one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace EvvoFen {
    public sealed class DiscordPresence : IDisposable {
        public volatile string Status="Disconnected";
        readonly Settings settings; readonly int pid; readonly Func<int?> count; readonly string pipePrefix;
        volatile bool stopped; int disposed; NamedPipeClientStream pipe; CancellationTokenSource readerCancel;
        readonly object sync=new object(); readonly long started=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public DiscordPresence(Settings settings,int pid,Func<int?> count,string pipePrefix="discord-ipc-"){
            this.settings=settings; this.pid=pid; this.count=count; this.pipePrefix=pipePrefix;
            // With presence turned off or no application id, no thread starts and Status stays
            // "Disconnected".
            if(settings.discordPresence && settings.discordApplicationId!="") new Thread(Loop){IsBackground=true,Name="EvvoFen Discord presence"}.Start();
        }
        void Send(int op,object data){
            var payload=Encoding.UTF8.GetBytes(Json.Encode(data));
            // The frame header is the opcode and then the payload length, each an Int32 in
            // BitConverter's machine byte order, followed by the UTF-8 JSON payload.
            var header=new byte[8]; Array.Copy(BitConverter.GetBytes(op),header,4); Array.Copy(BitConverter.GetBytes(payload.Length),0,header,4,4);
            // The lock stops a pong or cleanup write from landing between this frame's header and
            // payload; with no pipe the frame is silently dropped.
            lock(sync){ if(pipe==null) return; pipe.Write(header,0,8); pipe.Write(payload,0,payload.Length); }
        }
        byte[] ReadExact(NamedPipeClientStream source,int size,CancellationToken cancel){
            var data=new byte[size]; int at=0;
            while(at<size){ int r=source.ReadAsync(data,at,size-at,cancel).GetAwaiter().GetResult(); if(r==0) throw new EndOfStreamException(); at+=r; }
            return data;
        }
        void Reader(NamedPipeClientStream source,CancellationToken cancel){
            try{ while(!stopped){ var head=ReadExact(source,8,cancel); int op=BitConverter.ToInt32(head,0),size=BitConverter.ToInt32(head,4); if(size<0 || size>65536) throw new IOException("Invalid Discord frame"); var body=ReadExact(source,size,cancel);
                    // A ping (opcode 3) gets opcode 4 back with the same body, but only while this
                    // stream is still the current pipe.
                    if(op==3) lock(sync) if(pipe==source){ source.Write(BitConverter.GetBytes(4),0,4); source.Write(BitConverter.GetBytes(size),0,4); source.Write(body,0,body.Length); continue; }
                    if(op==2) break;
                    // Any reply without "ERROR", the handshake answer included, counts as
                    // connected and releases the loop's wait.
                    if(op==1){ var text=Encoding.UTF8.GetString(body); Status=text.Contains("\"ERROR\"")?"Discord rejected the activity":"Connected"; }
                }
            }catch{} finally{ Status="Disconnected"; }
        }
        void Loop(){
            while(!stopped){
                try{
                    // Tries pipe suffixes 0 to 9 for 150 ms each and keeps the first that
                    // connects.
                    for(int i=0;i<10 && !stopped;i++){ var candidate=new NamedPipeClientStream(".",pipePrefix+i,PipeDirection.InOut,PipeOptions.Asynchronous); try{ candidate.Connect(150); pipe=candidate; break; }catch{ candidate.Dispose(); } }
                    if(pipe==null){ Pause(5000); continue; }
                    Send(0,new{v=1,client_id=settings.discordApplicationId});
                    var source=pipe; var cancellation=new CancellationTokenSource(); this.readerCancel=cancellation; new Thread(()=>Reader(source,cancellation.Token)){IsBackground=true}.Start();
                    // Pause sleeps in whole 250 ms steps, so each Pause(100) takes 250 ms and the
                    // handshake wait lasts about 10 seconds.
                    for(int i=0;i<40 && !stopped && Status!="Connected";i++)Pause(100); if(Status!="Connected") throw new IOException("Discord handshake not ready");
                    while(!stopped && source.IsConnected && Status=="Connected"){ Send(1,new{cmd="SET_ACTIVITY",args=new{pid=pid,activity=Activity()},nonce=Guid.NewGuid().ToString()}); Pause(15000); }
                }catch{} finally{
                    // Cancelling unblocks the reader's pending read before the pipe is disposed.
                    if(readerCancel!=null) readerCancel.Cancel();
                    lock(sync){ if(pipe!=null) pipe.Dispose(); pipe=null; } Status="Disconnected";
                }
                Pause(5000);
            }
        }
        void Pause(int ms){ for(int i=0;i<ms && !stopped;i+=250)Thread.Sleep(250); }
        object Activity(){
            // A count of 12 gives "12 players online", and null gives the fallback text. The start
            // time is when this object was constructed, in Unix seconds.
            int? n=count(); var activity=new Dictionary<string,object>{{"type",0},{"details","Playing EvvoFen"},{"state",n.HasValue?n.Value+" players online":"Exploring the ninja world"},{"timestamps",new{start=started}}};
            if(!string.IsNullOrEmpty(settings.discordImage)) activity["assets"]=new{large_image=settings.discordImage,large_text="EvvoFen"};
            var buttons=new List<object>(); if(!string.IsNullOrEmpty(settings.discordPlayUrl)) buttons.Add(new{label="Play Now",url=settings.discordPlayUrl}); if(!string.IsNullOrEmpty(settings.discordInviteUrl)) buttons.Add(new{label="Join Discord",url=settings.discordInviteUrl}); if(buttons.Count>0) activity["buttons"]=buttons;
            return activity;
        }
        /// <summary>
        /// The flag makes this run once, and it runs on a background thread so the caller never
        /// blocks on the pipe. It sends a null activity to clear the presence, then stops
        /// everything whether or not that send worked.
        /// </summary>
        public void Dispose(){ if(Interlocked.Exchange(ref disposed,1)!=0) return; new Thread(()=>{ try{ Send(1,new{cmd="SET_ACTIVITY",args=new{pid=pid,activity=(object)null},nonce=Guid.NewGuid().ToString()}); }catch{} finally{ stopped=true; if(readerCancel!=null)readerCancel.Cancel(); lock(sync){ if(pipe!=null) pipe.Dispose(); pipe=null; } Status="Disconnected"; } }){IsBackground=true,Name="EvvoFen presence cleanup"}.Start(); }
    }
}
