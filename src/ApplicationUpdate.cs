/*
 * Runs an application self-update as a journaled transaction under Updates/Application/<id>, with
 * a separate worker process doing the install. Prepare checks the signed feed, enforces a sequence
 * floor, downloads and verifies the installer, copies a verified worker executable, and writes
 * transaction.json with status "prepared". StartWorker records the id in active.json and launches
 * that copy with --apply-update. The worker holds a root-scoped named mutex, waits for its parent,
 * replaces Launcher through setup, and restarts it with --resume-update. Resume and ConfirmHealthy
 * in the child answer through validation.json; on any failure Worker restores the snapshot and
 * validates the old launcher the same way.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace VelveVio;

// The application transaction is deliberately separate from the component transaction:
// user data and machine integration are outside the installer payload and must
// never be restored from a snapshot. Snapshot contains only the exact installed
// application/component directories, never User, WebView, machine traces or legacy roots.
internal static class ApplicationUpdate
{
    /// <summary>
    /// Every per-transaction and bookkeeping file lives beneath this prefix of the root, so P("x")
    /// and Dir(id) resolve next to active.json, seen.json and the failure markers.
    /// </summary>
    const string Base="Updates/Application/";
    internal static string P(string root,string relative)=>Storage.Under(root,Base+relative);
    /// <summary>
    /// Derives one kernel-object name per installation: the root is resolved to its real path,
    /// upper-cased, and hashed, so different spellings of the same directory share the mutex and
    /// the "-ready-" event. The "Local\" prefix places the objects in the session namespace.
    /// </summary>
    static string Scope(string root)=>"Local\\TeltedorApplicationUpdate-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Storage.RealPath(root).ToUpperInvariant())));
    /// <summary>
    /// Accepts only the 32-hex-digit "N" GUID form, so an id can never contain separators, dots or
    /// other path syntax before it becomes a directory name.
    /// </summary>
    internal static string Dir(string root,string id)
    { if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Transazione update non valida."); return P(root,id); }
    static string Active(string root)=>P(root,"active.json");
    static string Pending(string root,string id)=>Storage.Under(Dir(root,id),"transaction.json");
    /// <summary>
    /// A missing file and a file that deserializes to null both end in the same exception, so
    /// callers never see a null transaction.
    /// </summary>
    internal static AppTransaction ReadTransaction(string root,string id)=>Storage.Read<AppTransaction>(Pending(root,id))??throw new InvalidDataException("Transazione assente.");
    internal static void Save(string root,AppTransaction value)
    { Storage.Atomic(Pending(root,value.Id),value); }
    /// <summary>
    /// Records only a Studio request; an Open request leaves the marker untouched, so a Studio
    /// request already forwarded cannot be downgraded by a later launch.
    /// </summary>
    public static void MergeIntent(string root,string id,bool studio)
    {
        if(!studio)return;
        var path=Storage.Under(Dir(root,id),"studio.request");
        Storage.Atomic(path,true);
    }
    /// <summary>
    /// The effective intent is the OR of the intent stored at preparation and any marker added
    /// afterwards by MergeIntent.
    /// </summary>
    public static bool StudioRequested(string root,string id)=>ReadTransaction(root,id).Intent=="studio"||File.Exists(Storage.Under(Dir(root,id),"studio.request"));
    // A named kernel mutex is the only cross-volume activity signal; application I/O cannot delay deferral.
    public static bool IsApplying(string root)
    { if(!Mutex.TryOpenExisting(Scope(root),out var mutex))return false; mutex.Dispose(); return true; }
    /// <summary>
    /// Forwarding needs three conditions: an id in active.json, a live worker mutex, and a
    /// transaction not yet completed or rolled back. Only then is the caller's intent merged for
    /// the running worker, and true tells the caller not to start its own flow.
    /// </summary>
    public static bool DeferToWorker(string root,bool studio)
    { var id=Interrupted(root); if(id is null||!IsApplying(root)||ReadTransaction(root,id).Status is "completed"or"rolled_back")return false; MergeIntent(root,id,studio); Diagnostics.Event(root,"application_intent_forwarded_to_worker"); return true; }
    /// <summary>
    /// active.json holds the id handed to a worker; StartWorker writes it and Worker deletes it
    /// after completion or rollback, so a leftover value means an unfinished or unacknowledged
    /// transaction.
    /// </summary>
    public static string? Interrupted(string root)=>Storage.Read<string>(Active(root));
    /// <summary>
    /// Returns null when nothing is pending. A terminal transaction only has its stale active.json
    /// removed. Otherwise the record is marked for recovery, so Worker throws straight into its
    /// rollback path, and this process becomes the parent the worker waits for.
    /// </summary>
    public static string? PrepareRecovery(string root,bool studio)
    {
        if(Interrupted(root)is not{} id)return null;
        var t=ReadTransaction(root,id);
        if(t.Status is "completed" or "rolled_back")
        { File.Delete(Active(root)); return null; }
        using var current=Process.GetCurrentProcess();
        // PID plus UTC start ticks identify this exact process; WaitParent compares both, so a
        // reused PID belonging to another process is ignored.
        Save(root,t with{Recovery=true,ParentPid=current.Id,ParentTicks=current.StartTime.ToUniversalTime().Ticks});
        MergeIntent(root,id,studio);
        return id;
    }
    /// <summary>
    /// Returns null when startup should continue on the installed build (offline baseline, no
    /// release, or no update needed) and a transaction id once a candidate is fully staged. The
    /// studio delegate is evaluated only when the transaction record is written.
    /// </summary>
    public static async Task<string?> Prepare(string root,Func<bool> studio,bool startEngine,Action<string,int> progress,CancellationToken ct)
    {
        var config=ApplicationBuild.Load()?? throw new InvalidDataException("Controllo aggiornamenti non configurato.");
        var identity=BuildIdentity.Load(Storage.Under(root,"Launcher"),config);
        // The running executable must match the signed Launcher identity before the feed, the
        // snapshot or any download is trusted.
        await identity.Verify(Environment.ProcessPath,ct);
        var state=ReleaseSafety.State(root);
        progress("Controllo aggiornamenti...",0);
        Diagnostics.Event(root,"application_update_check");
        ApplicationRelease? release;
        try{release=await new ApplicationFeed(config).Latest(ct);}
        // Offline is not a mutation failure: an already healthy exact baseline bypasses the feed.
        catch(Exception error)when(OfflineTransport(error,ct))
        {
            // Offline start is refused when the baseline is not the healthy exact build, or when a
            // transaction is still recorded in active.json.
            if(!OfflineBaseline(identity,state)||Interrupted(root)is not null)throw new UpdateBaselineRequiredException();
            // Offline tampering must not be masked by launching the otherwise healthy baseline.
            var snapshot=await ReleaseSafety.VerifySnapshot(root,identity.Key,config,ct);
            // The snapshot and the installed launcher must share the identical raw identity text;
            // a valid but different build is not accepted offline.
            if(snapshot.Raw!=identity.Raw)throw new InvalidDataException("Identità offline differente dalla build installata.");
            Diagnostics.Event(root,"application_offline_verified_start");
            progress("Avvio offline di Teltedor...",0);
            return null;
        }
        if(release is null)return null;
        // seen.json keeps the raw text of the last accepted release and acts as a floor against
        // replayed or older feed answers.
        var seen=P(root,"seen.json");
        // Publish the signed identity before any early return so chained releases retain the prior floor.
        if(File.Exists(seen))
        {
            var previous=ApplicationRelease.Read(File.ReadAllText(seen),config,false);
            // For example, with a stored sequence of 7, a release with sequence 6 is rejected. A
            // release with sequence 7 but different text is also rejected. The identical
            // sequence-7 text, or any sequence 8, passes and replaces the floor.
            if(release.Sequence<previous.Sequence||(release.Sequence==previous.Sequence&&release.Raw!=previous.Raw))
                throw new InvalidDataException("Sequenza release precedente o riutilizzata.");
        }
        Storage.AtomicText(seen,release.Raw);
        if(!NeedsUpdate(root,identity,state,release))return null;
        // The current key's snapshot is proven intact before staging begins, because the worker
        // later restores exactly this key on failure.
        await ReleaseSafety.VerifySnapshot(root,state.CurrentKey,config,ct);
        // The id uses the same "N" format that Dir validates, so it is accepted there and by
        // WorkerRoot.
        var id=Guid.NewGuid().ToString("N");
        var directory=Dir(root,id);
        Directory.CreateDirectory(directory);
        Storage.AtomicText(Storage.Under(directory,"release.json"),release.Raw);
        var installer=Storage.Under(directory,"TeltedorSetup.exe");
        long received=0;
        progress("Download aggiornamento Teltedor...",0);
        // Reported progress is received*100/size capped at 99. For example, 50,000,000 of
        // 80,000,000 bytes gives 62 by integer division.
        await new HttpArtifactSource(root,new Uri(config.ManifestUrl)).Acquire(release.DownloadArtifact,installer,n=>
        {
            received+=n;progress("Download aggiornamento Teltedor...",(int)Math.Min(99,received*100/release.Installer.Size));
        },ct);
        // Size is checked before hashing, and both must match the release before the installer is
        // used further.
        await VerifyInstaller(installer,release,ct);
        // The downloaded installer is the identity start token, not the mutable aggregator.
        var components=await ReadTargetComponents(root,release,ct);
        // Components are pinned before components.json is written, so the staged manifest always
        // refers to pinned content.
        await ReleaseSafety.PinComponents(root,components,ct);
        Storage.AtomicText(Storage.Under(directory,"components.json"),components.Raw);
        // The worker is a verified copy of the current Launcher, placed inside this transaction's
        // directory, where WorkerRoot expects it.
        await PrepareWorker(root,id,Storage.Under(root,"Launcher"),ct);
        using var parent=Process.GetCurrentProcess();
        // The record starts in "prepared" and carries the parent's PID and start ticks for
        // WaitParent, plus the current safety key as the rollback snapshot. It also keeps the
        // release's launcher hash, sequence and installer hash, which Resume and the failure
        // markers read back.
        Save(root,new AppTransaction(id,identity.Version,studio()?"studio":"open",startEngine,parent.Id,parent.StartTime.ToUniversalTime().Ticks,identity.LauncherHash,"prepared",false,state.CurrentKey,release.Version,release.LauncherHash,false,release.Sequence,release.Installer.Sha256));
        // A non-null CandidateVersion makes OfflineBaseline false until the safety state is
        // rewritten, so a staged but unfinished update blocks offline start.
        ReleaseSafety.Save(root,state with{CandidateVersion=release.Version,UpdateState="candidate_prepared"});
        Diagnostics.Event(root,"update_candidate_prepared");
        return id;
    }
    // The feed is an advisory lookup, not an alternate installation source. Only the
    // exact installed, health-confirmed application may bypass it for offline startup.
    internal static bool OfflineBaseline(BuildIdentity identity,SafetyState state)
        =>state.CurrentKey==identity.Key&&state.LastKnownGoodKey==identity.Key
            &&state.LastSuccessfulEngineHealth!=null&&state.UpdateState=="healthy"
            &&state.CandidateVersion==null;
    /// <summary>
    /// Cancellation requested through ct is never treated as offline. An OperationCanceledException
    /// without it counts as a transport timeout. An HttpRequestException counts only when no HTTP
    /// status was received and the error is a connection or name-resolution failure, so server
    /// error responses still propagate.
    /// </summary>
    internal static bool OfflineTransport(Exception error,CancellationToken ct)
        =>!ct.IsCancellationRequested&&(error is OperationCanceledException
            ||error is HttpRequestException{StatusCode:null,HttpRequestError:HttpRequestError.ConnectionError
                or HttpRequestError.NameResolutionError});
    /// <summary>
    /// Uses the same offline classification as Prepare. Failures from verifyOffline propagate, and
    /// a successful offline check returns null, meaning "no update".
    /// </summary>
    internal static async Task<ApplicationRelease?> CheckForUpdate(Func<Task<ApplicationRelease?>>online,
        Func<Task>verifyOffline,CancellationToken ct)
    {
        try{return await online();}
        catch(Exception error)when(OfflineTransport(error,ct)){await verifyOffline();return null;}
    }
    /// <summary>
    /// Checks run in order: withdrawn, not newer, suppressed after failure, then baseline validity.
    /// Only the last one throws for a newer release; the others return false with a diagnostic
    /// event.
    /// </summary>
    internal static bool NeedsUpdate(string root,BuildIdentity identity,SafetyState state,ApplicationRelease release)
    {
        if(!release.Available)
        { Diagnostics.Event(root,"update_release_withdrawn"); return false; }
        // The result compares the parsed versions: positive means the feed is newer, zero means
        // equal, negative means older.
        var ordering=ApplicationRelease.ParseVersion(release.Version).CompareTo(ApplicationRelease.ParseVersion(identity.Version));
        // An equal version whose launcher hash or component descriptor differs from the installed
        // build is treated as a contradiction, not as "no update".
        if(ordering==0&&(release.LauncherHash!=identity.LauncherHash||release.Components!=identity.Components))
            throw new InvalidDataException("Build installata diversa dalla versione dichiarata nel feed.");
        // Both equal and older feed versions fall through to this branch, so downgrades are never
        // prepared.
        if(ordering<=0)
        { Diagnostics.Event(root,"application_no_update"); return false; }
        // failed-target.json is written by Worker after a failed attempt, and by ManualRecovery,
        // so a target that already failed is not retried here.
        if(ReleaseSafety.Suppressed(Storage.Read<FailedTarget>(P(root,"failed-target.json")),release))
        {
            Diagnostics.Event(root,"update_target_suppressed");
            return false;
        }
        // A transaction is prepared only from the complete build validated and healthy at startup.
        // An unvalidated disk mixture must become a blocking exception, never a Component-only path.
        if(state.CurrentKey!=identity.Key||state.LastSuccessfulEngineHealth is null)
        {
            Diagnostics.Event(root,"update_baseline_validation_required");
            throw new UpdateBaselineRequiredException();
        }
        return true;
    }
    // The Launcher snapshot is local state, not an acceptable provenance source: it may be re-signed after an attack.
    // Reuse it only after matching the installer-selected release, and always verify the immutable URL against it.
    static async Task<Release> ReadTargetComponents(string root,ApplicationRelease app,CancellationToken ct)
    {
        var current=Storage.Under(root,"Updates/manifest.json");
        // The local manifest is reused only when its byte length and hash both equal the release's
        // component descriptor; any mismatch or a missing file falls through to a download.
        if(File.Exists(current)&&new FileInfo(current).Length==app.Components.Size
            &&await Storage.Hash(current,null,ct)==app.Components.Sha256)return Release.Read(current);
        var manifest=await new HttpArtifactSource(root,ApplicationBuild.SafeUrl(app.Components.Url)).Manifest(ct);
        var bytes=Encoding.UTF8.GetBytes(manifest.Raw);
        // The downloaded text is re-encoded as UTF-8 and checked against the same size and
        // lower-case hex SHA-256 before it is returned.
        if(bytes.Length!=app.Components.Size||Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()!=app.Components.Sha256)
            throw new InvalidDataException("Manifest componenti inatteso.");
        return manifest;
    }
    /// <summary>
    /// Creates Worker inside the transaction directory from either Launcher or Recovery, choosing
    /// the executable by the source folder's name. The identity is verified against the source,
    /// then the copy, and the identity JSON is written beside it.
    /// </summary>
    static async Task PrepareWorker(string root,string id,string source,CancellationToken ct)
    {
        // A detached copy must be a complete identity closure, not merely an executable-with-attestation copy.
        var expected=BuildIdentity.Load(source,ApplicationBuild.Load());
        var exeSource=Storage.Under(source,Path.GetFileName(source)=="Recovery"?"TeltedorRecovery.exe":"VelveVio.exe");
        await expected.Verify(exeSource,ct);
        var worker=Storage.Under(Dir(root,id),"Worker");Directory.CreateDirectory(worker);
        var exe=Storage.Under(worker,"VelveVio.exe");
        // With overwrite set to false, the copy throws if this transaction's Worker already has an
        // executable, so a directory cannot be staged twice.
        File.Copy(exeSource,exe,false);
        Storage.AtomicText(Storage.Under(worker,"application-identity.json"),expected.Raw);
        // The copy is re-verified against the identity written next to it, which is also what
        // StartWorker and Worker load.
        await expected.Verify(exe,ct);
    }
    /// <summary>
    /// Length is compared first, so a wrong-sized file is rejected without hashing.
    /// </summary>
    internal static async Task VerifyInstaller(string path,ApplicationRelease release,CancellationToken ct)
    {
        if(new FileInfo(path).Length!=release.Installer.Size
            ||await Storage.Hash(path,null,ct)!=release.Installer.Sha256)
            throw new InvalidDataException("Installer update non valido.");
    }
    /// <summary>
    /// Verifies the worker, then writes active.json before launch, so an id is on disk even if the
    /// process dies. The ready event is created unsignalled before Process.Start, because Worker
    /// opens it with OpenExisting.
    /// </summary>
    public static async Task StartWorker(string root,string id)
    {
        var worker=Storage.Under(Dir(root,id),"Worker");
        var exe=Storage.Under(worker,"VelveVio.exe");
        await BuildIdentity.Load(worker,ApplicationBuild.Load()).Verify(exe,CancellationToken.None);
        Storage.Atomic(Active(root),id);
        using var ready=new EventWaitHandle(false,EventResetMode.ManualReset,Scope(root)+"-ready-"+id);
        using Process process=Process.Start(new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root,ArgumentList={"--apply-update",id}})??throw new IOException("Avvio aggiornamento fallito.");
        // The worker has 15 seconds to signal that it owns the mutex and has read the transaction;
        // otherwise this throws while active.json remains written.
        if(!ready.WaitOne(TimeSpan.FromSeconds(15)))throw new IOException("Aggiornamento non pronto; versione precedente preservata.");
    }
    /// <summary>
    /// Removes both failure markers, lifting the suppression that NeedsUpdate applies to a failed
    /// target.
    /// </summary>
    public static void ClearFailure(string root)
    { File.Delete(P(root,"failed-version.json"));File.Delete(P(root,"failed-target.json")); }
    /// <summary>
    /// The root is derived from where the running worker sits, and the path must be exactly
    /// &lt;root&gt;/Updates/Application/&lt;id&gt;/Worker. The id is checked separately, and the
    /// root is checked for links before anything is written.
    /// </summary>
    public static string WorkerRoot(string id)
    {
        if(!Guid.TryParseExact(id,"N",out _))throw new InvalidDataException("Transazione non valida.");
        // A symlinked worker would move every later write and backup destination before validation.
        var candidate=new DirectoryInfo(AppContext.BaseDirectory);
        if(candidate.Name!="Worker"||candidate.Parent?.Name!=id||candidate.Parent.Parent?.Name!="Application"
            ||candidate.Parent.Parent.Parent?.Name!="Updates")
            throw new InvalidDataException("Percorso worker non valido.");
        var root=candidate.Parent.Parent.Parent.Parent.FullName;Storage.CheckLinks(root);return root;
    }
    /// <summary>
    /// Returns at once when the recorded parent is gone, its PID now belongs to a newer process, or
    /// its image cannot be read. A live parent must be the installed Launcher or Recovery
    /// executable, and it gets 40 seconds to exit. A timeout surfaces as a cancellation that Worker
    /// turns into a rollback.
    /// </summary>
    static async Task WaitParent(string root,AppTransaction t)
    {
        Process? parent=null;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, and the first
            // catch treats that as an already-exited parent.
            parent=Process.GetProcessById(t.ParentPid);
            if(parent.HasExited||parent.StartTime.ToUniversalTime().Ticks!=t.ParentTicks)return;
            // Validate every signed candidate the predecessor could itself be.
            var actual=LiveProcessImage(parent);
            if(actual is null)return;
            if(!new[]{Storage.Under(root,"Launcher/VelveVio.exe"),Storage.Under(root,"Recovery/TeltedorRecovery.exe")}
                .Where(File.Exists).Any(f=>string.Equals(Storage.RealPath(f),actual,StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Processo chiamante non valido.");
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(40));await parent.WaitForExitAsync(timeout.Token);
        }
        catch(ArgumentException)when(parent is null){return;}
        catch(Exception error)when(parent is not null&&IsProcessExit(error,()=>parent.HasExited)){return;}
        finally{parent?.Dispose();}
    }
    /// <summary>
    /// Win32 or invalid-operation errors count as harmless only when the process reports that it
    /// has exited. If asking HasExited itself fails, TryHasExited returns false and the original
    /// error is rethrown.
    /// </summary>
    internal static bool IsProcessExit(Exception error,Func<bool>hasExited)
    => error is Win32Exception or InvalidOperationException
        && TryHasExited(hasExited);
    static bool TryHasExited(Func<bool> hasExited){try{return hasExited();}catch{return false;}}
    /// <summary>
    /// Tries up to 20 times to read the main module path, waiting up to 25 ms between attempts.
    /// Null means the process exited. A Win32Exception with that one native code is retried, any
    /// other error propagates, and running out of attempts throws.
    /// </summary>
    static string? LiveProcessImage(Process p)
    {
        for(int attempt=0;attempt<20;attempt++)
        {
            if(p.HasExited)return null;
            try{var module=p.MainModule;if(module!=null)return Storage.RealPath(module.FileName);}
            catch(Win32Exception error)when(error.NativeErrorCode==299){}
            // Refresh drops the cached process data so the next MainModule read is taken fresh.
            if(p.WaitForExit(25))return null;p.Refresh();
        }
        throw new IOException("Identità del processo attivo non disponibile.");
    }
    /// <summary>
    /// Kills the whole process tree of each matching Launcher instance except the current process,
    /// waiting up to 10 seconds each, and then stops the engine through EngineHost.
    /// </summary>
    static void StopApplication(string root)
    {
        var target=Storage.Under(root,"Launcher/VelveVio.exe");
        // Stop only the exact installed Launcher, verified by real executable identity: never a same-named tool/recovery process.
        foreach(var p in Process.GetProcessesByName("VelveVio"))using(p)try
        {
            if(p.Id!=Environment.ProcessId&&File.Exists(target)&&
               string.Equals(LiveProcessImage(p),Storage.RealPath(target),
               StringComparison.OrdinalIgnoreCase)){p.Kill(true);p.WaitForExit(10000);}
        }
        catch(Exception error)when(IsProcessExit(error,()=>p.HasExited)){}
        new EngineHost(root).StopOwned();
    }
    /// <summary>
    /// Nothing is killed when the staged installer file does not exist, because there is no path to
    /// compare process images against.
    /// </summary>
    static void StopSetup(string root,string id)
    {
        // Stop only the selected staged candidate, verified by real executable identity; never the stable Launcher.
        var setup=Storage.Under(Dir(root,id),"TeltedorSetup.exe");
        if(!File.Exists(setup))return;
        foreach(var p in Process.GetProcessesByName("TeltedorSetup"))using(p)try
        {
            if(string.Equals(LiveProcessImage(p),Storage.RealPath(setup),StringComparison.OrdinalIgnoreCase))
                {p.Kill(true);p.WaitForExit(10000);}
        }
        catch(Exception error)when(IsProcessExit(error,()=>p.HasExited)){}
    }
    /// <summary>
    /// The restarted Launcher receives --resume-update with the id; Resume accepts it only while
    /// the transaction is "validating" or "rollback_validating".
    /// </summary>
    static Process StartLauncher(string root,string id)
    {
        var p=Process.Start(new ProcessStartInfo(Storage.Under(root,"Launcher/VelveVio.exe")){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root,ArgumentList={"--resume-update",id}});
        return p??throw new IOException("Riavvio Launcher fallito.");
    }
    /// <summary>
    /// Polls every 250 ms for up to 15 minutes. It fails if the child exits or
    /// validation-failed.json appears. A receipt must name this exact child by version, hash, PID
    /// and start ticks. After that, the launcher file, Recovery and two engine health checks five
    /// seconds apart must all pass.
    /// </summary>
    internal static async Task WaitValidation(string root,string id,Process child,BuildIdentity identity,CancellationToken ct)
    {
        var path=Storage.Under(Dir(root,id),"validation.json");
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(15));
        while(true)
        {
            deadline.Token.ThrowIfCancellationRequested();
            if(child.HasExited)throw new IOException("Applicazione terminata durante la validazione.");
            var v=Storage.Read<ValidationReceipt>(path);
            if(v!=null)
            {
                if(v.Version!=identity.Version||v.Hash!=identity.LauncherHash||v.Pid!=child.Id
                    ||v.StartTicks!=child.StartTime.ToUniversalTime().Ticks)
                    throw new InvalidDataException("Conferma applicazione non corrispondente.");
                // Always prove the current executable identity; one-use nonces cannot prove
                // that the pending child launched the exact signed launcher bytes.
                await identity.Verify(Storage.Under(root,"Launcher/VelveVio.exe"),deadline.Token);
                // Protect the already-valid Recovery before the transaction can complete.
                // A last-moment reject therefore leaves a verified backup and surviving
                // validation.json, allowing a bounded resume without rotating intent/logo.
                await WindowsIntegration.ValidateRecovery(root);
                using var engine=new EngineHost(root).Owned()??throw new IOException("Engine non avviato.");
                await new EngineHost(root).Health(engine,deadline.Token);
                await Task.Delay(TimeSpan.FromSeconds(5),deadline.Token);
                if(child.HasExited||engine.HasExited)throw new IOException("Applicazione terminata dopo l'avvio.");
                await new EngineHost(root).Health(engine,deadline.Token);
                return;
            }
            if(File.Exists(Storage.Under(Dir(root,id),"validation-failed.json")))throw new IOException("Controllo applicazione non superato.");
            await Task.Delay(250,deadline.Token);
        }
    }
    /// <summary>
    /// Polls the worker mutex every 500 ms; if it is still held after three minutes, the
    /// cancellation propagates to the caller.
    /// </summary>
    internal static async Task WaitForRecoveryWorker(string root,CancellationToken ct)
    {
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(3));
        while(IsApplying(root))await Task.Delay(500,deadline.Token);
    }
    /// <summary>
    /// Runs setup silently into root with its log in the transaction directory. Worker treats any
    /// non-zero exit, including the restart code requested here, as failure.
    /// </summary>
    internal static string[] SetupArguments(string root,string directory)
        =>["/SP-","/VERYSILENT","/SUPPRESSMSGBOXES","/NORESTART","/RESTARTEXITCODE=3010","/NOCLOSEAPPLICATIONS","/NORESTARTAPPLICATIONS","/APPUPDATE=1","/DIR="+root,"/LOG="+Storage.Under(directory,"setup.log")];
    /// <summary>
    /// Exit codes: 0 for an installed and validated update, 1 for a completed rollback, 2 for a
    /// failed rollback, and 3 when another worker already owns this root's mutex.
    /// </summary>
    public static async Task<int> Worker(string id)
    {
        var root=WorkerRoot(id);
        // Holding the mutex makes IsApplying true for the whole worker lifetime, which
        // DeferToWorker and WaitForRecoveryWorker rely on.
        using var mutex=new Mutex(true,Scope(root),out bool owns);if(!owns)return 3;
        var config=ApplicationBuild.Load();
        // A malicious copy must not inherit the production lock or scope.
        await BuildIdentity.Load(AppContext.BaseDirectory,config).Verify(Environment.ProcessPath);
        var t=ReadTransaction(root,id);
        var directory=Dir(root,id);
        // Signals StartWorker only after the mutex is owned and the transaction has been read; a
        // missing event makes OpenExisting throw before any work is done.
        using(var ready=EventWaitHandle.OpenExisting(Scope(root)+"-ready-"+id))ready.Set();
        // phase names the step that was running and appears in the failure event.
        string phase="waiting_parent";
        ApplicationRelease? release=null;
        try
        {
            await WaitParent(root,t);
            // Without a rollback key the update cannot be undone, so installation is refused and
            // control goes to the catch block.
            phase="verifying_baseline";if(t.RollbackKey is null)throw new InvalidDataException("Ultima release valida assente.");
            // This is the invariant actually proven: the complete transaction snapshot remains identical.
            await ReleaseSafety.VerifySnapshot(root,t.RollbackKey,config);
            // A completed independent recovery keeps the failed target metadata. This guard repeats the
            // rejection for any recovery state reached before the manual transaction is written.
            if(t.Recovery||t.Manual)throw new IOException("Recupero della versione precedente.");
            // The release is re-read from the transaction directory, not the feed, so the worker
            // installs exactly what Prepare approved.
            release=ApplicationRelease.Read(File.ReadAllText(Storage.Under(directory,"release.json")),config,true);
            if(!release.Available)throw new IOException("Release ritirata.");
            var installer=Storage.Under(directory,"TeltedorSetup.exe");
            await VerifyInstaller(installer,release,CancellationToken.None);
            // The running Launcher and engine are stopped before the status becomes "installing"
            // and before its directory is moved.
            phase="stopping_application";StopApplication(root);
            Save(root,t with{Status="installing"});
            ReleaseSafety.Save(root,ReleaseSafety.State(root) with{UpdateState="activating"});
            Diagnostics.Event(root,"update_activation_started");
            phase="detaching_launcher";
            var launcher=Storage.Under(root,"Launcher");
            // The old Launcher is moved whole into the transaction directory, with retries. Only
            // setup-installation.json is copied into the fresh empty directory setup installs
            // into.
            await ReleaseSafety.RetryFileOperation(()=>Directory.Move(launcher,Storage.Under(directory,"DetachedLauncher")));
            Directory.CreateDirectory(launcher);File.Copy(Storage.Under(directory,"DetachedLauncher/setup-installation.json"),Storage.Under(launcher,"setup-installation.json"));
            // Hold the validated installer open, denying writers, for the execution window.
            using(new FileStream(installer,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // The installer stays open with read-only sharing while setup runs, so no writer
                // can replace the verified bytes in that window.
                var psi=new ProcessStartInfo(installer){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=directory};
                foreach(var x in SetupArguments(root,directory))psi.ArgumentList.Add(x);
                phase="running_setup";
                using var setup=Process.Start(psi)??throw new IOException("Avvio Setup fallito.");
                using(var limit=new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    // Setup gets five minutes. On timeout or any wait failure its process tree is
                    // killed and the error rethrown, so rollback never runs alongside a live
                    // setup.
                    try{await setup.WaitForExitAsync(limit.Token);}catch{setup.Kill(true);throw;}
                    if(setup.ExitCode!=0)throw new IOException("Installazione non riuscita.");
                }
            }
            phase="validating_candidate";
            // The freshly installed Launcher must verify against its own identity, and version,
            // hash and components must equal the approved release.
            var identity=BuildIdentity.Load(launcher,config);
            await identity.Verify(Storage.Under(launcher,"VelveVio.exe"),CancellationToken.None);
            if(identity.Version!=release.Version||identity.LauncherHash!=release.LauncherHash||identity.Components!=release.Components)throw new InvalidDataException("Setup diverso dalla release approvata.");
            // Repairing followed by immediate Recovery validation avoids a signed-identity-only acceptance.
            await WindowsIntegration.RepairRecovery(root,identity.Version);
            // "validating" must be saved before the child starts, because Resume in the child
            // rejects any other status.
            Save(root,t with{Status="validating"});Diagnostics.Event(root,"update_post_validation_started");
            using var child=StartLauncher(root,id);
            await WaitValidation(root,id,child,identity,CancellationToken.None);
            // Marking healthy is aborted if the validated child exits in the meantime.
            await ReleaseSafety.MarkHealthy(root,identity,CancellationToken.None,()=>child.HasExited
                ?throw new IOException("Applicazione terminata prima della conferma."):Task.CompletedTask);
            // Status becomes "completed" before active.json is removed; ConfirmHealthy in the
            // child is polling for that status to return.
            Save(root,t with{Status="completed"});ClearFailure(root);File.Delete(Active(root));Diagnostics.Event(root,"application_update_completed_"+identity.Version);
            return 0;
        }
        catch(Exception e)
        {
            // The event carries the exception type, the phase and either the Win32 native code or
            // the HRESULT as eight hex digits, for example
            // "update_failed_IOException_running_setup_" plus that code.
            Diagnostics.Event(root,"update_failed_"+e.GetType().Name+"_"+phase+"_"+(e is Win32Exception w?w.NativeErrorCode.ToString():e.HResult.ToString("X8")));
            // Never reuse a mutable predecessor's sequence as the floor for an attacker's downgrade manifest.
            if(!t.Manual&&File.Exists(Storage.Under(directory,"release.json")))
            {
                // The release parsed in the try block is reused if available; otherwise
                // release.json is parsed again, and a parse failure only logs an event.
                try{release??=ApplicationRelease.Read(File.ReadAllText(Storage.Under(directory,"release.json")),config,false);}
                catch{Diagnostics.Event(root,"failed_release_metadata_unreadable");}
                if(release is not null)
                {
                    // These markers make NeedsUpdate suppress the same version, sequence and
                    // installer hash on later checks.
                    Storage.Atomic(P(root,"failed-target.json"),new FailedTarget(release.Version,release.Sequence,release.Installer.Sha256));
                    Storage.Atomic(P(root,"failed-version.json"),release.Version);
                }
                else if(t.TargetVersion is not null)
                {
                    // If release.json is malformed, preserve the persisted target metadata rather than clearing the cooldown.
                    if(t.TargetSequence is long sequence&&t.PackageHash is not null)
                    {
                        // The fallback uses the target fields saved in the transaction, and only
                        // when both sequence and package hash are present.
                        Storage.Atomic(P(root,"failed-target.json"),new FailedTarget(t.TargetVersion,sequence,t.PackageHash));
                        Storage.Atomic(P(root,"failed-version.json"),t.TargetVersion);
                    }
                }
            }
            // Stops setup and the application before restoring, then saves status. If any rollback
            // step throws, the record is saved as "rollback_failed" with the recovery flag set,
            // and the worker returns 2.
            try
            {
                Diagnostics.Event(root,"rollback_started");
                // Close both inactive candidates before replacing Launcher and reinstalling component(s).
                StopSetup(root,id);StopApplication(root);if(t.RollbackKey is null)throw new IOException("Release di ripristino assente.");
                // The "rolling_back" status and safety state are written before the snapshot is
                // touched, so an interruption leaves the rollback visible.
                Save(root,t with{Status="rolling_back"});
                // Intent can wait for the serialized component recovery.  No setup or old application
                // survives the preceding exact-tree purge, so Resume must not continue into next-launch.
                ReleaseSafety.Save(root,ReleaseSafety.State(root) with{UpdateState="rolling_back"});
                // The rollback key is re-read from transaction.json and that snapshot is restored.
                await Restore(root,id);
                // The restored tree is verified against the same key, and the returned identity is
                // the build the old Launcher must match.
                var identity=await ReleaseSafety.VerifySnapshot(root,t.RollbackKey,config);
                await WindowsIntegration.RepairRecovery(root,identity.Version);
                // Restart must make a new post-rollback health attestation, not consume setup's stale one.
                File.Delete(Storage.Under(directory,"validation.json"));File.Delete(Storage.Under(directory,"validation-failed.json"));
                // Resume compares this status to the snapshot's launcher hash instead of the
                // candidate's.
                Save(root,t with{Status="rollback_validating"});
                using var old=StartLauncher(root,id);
                await WaitValidation(root,id,old,identity,CancellationToken.None);
                // Safety state is promoted to the restored identity only after the old Launcher
                // has passed the same validation as a candidate.
                ReleaseSafety.Save(root,ReleaseSafety.Promote(ReleaseSafety.State(root),identity,DateTimeOffset.UtcNow));
                Save(root,t with{Status="rolled_back"});File.Delete(Active(root));Diagnostics.Event(root,"rollback_completed");
                return 1;
            }
            catch(Exception f){Save(root,t with{Status="rollback_failed",Recovery=true});Diagnostics.Event(root,"rollback_failed_"+f.GetType().Name+"_"+f.HResult.ToString("X8"));return 2;}
        }
    }
    /// <summary>
    /// The rollback key comes from the stored transaction, not from the caller.
    /// </summary>
    internal static async Task Restore(string root,string id)
    {
        var t=ReadTransaction(root,id);
        if(t.RollbackKey is null)throw new IOException("Snapshot assente.");
        await ReleaseSafety.RestoreSnapshot(root,t.RollbackKey,ApplicationBuild.Load());
    }
    /// <summary>
    /// Runs in the restarted Launcher. The transaction must be waiting for validation with an Open
    /// or Studio intent, and the running binary's hash must equal the candidate's or, after
    /// rollback, the snapshot's. Visible is always true in the returned pair.
    /// </summary>
    public static async Task<(bool Studio,bool Visible)> Resume(string root,string id)
    {
        var t=ReadTransaction(root,id);
        if(t.Intent is not("open"or"studio")||t.Status is not("validating"or"rollback_validating"))throw new InvalidDataException("Riavvio non atteso.");
        var identity=BuildIdentity.Load(Storage.Under(root,"Launcher"),ApplicationBuild.Load());
        await identity.Verify(Environment.ProcessPath);
        // Successful recovery continues the same checkpoint as the interrupted Launcher;
        // resuming must never consume the user's remaining intent or show a second success.
        var expected=t.Status=="validating"?t.CandidateHash:(await ReleaseSafety.VerifySnapshot(root,t.RollbackKey,ApplicationBuild.Load())).LauncherHash;
        if(identity.LauncherHash!=expected)throw new InvalidDataException("Riavvio della versione errata.");
        // The intent is read from disk again, so any Studio request merged while the worker ran is
        // included.
        Diagnostics.Event(root,"application_intent_restored_"+(StudioRequested(root,id)?"studio":"open"));
        return (StudioRequested(root,id),true);
    }
    /// <summary>
    /// Child side of WaitValidation. It checks its own identity and Recovery, then writes a receipt
    /// with its PID and start ticks. It then waits up to ten minutes for the worker to record a
    /// terminal status.
    /// </summary>
    public static async Task ConfirmHealthy(string root,string id,CancellationToken ct)
    {
        var identity=BuildIdentity.Load(Storage.Under(root,"Launcher"),ApplicationBuild.Load());
        await identity.Verify(Environment.ProcessPath,ct);
        // Fail the already-started child before health-critical Windows repair preempts it.
        await WindowsIntegration.ValidateRecovery(root);
        // With that validation setting, a candidate still in "validating" fails here, before a
        // receipt is written; a rollback launch is unaffected.
        if(identity.Validation=="reject-after-health"&&ReadTransaction(root,id).Status=="validating")
            throw new IOException("Controllo disponibilità non superato.");
        using var current=Process.GetCurrentProcess();
        Storage.Atomic(Storage.Under(Dir(root,id),"validation.json"),new ValidationReceipt(identity.Version,identity.LauncherHash,current.Id,current.StartTime.ToUniversalTime().Ticks,DateTimeOffset.UtcNow));
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        while(ReadTransaction(root,id).Status is not("completed"or"rolled_back"))await Task.Delay(200,timeout.Token);
    }
    /// <summary>
    /// WaitValidation checks for this marker on each poll and fails the current phase when it
    /// appears.
    /// </summary>
    public static void ValidationFailed(string root,string id)
    {
        Storage.Atomic(Storage.Under(Dir(root,id),"validation-failed.json"),true);
    }
    /// <summary>
    /// Refuses while another transaction is pending. It selects PreviousKey or LastKnownGoodKey,
    /// verifies that snapshot, and stages a worker from the Recovery executable. It returns an id
    /// written as "prepared" with the chosen key and no release hash, sequence or package hash.
    /// </summary>
    public static async Task<string> ManualRecovery(string root,bool studio,bool previous=true,CancellationToken ct=default)
    {
        if(Interrupted(root)is not null)throw new IOException("Recupero già pendente.");
        var s=ReleaseSafety.State(root);
        var key=previous?s.PreviousKey:s.LastKnownGoodKey;
        if(key is null)throw new IOException("Versione valida precedente non disponibile.");
        var identity=await ReleaseSafety.VerifySnapshot(root,key,ApplicationBuild.Load(),ct);
        var id=Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Dir(root,id));
        await PrepareWorker(root,id,Storage.Under(root,"Recovery"),ct);
        // The safety state's previous and current keys keep the exact immutable pair. The worker copy
        // separately pins the Recovery image being selected, so a later change to Recovery cannot make
        // verification fail on a later read.
        // A bad current target must not consume another independent Studio/Open recovery.
        if(previous&&File.Exists(P(root,"seen.json")))
        {
            var observed=ApplicationRelease.Read(File.ReadAllText(P(root,"seen.json")),ApplicationBuild.Load(),false);
            // When the last seen release is the installed version, it is marked failed so
            // NeedsUpdate will not reinstall it after recovery.
            if(observed.Version==s.CurrentVersion)Storage.Atomic(P(root,"failed-target.json"),new FailedTarget(observed.Version,observed.Sequence,observed.Installer.Sha256));
        }
        using var parent=Process.GetCurrentProcess();
        Save(root,new AppTransaction(id,s.CurrentVersion??identity.Version,studio?"studio":"open",true,parent.Id,parent.StartTime.ToUniversalTime().Ticks,identity.LauncherHash,"prepared",true,key,identity.Version,null,true,null,null));
        return id;
    }
    // Windows integration selects the exact runtime payload from the verified launcher identity. A
    // missing/tampered predecessor reports startup gradually instead of trying to guess its layout.
    public static async Task<Release?> SelectedComponents(string root,CancellationToken ct)
    {
        // Returns null when the build configuration is missing or the Launcher has no identity
        // file; otherwise components come from that identity.
        var config=ApplicationBuild.Load();var identity=Storage.Under(root,"Launcher/application-identity.json");
        return config is not null&&File.Exists(identity)?
            await ReleaseSafety.Components(root,BuildIdentity.Read(File.ReadAllText(identity),config),ct):null;
    }
}
