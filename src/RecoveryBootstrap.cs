/*
 * Runs when the process is TeltedorRecovery.exe inside a Recovery folder. It accepts at most one
 * argument, verifies its own build identity, and serialises with other recovery runs for the same
 * install root. It then defers to a running worker, starts a worker for a pending or manual
 * recovery, or verifies and launches the installed launcher. If verification or launch fails, it
 * falls back to manual recovery. Exit code 2 means a rejected argument and 1 a failure shown to
 * the user; every other path returns 0.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace VelveVio;

internal static class RecoveryBootstrap{
public static bool IsBootstrap=>Path.GetFileName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))=="Recovery"&&Path.GetFileName(Environment.ProcessPath)=="TeltedorRecovery.exe";
public static async Task<int> Run(string[] args){
string root=WindowsIntegration.InstalledRoot();var studio=false;var manual=false;
try{
if(args.Length>1)throw new ArgumentException();
// Only --rollback, --autostart, --shutdown or a recognised protocol URL are accepted. studio is
// set only when the protocol resolves to studio.
if(args.Length==1){if(args[0]=="--rollback")manual=true;else{if(args[0]!="--autostart"&&args[0]!="--shutdown"&&WindowsIntegration.Protocol(args[0])is null)throw new ArgumentException();studio=WindowsIntegration.Protocol(args[0])=="studio";}}
var config=ApplicationBuild.Load();await BuildIdentity.Load(AppContext.BaseDirectory,config).Verify(Environment.ProcessPath!);
// The name is built from a SHA-256 hex hash of the real root path, so different paths to the same
// folder share one mutex.
using var gate=new Mutex(false,"Local\\TeltedorRecovery-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Storage.RealPath(root)))),out _);
// An abandoned mutex counts as acquired. A 45-second timeout ends in the failure message and exit
// code 1.
try{if(!gate.WaitOne(TimeSpan.FromSeconds(45)))throw new IOException("Ripristino occupato.");}catch(AbandonedMutexException){}
if(ApplicationUpdate.DeferToWorker(root,studio))return 0;
var id=ApplicationUpdate.PrepareRecovery(root,studio);
if(id is not null){await ApplicationUpdate.StartWorker(root,id);return 0;}
if(manual){await ApplicationUpdate.StartWorker(root,await ApplicationUpdate.ManualRecovery(root,studio));return 0;}
var exe=Storage.Under(root,"Launcher/VelveVio.exe");var failed=false;
try{await BuildIdentity.Load(Storage.Under(root,"Launcher"),config).Verify(exe);}catch(Exception){failed=true;}
if(failed){await ApplicationUpdate.StartWorker(root,await ApplicationUpdate.ManualRecovery(root,studio,false));return 0;}
var start=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root};
// A Studio request is passed on as a fixed studio URL; otherwise the original argument is
// forwarded unchanged.
if(studio)start.ArgumentList.Add("teltedor://studio?portal=https%3A%2F%2Fportal.example");else foreach(var a in args)start.ArgumentList.Add(a);
try{using var p=Process.Start(start)??throw new IOException("Impossibile avviare Teltedor.");}catch(System.ComponentModel.Win32Exception){failed=true;}
if(failed)await ApplicationUpdate.StartWorker(root,await ApplicationUpdate.ManualRecovery(root,studio,false));
return 0;
}catch(ArgumentException){Diagnostics.Event(root,"protocol_rejected");return 2;}
catch(Exception ex){Diagnostics.Event(root,"recovery_dispatch_failed_"+ex.GetType().Name);System.Windows.Forms.MessageBox.Show("Impossibile completare il ripristino. La versione precedente e i dati personali sono conservati. Riprova più tardi.","Teltedor");return 1;}
}
}
