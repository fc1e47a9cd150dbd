// Stand-in for the game's update and news server, which can't be had here. It serves a content
// folder over HTTPS on localhost: manifest.json listed from <content>/client/ at each request,
// files/<sha256> from the client file with that hash, and any other path from <content>/.
// Usage: mono UpdateServer.exe <port> <content folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EvvoFen.Stubs {
    public static class UpdateServer {
        static void Main(string[] args){ Start(int.Parse(args[0]),args[1]); Console.WriteLine("Serving "+Path.GetFullPath(args[1])+" at https://localhost:"+args[0]+"/"); Thread.Sleep(Timeout.Infinite); }
        /// <summary>
        /// Port 0 takes a free port; the returned listener's LocalEndpoint tells which.
        /// </summary>
        public static TcpListener Start(int port,string content){
            var cert=Certificate(); content=Path.GetFullPath(content); var listener=new TcpListener(IPAddress.Loopback,port); listener.Start();
            new Thread(()=>{ while(true){ TcpClient client; try{ client=listener.AcceptTcpClient(); }catch{ return; } ThreadPool.QueueUserWorkItem(_=>Serve(client,cert,content)); } }){IsBackground=true}.Start();
            return listener;
        }
        /// <summary>
        /// Makes a self-signed certificate for localhost once for this user, and adds it to
        /// Mono's trust for this user, so the launcher's certificate check passes unchanged.
        /// </summary>
        static X509Certificate2 Certificate(){
            lock(typeof(UpdateServer)){
                var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"evvofen-stub"); Directory.CreateDirectory(dir); var pfx=Path.Combine(dir,"localhost.pfx");
                if(!File.Exists(pfx)){
                    Run(dir,"openssl","req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout localhost.key -out localhost.pem -days 365");
                    Run(dir,"cert-sync","--user localhost.pem");
                    Run(dir,"openssl","pkcs12 -export -inkey localhost.key -in localhost.pem -out localhost.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                }
                return new X509Certificate2(pfx,"");
            }
        }
        static void Run(string dir,string program,string arguments){
            using(var p=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program,arguments){WorkingDirectory=dir,UseShellExecute=false,RedirectStandardError=true})){ p.StandardError.ReadToEnd(); p.WaitForExit(); if(p.ExitCode!=0) throw new Exception(program+" failed"); }
        }
        static string Hash(string file){ using(var s=File.OpenRead(file)) using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
        static void Serve(TcpClient client,X509Certificate2 cert,string content){
            using(client) try{
                var ssl=new SslStream(client.GetStream()); ssl.AuthenticateAsServer(cert);
                var reader=new StreamReader(ssl,Encoding.ASCII); var target=reader.ReadLine().Split(' ')[1]; string line; while(!string.IsNullOrEmpty(line=reader.ReadLine())){}
                var path=Uri.UnescapeDataString(target.Split('?')[0].TrimStart('/')); var clientDir=Path.Combine(content,"client");
                var files=Directory.Exists(clientDir)?Directory.GetFiles(clientDir,"*",SearchOption.AllDirectories):new string[0];
                Stream body=null;
                if(path=="manifest.json") body=new MemoryStream(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new{files=files.Select(f=>new{path=f.Substring(clientDir.Length+1).Replace('\\','/'),size=new FileInfo(f).Length,sha256=Hash(f)})})));
                else if(path.StartsWith("files/")){ var match=files.FirstOrDefault(f=>Hash(f)==path.Substring(6)); if(match!=null) body=File.OpenRead(match); }
                else{ var file=Path.GetFullPath(Path.Combine(content,path)); if(file.StartsWith(content+Path.DirectorySeparatorChar) && File.Exists(file)) body=File.OpenRead(file); }
                Console.WriteLine((body==null?404:200)+" "+target);
                var head=Encoding.ASCII.GetBytes("HTTP/1.1 "+(body==null?"404 Not Found":"200 OK")+"\r\nContent-Length: "+(body==null?0:body.Length)+"\r\nConnection: close\r\n\r\n");
                ssl.Write(head); if(body!=null) using(body) body.CopyTo(ssl); ssl.Flush();
            }catch(Exception ex){ Console.WriteLine("error: "+ex.Message); }
        }
    }
}
