/*
 * End-to-end xUnit tests that install with TeltedorSetup, start VelveVio.exe and judge it by the
 * events in bootstrap.log, the files and HKCU values it leaves, its windows, and the requests the
 * release service logged. xUnit builds a new instance for each test and calls Dispose after it, so
 * each test begins with no leftover launchers. Event counts are cumulative within a test:
 * Harness.Healthy leaves one launcher_background, and each later launcher run adds at least one
 * more. Tests that change the service's offer or reachability restore it in a finally block,
 * because later tests expect 2.7.0 online.
 */
using System.Diagnostics;
using System.Text.Json;

namespace VelveVio.Tests;

public class JobTests : IDisposable
{
    /// <summary>A failed test leaves no launcher or engine behind to hold the ports of the next one.</summary>
    public void Dispose()
    {
        foreach (var name in new[] { "VelveVio", "TeltedorRecovery", "python" }) foreach (var p in Process.GetProcessesByName(name)) using (p) p.Kill();
        // The pause lets the killed processes end and release their ports and files before the
        // next test installs.
        Thread.Sleep(500);
    }
    [Fact]
    public void FirstStartInstallsTheFiveComponentsAndASecondStartReusesThem()
    {
        var root = Harness.Install();
        using (var launcher = Harness.Launch(root))
        {
            Harness.WaitEvent(root, "launcher_background");
            Harness.WaitWindow(launcher, "Teltedor è pronto.");
            // Each of the five component folders must hold its .teltedor-component.json receipt
            // after the first start.
            foreach (var target in new[] { "Versions/2.7.0/Engine", "Versions/2.7.0/Runtime", "Components/FFmpeg/8.1", "Components/Llama/b11040", "Components/Models/1" })
                Assert.True(File.Exists(Path.Combine(root, target, ".teltedor-component.json")), target);
            var safety = Harness.Json(Path.Combine(root, "Updates/Application/safety.json"));
            Assert.Equal("healthy", safety.GetProperty("UpdateState").GetString());
            // The snapshot folder is named by CurrentKey from safety.json and must contain
            // inventory.json.
            Assert.True(File.Exists(Path.Combine(root, "Updates/Application/Snapshots", safety.GetProperty("CurrentKey").GetString()!, "inventory.json")));
            Harness.Shutdown(root, launcher);
        }
        using (var again = Harness.Launch(root))
        {
            // Count 2, since the first run above already wrote one launcher_background.
            Harness.WaitEvent(root, "launcher_background", 2);
            var run = Harness.Json(Path.Combine(root, "Updates/last-run.json"));
            // Both numbers are checked in one tuple: all five components reused and none installed
            // again.
            Assert.Equal((5, 0), (run.GetProperty("reused").GetInt32(), run.GetProperty("installed").GetInt32()));
            Harness.Shutdown(root, again);
        }
    }

