/*
 * Installs or repairs a set of release components under a root directory as a journaled
 * transaction. Run checks each existing component directory against its receipt and reuses the
 * valid ones. It downloads, size- and SHA-256-checks and extracts the rest into a fresh staging
 * directory, then test-starts the engine from staging. It then moves the new components into
 * place, recording each target in Updates/transaction.json first. A failure before commit stops
 * owned engines and rolls back from the journal; Recover does the same for a journal left by an
 * interrupted run, or only cleans up if that run had already committed.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace VelveVio;

internal sealed class Installer
{
    private readonly IArtifactSource? sourceOverride;
    /// <summary>
    /// staging and journal are non-null only while a transaction is open and are cleared by
    /// CleanupTransaction. committed marks the point after which a failure no longer rolls back.
    /// done and total are byte counts that drive the progress percentage.
    /// </summary>
    private readonly string root, source; private readonly string? fault; private readonly Action<Update> progress; private string? staging; private Journal? journal; private long done, total; private bool committed; public int Reused { get; private set; } public int Installed { get; private set; }
    private string P(string path) => Storage.Under(root, path);
    private string state = "preparing";
    public Installer(string root, string? source, Action<Update> progress, string? fault = null, IArtifactSource? sourceOverride = null) { this.sourceOverride = sourceOverride; this.root = root; this.source = source; this.progress = progress; this.fault = fault; }
    /// <summary>
    /// The percentage is capped at 99 so only the final ready report shows 100; for example, done
    /// 50 and total 200 gives 25. The state label set here is also the one Bytes uses to pick its
    /// message.
    /// </summary>
    private void Report(string s, string message) { state = s; Diagnostics.Event(root, "provisioning_" + s); progress(new(s, total == 0 ? 0 : (int)Math.Min(99, 100 * done / total), message)); }
    /// <summary>
    /// Called from downloads, hashing and extraction with each chunk size; Math.Max avoids dividing
    /// by zero before total is known.
    /// </summary>
    private void Bytes(long n) { done += n; progress(new(state, (int)Math.Min(99, 100 * done / Math.Max(1, total)), state == "extracting" ? "Installazione componenti..." : state == "verifying" ? "Verifica componenti..." : state == "downloading" ? "Download componenti..." : "Preparazione di Teltedor...")); }
    public async Task Run(CancellationToken ct)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The directories must exist before Recover, which enumerates Updates/Staging.
        Directory.CreateDirectory(root); Storage.CheckLinks(root);
        foreach (var n in new[] { "Updates", "Updates/Downloads", "Updates/Staging", "Logs" }) Directory.CreateDirectory(P(n));
        try
        {
            // Recover runs first so a journal left by an earlier run is resolved before any state
            // or manifest is read.
            Recover(); Report("preparing", "Preparazione di Teltedor...");
            var artifactSource = sourceOverride ?? ArtifactSources.Create(root, source);
            // Manifest precedence is the selected components, then a local Updates/manifest.json,
            // then the artifact source; with none of these it throws.
            var release = await ApplicationUpdate.SelectedComponents(root, ct) ?? (File.Exists(P("Updates/manifest.json")) ? Release.Read(P("Updates/manifest.json")) : artifactSource is null ? throw new IOException("Sorgente artifact non configurata.") : await artifactSource.Manifest(ct));
            Storage.AtomicText(P("Updates/bootstrap-manifest.json"), release.Raw);
            Diagnostics.Event(root, "manifest_signature_valid");
            // total counts each artifact's compressed size twice (download and hash) and its
            // expanded size twice (extraction and the re-hash in Valid): Size 100 and Expanded 300
            // give 800. required needs Size plus twice Expanded plus 256 MiB of headroom.
            total = release.Artifacts.Sum(static a => a.Size * 2 + a.Expanded * 2); var required = release.Artifacts.Sum(static a => a.Size + a.Expanded * 2) + 268435456L;
            var available = new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace; var present = new Dictionary<string, bool>();
            Report("verifying", "Verifica componenti...");
            foreach (var a in release.Artifacts)
            {
                var target = P(a.Target); var exists = Directory.Exists(target);
                // Passing true lets Valid move aside Python bytecode caches before comparing file
                // counts.
                if (exists && !await Valid(target, a, ct, true))
                {
                    var receipt = Storage.Read<Receipt>(Path.Combine(target, ".teltedor-component.json"));
                    // An invalid directory is only replaced when it has a receipt and every file
                    // in it, apart from the receipt, is listed there; anything unlisted aborts the
                    // whole run and leaves the directory untouched.
                    if (receipt is null || Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories).Any(f => Path.GetFileName(f) != ".teltedor-component.json" && !receipt.Files.ContainsKey(Path.GetRelativePath(target, f).Replace('\\', '/')))) throw new IOException("Componente sconosciuto: " + a.Name + ". Dati preservati.");
                    exists = false; Diagnostics.Event(root, "component_replacement_required_" + a.Name);
                }
                // A reused component adds the rest of its weight in total to done, so the progress
                // bar stays consistent with skipped downloads.
                present[a.Name] = exists; if (exists) { Reused++; Bytes(a.Size * 2 + a.Expanded); } else if (artifactSource is null) throw new IOException("Sorgente di collaudo non disponibile. Consultare i dettagli di installazione.");
            }
            if (present.Values.All(v => v))
            {
                // Even when every component is valid, an existing state.json is required before
                // the engine is started from root.
                if (Storage.Read<InstallState>(P("Updates/state.json")) is null) throw new IOException("Stato installazione mancante; nessuna selezione automatica di directory sconosciute.");
                Report("starting", "Avvio di Teltedor..."); await new EngineHost(root).Start(ct, fault == "health");
            }
            else
            {
                // Disk space, a running engine and the port are all checked before anything is
                // staged, so these failures leave no journal to roll back.
                if (available < required) throw new IOException("Spazio disco insufficiente per preparare Teltedor.");
                if (new EngineHost(root).IsRunning()) throw new IOException("Engine in esecuzione: chiuderlo prima di riparare l'installazione.");
                EngineHost.CheckPort();
                var id = Guid.NewGuid().ToString("N"); staging = "Updates/Staging/" + id; Directory.CreateDirectory(P(staging));
                // The journal is persisted with an empty target list before any change, so a crash
                // from here on can be found and undone by Recover.
                journal = new(id, []); Storage.Atomic(P("Updates/transaction.json"), journal);
                foreach (var a in release.Artifacts)
                {
                    ct.ThrowIfCancellationRequested(); var dest = Storage.Under(P(staging), a.Target);
                    // Present components are copied into staging too, so the staged engine test
                    // runs against a complete tree.
                    if (present[a.Name]) await CopyTree(P(a.Target), dest, ct);
                    else
                    {
                        var zip = P("Updates/Downloads/" + a.File); Report("downloading", a.Name == "models" ? "Preparazione dell’intelligenza artificiale..." : "Download componenti...");
                        await artifactSource!.Acquire(a, zip, Bytes, ct);
                        Report("verifying", "Verifica componenti...");
                        // The size check short-circuits, so a file of the wrong length is never
                        // hashed.
                        if (new FileInfo(zip).Length != a.Size || await Storage.Hash(zip, Bytes, ct) != a.Hash) throw new InvalidDataException("SHA-256 o dimensione non validi: " + a.Name);
                        Diagnostics.Event(root, "artifact_valid_" + a.Name); Report("extracting", "Installazione componenti...");
                        await Extract(zip, dest, a, id, ct); Installed++; await Fault("extracting", ct);
                    }
                }
                Report("configuring", "Controllo dell'installazione...");
                // The staged engine is always stopped, even when its start fails.
                await Fault("staged", ct); var stagedHost = new EngineHost(P(staging)); try { await stagedHost.Start(ct, fault == "health"); } finally { stagedHost.StopOwned(); }
                foreach (var a in release.Artifacts.Where(a => !present[a.Name]))
                {
                    var current = P(a.Target);
                    if (File.Exists(current)) throw new IOException("Destinazione non valida: " + a.Name);
                    // Each target is appended to the journal and persisted before its directory
                    // moves, so Rollback knows every target that may have changed.
                    journal.Targets.Add(a.Target); Storage.Atomic(P("Updates/transaction.json"), journal);
                    // The old directory is kept under staging's Previous folder so that Rollback
                    // can move it back.
                    if (Directory.Exists(current)) { var previous = Storage.Under(P(staging), "Previous/" + a.Target); Directory.CreateDirectory(Path.GetDirectoryName(previous)!); Directory.Move(current, previous); }
                    Directory.CreateDirectory(Path.GetDirectoryName(current)!); Directory.Move(Storage.Under(P(staging), a.Target), current); await Fault("promoting", ct);
                }
                Report("starting", "Avvio di Teltedor...");
                await new EngineHost(root).Start(ct, false);
                InstallLauncher();
                // state.json is written with this transaction id before committed is set; Recover
                // treats a matching id as committed and does not roll back.
                Storage.AtomicText(P("Updates/manifest.json"), release.Raw); Storage.Atomic(P("Updates/state.json"), new InstallState(Release.Version, "ready", DateTimeOffset.UtcNow, id, release.Artifacts.ToDictionary(a => a.Name, a => a.Version)));
                // Cleanup deletes the staging tree, including the Previous copies, so after this
                // point the old components cannot be restored.
                committed = true; CleanupTransaction();
            }
            // Downloaded archives are removed only after success, in both the reuse and install
            // branches.
            foreach (var a in release.Artifacts) { var z = P("Updates/Downloads/" + a.File); if (File.Exists(z)) File.Delete(z); }
            Storage.AtomicText(P("Updates/manifest.json"), release.Raw);
            Diagnostics.Event(root, "provisioning_ready_installed_" + Installed + "_reused_" + Reused);
            progress(new("ready", 100, "Teltedor è pronto."));
            Storage.Atomic(P("Updates/last-run.json"), new { status = "ready", reused = Reused, installed = Installed, durationSeconds = watch.Elapsed.TotalSeconds, engineProcessId = new EngineHost(root).ProcessId() });
        }
        catch (Exception ex)
        {
            Diagnostics.Event(root, "provisioning_failed_" + ex.GetType().Name);
            // Rollback only applies to a transaction that was opened and not yet committed;
            // engines rooted at root and at staging are stopped first, before their directories
            // are moved.
            if (journal is not null && !committed)
            {
                new EngineHost(root).StopOwned();
                if (staging is not null)
                {
                    new EngineHost(P(staging)).StopOwned();
                    string logs = Storage.Under(P(staging), "Logs");
                    // Staging logs are copied out with a staging- prefix because Rollback deletes
                    // the staging tree.
                    if (Directory.Exists(logs)) foreach (var log in Directory.GetFiles(logs, "*.log")) File.Copy(log, P("Logs/staging-" + Path.GetFileName(log)), true);
                }
                Rollback(journal);
            }
            progress(new("error", 0, "Non è stato possibile completare l'installazione."));
            Storage.Atomic(P("Updates/last-run.json"), new { status = "error", code = ex.Message, durationSeconds = watch.Elapsed.TotalSeconds, reused = Reused, installed = Installed });
            File.AppendAllText(P("Logs/launcher.log"), DateTimeOffset.UtcNow + " " + ex.GetType().Name + ": " + Sanitize(ex.Message) + Environment.NewLine);
            // The exception is rethrown after the error is reported and logged, so callers still
            // see the failure.
            throw;
        }
    }
    /// <summary>
    /// The configured source string is masked in the log line, matched without regard to case.
    /// </summary>
    private string Sanitize(string text) => source is not null ? text.Replace(source, "[sorgente artifact]", StringComparison.OrdinalIgnoreCase) : text;
    private Task Fault(string point, CancellationToken ct) => Task.CompletedTask;
    private void InstallLauncher()
    {
        Directory.CreateDirectory(P("Launcher"));
        var destination = P("Launcher/VelveVio.exe"); var executable = Environment.ProcessPath!;
        // Nothing is copied when the process already runs from the launcher path, and an existing
        // launcher is never overwritten.
        if (string.Equals(destination, executable, StringComparison.OrdinalIgnoreCase)) return;
        if (File.Exists(destination)) return;
        File.Copy(executable, destination, false);
    }
    /// <summary>
    /// A directory is valid only if its receipt matches the artifact hash, lists at least one file,
    /// and every listed file exists with the recorded hash. The final count must equal the listed
    /// files plus the receipt, so any extra file makes it invalid.
    /// </summary>
    internal async Task<bool> Valid(string dir, Artifact a, CancellationToken ct, bool preservePythonCache = false)
    {
        var r = Storage.Read<Receipt>(Path.Combine(dir, ".teltedor-component.json")); if (r is null || r.Hash != a.Hash || r.Files.Count == 0) return false;
        if (preservePythonCache && a.Name == "python") await PreservePythonCache(dir, r, ct);
        foreach (var entry in r.Files) { var path = Storage.Under(dir, entry.Key); if (!File.Exists(path) || await Storage.Hash(path, Bytes, ct) != entry.Value) return false; }
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count() == r.Files.Count + 1;
    }
    /// <summary>
    /// Extra files are moved only if every one is a cpython-312 .pyc inside __pycache__ whose .py
    /// source is listed in the receipt. For example, a/__pycache__/b.cpython-312.pyc needs a/b.py.
    /// Any other extra file returns without moving anything, and Valid's count check then fails.
    /// </summary>
    private async Task PreservePythonCache(string dir, Receipt receipt, CancellationToken ct)
    {
        var extra = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).Where(p => p != ".teltedor-component.json" && !receipt.Files.ContainsKey(p)).ToArray();
        if (extra.Length == 0) return;
        foreach (var relative in extra)
        {
            var parts = relative.Split('/'); if (parts.Length < 2 || parts[^2] != "__pycache__") return;
            var match = System.Text.RegularExpressions.Regex.Match(parts[^1], @"^(?<source>[^/]+)\.cpython-312(?:\.opt-[12])?\.pyc$");
            // sourceRelative is built before the match is checked; a failed match returns on the
            // next line.
            var sourceRelative = string.Join('/', parts.Take(parts.Length - 2).Append(match.Groups["source"].Value + ".py"));
            if (!match.Success || !receipt.Files.ContainsKey(sourceRelative)) return;
            Storage.CheckLinks(Storage.Under(dir, relative));
        }
        // Files are moved only while the engine is stopped, into a unique folder under
        // Updates/Preserved.
        if (new EngineHost(root).IsRunning()) throw new IOException("Chiudi Teltedor prima di riparare il runtime. I dati sono conservati.");
        var preserved = P("Updates/Preserved/python-cache-" + Guid.NewGuid().ToString("N"));
        foreach (var relative in extra)
        {
            ct.ThrowIfCancellationRequested(); var source = Storage.Under(dir, relative); var destination = Storage.Under(preserved, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Move(source, destination, false);
        }
        Diagnostics.Event(root, "runtime_bytecode_preserved_" + extra.Length);
    }
    private async Task CopyTree(string src, string dst, CancellationToken ct)
    {
        // Each file is passed to Storage.CheckLinks before it is copied.
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        { Storage.CheckLinks(file); var target = Storage.Under(dst, Path.GetRelativePath(src, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)!); await using var input = File.OpenRead(file); await using var output = File.Create(target); await input.CopyToAsync(output, ct); }
    }
    /// <summary>
    /// Extraction rejects backslashes, colons, leading slashes, "." or ".." segments, segments
    /// ending in a space or dot, and entries whose Unix mode in the high 16 bits marks a symlink
    /// (0xA000). Directory entries are skipped.
    /// </summary>
    private async Task Extract(string zip, string dest, Artifact a, string id, CancellationToken ct)
    {
        Directory.CreateDirectory(dest);
        using var archive = ZipFile.OpenRead(zip); long expanded = 0; var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested(); var name = entry.FullName;
            if (name.Contains('\\') || name.Contains(':') || name.Split('/').Any(p => p is ".." or "." || p.EndsWith(' ') || p.EndsWith('.')) || name.StartsWith('/') || (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)) throw new InvalidDataException("Percorso ZIP non sicuro.");
            if (name.EndsWith('/')) continue;
            // The running sum of declared lengths may not exceed the artifact's expanded size, and
            // names are checked for duplicates without regard to case.
            expanded += entry.Length; if (expanded > a.Expanded || !files.TryAdd(name, "")) throw new InvalidDataException("ZIP duplicato o dimensione estratta non valida.");
            var target = Storage.Under(dest, name); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew makes extraction fail rather than overwrite an existing file.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); await using var input = entry.Open(); await using var output = new FileStream(target, FileMode.CreateNew); var buffer = new byte[1048576]; long actual = 0; int n;
            // Actual bytes are counted against the declared entry length while streaming, so an
            // entry that yields more than it declares is rejected mid-copy.
            while ((n = await input.ReadAsync(buffer, ct)) > 0) { actual += n; if (actual > entry.Length) throw new InvalidDataException("Dimensione ZIP superata."); await output.WriteAsync(buffer.AsMemory(0, n), ct); hash.AppendData(buffer, 0, n); Bytes(n); }
            if (actual != entry.Length) throw new InvalidDataException("ZIP troncato."); files[name] = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        // The total must match exactly, so an archive smaller than declared also fails.
        if (expanded != a.Expanded) throw new InvalidDataException("Dimensione estratta inattesa.");
        // The receipt stores the transaction id; Rollback uses it to tell whether this transaction
        // created a target.
        Storage.Atomic(Path.Combine(dest, ".teltedor-component.json"), new Receipt(a.Hash, id, files));
        if (!await Valid(dest, a, ct)) throw new InvalidDataException("Verifica dopo estrazione fallita.");
    }
    /// <summary>
    /// The staging directory is created because Recover enumerates it.
    /// </summary>
    public void RecoverBeforeRemoval() { Directory.CreateDirectory(P("Updates/Staging")); Recover(); }
    private void Recover()
    {
        var j = Storage.Read<Journal>(P("Updates/transaction.json"));
        if (j is not null)
        {
            var state = Storage.Read<InstallState>(P("Updates/state.json"));
            // A journal whose id differs from the one in state.json belongs to an uncommitted run
            // and is rolled back; a matching id only needs cleanup.
            if (state?.Transaction != j.Id) { new EngineHost(root).StopOwned(); new EngineHost(P("Updates/Staging/" + j.Id)).StopOwned(); Rollback(j); }
            else { staging = "Updates/Staging/" + j.Id; CleanupTransaction(); }
        }
        // Any leftover staging directory with a 32-digit GUID name is deleted, whether or not a
        // journal referred to it.
        foreach (var d in Directory.GetDirectories(P("Updates/Staging"))) if (Guid.TryParseExact(Path.GetFileName(d), "N", out _)) Storage.DeleteTree(root, Path.GetRelativePath(root, d));
    }
    private void Rollback(Journal j)
    {
        // Targets are undone in reverse order of promotion. A target is deleted only if its
        // receipt carries this transaction id, and a target still present when its Previous copy
        // should return raises an error instead of being overwritten.
        foreach (var target in j.Targets.AsEnumerable().Reverse())
        { if (Storage.Read<Receipt>(P(target + "/.teltedor-component.json"))?.Transaction == j.Id) Storage.DeleteTree(root, target); var previous = P("Updates/Staging/" + j.Id + "/Previous/" + target); if (Directory.Exists(previous)) { if (Directory.Exists(P(target))) throw new IOException("Rollback ambiguo: dati preservati."); Directory.CreateDirectory(Path.GetDirectoryName(P(target))!); Directory.Move(previous, P(target)); } }
        staging = "Updates/Staging/" + j.Id; CleanupTransaction();
    }
    /// <summary>
    /// File.Delete does not fail when the journal file is already gone.
    /// </summary>
    private void CleanupTransaction() { if (staging is not null) Storage.DeleteTree(root, staging); File.Delete(P("Updates/transaction.json")); journal = null; staging = null; }
}
/// <summary>
/// Size is the archive's byte length and Expanded the exact sum of its extracted file lengths, both
/// checked by Run and Extract; Target is a path relative to root.
/// </summary>
internal record Artifact(string Name, string Version, string File, string Target, long Size, long Expanded, string Hash, string Url = "");
