using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CydaRen
{
internal static class Program{
    /// <summary>
    /// The local service that the page shown in the game calls for incantations and portraits.
    /// </summary>
    internal const string ServiceUrl="http://127.0.0.1:38440/";
    [STAThread]
    static int Main(string[] args){
        string dir=AppDomain.CurrentDomain.BaseDirectory;
        try{
            // The command written in RESTAURER.txt puts a set-aside batch of plugins back.
            if(args.Length==3&&args[0]=="--restore-creations"){ArenaCompatibility.Restore(args[1],args[2]);return 0;}
            if(args.Length==2&&args[0]=="--render-discord-preview"){ArenaDiscord.RenderPreview(args[1]);return 0;}
            ArenaEndpoints.Prepare(dir);
            ArenaInstallation.PrepareWithProgress(dir);
            string game=Convert.ToString(ArenaOptions.Read(Path.Combine(dir,"launcher-config.json"))["gamePath"]);
            ArenaCleanup.Run(dir,game);
            ArenaCompatibility.Prepare(game);
            ArenaCompatibility.RetireEyes(game,Path.Combine(dir,"retired-eyes.json"));
            ArenaCompatibility.PrepareShaderMenu(game);
            ArenaCompatibility.EnsureBrowserDocument(game);
            PelrarenGraphics.Prepare(game);
            PelrarenLoadOrder.Prepare(game);
            PelrarenLoadOrder.PrepareList();
            Serve();
            RunCore(dir);
            return 0;
        }catch(Exception ex){MessageBox.Show(ex.Message,"Pelraren");return 1;}
    }
    /// <summary>
    /// Starts the launcher core with the view laid into its window, and starts it again with the
    /// new Discord account when the account dialog closed it to hand one over.
    /// </summary>
    internal static void RunCore(string dir){
        string arguments="";
        while(true){
            ProcessStartInfo info=new ProcessStartInfo(Path.Combine(dir,"CydaRenCore.exe"),arguments){UseShellExecute=false,WorkingDirectory=dir};
            using(Process core=Process.Start(info)){ArenaDiscord.Start(core);core.WaitForExit();}
            string refresh=ArenaDiscord.PendingRefresh;
            if(refresh==null)return;
            ArenaDiscord.PendingRefresh=null;
            arguments="--discord-refresh \""+refresh+"\"";
        }
    }
    /// <summary>
    /// Listens on loopback for as long as the program runs. A port already taken leaves the
    /// service out of this run and nothing more.
    /// </summary>
    internal static void Serve(){
        HttpListener listener=new HttpListener();listener.Prefixes.Add(ServiceUrl);
        try{listener.Start();}catch(System.ComponentModel.Win32Exception){return;}
        Thread t=new Thread(delegate(){
            while(listener.IsListening){HttpListenerContext context=listener.GetContext();ThreadPool.QueueUserWorkItem(_=>Answer(context));}
        });
        t.IsBackground=true;t.Start();
    }
    static void Answer(HttpListenerContext context){
        HttpListenerResponse response=context.Response;
        try{
            // The page is of another origin, so every answer allows it.
            response.AddHeader("Access-Control-Allow-Origin","*");
            string method=context.Request.HttpMethod;
            if(method=="OPTIONS"){response.AddHeader("Access-Control-Allow-Methods","GET, POST");response.AddHeader("Access-Control-Allow-Headers","Content-Type");return;}
            string body,path=context.Request.RawUrl;
            using(StreamReader reader=new StreamReader(context.Request.InputStream,Encoding.UTF8))body=reader.ReadToEnd();
            string json=path.StartsWith("/portrait/")?ArenaPortrait.Request(method,path,body):ArenaIncantation.Request(method,path,body);
            byte[] bytes=Encoding.UTF8.GetBytes(json);
            response.ContentType="application/json; charset=utf-8";response.ContentLength64=bytes.Length;
            response.OutputStream.Write(bytes,0,bytes.Length);
        }catch{}finally{try{response.Close();}catch{}}
    }
}
}