    [Fact]
    public void OfflineStartRunsAHealthyBaselineAndAsksForTheLatestVersionWithoutOne()
    {
        var healthy = Harness.Healthy();
        // Makes the release service unreachable; the finally block turns it back on so later tests
        // run online.
        Harness.Control("down");
        try
        {
            using (var launcher = Harness.Launch(healthy))
            {
                // A healthy install starts offline from its verified baseline and still reaches
                // the tray.
                Harness.WaitEvent(healthy, "application_offline_verified_start");
                Harness.WaitEvent(healthy, "launcher_background", 2);
                Harness.Shutdown(healthy, launcher);
            }
            var fresh = Harness.Install();
            using var blocked = Harness.Launch(fresh);
            // A fresh install has no healthy baseline, so offline it may only ask for the latest
            // version and must not create Versions.
            Harness.WaitWindow(blocked, "Installa la versione più recente di Teltedor e riprova.");
            Assert.False(Directory.Exists(fresh.In("Versions")));
            // Killed rather than shut down, since only the blocked state is checked; Dispose would
            // kill it anyway.
            blocked.Kill();
        }
        finally { Harness.Control("up"); }
    }
    [Fact]
    public void RepairReplacesOnlyTheBrokenComponentAndStopsOnAnUnknownFile()
    {
        var root = Harness.Healthy(); var readme = root.In("Components/Models/1/models/README.txt"); var original = File.ReadAllText(readme);
        // Clearing the service's request log makes the download check below see only this run's
        // requests.
        File.WriteAllText(readme, "changed"); Harness.Control("log/clear");
        // A runtime that has run holds bytecode beside its sources; a broken runtime file is still repaired.
        var os = root.In("Versions/2.7.0/Runtime/Lib/os.py"); var pyc = root.In("Versions/2.7.0/Runtime/Lib/__pycache__/os.cpython-312.pyc");
        // An extra .pyc beside the sources is allowed, but the byte appended to os.py makes the
        // runtime broken.
        Directory.CreateDirectory(Path.GetDirectoryName(pyc)!); File.WriteAllText(pyc, "bytecode"); File.AppendAllText(os, "x");
        using (var launcher = Harness.Launch(root))
        {
            Harness.WaitEvent(root, "launcher_background", 2);
            Assert.Equal(original, File.ReadAllText(readme));
            // After repair, os.py no longer ends in x and the added .pyc is gone as well.
            Assert.False(File.ReadAllText(os).EndsWith('x') || File.Exists(pyc));
            // A null body makes Control a GET of the log; only lines naming /components/ are kept,
            // and they must be exactly these two archives in this order, so no untouched component
            // was downloaded.
            Assert.Equal(["/releases/staging/components/python-3.12.zip", "/releases/staging/components/models-1.zip"], Harness.Control("log", null).Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => l.Contains("/components/")));
            Harness.Shutdown(root, launcher);
        }
        // An unknown file plus a changed ffmpeg.exe must stop the launcher with its failure view
        // instead of a repair. The log must name ffmpeg, and notes.txt must stay in place.
        File.WriteAllText(root.In("Components/FFmpeg/8.1/notes.txt"), "mine"); File.AppendAllText(root.In("Components/FFmpeg/8.1/bin/ffmpeg.exe"), "x");
        using var stopped = Harness.Launch(root);
        Harness.WaitWindow(stopped, "Non siamo riusciti ad avviare Teltedor.");
        Assert.Contains("Componente sconosciuto: ffmpeg", File.ReadAllText(root.In("Logs/launcher.log")));
        Assert.True(File.Exists(root.In("Components/FFmpeg/8.1/notes.txt")));
        stopped.Kill();
    }
    [Fact]
    public void UpdateInstallsTheOfferedVersionThroughTheWorkerAndValidatesIt()
    {
        var root = Harness.Healthy();
        // Offers 2.7.1 to this launch; the finally block sets the offer back to 2.7.0.
        Harness.Control("offer", "2.7.1");
        try
        {
            using var old = Harness.Launch(root);
            Harness.WaitEvent(root, "application_update_completed_2.7.1");
            // Harness.Transaction picks the newest transaction.json, which must record the update
            // as completed.
            Assert.Equal("completed", Harness.Json(Harness.Transaction(root)).GetProperty("Status").GetString());
            // ProductVersion may carry build metadata after '+', e.g. 2.7.1+abc gives 2.7.1.
            Assert.Equal("2.7.1", FileVersionInfo.GetVersionInfo(root.In("Launcher/VelveVio.exe")).ProductVersion?.Split('+')[0]);
            // setup.log sits beside that transaction.json and must show setup was run with
            // /APPUPDATE=1.
            Assert.Contains("/APPUPDATE=1", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Harness.Transaction(root))!, "setup.log")));
            Assert.Equal("2.7.1", Harness.Json(root.In("Updates/Application/safety.json")).GetProperty("CurrentVersion").GetString());
            Harness.WaitEvent(root, "launcher_background", 2);
            // Stopped through --shutdown directly, since Harness.Shutdown would also wait on the
            // old process handle.
            Assert.Equal(0, Harness.Run(root.In("Launcher/VelveVio.exe"), "--shutdown"));
        }
        finally { Harness.Control("offer", "2.7.0"); }
    }
    [Fact]
    public void ACandidateThatFailsValidationIsRolledBackAndNotOfferedAgain()
    {
        var root = Harness.Healthy();
        // Offers a version that validation rejects, so the worker must roll back to 2.7.0.
        Harness.Control("offer", "2.7.1-reject");
        try
        {
            // Disposing the Process object only releases the handle; the launcher keeps running
            // and carries out the update.
            Harness.Launch(root).Dispose();
            Harness.WaitEvent(root, "rollback_completed");
            Assert.Equal("rolled_back", Harness.Json(Harness.Transaction(root)).GetProperty("Status").GetString());
            Assert.Equal("2.7.0", FileVersionInfo.GetVersionInfo(root.In("Launcher/VelveVio.exe")).ProductVersion?.Split('+')[0]);
            Harness.WaitEvent(root, "launcher_background", 2);
            // The test holds no handle to the launcher running after the rollback, so it is found
            // by its main module path; Single fails unless exactly one matches.
            using var restored = Process.GetProcessesByName("VelveVio").Single(p => p.MainModule?.FileName == root.In("Launcher/VelveVio.exe"));
            Harness.WaitWindow(restored, "L'aggiornamento non è riuscito. Teltedor è stato ripristinato alla versione precedente.");
            Harness.Shutdown(root, restored);
            using var again = Harness.Launch(root);
            // On the next start the rejected version must be suppressed rather than offered again,
            // and this run adds the third launcher_background.
            Harness.WaitEvent(root, "update_target_suppressed");
            Harness.WaitEvent(root, "launcher_background", 3);
            Harness.Shutdown(root, again);
        }
        finally { Harness.Control("offer", "2.7.0"); }
    }
    [Fact]
    public void RecoveryHelperStartsTheLauncherRollsBackAndRepairsATamperedLauncher()
    {
        var root = Harness.Healthy(); var recovery = root.In("Recovery/TeltedorRecovery.exe"); var launcher = root.In("Launcher/VelveVio.exe");
        Harness.Control("offer", "2.7.1");
        // The update runs under the 2.7.1 offer, which finally sets back to 2.7.0 before the
        // rollback steps.
        try { Harness.Launch(root).Dispose(); Harness.WaitEvent(root, "application_update_completed_2.7.1"); Harness.WaitEvent(root, "launcher_background", 2); }
        finally { Harness.Control("offer", "2.7.0"); }
        // --rollback must exit 0 and bring back the 2.7.0 launcher.
        Assert.Equal(0, Harness.Run(recovery, "--rollback"));
        Harness.WaitEvent(root, "rollback_completed");
        Assert.Equal("2.7.0", FileVersionInfo.GetVersionInfo(launcher).ProductVersion?.Split('+')[0]);
        // A restored launcher with no Studio to open starts in the tray and goes back there once ready.
        Harness.WaitEvent(root, "launcher_background", 4);
        // These launchers were started by the recovery helper, so the test waits until no VelveVio
        // process is left instead of waiting on a handle.
        Assert.Equal(0, Harness.Run(launcher, "--shutdown")); Harness.WaitFor(() => Process.GetProcessesByName("VelveVio").Length == 0, 60, "launcher exit");
        Assert.Equal(0, Harness.Run(recovery));
        Harness.WaitEvent(root, "launcher_background", 5);
        Assert.Equal(0, Harness.Run(launcher, "--shutdown")); Harness.WaitFor(() => Process.GetProcessesByName("VelveVio").Length == 0, 60, "launcher exit");
        // Appending bytes changes the launcher, so the next recovery start must roll back a second
        // time before it opens.
        File.AppendAllText(launcher, "tampered");
        Assert.Equal(0, Harness.Run(recovery, "teltedor://open"));
        Harness.WaitEvent(root, "rollback_completed", 2);
        Harness.WaitEvent(root, "launcher_background", 7);
        Assert.Equal(0, Harness.Run(launcher, "--shutdown"));
        // An unknown option makes the recovery helper exit 2.
        Assert.Equal(2, Harness.Run(recovery, "--bogus"));
    }
    [Fact]
    public void ProtocolLinksOpenTheLauncherOrTheStudioAndMalformedOnesExitTwo()
    {
        var root = Harness.Healthy(); var opened = Paths.BrowserOpened();
        using var launcher = Harness.Launch(root, "teltedor://open");
        Harness.WaitEvent(root, "protocol_received_open"); Harness.WaitEvent(root, "launcher_background", 2);
        Assert.Equal(opened, Paths.BrowserOpened());
        Assert.Equal(0, Harness.Run(root.In("Launcher/VelveVio.exe"), "teltedor://studio?portal=https%3A%2F%2Fportal.example"));
        Harness.WaitFor(() => Paths.BrowserOpened() == opened + 1, 60, "the Studio in the browser");
        // Five malformed links, each rejected with exit 2: an unknown host, a port, user info, a
        // fragment and a portal that is not allowed. Each adds one protocol_rejected.
        foreach (var link in new[] { "teltedor://other", "teltedor://open:80", "teltedor://me@open", "teltedor://open#x", "teltedor://studio?portal=https%3A%2F%2Fevil.example" })
            Assert.Equal(2, Harness.Run(root.In("Launcher/VelveVio.exe"), link));
        Assert.Equal(5, Harness.Events(root).Count(e => e == "protocol_rejected"));
        Harness.Shutdown(root, launcher);
    }
    [Fact]
    public void ASecondStartSignalsTheFirstAndShutdownStopsAnEngineLeftRunning()
    {
        var root = Harness.Healthy(); var exe = root.In("Launcher/VelveVio.exe"); var opened = Paths.BrowserOpened();
        using (var first = Harness.Launch(root, "teltedor://open"))
        {
            Harness.WaitEvent(root, "launcher_background", 2);
            // A plain second start exits 0 and makes the first launcher open the Studio.
            Assert.Equal(0, Harness.Run(exe));
            Harness.WaitFor(() => Paths.BrowserOpened() == opened + 1, 60, "the Studio opened by the first launcher");
            Assert.Equal(0, Harness.Run(exe, "teltedor://open"));
            Harness.WaitEvent(root, "studio_update_gate_started", 4); Harness.WaitEvent(root, "launcher_background", 4);
            Assert.Equal(2, Harness.Events(root).Count(e => e == "protocol_forwarded_to_primary"));
            Harness.Shutdown(root, first);
        }
        // Killing a ready launcher leaves its engine running; that engine's pid is read from
        // Updates\engine-process.json.
        using (var orphaned = Harness.Launch(root)) { Harness.WaitEvent(root, "launcher_background", 5); orphaned.Kill(); orphaned.WaitForExit(); }
        var engine = Paths.EnginePid(root); Assert.True(Paths.Alive(engine));
        // --shutdown from a new process must stop the orphaned engine even though no launcher is
        // running.
        Assert.Equal(0, Harness.Run(exe, "--shutdown"));
        Assert.False(Paths.Alive(engine));
    }
    [Fact]
    public void TheCheckBoxWritesAndRemovesTheRunValueAndAutostartStartsHidden()
    {
        var root = Harness.Healthy();
        using (var launcher = Harness.Launch(root, "teltedor://open"))
        {
            Harness.WaitEvent(root, "launcher_background", 2); Assert.Equal(0, Harness.Run(root.In("Launcher/VelveVio.exe"), "teltedor://open"));
            var box = Harness.WaitWindow(launcher, "Avvia Launcher all'accesso a Windows");
            // Reads the Teltedor value under HKCU Run; null when the key or the value is missing.
            string? Run() { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return key?.GetValue("Teltedor") as string; }
            // 0x00F5 is BM_CLICK. The first click must write the Run value pointing at the
            // recovery helper with --autostart, and the second click must remove it.
            Harness.SendMessage(box, 0x00F5, 0, 0);
            Harness.WaitFor(() => Run() == "\"" + root.In("Recovery/TeltedorRecovery.exe") + "\" --autostart", 10, "the Run value");
            Harness.SendMessage(box, 0x00F5, 0, 0);
            Harness.WaitFor(() => Run() is null, 10, "the Run value removed");
            Harness.Shutdown(root, launcher);
        }
        using var hidden = Harness.Launch(root, "--autostart");
        // Started with --autostart, the launcher must log launcher_idle_start and finish
        // provisioning with all five components reused.
        Harness.WaitEvent(root, "launcher_idle_start"); Harness.WaitEvent(root, "provisioning_ready_installed_0_reused_5", 2);
        // The two events right after the last launcher_idle_start must be launcher_background,
        // then studio_update_gate_started, so the launcher goes to the tray first.
        var start = Harness.Events(root).ToList().LastIndexOf("launcher_idle_start");
        Assert.Equal(["launcher_background", "studio_update_gate_started"], Harness.Events(root).Skip(start + 1).Take(2));
        Harness.Shutdown(root, hidden);
    }
    [Fact]
    public void TheBridgeReportsReadyOnlyWhileTheEngineIsHealthyAndQueuesTheStudio()
    {
        var root = Harness.Healthy(); var opened = Paths.BrowserOpened();
        using var launcher = Harness.Launch(root, "teltedor://open");
        Harness.WaitEvent(root, "launcher_background", 2);
        // With the engine up and the accepted Origin, status reports ready; any other Origin gets
        // 403.
        Assert.Contains("\"ready\":true", Harness.Bridge("GET", "/bridge/status").Body);
        Assert.Equal(403, (int)Harness.Bridge("GET", "/bridge/status", origin: "https://evil.example").Response.StatusCode);
        // A new request_id for each run; the Studio request must be queued and then open the
        // browser once.
        var studio = Harness.Bridge("POST", "/bridge/studio", "{\"request_id\":\"" + Guid.NewGuid().ToString("N") + "\"}");
        Assert.Contains("\"queued\":true", studio.Body);
        Harness.WaitFor(() => Paths.BrowserOpened() == opened + 1, 60, "the Studio in the browser");
        using (var engine = Process.GetProcessById(Paths.EnginePid(root))) engine.Kill();
        // No wait follows the kill, so status must already report not ready.
        Assert.Contains("\"ready\":false", Harness.Bridge("GET", "/bridge/status").Body);
        Harness.Shutdown(root, launcher);
    }
    [Fact]
    public void DeviceRoutesReachTheRunningEngineAndWithoutItAreNotReady()
    {
        var root = Harness.Healthy();
        using var launcher = Harness.Launch(root, "teltedor://open");
        Harness.WaitEvent(root, "launcher_background", 2);
        var proof = JsonDocument.Parse(Harness.Bridge("POST", "/bridge/device-proof", "{\"request_id\":\"r1\",\"purpose\":\"sign-in\"}").Body).RootElement;
        // 64 characters is the hex form of a 32-byte HMAC-SHA256, which is what the stub engine
        // returns.
        Assert.Equal(("r1", "sign-in", 64), (proof.GetProperty("request_id").GetString(), proof.GetProperty("purpose").GetString(), proof.GetProperty("proof").GetString()!.Length));
        Assert.Contains("\"paired\":true", Harness.Bridge("POST", "/bridge/pair", "{\"request_id\":\"r2\"}").Body);
        var transfer = Harness.Bridge("POST", "/bridge/account-transfer", "{\"request_id\":\"r3\"}");
        // The engine's 409 and its error body must reach the caller unchanged.
        Assert.Equal((409, "{\"error\":\"SUBSCRIPTION_REQUIRED\"}"), ((int)transfer.Response.StatusCode, transfer.Body));
        // The stub engine reads only request_id and would pair this request, so the error for the
        // extra field comes from the bridge itself.
        Assert.Equal("{\"error\":\"DEVICE_REQUEST_FAILED\"}", Harness.Bridge("POST", "/bridge/pair", "{\"request_id\":\"r4\",\"extra\":1}").Body);
        using (var engine = Process.GetProcessById(Paths.EnginePid(root))) engine.Kill();
        // Once the engine is killed, device routes answer ENGINE_NOT_READY.
        Assert.Equal("{\"error\":\"ENGINE_NOT_READY\"}", Harness.Bridge("POST", "/bridge/pair", "{\"request_id\":\"r5\"}").Body);
        Harness.Shutdown(root, launcher);
    }
    /// <summary>The tray icon's window takes WM_USER + 1024 with the mouse message; the menu then takes keys.</summary>
    static void Tray(Process launcher, int mouse, int key = 0)
    {
        // Sent to every window of the process, since the test does not know which one owns the
        // icon; lParam carries the mouse message, e.g. 0x0203 WM_LBUTTONDBLCLK or 0x0205
        // WM_RBUTTONUP.
        foreach (var window in Harness.Windows(launcher)) Harness.PostMessage(window.Window, 0x0800, 0, mouse);
        if (key == 0) return;
        IntPtr menu = IntPtr.Zero;
        // The open menu is taken to be the process's first visible window with empty text.
        Harness.WaitFor(() => (menu = Harness.Windows(launcher).FirstOrDefault(w => w.Text == "" && Harness.IsWindowVisible(w.Window)).Window) != IntPtr.Zero, 30, "the tray menu");
        // 0x0100 is WM_KEYDOWN: the given key moves the selection and 0x0D, Enter, picks the item.
        Harness.PostMessage(menu, 0x0100, key, 0); Harness.PostMessage(menu, 0x0100, 0x0D, 0);
    }
    [Fact]
    public void TrayItemsAndTheFailureViewButtonsDoWhatTheySayAndADeadEngineIsNoticed()
    {
        var root = Harness.Healthy(); var opened = Paths.BrowserOpened();
        using (var launcher = Harness.Launch(root, "teltedor://open"))
        {
            Harness.WaitEvent(root, "launcher_background", 2);
            Tray(launcher, 0x0203);
            Harness.WaitFor(() => Paths.BrowserOpened() == opened + 1, 60, "the Studio from a double-click");
            Harness.WaitEvent(root, "launcher_background", 3);
            // A right-click, then Down (0x28) and Enter must pick Apri Studio.
            Tray(launcher, 0x0205, 0x28);
            Harness.WaitFor(() => Paths.BrowserOpened() == opened + 2, 60, "the Studio from Apri Studio");
            Harness.WaitEvent(root, "launcher_background", 4);
            using (var engine = Process.GetProcessById(Paths.EnginePid(root))) engine.Kill();
            // A killed engine must be noticed within 30 seconds and bring up the failure view.
            Harness.WaitWindow(launcher, "Non siamo riusciti ad avviare Teltedor.", 30);
            // Clicking Riprova must bring the launcher back to the tray.
            Harness.SendMessage(Harness.WaitWindow(launcher, "Riprova"), 0x00F5, 0, 0);
            Harness.WaitEvent(root, "launcher_background", 5);
            // A right-click, then Up (0x26) and Enter must pick Esci da Teltedor and end the
            // launcher.
            Tray(launcher, 0x0205, 0x26);
            Assert.True(launcher.WaitForExit(60_000), "Esci da Teltedor");
        }
        using var again = Harness.Launch(root, "teltedor://open");
        Harness.WaitEvent(root, "launcher_background", 6);
        using (var engine = Process.GetProcessById(Paths.EnginePid(root))) engine.Kill();
        Harness.WaitWindow(again, "Non siamo riusciti ad avviare Teltedor.", 30);
        // On the failure view, Chiudi must end the launcher.
        Harness.SendMessage(Harness.WaitWindow(again, "Chiudi"), 0x00F5, 0, 0);
        Assert.True(again.WaitForExit(60_000), "Chiudi");
    }
    [Fact]
    public void UninstallCleanupRemovesComponentsByReceiptButKeepsAModifiedInstall()
    {
        // Runs twice on fresh installs that were never started: once in online mode, once with
        // setup-installation.json switched to a local source folder.
        foreach (var local in new[] { false, true })
        {
            var fresh = Harness.Install(); var freshExe = fresh.In("Launcher/VelveVio.exe");
            // A local source folder that holds the component manifest; nothing was ever downloaded from it.
            if (local) { Directory.CreateDirectory(fresh.In("Source")); File.Copy(Path.Combine(Harness.Build, "release", "components.json"), fresh.In("Source/manifest.json")); File.WriteAllText(fresh.In("Launcher/setup-installation.json"), JsonSerializer.Serialize(new { Mode = "local", Path = fresh.In("Source") })); }
            // With nothing running, --shutdown must exit 0, and cleanup must exit 0 and remove
            // Updates and Logs.
            Assert.Equal((0, 0), (Harness.Run(freshExe, "--shutdown"), Harness.Run(freshExe, "--uninstall-cleanup")));
            foreach (var gone in new[] { "Updates", "Logs" }) Assert.False(Path.Exists(fresh.In(gone)), gone);
        }
        var root = Harness.Healthy(); var exe = root.In("Launcher/VelveVio.exe"); var llama = root.In("Components/Llama/b11040/llama-server.exe");
        // Appending to llama-server.exe makes the install modified: cleanup must exit 1 and leave
        // both it and the engine version in place.
        var original = File.ReadAllBytes(llama); File.AppendAllText(llama, "mine");
        Assert.Equal(1, Harness.Run(exe, "--uninstall-cleanup"));
        Assert.True(File.Exists(llama) && Directory.Exists(root.In("Versions/2.7.0/Engine")));
        File.WriteAllBytes(llama, original);
        // With the original bytes back, a launcher is started and killed so that an engine is left
        // running for the final cleanup.
        using (var launcher = Harness.Launch(root)) { Harness.WaitEvent(root, "launcher_background", 2); launcher.Kill(); launcher.WaitForExit(); }
        var engine = Paths.EnginePid(root);
        // Cleanup must now exit 0, stop that engine and remove the listed state, while the
        // launcher exe stays.
        Assert.Equal(0, Harness.Run(exe, "--uninstall-cleanup"));
        Assert.False(Paths.Alive(engine));
        foreach (var gone in new[] { "Versions", "Components", "Logs", "Updates/state.json", "Updates/manifest.json", "Updates/Downloads" }) Assert.False(Path.Exists(root.In(gone)), gone);
        Assert.True(File.Exists(exe));
    }
}
