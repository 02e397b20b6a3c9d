using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace VelveVio;

/// <summary>
/// The device account lives with the engine: each request goes to the healthy engine that this root
/// owns, and its answer, or the error code it names, comes back unchanged.
/// </summary>
internal sealed class DeviceAccount(string root)
{
    public Task<object> Proof(JsonElement request,CancellationToken ct)=>Call("device/proof",request,ct);
    public Task<object> Complete(JsonElement request,CancellationToken ct)=>Call("device/pair",request,ct);
    public Task<object> Transfer(JsonElement request,CancellationToken ct)=>Call("device/account-transfer",request,ct);
    async Task<object> Call(string route,JsonElement request,CancellationToken ct)
    {
        var host=new EngineHost(root);
        using(var engine=host.Owned()??throw new IOException("ENGINE_NOT_READY"))
        {
            try{await host.Health(engine,ct,false);}catch(Exception e)when(e is not OperationCanceledException||!ct.IsCancellationRequested){throw new IOException("ENGINE_NOT_READY");}
        }
        using var answer=await EngineHost.Client.PostAsync($"http://127.0.0.1:{EngineHost.Port}/{route}",new StringContent(request.GetRawText(),Encoding.UTF8,"application/json"),ct);
        var body=await answer.Content.ReadFromJsonAsync<JsonElement>(ct);
        if(!answer.IsSuccessStatusCode)throw new IOException(body.TryGetProperty("error",out var code)?code.GetString():"DEVICE_REQUEST_FAILED");
        return body;
    }
}
