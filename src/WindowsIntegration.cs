/*
 * Handles the Windows side of the installed app: one-hour deduplication of studio handoff
 * requests, finding the install root, the per-user autostart Run value, the app's URL protocol
 * registration and link checks, and uninstall cleanup. Cleanup stops the engine and recovers any
 * pending install before it reads a manifest. It then checks every component's receipt against the
 * files on disk, and only after all checks pass does it delete anything, so a mismatch stops it
 * with the data left in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
namespace VelveVio;
internal static class StudioHandoff
{
    /// <summary>
    /// A request id must be a GUID in the 32-hex-digit "N" form; anything else throws before the
    /// handoff file is read.
    /// </summary>
    internal static void Accept(string root, string request, Action queue)
    {
        if (!Guid.TryParseExact(request, "N", out _)) throw new InvalidDataException();
        var path = Storage.Under(root, "Updates/studio-handoffs.json");
        var now = DateTimeOffset.UtcNow;
        var handoffs = Storage.Read<Dictionary<string, DateTimeOffset>>(path) ?? [];
        // The same id accepted within the last hour returns without queueing again; an older entry
        // counts as new.
        if (handoffs.TryGetValue(request, out var acceptedAt) && acceptedAt > now.AddHours(-1)) return;
        // The queue runs before the record is saved, so if it throws nothing is recorded and the
        // same request can be retried.
        queue();
        // Drops entries older than an hour and keeps the 31 newest, so with the current one added
        // the file holds at most 32.
        handoffs = handoffs.Where(p => p.Value > now.AddHours(-1)).OrderByDescending(p => p.Value).Take(31).ToDictionary(p => p.Key, p => p.Value);
        handoffs[request] = now;
        Storage.Atomic(path, handoffs);
        Diagnostics.Event(root, "studio_handoff_accepted");
    }
}
internal static class WindowsIntegration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string AppMutex = @"Local\Teltedor-Phase3A-Application";
    public static string InstalledRoot()
    {
        // BaseDirectory ends with a separator; without the trim GetFileName would return an empty
        // string and the Recovery check would never match.
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // For example, a base directory of C:\X\Recovery that holds the identity file resolves to
        // C:\X; a launcher folder holding the setup file resolves the same way, and anything else
        // falls back to local app data.
        if (Path.GetFileName(dir) == "Recovery" && File.Exists(Path.Combine(dir, "application-identity.json"))) return Directory.GetParent(dir)!.FullName;
        if (File.Exists(Path.Combine(dir, "setup-installation.json"))) return Directory.GetParent(dir)!.FullName;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Teltedor");
    }
    public static bool AutoStart()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Autostart counts as on only when the stored value matches the current command exactly; a
        // value pointing at another path reads as off.
        return key?.GetValue("Teltedor") is string value && value == RunCommand;
    }
    static string RunCommand => "\"" + RecoveryExecutable(InstalledRoot()) + "\" --autostart";
    public static string RecoveryExecutable(string root)
    {
        var recovery = Storage.Under(root, "Recovery/TeltedorRecovery.exe");
        // Falls back to the launcher executable when the recovery helper is absent.
        return File.Exists(recovery) ? recovery : Storage.Under(root, "Launcher/VelveVio.exe");
    }
    public static async Task ValidateRecovery(string root)
    {
        var helper = Storage.Under(root, "Recovery/TeltedorRecovery.exe");
        // The helper's build identity is verified first; the protocol command must then equal the
        // quoted helper path followed by "%1", or an IOException is thrown.
        await BuildIdentity.Load(Storage.Under(root, "Recovery"), ApplicationBuild.Load()).Verify(helper, default);
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\teltedor\shell\open\command");
        if (key?.GetValue("") as string != "\"" + helper + "\" \"%1\"") throw new IOException("Collegamento Teltedor non disponibile.");
    }
    public static async Task RepairRecovery(string root, string version)
    {
        // Verifies the helper before any registry write, so the protocol and Run values are only
        // pointed at a helper that passed that check.
        string helper = Storage.Under(root, "Recovery/TeltedorRecovery.exe"); await BuildIdentity.Load(Storage.Under(root, "Recovery"), ApplicationBuild.Load()).Verify(helper, default);
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\teltedor")) { k.SetValue("", "URL:Teltedor"); k.SetValue("URL Protocol", ""); }
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\teltedor\shell\open\command")) k.SetValue("", "\"" + helper + "\" \"%1\"");
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\teltedor\DefaultIcon")) k.SetValue("", Storage.Under(root, "Launcher/Teltedor.ico"));
        // The Run value is rewritten only if it already points at the launcher or the helper with
        // --autostart; an absent or different value stays as it is.
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) if (k.GetValue("Teltedor") is string p && (
            p == "\"" + Storage.Under(root, "Launcher/VelveVio.exe") + "\" --autostart" ||
            p == "\"" + helper + "\" --autostart")) k.SetValue("Teltedor", "\"" + helper + "\" --autostart");
        // Opened for writing; when the uninstall entry does not exist, uk is null and nothing is
        // written.
        using (var uk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C53277D4-2C36-4B7A-A9D9-C440DE27A301}_is1", true))
        { uk?.SetValue("DisplayVersion", version); uk?.SetValue("DisplayName", "Teltedor " + version); }
    }
    /// <summary>
    /// Enabling always writes the command; disabling deletes the value only when it matches this
    /// install's command, leaving other entries alone.
    /// </summary>
    public static void AutoStart(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue("Teltedor", RunCommand);
        else if (AutoStart()) key.DeleteValue("Teltedor", false);
    }
    public static string? Protocol(string value)
    {
        // Returns "open" or "studio" for an accepted link and null for anything else, including
        // text over 256 characters or containing whitespace.
        if (value.Length > 256 || value.Any(char.IsWhiteSpace) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;
        bool invalid = uri.Scheme != "teltedor" || uri.Host is not ("open" or "studio") ||
            uri.UserInfo != "" || uri.Port != -1 || uri.Fragment != "";
        // Any path other than empty or "/" rejects the link.
        invalid |= uri.AbsolutePath is not "" and not "/";
        if (invalid) return null;
        if (uri.Query != "") {
            if (!uri.Query.StartsWith("?portal=", StringComparison.Ordinal)) return null;
            // Index 8 is the length of "?portal=", so raw holds only the parameter's value.
            var raw = uri.Query[8..];
            // Rejecting & and # forbids any further parameters; the unescaped value must equal the
            // fixed portal address exactly.
            if (raw.Contains('&') || raw.Contains('#') || Uri.UnescapeDataString(raw) != "https://portal.example") return null;
        }
        return uri.Host;
    }
    /// <summary>
    /// The folder that Launcher/setup-installation.json names when setup was given a local source.
    /// </summary>
    public static string? LocalSource(string root)
    {
        var source = Storage.Read<Source>(Storage.Under(root, "Launcher/setup-installation.json"));
        return source is { Mode: "local" } && Directory.Exists(source.Path) ? source.Path : null;
    }
    public static async Task Cleanup(string root)
    {
        // Checks links under the root before anything is stopped or deleted.
        Storage.CheckLinks(root);
        new EngineHost(root).StopOwned();
        new Installer(root, LocalSource(root), _ => { }, null, null).RecoverBeforeRemoval();
        // Manifest lookup order: the installed one, then the bootstrap one, then manifest.json in
        // the local source folder.
        string manifest = Storage.Under(root, "Updates/manifest.json");
        if (!File.Exists(manifest)) manifest = Storage.Under(root, "Updates/bootstrap-manifest.json");
        if (!File.Exists(manifest)) { var local = LocalSource(root); if (local != null) manifest = Path.Combine(local, "manifest.json"); }
        // With no manifest found, only the fixed update and log files below are removed and
        // component folders stay.
        if (File.Exists(manifest))
        {
            var release = Release.Read(manifest);
            foreach (var artifact in release.Artifacts)
            {
                var target = Storage.Under(root, artifact.Target);
                var receipt = Storage.Read<Receipt>(Storage.Under(target, ".teltedor-component.json"));
                // A target folder with no receipt aborts the whole uninstall; a target that does
                // not exist is skipped.
                if (receipt == null) { if (Directory.Exists(target)) throw new IOException("Componente senza inventario: dati preservati."); continue; }
                if (receipt.Hash != artifact.Hash) throw new IOException("Inventario non corrispondente: dati preservati.");
                foreach (var file in receipt.Files)
                {
                    var path = Storage.Under(target, file.Key);
                    // Missing files are tolerated; only a present file whose hash differs from the
                    // receipt aborts.
                    if (File.Exists(path) && await Storage.Hash(path, null, CancellationToken.None) != file.Value)
                        throw new IOException("File installato modificato: disinstallazione interrotta.");
                }
            }
            // A source that never downloaded leaves no Downloads or Cache folder; File.Delete
            // needs the folder, and EmptyDirectories removes both again below.
            foreach (var folder in new[] { "Updates/Downloads", "Updates/Cache" }) Directory.CreateDirectory(Storage.Under(root, folder));
            // This second pass runs only after every component passed the checks above, so a
            // single failure leaves all components in place.
            foreach (var artifact in release.Artifacts)
            {
                var target = Storage.Under(root, artifact.Target);
                var path = Storage.Under(target, ".teltedor-component.json");
                var receipt = Storage.Read<Receipt>(path);
                // Downloaded and cached archives are removed even for components without a
                // receipt.
                File.Delete(Storage.Under(root, "Updates/Downloads/" + artifact.File));
                File.Delete(Storage.Under(root, "Updates/Cache/" + artifact.Hash + ".zip"));
                File.Delete(Storage.Under(root, "Updates/Cache/" + artifact.Hash + ".zip.download"));
                if (receipt == null) continue;
                foreach (var file in receipt.Files.Keys) File.Delete(Storage.Under(target, file));
                // Only files listed in the receipt are deleted; anything else keeps its folder
                // alive through EmptyDirectories.
                File.Delete(path); EmptyDirectories(target); File.Delete(Storage.Under(root, "Updates/Downloads/" + artifact.File));
            }
        }
        foreach (var file in new[] { "manifest.json", "bootstrap-manifest.json", "remote-manifest.pending", "state.json", "last-run.json", "engine-process.json", "test-checkpoint.json" })
            File.Delete(Storage.Under(root, "Updates/" + file));
        foreach (var file in new[] { "engine.stderr.log", "engine.stdout.log", "launcher.log", "bootstrap.log", "bootstrap.log.previous", "staging-engine.stderr.log", "staging-engine.stdout.log" })
            File.Delete(Storage.Under(root, "Logs/" + file));
        // Each top-level folder is removed only if nothing remains in it.
        foreach (var name in new[] { "Versions", "Components", "Updates", "Logs" }) EmptyDirectories(Storage.Under(root, name));
    }
    /// <summary>
    /// Post-order walk: children are pruned first, so a directory whose subfolders all emptied out
    /// is removed as well, while any file keeps its parents.
    /// </summary>
    static void EmptyDirectories(string dir)
    {
        if (!Directory.Exists(dir)) return;
        Storage.CheckLinks(dir);
        foreach (var child in Directory.GetDirectories(dir)) EmptyDirectories(child);
        if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
    }
    record Source(string Mode, string Path);
}
