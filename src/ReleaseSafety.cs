using System.Security.Cryptography;
using System.Text;

namespace VelveVio;

/// <summary>
/// Which builds ran healthy, and their snapshots: the exact installed application (Launcher,
/// Recovery and the component folders), never user data, kept under Updates/Application/Snapshots/KEY
/// with an inventory of every file's SHA-256.
/// </summary>
internal static class ReleaseSafety
{
    static string SafetyFile(string root)=>ApplicationUpdate.P(root,"safety.json");
    static string Snapshot(string root,string key)=>ApplicationUpdate.P(root,"Snapshots/"+key);
    static string Pinned(string root,string sha256)=>ApplicationUpdate.P(root,"Components/"+sha256+".json");
    public static SafetyState State(string root)=>Storage.Read<SafetyState>(SafetyFile(root))??new SafetyState();
    public static void Save(string root,SafetyState state)=>Storage.Atomic(SafetyFile(root),state);
    /// <summary>
    /// The snapshot is written first (once per build), then the caller's check runs, and only then is
    /// the healthy state committed.
    /// </summary>
    public static async Task MarkHealthy(string root,BuildIdentity identity,CancellationToken ct,Func<Task>? check=null)
    {
        var snapshot=Snapshot(root,identity.Key);
        if(!File.Exists(Storage.Under(snapshot,"inventory.json")))
        {
            Storage.DeleteTree(root,Path.GetRelativePath(root,snapshot));var files=new Dictionary<string,string>();
            foreach(var folder in await Folders(root,identity,ct))
                foreach(var file in Directory.EnumerateFiles(Storage.Under(root,folder),"*",SearchOption.AllDirectories))
                {
                    Storage.CheckLinks(file);var relative=Path.GetRelativePath(root,file).Replace('\\','/');var copy=Storage.Under(snapshot,"files/"+relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);File.Copy(file,copy);files[relative]=await Storage.Hash(copy,null,ct);
                }
            Storage.Atomic(Storage.Under(snapshot,"inventory.json"),new SnapshotInventory(identity.Version,identity.LauncherHash,files,DateTimeOffset.UtcNow));
        }
        if(check is not null)await check();
        var now=DateTimeOffset.UtcNow;var state=State(root);var same=state.CurrentKey==identity.Key;
        Save(root,Promote(state,identity,now) with{LastSuccessfulLaunch=now,LastSuccessfulEngineHealth=now,HealthyLaunches=same?state.HealthyLaunches+1:1});
    }
    /// <summary>
    /// Current and last known good become this build and the former last known good becomes previous;
    /// the same build promoted again keeps its previous.
    /// </summary>
    public static SafetyState Promote(SafetyState state,BuildIdentity identity,DateTimeOffset now)
    {
        var again=state.LastKnownGoodKey==identity.Key;
        return state with{CurrentKey=identity.Key,CurrentVersion=identity.Version,CandidateVersion=null,LastKnownGoodKey=identity.Key,LastKnownGoodVersion=identity.Version,
            PreviousKey=again?state.PreviousKey:state.LastKnownGoodKey,PreviousVersion=again?state.PreviousVersion:state.LastKnownGoodVersion,UpdateState="healthy",HealthySince=state.CurrentKey==identity.Key?state.HealthySince??now:now};
    }
    static async Task<IEnumerable<string>> Folders(string root,BuildIdentity identity,CancellationToken ct)
        =>new[]{"Launcher","Recovery"}.Concat((await Components(root,identity,ct)).Artifacts.Select(a=>a.Target));
    /// <summary>
    /// Every file of the snapshot must still carry its recorded hash, and the snapshot's launcher
    /// identity must be the signed build that the key names.
    /// </summary>
    public static async Task<BuildIdentity> VerifySnapshot(string root,string? key,ApplicationBuild? config,CancellationToken ct=default)
    {
        var snapshot=Snapshot(root,key??throw new IOException("Snapshot assente."));
        var inventory=Storage.Read<SnapshotInventory>(Storage.Under(snapshot,"inventory.json"))??throw new IOException("Snapshot assente.");
        foreach(var file in inventory.Files)
        {
            var copy=Storage.Under(snapshot,"files/"+file.Key);
            if(!File.Exists(copy)||await Storage.Hash(copy,null,ct)!=file.Value)throw new InvalidDataException("Snapshot modificato.");
        }
        var identity=BuildIdentity.Load(Storage.Under(snapshot,"files/Launcher"),config!);
        if(identity.Key!=key||inventory.Files.GetValueOrDefault("Launcher/VelveVio.exe")!=identity.LauncherHash)throw new InvalidDataException("Snapshot di un'altra build.");
        return identity;
    }
    /// <summary>
    /// Puts the snapshot's folders back exactly: each is emptied, then filled from the verified copy.
    /// </summary>
    public static async Task RestoreSnapshot(string root,string key,ApplicationBuild? config)
    {
        var identity=await VerifySnapshot(root,key,config);var snapshot=Snapshot(root,key);
        var files=Storage.Read<SnapshotInventory>(Storage.Under(snapshot,"inventory.json"))!.Files;
        foreach(var folder in await Folders(root,identity,default))await RetryFileOperation(()=>Storage.DeleteTree(root,folder));
        foreach(var file in files.Keys)
        {
            var target=Storage.Under(root,file);Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await RetryFileOperation(()=>File.Copy(Storage.Under(snapshot,"files/"+file),target,true));
        }
        Diagnostics.Event(root,"snapshot_restored_"+identity.Version);
    }
    /// <summary>
    /// Drops every snapshot that neither the last known good nor the previous build names.
    /// </summary>
    public static Task Cleanup(string root,CancellationToken ct)
    {
        var state=State(root);var folder=ApplicationUpdate.P(root,"Snapshots");
        if(Directory.Exists(folder))foreach(var snapshot in Directory.GetDirectories(folder))
        {
            ct.ThrowIfCancellationRequested();var key=Path.GetFileName(snapshot);
            if(key!=state.LastKnownGoodKey&&key!=state.PreviousKey)Storage.DeleteTree(root,Path.GetRelativePath(root,snapshot));
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// The component manifest that a signed identity names: a pinned copy, else the installed manifest,
    /// else a download; each must have the signed size and SHA-256, and is pinned for offline reads.
    /// </summary>
    public static async Task<Release> Components(string root,BuildIdentity identity,CancellationToken ct)
    {
        var expected=identity.Components;
        foreach(var path in new[]{Pinned(root,expected.Sha256),Storage.Under(root,"Updates/manifest.json")})
            if(File.Exists(path)&&new FileInfo(path).Length==expected.Size&&await Storage.Hash(path,null,ct)==expected.Sha256)
            {var local=Release.Read(path);await PinComponents(root,local,ct);return local;}
        var release=await new HttpArtifactSource(root,ApplicationBuild.SafeUrl(expected.Url)).Manifest(ct);
        var bytes=Encoding.UTF8.GetBytes(release.Raw);
        if(bytes.Length!=expected.Size||Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()!=expected.Sha256)throw new InvalidDataException("Manifest componenti inatteso.");
        await PinComponents(root,release,ct);return release;
    }
    public static Task PinComponents(string root,Release release,CancellationToken ct)
    {
        var path=Pinned(root,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(release.Raw))).ToLowerInvariant());
        if(!File.Exists(path))Storage.AtomicText(path,release.Raw);
        return Task.CompletedTask;
    }
    /// <summary>
    /// A target that failed validation is not offered again until the feed publishes it under a
    /// newer sequence.
    /// </summary>
    public static bool Suppressed(FailedTarget? failed,ApplicationRelease release)
        =>failed is not null&&failed.Version==release.Version&&failed.PackageHash==release.Installer.Sha256&&release.Sequence<=failed.Sequence;
    /// <summary>
    /// A file briefly held by another process (antivirus, a closing program) gets ten tries half a
    /// second apart.
    /// </summary>
    public static async Task RetryFileOperation(Action action)
    {
        for(var attempt=1;;attempt++)
        {
            try{action();return;}
            catch(Exception e)when(attempt<10&&e is IOException or UnauthorizedAccessException){await Task.Delay(500);}
        }
    }
}
