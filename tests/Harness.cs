/*
 * Shared helpers that run the installer, start and stop launcher processes, read events from
 * Logs\bootstrap.log, poll for conditions, call the release service's control port 8791 and the
 * launcher bridge on 8788, and find launcher windows through user32. A test usually calls Install
 * or Healthy, then Launch, waits with WaitEvent or WaitWindow, and ends with Shutdown. All state
 * is static: one HttpClient and the TELTEDOR_BUILD folder serve every test. The assembly attribute
 * turns off test parallelization, so tests never run at once against the same ports and process
 * names.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace VelveVio.Tests;

/// <summary>
/// Drives installs made by the stand-in installer under C:\ (Wine reports Z:\ itself as a link), the
/// launcher processes, the stand-in release service's control port and the launcher's windows.
/// </summary>
static class Harness
{
    /// <summary>
    /// Read when Harness is first used; if TELTEDOR_BUILD is unset the initializer throws, and
    /// every test touching Harness fails with a TypeInitializationException.
    /// </summary>
    public static readonly string Build = Environment.GetEnvironmentVariable("TELTEDOR_BUILD") ?? throw new InvalidOperationException("TELTEDOR_BUILD");
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public static string Install(string variant = "2.7.0", string? root = null)
    {
        // A fresh folder per call, named by the first ten hex digits of a new GUID.
        root ??= Path.Combine(@"C:\teltedor-tests", Guid.NewGuid().ToString("N")[..10]);
        using var setup = Process.Start(Path.Combine(Build, "release", "installers", $"TeltedorSetup-{variant}.exe"), ["/VERYSILENT", "/DIR=" + root])!;
        // The exit code is read after at most two minutes; if setup is still running then, reading
        // ExitCode throws and the test fails as well.
        setup.WaitForExit(120_000); Assert.Equal(0, setup.ExitCode);
        return root;
    }
    /// <summary>An install whose 2.7.0 has run healthy once; no launcher is left running.</summary>
    public static string Healthy()
    {
        // This first launch leaves one launcher_background in bootstrap.log, which is why tests
        // starting from Healthy wait for a count of 2 or more.
        var root = Install(); using var launcher = Launch(root);
        WaitEvent(root, "launcher_background"); Shutdown(root, launcher);
        return root;
    }
    public static Process Launch(string root, params string[] args) => Start(Path.Combine(root, "Launcher", "VelveVio.exe"), args);
    public static Process Start(string exe, params string[] args) => Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! })!;
    public static int Run(string exe, params string[] args) { using var p = Start(exe, args); Assert.True(p.WaitForExit(180_000), exe + " did not end"); return p.ExitCode; }
    public static void Shutdown(string root, Process launcher)
    {
        // A second launcher given --shutdown must exit 0, and only then is the first one waited
        // on, for up to a minute.
        Assert.Equal(0, Run(Path.Combine(root, "Launcher", "VelveVio.exe"), "--shutdown"));
        Assert.True(launcher.WaitForExit(60_000), "launcher did not exit");
    }
    public static string[] Events(string root)
    {
        var log = Path.Combine(root, "Logs", "bootstrap.log");
        if (!File.Exists(log)) return [];
        // ReadWrite and Delete sharing keep this read from blocking a launcher that is still
        // writing or removing the log.
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        // Each non-empty line becomes its last space-separated word, so a line ending in "
        // launcher_background\r" yields launcher_background; a missing log gives an empty array
        // and waits keep polling.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().Split(' ').Last()).ToArray();
    }
    /// <summary>
    /// Counts cover the whole log, not just events since the call: count 3 passes once the event
    /// has appeared a third time in total.
    /// </summary>
    public static void WaitEvent(string root, string name, int count = 1, int seconds = 180)
        => WaitFor(() => Events(root).Count(e => e == name) >= count, seconds, $"event {name} x{count}; seen: {string.Join(", ", Events(root).TakeLast(12))}");
    public static void WaitFor(Func<bool> condition, int seconds, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > until) Assert.Fail("timed out waiting for " + what); Thread.Sleep(250); }
    }
    public static string Control(string path, string? body = "")
    {
        // A null body sends a GET; any other body, including the default empty string, sends a
        // POST. A non-success status throws.
        using var response = Http.Send(new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:8791/" + path) { Content = new StringContent(body ?? "") });
        response.EnsureSuccessStatusCode(); return Text(response);
    }
    static string Text(HttpResponseMessage response) { using var reader = new StreamReader(response.Content.ReadAsStream()); return reader.ReadToEnd(); }
    public static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    public static string Transaction(string root) => Directory.GetFiles(Path.Combine(root, "Updates", "Application"), "transaction.json", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
    public static (string Body, HttpResponseMessage Response) Bridge(string method, string path, string? body = null, string origin = "https://studio.example")
    {
        // The status is not checked, so tests can read 403 or 409 answers; the default Origin is
        // the one the bridge accepts.
        var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:8788" + path);
        request.Headers.TryAddWithoutValidation("Origin", origin);
        if (body is not null) { request.Content = new StringContent(body, Encoding.UTF8); request.Content.Headers.ContentType = new("application/json"); }
        var response = Http.Send(request); return (Text(response), response);
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string? type, string? title);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr window, out int pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr window, char[] text, int count);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr window, int message, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr window, int message, IntPtr w, IntPtr l);
    /// <summary>
    /// Every top-level window of the process and their children, with their texts. Under Wine a lookup
    /// now and then never returns; it is given up after ten seconds and the caller asks again.
    /// </summary>
    public static List<(IntPtr Window, string Text)> Windows(Process process)
    {
        // Enumerate runs on a pool thread; if it has not finished within ten seconds, an empty
        // list comes back, which WaitFor treats as a window not yet there.
        var lookup = Task.Run(() => Enumerate(process));
        return lookup.Wait(10_000) ? lookup.Result : [];
    }
    static List<(IntPtr Window, string Text)> Enumerate(Process process)
    {
        var found = new List<(IntPtr, string)>(); var text = new char[512];
        string Text(IntPtr w) => new(text, 0, GetWindowText(w, text, text.Length));
        for (var top = FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, null); top != IntPtr.Zero; top = FindWindowEx(IntPtr.Zero, top, null, null))
        {
            // A zero return means the owner could not be read; such windows and those of other
            // processes are skipped.
            if (GetWindowThreadProcessId(top, out var pid) == 0 || pid != process.Id) continue;
            found.Add((top, Text(top)));
            for (var child = FindWindowEx(top, IntPtr.Zero, null, null); child != IntPtr.Zero; child = FindWindowEx(top, child, null, null)) found.Add((child, Text(child)));
        }
        return found;
    }
    public static IntPtr WaitWindow(Process process, string text, int seconds = 60)
    {
        IntPtr found = IntPtr.Zero;
        // FirstOrDefault yields a zero Window when no text contains the substring, which keeps
        // WaitFor polling; the lambda stores the match in found.
        WaitFor(() => (found = Windows(process).FirstOrDefault(w => w.Text.Contains(text)).Window) != IntPtr.Zero, seconds, $"window text '{text}'; seen: {string.Join(" | ", Windows(process).Select(w => w.Text).Where(t => t != ""))}");
        return found;
    }
}
static class Paths
{
    public static string In(this string root, string relative) => Path.Combine(root, relative.Replace('/', '\\'));
    /// <summary>
    /// Wine's Z: drive form of a Unix path, e.g. /tmp/teltedor-browser.log becomes
    /// Z:\tmp\teltedor-browser.log.
    /// </summary>
    public static string BrowserLog => "Z:" + (Environment.GetEnvironmentVariable("TELTEDOR_BROWSER_LOG") ?? "/tmp/teltedor-browser.log").Replace('/', '\\');
    public static int BrowserOpened() => File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog).Count(l => l == "https://studio.example/") : 0;
    public static int EnginePid(string root) => Harness.Json(root.In("Updates/engine-process.json")).GetProperty("Pid").GetInt32();
    /// <summary>
    /// GetProcessById throws ArgumentException for a pid with no running process, which reads as
    /// not alive.
    /// </summary>
    public static bool Alive(int pid) { try { using var p = Process.GetProcessById(pid); return !p.HasExited; } catch (ArgumentException) { return false; } }
}
