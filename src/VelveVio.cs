/*
 * Verifies a signed release manifest, runs a loopback HTTP bridge for a browser page, and
 * dispatches launcher start-up. Release.Read rebuilds the payload JSON with sorted keys and checks
 * an Ed25519 signature over those bytes before it accepts exactly five artifacts with fixed
 * targets. PresenceBridge serves one connection at a time on a background task and parses each
 * bounded request by hand. It reports the state that State sets and forwards device and studio
 * requests. Main routes on its arguments, then uses a per-install named mutex and events so that a
 * second launch signals the first instance instead of opening another window.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;

namespace VelveVio;

/// <summary>
/// Parsed, signature-checked manifest; Read is the only way the shown code builds one.
/// </summary>
internal sealed class Release
{
    public const string Version = "2.7.0";
    /// <summary>
    /// Each allowed artifact name maps to the one target it must declare, so these five keys also
    /// decide which five artifacts a manifest must carry.
    /// </summary>
    private static readonly Dictionary<string, string> Targets = new() {
        ["engine"]="Versions/2.7.0/Engine",["python"]="Versions/2.7.0/Runtime",["ffmpeg"]="Components/FFmpeg/8.1",["llama"]="Components/Llama/b11040",["models"]="Components/Models/1"
    };
    public required string Raw { get; init; }
    /// <summary>
    /// Uppercase hex SHA-256 of the canonical payload bytes, not of the file text in Raw.
    /// </summary>
    public required string Digest { get; init; }
    public required List<Artifact> Artifacts { get; init; }
    public static Release Read(string path)
    {
        var text=File.ReadAllText(path);
        // Counts characters, not bytes, and runs before parsing so an oversized file is never
        // parsed.
        if(text.Length>100_000)throw new InvalidDataException("Manifest troppo grande.");
        using var doc=JsonDocument.Parse(text);
        var payload=doc.RootElement.GetProperty("payload");
        using var canonical=new MemoryStream();
        // The signature covers this re-serialisation rather than the file bytes, so whitespace and
        // key order in the file do not affect it. The writer must be disposed, and so flushed,
        // before ToArray below.
        using(var w=new Utf8JsonWriter(canonical))Canonical(w,payload);
        var verifier=new Ed25519Signer();
        verifier.Init(false,new Ed25519PublicKeyParameters(Convert.FromBase64String("vCJc97Yoasr8FKheMjfwqRgZ+RrF4h/xxJV2H/0QyRM="),0));
        var bytes=canonical.ToArray();
        verifier.BlockUpdate(bytes,0,bytes.Length);
        // Only the payload is signed; the sibling "signature" holds base64, and any other root
        // field goes unchecked.
        if(!verifier.VerifySignature(Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString()!)))throw new InvalidDataException("Firma Ed25519 non valida.");
        if(payload.GetProperty("schema").GetInt32()!=2||payload.GetProperty("version").GetString()!=Version)throw new InvalidDataException("Release non supportata.");
        var artifacts=new List<Artifact>();
        foreach(var a in payload.GetProperty("artifacts").EnumerateArray()){
            static string S(JsonElement e,string n)=>e.GetProperty(n).GetString()!;
            var x=new Artifact(S(a,"name"),S(a,"version"),S(a,"file"),S(a,"target"),a.GetProperty("size").GetInt64(),a.GetProperty("expanded_size").GetInt64(),S(a,"sha256"),S(a,"url"));
            // File must be a bare name: "../x.zip" gives GetFileName "x.zip", which differs, so it
            // is rejected. A colon is refused too. Expanded is capped at 2^32 bytes, and the hash
            // must be 64 lowercase hex digits.
            if(!Targets.TryGetValue(x.Name,out var t)||t!=x.Target||Path.GetFileName(x.File)!=x.File||x.File.Contains(':')||x.Size<=0||x.Expanded<=0||x.Expanded>4_294_967_296L||!Regex.IsMatch(x.Hash,"^[a-f0-9]{64}$"))throw new InvalidDataException("Artifact non supportato.");
            if(a.GetProperty("compatibility").GetProperty("os").GetString()!="windows"||a.GetProperty("compatibility").GetProperty("architecture").GetString()!="x86_64")throw new InvalidDataException("Architettura non supportata.");
            // Both archive_format and required are optional; when present they must be "zip" and
            // true.
            if(a.TryGetProperty("archive_format",out var format)&&format.GetString()!="zip")throw new InvalidDataException("Formato archive non supportato.");
            if(a.TryGetProperty("required",out var required)&&!required.GetBoolean())throw new InvalidDataException("I cinque componenti bootstrap sono obbligatori.");
            artifacts.Add(x);
        }
        // Every name is already a Targets key, so five distinct names means exactly one of each.
        if(artifacts.Count!=5||artifacts.Select(a=>a.Name).Distinct().Count()!=5)throw new InvalidDataException("Servono cinque componenti distinti.");
        return new Release{Raw=text,Digest=Convert.ToHexString(SHA256.HashData(bytes)),Artifacts=artifacts};
    }
    /// <summary>
    /// Writes e with object keys sorted ordinally at every depth, array order kept, and other
    /// values passed through WriteTo. For example, {"b":1,"a":[2,1]} becomes {"a":[2,1],"b":1}.
    /// Duplicate keys are refused because JsonDocument keeps both copies, and the signed form must
    /// stay unambiguous.
    /// </summary>
    internal static void Canonical(Utf8JsonWriter w, JsonElement e) {
        switch(e.ValueKind) {
            case JsonValueKind.Object:
                w.WriteStartObject();
                var properties=e.EnumerateObject().OrderBy(p=>p.Name,StringComparer.Ordinal).ToArray();
                if(properties.Select(p=>p.Name).Distinct().Count()!=properties.Length)throw new InvalidDataException("Chiave JSON duplicata.");
                foreach(var p in properties){w.WritePropertyName(p.Name);Canonical(w,p.Value);}
                w.WriteEndObject();break;
            case JsonValueKind.Array:
                w.WriteStartArray();foreach(var v in e.EnumerateArray())Canonical(w,v);w.WriteEndArray();break;
            default:e.WriteTo(w);break;
        }
    }
}

internal sealed class PresenceBridge : IDisposable
{
    public const string Origin="https://studio.example";
    private readonly TcpListener listener; private readonly int port; private readonly CancellationTokenSource stop=new();
    private readonly string root;
    private readonly Func<string,CancellationToken,Task>? studio;
    private readonly Task loop;
    /// <summary>
    /// state is written through State from other threads and read by the accept loop. disposed is
    /// an Interlocked flag that makes Dispose run once.
    /// </summary>
    private volatile string state="idle"; private int disposed;
    public PresenceBridge(string root,int port=8788,Func<string,CancellationToken,Task>? studio=null){
        this.root=root;
        this.studio=studio;
        // Binds to loopback only. The bound port is read back because the Host check needs the
        // real number, which matters when port 0 lets the OS choose.
        listener=new(IPAddress.Loopback,port);listener.Server.ExclusiveAddressUse=true;listener.Start(8);this.port=((IPEndPoint)listener.LocalEndpoint).Port;
        loop=Task.Run(Serve);
    }
    internal int Port=>port;
    public void State(string value)=>state=value;
    private async Task Serve(){
        while(!stop.IsCancellationRequested){
            // Respond is awaited before the next accept, so a slow client holds up the rest for up
            // to its 30-second deadline.
            try{using var client=await listener.AcceptTcpClientAsync(stop.Token);await Respond(client);}
            catch(OperationCanceledException) when(stop.IsCancellationRequested){break;}
            catch(Exception){if(!stop.IsCancellationRequested)Diagnostics.Event(root,"presence_request_failed");}
        }
    }
    private async Task Respond(TcpClient client){
        // A per-request deadline that Dispose also cancels through the linked stop token.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);timeout.CancelAfter(TimeSpan.FromSeconds(30));var ct=timeout.Token;
        using var stream=client.GetStream();var bytes=new byte[8192];
        var count=0;var text="";
        // Reads at most 1024 bytes at a time until the blank line ends the headers. If 8192 bytes
        // arrive without one, the check below drops the connection with no reply.
        while(count<bytes.Length){
            var read=await stream.ReadAsync(bytes.AsMemory(count,Math.Min(1024,bytes.Length-count)),ct);
            if(read==0)return;
            count+=read;
            text=Encoding.ASCII.GetString(bytes,0,count);
            if(text.Contains("\r\n\r\n"))break;
        }
        if(!text.Contains("\r\n\r\n"))return;
        var lines=text.Split("\r\n");var first=lines[0].Split(' ');
        var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // A header line without a name before its colon, or a repeated header, drops the
        // connection silently.
        foreach(var line in lines.Skip(1)){if(line=="")break;var separator=line.IndexOf(':');if(separator<=0||!headers.TryAdd(line[..separator],line[(separator+1)..].Trim()))return;}
        var status=403;var body="";var cors=false;
        if(first.Length==3&&first[2]=="HTTP/1.1"&&headers.GetValueOrDefault("Host")==$"127.0.0.1:{port}"&&headers.GetValueOrDefault("Origin")==Origin){
            var status_route=first[1]=="/bridge/status";
            // && binds tighter than ||, so only the studio route depends on a callback being
            // supplied. Without one it falls to 404.
            var studio_route=first[1] is "/bridge/device-proof" or "/bridge/pair" or "/bridge/account-transfer"||first[1]=="/bridge/studio"&&studio!=null;
            if(!status_route&&!studio_route){status=404;}
            else if(headers.ContainsKey("Transfer-Encoding")){status=400;}
            else if(first[0]=="OPTIONS"){
                var requested=headers.GetValueOrDefault("Access-Control-Request-Headers","");
                // A preflight must name GET for status and POST otherwise. Its requested headers
                // must be empty or, on POST routes, just content-type. A failed preflight keeps
                // 403.
                if(headers.GetValueOrDefault("Access-Control-Request-Method")==(status_route?"GET":"POST")&&(requested==""||(studio_route&&requested.Equals("content-type",StringComparison.OrdinalIgnoreCase)))){status=204;cors=true;}
            }else if(first[0]=="GET"&&status_route&&(!headers.ContainsKey("Content-Length")||headers["Content-Length"]=="0")){
                cors=true;status=200;var current=state;
                // The bridge reports "ready" only if an owned engine process answers a health
                // check within 2 seconds; otherwise it reports idle or error. The stored state
                // field is left unchanged.
                if(current=="ready"){
                    using var process=new EngineHost(root).Owned();
                    if(process==null){current="idle";}
                    else {
                        using var health=CancellationTokenSource.CreateLinkedTokenSource(ct);
                        health.CancelAfter(TimeSpan.FromSeconds(2));
                        try{await new EngineHost(root).Health(process,health.Token,false);}
                        catch{current="error";}
                    }
                }
                body=JsonSerializer.Serialize(new{product="teltedor",bridge=2,version=ApplicationBuild.Version,profile=1,studio=studio==null?0:1,device_account=1,app_update=1,state=current,ready=current=="ready"});
            }else if(first[0]=="POST"&&studio_route){
                cors=true;
                // Content-Type must match exactly, so a charset parameter fails. The body length
                // must be between 2 and 2048.
                if(headers.GetValueOrDefault("Content-Type")!="application/json"||!int.TryParse(headers.GetValueOrDefault("Content-Length"),out var length)||length<2||length>2048){status=400;}
                else {
                    // Body bytes already read sit past the blank line. With count=300, split=250
                    // and length=40, have=50 exceeds 40, so the connection is dropped.
                    var split=text.IndexOf("\r\n\r\n",StringComparison.Ordinal)+4;
                    var data=new byte[length];var have=count-split;
                    if(have>length)return;
                    Array.Copy(bytes,split,data,0,have);
                    while(have<length){var read=await stream.ReadAsync(data.AsMemory(have),ct);if(read==0)return;have+=read;}
                    try{
                        using var json=JsonDocument.Parse(data);var keys=json.RootElement.EnumerateObject().Select(p=>p.Name).ToArray();
                        var expected=first[1]switch{"/bridge/device-proof"=>new[]{"request_id","purpose"},_=>new[]{"request_id"}};
                        // The keys must be exactly the expected set: device-proof needs request_id
                        // and purpose, and the other routes need only request_id. A non-object
                        // root throws here and ends as a 409.
                        if(keys.Length!=expected.Length||keys.Distinct().Count()!=keys.Length||keys.Except(expected).Any())throw new InvalidDataException();
                        if(first[1]=="/bridge/studio"){
                            text=json.RootElement.GetProperty("request_id").GetString()??"";
                            // request_id must be 32 hex digits in Guid "N" form.
                            if(!Guid.TryParseExact(text,"N",out _))throw new InvalidDataException();
                            await studio!(text,ct);
                            body=JsonSerializer.Serialize(new{queued=true,request_id=text});
                        }else {
                            var account=new DeviceAccount(root);
                            object result=first[1]=="/bridge/device-proof"?await account.Proof(json.RootElement,ct):first[1]=="/bridge/account-transfer"?await account.Transfer(json.RootElement,ct):await account.Complete(json.RootElement,ct);
                            body=JsonSerializer.Serialize(result);
                        }
                        status=200;
                    }catch(Exception ex) when(ex is not OperationCanceledException){
                        // Only the listed codes pass through; any other failure message becomes
                        // DEVICE_REQUEST_FAILED, and all of them use 409. Cancellation is excluded
                        // so it reaches Serve.
                        body=JsonSerializer.Serialize(new{error=ex.Message is "ENGINE_NOT_READY" or "ACCOUNT_MISMATCH" or "DEVICE_LOCAL_SYNC_FAILED" or "PAIRING_EXPIRED" or "DEVICE_LIMIT_REACHED" or "DEVICE_LIMIT_EXCEEDED" or "SUBSCRIPTION_REQUIRED" or "DEVICE_CREDENTIAL_CHANGED" or "TRANSFER_RETRY" or "STUDIO_HANDOFF_RETRY" ? ex.Message : "DEVICE_REQUEST_FAILED"});
                        status=409;Diagnostics.Event(root,"device_request_rejected");
                    }
                }
            }else {status=405;}
        }
        var payload=Encoding.UTF8.GetBytes(body);
        // The reason phrase is fixed and every connection closes after one reply. Content-Length
        // counts UTF-8 bytes.
        var response=$"HTTP/1.1 {status} Response\r\nConnection: close\r\nCache-Control: no-store\r\nContent-Type: application/json\r\nX-Content-Type-Options: nosniff\r\nContent-Length: {payload.Length}\r\nVary: Origin\r\n";
        if(cors)response+=$"Access-Control-Allow-Origin: {Origin}\r\n";
        // Headers sent only on a successful preflight, including the private-network grant.
        if(status==204)response+="Access-Control-Allow-Methods: GET, POST\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response+"\r\n"),ct);await stream.WriteAsync(payload,ct);
    }
    /// <summary>
    /// Cancels stop, then stops the listener so a pending accept ends, and waits for the loop. stop
    /// is disposed only after that, so the loop never sees a disposed token.
    /// </summary>
    public void Dispose(){
        if(Interlocked.Exchange(ref disposed,1)!=0)
            return;
        stop.Cancel();listener.Stop();
        try{loop.GetAwaiter().GetResult();}catch(OperationCanceledException){}
        stop.Dispose();
    }
}

static class Program
{
    /// <summary>
    /// A resumed launch opens studio only for a studio action. Otherwise the launch must not be
    /// idle, and a protocol launch must name studio. A plain launch (false, "open", false, false)
    /// gives true; --autostart gives false.
    /// </summary>
    internal static bool WantsStudio(bool resumed,string action,bool idle,bool protocol)=>resumed?action=="studio":!idle&&(!protocol||action=="studio");
    [STAThread]
    static int Main(string[] args)
    {
        if(RecoveryBootstrap.IsBootstrap)
            return RecoveryBootstrap.Run(args).GetAwaiter().GetResult();
        // Update worker mode runs instead of the UI. On failure it tells the user that the
        // previous version and data remain, and exits 1.
        if(args.Length==2&&args[0]=="--apply-update"){
            try{return ApplicationUpdate.Worker(args[1]).GetAwaiter().GetResult();}
            catch(Exception){MessageBox.Show("Aggiornamento interrotto. La versione precedente e i dati sono conservati.","Teltedor");return 1;}
        }
        ApplicationConfiguration.Initialize();
        var root=WindowsIntegration.InstalledRoot();
        string? manifest=null,message=null;
        var bootstrap=false;var idle=false;var shutdown=false;var uninstall=false;
        var action="open";var resumed=false;string? resumeDir=null;
        if(args.Length==2&&args[0]=="--resume-update"){
            try{
                var resume=ApplicationUpdate.Resume(root,args[1]).GetAwaiter().GetResult();
                // The resume result sets the action and visibility. Clearing args makes the switch
                // loop below a no-op.
                action=resume.Studio?"studio":"open";idle=!resume.Visible;resumed=true;resumeDir=args[1];
                args=Array.Empty<string>();
            }catch(Exception){
                Diagnostics.Event(root,"application_resume_rejected");
                return 2;
            }
        }
        try{
            foreach(var arg in args)
                switch(arg){
                    case "--autostart":idle=true;break;
                    case "--uninstall-cleanup":uninstall=true;break;
                    case "--shutdown":shutdown=true;break;
                    // Any other argument must be the only one and must map through Protocol. For
                    // example, "--autostart x" throws, and the launcher exits 2.
                    default:{var protocol=args.Length==1?WindowsIntegration.Protocol(arg):null;if(protocol!=null){action=protocol;idle=false;break;}throw new ArgumentException("Richiesta non supportata.");}
                }
        }catch{Diagnostics.Event(WindowsIntegration.InstalledRoot(),"protocol_rejected");return 2;}
        Directory.CreateDirectory(root);
        Diagnostics.Event(root,idle?"launcher_idle_start":"launcher_start");
        var studioRequest=WantsStudio(resumed,action,idle,args.Length==1&&WindowsIntegration.Protocol(args[0])!=null);
        // Resumed, shutdown and uninstall runs skip deferring to the update worker.
        if(!resumed&&!shutdown&&!uninstall&&ApplicationUpdate.DeferToWorker(root,studioRequest))return 0;
        if(args.Length==1&&WindowsIntegration.Protocol(args[0])!=null)
            Diagnostics.Event(root,"protocol_received_"+action);
        manifest??=WindowsIntegration.LocalSource(root);
        // The instance name hashes the uppercased real path, so different spellings of one root
        // share a single instance within the session-local namespace.
        var identity=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Storage.RealPath(root).ToUpperInvariant())));
        var instanceName="Local\\VelveVio-"+identity;
        using var instance=new Mutex(true,instanceName,out var first);
        using var openEvent=new EventWaitHandle(false,EventResetMode.AutoReset,instanceName+"-open");
        using var studioEvent=new EventWaitHandle(false,EventResetMode.AutoReset,instanceName+"-studio");
        using var shutdownEvent=new EventWaitHandle(false,EventResetMode.AutoReset,instanceName+"-shutdown");
        // A second instance never opens a window. It forwards shutdown, refuses uninstall with 3,
        // does nothing when idle, and otherwise wakes the primary's studio or open event.
        // Auto-reset events release one wait per Set.
        if(!first){Diagnostics.Event(root,"existing_instance");if(shutdown){shutdownEvent.Set();return 0;}if(uninstall||bootstrap)return 3;if(!idle)(studioRequest?studioEvent:openEvent).Set();if(!idle)Diagnostics.Event(root,"protocol_forwarded_to_primary");return 0;}
        using var operation=new Mutex(false,WindowsIntegration.AppMutex);
        try{
            // Here this process is the primary, so no running launcher needs signalling; it stops
            // the owned engine directly.
            if(shutdown){new EngineHost(root).StopOwned();return 0;}
            if(uninstall){
                Diagnostics.Event(root,"uninstall_cleanup_start");
                WindowsIntegration.Cleanup(root).GetAwaiter().GetResult();
                return 0;
            }
            if(bootstrap){
                new Installer(root,manifest,_=>{},message,null).Run(CancellationToken.None).GetAwaiter().GetResult();
                return 0;
            }
            // The window starts hidden for autostart, or for a resume not aimed at studio.
            MainWindow window=new MainWindow(root,manifest,true,studioRequest,resumed,resumeDir,idle||(resumed&&!studioRequest));
            try{
                RegisteredWaitHandle? shutdownWait=null,open=null,studio=null;
                // Waits are registered once the window is shown so BeginInvoke has a handle. They
                // repeat on each signal, and the studio callback calls QueueStudio from a pool
                // thread.
                window.Shown+=(_,_)=>{
                    shutdownWait=ThreadPool.RegisterWaitForSingleObject(shutdownEvent,(_,_)=>window.BeginInvoke(()=>window.RequestExit()),null,-1,false);
                    open=ThreadPool.RegisterWaitForSingleObject(openEvent,(_,_)=>window.BeginInvoke(()=>window.Open(false)),null,-1,false);
                    studio=ThreadPool.RegisterWaitForSingleObject(studioEvent,(_,_)=>{window.QueueStudio();},null,-1,false);
                };
                try{
                    Application.Run(window);
                }finally{
                    shutdownWait?.Unregister(null);
                    open?.Unregister(null);
                    studio?.Unregister(null);
                    new EngineHost(root).StopOwned();Diagnostics.Event(root,"launcher_closed");
                }
                return 0;
            }finally{window.Dispose();}
        }catch(Exception ex){
            // Only the exception type and message go to Logs/launcher.log.
            Directory.CreateDirectory(Path.Combine(root,"Logs"));File.AppendAllText(Path.Combine(root,"Logs","launcher.log"),ex.GetType().Name+": "+ex.Message+Environment.NewLine);
            if(!bootstrap&&!uninstall)MessageBox.Show("Non siamo riusciti ad avviare Teltedor. Chiudi e riprova.","Teltedor");
            return 1;
        }
    }
}
