// Stand-in (test double) for the real Inno-Setup-style TeltedorSetup.exe, which cannot be had here: it
// unpacks the ZIP appended to its own file and writes the files and HKCU registry keys the launcher checks.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace VelveVio.Stubs;

static class Setup
{
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C53277D4-2C36-4B7A-A9D9-C440DE27A301}_is1";
    static string? log;

    public static int Run(string[] args)
    {
        string? Arg(string name) => args.LastOrDefault(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase))?[name.Length..];
        var dir = Arg("/DIR="); log = Arg("/LOG=");
        if (string.IsNullOrEmpty(dir)) { Console.Error.WriteLine("setup stub: /DIR= is required"); return 2; }
        try { Log("setup stub: arguments " + string.Join(' ', args)); Install(Path.GetFullPath(dir)); Log("done"); return 0; }
        catch (Exception ex) { Log("failed: " + ex); Console.Error.WriteLine(ex); return 1; }
    }

    static void Install(string root)
    {
        Log($"setup stub: installing into {root}");
        using var zip = new ZipArchive(new MemoryStream(Payload()), ZipArchiveMode.Read);
        byte[] Entry(string name) { using var s = zip.GetEntry(name)?.Open() ?? throw new InvalidDataException("payload lacks " + name); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }
        string launcher = Path.Combine(root, "Launcher"), recovery = Path.Combine(root, "Recovery");
        Directory.CreateDirectory(launcher); Directory.CreateDirectory(recovery);
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("Launcher/") && e.Name != ""))
            Write(Path.Combine(launcher, e.FullName["Launcher/".Length..]), Entry(e.FullName));
        Write(Path.Combine(recovery, "TeltedorRecovery.exe"), Entry("Launcher/VelveVio.exe"));
        Write(Path.Combine(recovery, "application-identity.json"), Entry("Recovery/application-identity.json"));
        Write(Path.Combine(launcher, "setup-installation.json"), Encoding.UTF8.GetBytes("{\"Mode\":\"online\",\"Path\":\"\"}"));
        var version = JsonNode.Parse(Entry("Launcher/application-identity.json"))!["payload"]!["version"]!.GetValue<string>();
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("registry needs Windows");
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\teltedor")) { k.SetValue("", "URL:Teltedor"); k.SetValue("URL Protocol", ""); }
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\teltedor\shell\open\command")) k.SetValue("", "\"" + Path.GetFullPath(Path.Combine(recovery, "TeltedorRecovery.exe")) + "\" \"%1\"");
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\teltedor\DefaultIcon")) k.SetValue("", Path.GetFullPath(Path.Combine(launcher, "Teltedor.ico")));
        using (var k = Registry.CurrentUser.CreateSubKey(Uninstall)) { k.SetValue("DisplayName", "Teltedor " + version); k.SetValue("DisplayVersion", version); k.SetValue("InstallLocation", root); }
        Log($"setup stub: registry written for version {version}");
    }

    // Layout of this exe: exe bytes, ZIP, 8-byte little-endian ZIP length, "TELTSETP".
    static byte[] Payload()
    {
        using var f = File.OpenRead(Environment.ProcessPath!);
        var tail = new byte[16];
        if (f.Length < 16) throw new InvalidDataException("no payload trailer");
        f.Seek(-16, SeekOrigin.End); f.ReadExactly(tail);
        var length = BitConverter.ToInt64(tail, 0);
        if (Encoding.ASCII.GetString(tail, 8, 8) != "TELTSETP" || length <= 0 || length > f.Length - 16) throw new InvalidDataException("no payload trailer");
        var zip = new byte[length]; f.Seek(-16 - length, SeekOrigin.End); f.ReadExactly(zip); return zip;
    }

    // A file still held briefly by an exiting process is retried a few times, 500 ms apart.
    static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        for (var i = 0; ; i++) try { File.WriteAllBytes(path, data); Log("wrote " + path); return; } catch (IOException) when (i < 10) { Thread.Sleep(500); }
    }

    static void Log(string line)
    {
        if (string.IsNullOrEmpty(log)) return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))!); File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\r\n"); } catch { }
    }
}
