using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace VelveVio;

/// <summary>
/// Runs the engine of one root (the install, or a staging tree laid out the same way): the runtime's
/// interpreter runs the engine's entry file and serves on a fixed loopback port. The started process is
/// recorded in Updates/engine-process.json, so only that very process counts as this root's engine.
/// </summary>
internal sealed class EngineHost(string root)
{
    internal const int Port=8789;
    internal static readonly HttpClient Client=new(new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false}){Timeout=Timeout.InfiniteTimeSpan};
    string Identity=>Storage.Under(root,"Updates/engine-process.json");
    public async Task Start(CancellationToken ct,bool fault)
    {
        // An engine this root already owns is reused instead of a second one competing for the port.
        using(var running=Owned())if(running is not null){await Health(running,ct);return;}
        var logs=Storage.Under(root,"Logs");Directory.CreateDirectory(logs);
        var start=new ProcessStartInfo(Storage.Under(root,$"Versions/{Release.Version}/Runtime/python.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Storage.Under(root,$"Versions/{Release.Version}/Engine"),
            ArgumentList={Storage.Under(root,$"Versions/{Release.Version}/Engine/teltedor_engine.py"),"--port",Port.ToString()}};
        var process=Process.Start(start)??throw new IOException("Avvio engine fallito.");
        Pump(process.StandardOutput,Path.Combine(logs,"engine.stdout.log"));Pump(process.StandardError,Path.Combine(logs,"engine.stderr.log"));
        Storage.Atomic(Identity,new EngineIdentity(process.Id,process.StartTime.ToUniversalTime().Ticks));
        using var limit=CancellationTokenSource.CreateLinkedTokenSource(ct);limit.CancelAfter(TimeSpan.FromSeconds(90));
        // The fault flag fails the health check on purpose, for fault injection.
        if(fault)throw new IOException("Controllo engine non superato.");
        await Health(process,limit.Token);
    }
    static void Pump(StreamReader output,string path)=>_=Task.Run(async()=>{await using var log=new FileStream(path,FileMode.Append,FileAccess.Write,FileShare.ReadWrite|FileShare.Delete,1);await output.BaseStream.CopyToAsync(log);});
    /// <summary>
    /// The recorded engine, when a live process still carries both its id and its start ticks.
    /// </summary>
    public Process? Owned()
    {
        if(Storage.Read<EngineIdentity>(Identity)is not{} id)return null;
        Process? p=null;
        try{p=Process.GetProcessById(id.Pid);if(!p.HasExited&&p.StartTime.ToUniversalTime().Ticks==id.StartTicks)return p;}
        catch(Exception e)when(e is ArgumentException or InvalidOperationException or Win32Exception){}
        p?.Dispose();return null;
    }
    public bool IsRunning(){using var p=Owned();return p is not null;}
    public int? ProcessId(){using var p=Owned();return p?.Id;}
    public void StopOwned()
    {
        using(var p=Owned())if(p is not null){try{p.Kill(true);}catch(InvalidOperationException){}p.WaitForExit(10000);}
        if(File.Exists(Identity))File.Delete(Identity);
    }
    /// <summary>
    /// The engine must answer on its port as the given process. With wait set, it is asked again until
    /// it does or the token ends; otherwise one failed answer throws.
    /// </summary>
    public async Task Health(Process process,CancellationToken ct,bool wait=true)
    {
        while(true)
        {
            try
            {
                using var answer=await Client.GetAsync($"http://127.0.0.1:{Port}/health",ct);
                using var json=JsonDocument.Parse(await answer.Content.ReadAsStringAsync(ct));
                if(answer.StatusCode==HttpStatusCode.OK&&json.RootElement.GetProperty("pid").GetInt32()==process.Id)return;
                if(!wait)throw new IOException("Engine diverso sulla porta.");
            }
            catch(Exception e)when(wait&&e is HttpRequestException or IOException or JsonException or KeyNotFoundException){}
            if(process.HasExited)throw new IOException("Engine terminato durante l'avvio.");
            await Task.Delay(250,ct);
        }
    }
    public static void CheckPort()
    {
        try{var probe=new TcpListener(IPAddress.Loopback,Port);probe.Start();probe.Stop();}
        catch(SocketException){throw new IOException("Porta engine occupata.");}
    }
    public async Task OpenEditor(CancellationToken ct)
    {
        using(var engine=Owned()??throw new IOException("Engine non avviato."))await Health(engine,ct);
        using var browser=Process.Start(new ProcessStartInfo(PresenceBridge.Origin+"/"){UseShellExecute=true});
    }
}
