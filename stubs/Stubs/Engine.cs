// Stand-in (test double) for the Teltedor engine, a Python program that cannot be had here: it serves
// /health and plain device-account answers over loopback HTTP and never grants a paid subscription.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VelveVio.Stubs;

static class Engine
{
    static byte[] key = [];
    static string deviceId = "";

    public static int Run(string[] args)
    {
        if (args.Length == 0 || !File.Exists(args[0])) { Console.Error.WriteLine($"can't open file '{(args.Length > 0 ? args[0] : "")}'"); return 2; }
        var i = Array.IndexOf(args, "--port");
        var port = i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var p) ? p : 8789;
        LoadDevice();
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); } catch (Exception ex) { Console.Error.WriteLine($"cannot bind 127.0.0.1:{port}: {(ex as SocketException)?.SocketErrorCode} {ex.Message}"); return 1; }
        Console.WriteLine($"stub engine listening on 127.0.0.1:{port} pid {Environment.ProcessId} device {deviceId}"); Console.Out.Flush();
        while (true) { var client = listener.AcceptTcpClient(); _ = Task.Run(() => Serve(client)); }
    }

    // The key lives in %LOCALAPPDATA%\TeltedorStubEngine\device.json so the device id survives restarts.
    static void LoadDevice()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltedorStubEngine", "device.json");
        try { key = Convert.FromHexString(JsonNode.Parse(File.ReadAllText(file))!["key"]!.GetValue<string>()); } catch { key = []; }
        if (key.Length != 32)
        {
            key = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, new JsonObject { ["key"] = Convert.ToHexStringLower(key) }.ToJsonString());
        }
        deviceId = Convert.ToHexStringLower(SHA256.HashData(key))[..16];
    }

    static async Task Serve(TcpClient client)
    {
        using var _ = client; var stream = client.GetStream();
        try
        {
            var buf = new byte[8192]; int count = 0, end;
            while ((end = IndexOf(buf, count)) < 0) { if (count == buf.Length) return; var n = await stream.ReadAsync(buf.AsMemory(count)); if (n == 0) return; count += n; }
            var lines = Encoding.ASCII.GetString(buf, 0, end).Split("\r\n");
            Console.WriteLine(lines[0]); Console.Out.Flush();
            var length = 0;
            foreach (var l in lines.Skip(1)) if (l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(l[15..].Trim(), out length);
            var body = new byte[Math.Clamp(length, 0, 65536)]; var have = Math.Min(count - end - 4, body.Length);
            Array.Copy(buf, end + 4, body, 0, have);
            while (have < body.Length) { var n = await stream.ReadAsync(body.AsMemory(have)); if (n == 0) break; have += n; }
            var first = lines[0].Split(' ');
            var (status, json) = first.Length < 2 ? (400, Error("BAD_REQUEST")) : Handle(first[0], first[1], body);
            var payload = Encoding.UTF8.GetBytes(json.ToJsonString());
            var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nConnection: close\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head)); await stream.WriteAsync(payload);
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
    }

    static int IndexOf(byte[] b, int count) { for (var i = 0; i + 3 < count; i++) if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i; return -1; }
    static JsonObject Error(string code) => new() { ["error"] = code };

    static (int, JsonObject) Handle(string method, string path, byte[] body)
    {
        var post = path is "/device/proof" or "/device/pair" or "/device/account-transfer";
        if (path != "/health" && !post) return (404, Error("NOT_FOUND"));
        if (method != (post ? "POST" : "GET")) return (405, Error("METHOD_NOT_ALLOWED"));
        if (!post) return (200, new JsonObject { ["status"] = "ok", ["pid"] = Environment.ProcessId });
        JsonObject? req; try { req = JsonNode.Parse(body) as JsonObject; } catch { req = null; }
        var id = Text(req, "request_id"); var purpose = Text(req, "purpose");
        if (id == null || path == "/device/proof" && purpose == null) return (400, Error("DEVICE_REQUEST_FAILED"));
        return path switch
        {
            "/device/proof" => (200, new JsonObject { ["request_id"] = id, ["purpose"] = purpose, ["device_id"] = deviceId,
                ["proof"] = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(id + "\n" + purpose))) }),
            "/device/pair" => (200, new JsonObject { ["request_id"] = id, ["paired"] = true, ["device_id"] = deviceId, ["subscription"] = "free" }),
            _ => (409, Error("SUBSCRIPTION_REQUIRED")),
        };
    }

    static string? Text(JsonObject? o, string name) { try { return o?[name]?.GetValue<string>(); } catch { return null; } }
}
