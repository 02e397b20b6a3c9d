/*
 * Hosts the launcher window and tray icon, and runs one preparation pass at a time. A pass first
 * runs an update gate, which may hand off to an update worker and exit. Otherwise it installs and
 * starts the engine, confirms the health of a resumed update, and may open the Studio. Studio
 * requests from the tray, the presence bridge or Open are recorded in pendingEditor, so a request
 * made during a pass is picked up when the pass ends. The busy, closing, ready and errorVisible
 * flags decide whether a request starts a pass, waits, or is merged into a pending update. Closing
 * the window normally just hides it.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace VelveVio;

internal sealed class MainWindow:Form{
[DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
PresenceBridge? bridge;
readonly string root,source;
/// <summary>
/// busy covers a whole pass. closing makes later passes and Open return at once, and makes the
/// pass's finally block close the window. healthyRecorded keeps release health from being marked
/// twice in this process.
/// </summary>
bool busy,closing,ready,healthyRecorded,passive,errorVisible;
/// <summary>
/// Set by every Studio request and cleared only after OpenEditor succeeds, so a failed or
/// interrupted attempt is retried by a later pass.
/// </summary>
volatile bool pendingEditor;
/// <summary>
/// While this holds a transaction id, Studio requests are merged into that update instead of
/// starting a pass.
/// </summary>
volatile string? updateTransaction;
/// <summary>
/// Id of an update being validated after a restart. It is cleared once health is confirmed, or once
/// the rollback worker has been waited on.
/// </summary>
string? resumeTransaction;
CancellationTokenSource? cancellation;
readonly BrandHeader brand=new(){Location=new(0,0),Size=new(640,224)};readonly Label status=new(){Text="Preparazione di Teltedor...",Location=new(40,238),Size=new(560,62),Font=new("Segoe UI",16,FontStyle.Bold),BackColor=Color.Transparent};
readonly BrandProgress bar=new(){Location=new(40,319),Size=new(560,6)};readonly Label percent=new(){Text="",Location=new(40,339),Size=new(560,24),ForeColor=Brand.Muted,BackColor=Color.Transparent};
readonly Button retry=new(){Text="Riprova",Location=new(40,381),Size=new(144,42),Visible=false},exit=new(){Text="Chiudi",Location=new(196,381),Size=new(120,42),Visible=false};
readonly CheckBox auto=new(){Text="Avvia Launcher all'accesso a Windows",Location=new(40,448),Size=new(500,26),ForeColor=Brand.Muted,BackColor=Color.Transparent,Font=new("Segoe UI",9)};
readonly Label notice=new(){Location=new(40,377),Size=new(560,58),ForeColor=Brand.Muted,BackColor=Color.Transparent,Font=new("Segoe UI",10),Visible=false};
readonly System.Windows.Forms.Timer timer=new(){Interval=5000};
readonly NotifyIcon tray=new();
readonly ContextMenuStrip menu=new(){ShowImageMargin=false,Renderer=new BrandMenuRenderer(),ForeColor=Color.White,Font=new("Segoe UI",10)};
/// <summary>
/// With prepare false, Run stops after the update gate unless a Studio request is pending. passive
/// hides the window as soon as it is shown.
/// </summary>
public MainWindow(string root,string source,bool prepare,bool openEditor=false,bool resumed=false,string? resumeId=null,bool passive=false){
this.root=root;this.source=source;this.passive=passive;resumeTransaction=resumeId;AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;Text="Teltedor "+ApplicationBuild.Version;ClientSize=new(640,492);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
// If the presence port cannot be bound, the event is logged and bridge stays null, which is why
// every use is written bridge?.
DoubleBuffered=true;BackColor=Brand.Background;ForeColor=Color.FromArgb(247,247,251);Font=new("Segoe UI",10);Icon=Brand.Icon();try{bridge=new(root,8788,AcceptStudio);}catch(System.Net.Sockets.SocketException){Diagnostics.Event(root,"presence_port_unavailable");}
retry.FlatStyle=exit.FlatStyle=FlatStyle.Flat;retry.FlatAppearance.BorderSize=0;retry.BackColor=Brand.Lime;retry.ForeColor=Color.FromArgb(17,21,10);exit.FlatAppearance.BorderColor=Brand.Purple;exit.BackColor=Brand.Background;exit.ForeColor=Color.White;Controls.AddRange(new Control[]{brand,status,bar,percent,notice,retry,exit,auto});
auto.Checked=WindowsIntegration.AutoStart();auto.CheckedChanged+=(_,_)=>WindowsIntegration.AutoStart(auto.Checked);
retry.Click+=async(_,_)=>await Run(true);
exit.Click+=(_,_)=>RequestExit();
menu.Items.Add("Apri Studio",null,(_,_)=>QueueStudio());menu.Items.Add("Esci da Teltedor",null,(_,_)=>RequestExit());
tray.Icon=Icon;tray.Text="Teltedor";tray.ContextMenuStrip=menu;tray.Visible=true;tray.DoubleClick+=(_,_)=>QueueStudio();
Shown+=async(_,_)=>{if(passive)Background();await Run(openEditor,prepare);};
// Windows shutdown and Task Manager close at once after cancelling. Any other close not started by
// RequestExit only hides to the tray. A close during a pass is deferred, and the pass's finally
// block calls Close once cancellation has unwound it.
FormClosing+=(_,e)=>{if(e.CloseReason==CloseReason.WindowsShutDown||e.CloseReason==CloseReason.TaskManagerClosing){closing=true;cancellation?.Cancel();return;}if(!closing){e.Cancel=true;Background();return;}if(busy){e.Cancel=true;cancellation?.Cancel();SetStatus("Chiusura di Teltedor...",0,true);}};
// Polls every five seconds, only while idle and ready. If the engine has stopped, it shows the
// failure and stops polling until a later pass succeeds and restarts the timer.
timer.Tick+=(_,_)=>{if(!busy&&ready&&!new EngineHost(root).IsRunning()){ready=false;bridge?.State("error");timer.Stop();
Failure(false);
}};
}
/// <summary>
/// Draws a grid with a 42-pixel step at 96 DPI, scaled by the current DPI: at 144 DPI the step is
/// 63. The Math.Max floor of 1 makes sure both loops end.
/// </summary>
protected override void OnPaintBackground(PaintEventArgs e){base.OnPaintBackground(e);int s=Math.Max(1,(int)(42*DeviceDpi/96f));using var p=new Pen(Color.FromArgb(24,25,40));
for(int x=0;x<Width;x+=s)e.Graphics.DrawLine(p,x,0,x,Height);
for(int y=0;y<Height;y+=s)e.Graphics.DrawLine(p,0,y,Width,y);}
/// <summary>
/// Sets DWM window attribute 20 to 1 each time a handle is created, so the setting survives handle
/// recreation.
/// </summary>
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);int dark=1;DwmSetWindowAttribute(Handle,20,ref dark,4);}
/// <summary>
/// In waiting mode the percentage text is blank and only the bar shows activity.
/// </summary>
void SetStatus(string text,int value,bool waiting=false){status.Text=text;bar.Set(value,waiting);percent.Text=waiting?"":value+"%";}
void Reveal(){ShowInTaskbar=true;Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}
void Background(){Hide();ShowInTaskbar=false;Diagnostics.Event(root,"launcher_background");}
/// <summary>
/// Sets closing first, so Run stops and FormClosing lets the close through. During a pass it only
/// cancels, and the pass's finally block performs the Close.
/// </summary>
public void RequestExit(){if(closing)return;closing=true;tray.Visible=false;Diagnostics.Event(root,"launcher_exit_requested");if(busy){cancellation?.Cancel();SetStatus("Chiusura di Teltedor...",0,true);return;}Close();}
/// <summary>
/// browser true means the engine is ready but opening the Studio failed. Either way, the window is
/// brought back with Retry selected.
/// </summary>
void Failure(bool browser){errorVisible=true;SetStatus(browser?"Teltedor è pronto, ma non siamo riusciti ad aprire lo Studio.":"Non siamo riusciti ad avviare Teltedor.",0,false);percent.Text="Puoi riprovare oppure chiudere Teltedor.";notice.Text="";notice.Visible=false;retry.Visible=exit.Visible=true;retry.BringToFront();exit.BringToFront();Reveal();retry.Select();}
/// <summary>
/// BeginInvoke throws InvalidOperationException before a window handle exists. The request still
/// survives in pendingEditor for the next pass.
/// </summary>
public void QueueStudio(){pendingEditor=true;passive=false;Diagnostics.Event(root,"studio_intent_pending");if(updateTransaction is not null){ApplicationUpdate.MergeIntent(root,updateTransaction,true);return;}try{BeginInvoke(()=>Open(true));}catch(InvalidOperationException){}}
/// <summary>
/// Runs the handoff on the UI thread. While exiting, it fails with an IOException unless an update
/// transaction exists to take the intent.
/// </summary>
internal Task AcceptStudio(string request,CancellationToken ct)=>InvokeAsync(()=>{if(closing&&updateTransaction is null)throw new IOException("STUDIO_HANDOFF_RETRY");StudioHandoff.Accept(root,request,QueueStudio);},ct);
public async void Open(bool studio){
if(closing)return;
if(studio){pendingEditor=true;passive=false;}
if(studio&&updateTransaction is not null){ApplicationUpdate.MergeIntent(root,updateTransaction,true);return;}
// When the engine is already ready and no error is shown, it reruns without showing the window,
// just to open the Studio.
if(!ready||errorVisible)Reveal();await Run(studio);}
async Task Run(bool openEditor=false,bool prepareEngine=true){
if(openEditor){pendingEditor=true;passive=false;Diagnostics.Event(root,"studio_intent_pending");}
// Returning while busy leaves pendingEditor set, so the running pass's finally block starts the
// Studio pass.
if(busy||closing)return;if(errorVisible&&ApplicationUpdate.IsApplying(root)){percent.Text="Il ripristino è ancora in corso. Attendi prima di riprovare.";return;}
// An engine that is already ready and running skips the installer and keeps ready true for the
// whole pass.
bool reuseRunning=ready&new EngineHost(root).IsRunning();
timer.Stop();busy=true;if(!reuseRunning)ready=false;errorVisible=false;retry.Visible=exit.Visible=false;notice.Text="";notice.Visible=false;bridge?.State("provisioning");cancellation=new CancellationTokenSource();
// Percent is capped at 99 so only the final ready state shows 100. acceptingProgress drops reports
// that reach the UI thread after their stage has ended.
bool acceptingProgress=true;bool rollbackNotice=false;var progress=new Progress<Update>(p=>{if(!acceptingProgress||closing)return;string text=p.State switch{"downloading"=>"Download di Teltedor...","verifying"=>"Verifica di Teltedor...","extracting"=>"Installazione di Teltedor...","starting"=>"Avvio di Teltedor...","ready"=>"Controlli finali...",_=>"Preparazione di Teltedor..."};SetStatus(text,Math.Min(99,p.Percent));});
try{
// The update gate runs only when this pass is not validating a resumed update.
if(resumeTransaction is null){
SetStatus("Controllo aggiornamenti...",0,true);
Diagnostics.Event(root,"studio_update_gate_started");
// A pending recovery takes priority over a new update. Prepare gets a lambda, so a Studio request
// made while downloading is still seen. Download stages show a percentage, while others show as
// waiting.
try{var updateProgress=new Progress<(string Text,int Percent)>(p=>{if(acceptingProgress&&!closing)SetStatus(p.Text.StartsWith("Download",StringComparison.Ordinal)?"Download aggiornamento...":"Controllo aggiornamenti...",p.Percent,!p.Text.StartsWith("Download",StringComparison.Ordinal));});updateTransaction=ApplicationUpdate.PrepareRecovery(root,pendingEditor)??await ApplicationUpdate.Prepare(root,()=>pendingEditor,prepareEngine,(text,value)=>((IProgress<(string,int)>)updateProgress).Report((text,value)),cancellation.Token);
if(updateTransaction is not null){if(pendingEditor)ApplicationUpdate.MergeIntent(root,updateTransaction,true);SetStatus("Installazione aggiornamento...",0,true);
// Stops the engine, starts the worker and marks the window as closing; the finally block then
// closes the launcher.
new EngineHost(root).StopOwned();await ApplicationUpdate.StartWorker(root,updateTransaction);closing=true;return;}
Diagnostics.Event(root,"studio_update_gate_passed");
}catch(OperationCanceledException)when(cancellation.IsCancellationRequested){throw;}catch(Exception ex){acceptingProgress=false;updateTransaction=null;Diagnostics.Event(root,"studio_update_gate_blocked_"+ex.GetType().Name);bridge?.State("error");
// Overwrites Failure's generic status with text specific to the update check.
Failure(false);SetStatus("Verifica aggiornamenti non riuscita.",0,false);percent.Text=ex is UpdateBaselineRequiredException?"Installa la versione più recente di Teltedor e riprova.":"Premi Riprova per completare il controllo aggiornamenti.";return;}}
// Nothing left to do when engine preparation was not requested and the Studio was not asked for.
if(!prepareEngine&&!pendingEditor){bridge?.State("idle");SetStatus("Teltedor è disponibile.",0,false);return;}
if(!reuseRunning)
await Task.Run(()=>new Installer(
root,
source,
p=>{
// Passes installer stages to the bridge as either starting or provisioning.
bridge?.State(p.State is "starting"?"starting":"provisioning");
((IProgress<Update>)progress).Report(p);
},
null,
null)
.Run(cancellation.Token));
// Stops installer reports from overwriting the statuses set from here on.
acceptingProgress=false;
string? resumedId=resumeTransaction;
if(resumedId is not null){
SetStatus("Controlli finali...",99,false);
await ApplicationUpdate.ConfirmHealthy(root,resumedId,cancellation.Token);
// A Studio intent stored in the transaction is ORed in. A rolled_back status means the update was
// reverted, which triggers the notice below.
pendingEditor|=ApplicationUpdate.StudioRequested(root,resumedId);rollbackNotice=ApplicationUpdate.ReadTransaction(root,resumedId).Status=="rolled_back";resumeTransaction=null;healthyRecorded=true;
}
else if(!healthyRecorded&&File.Exists(Storage.Under(root,"Launcher/application-identity.json"))){var identity=BuildIdentity.Load(Storage.Under(root,"Launcher"),ApplicationBuild.Load());await WindowsIntegration.ValidateRecovery(root);
await ReleaseSafety.MarkHealthy(root,identity,cancellation.Token);await ReleaseSafety.Cleanup(root,cancellation.Token);healthyRecorded=true;}
// The health timer starts only after a successful pass.
ready=true;bridge?.State("ready");timer.Start();
if(rollbackNotice){notice.Text="L'aggiornamento non è riuscito. Teltedor è stato ripristinato alla versione precedente.";notice.Visible=true;tray.ShowBalloonTip(5000,"Teltedor",notice.Text,ToolTipIcon.Info);}
if(pendingEditor&&!closing){
SetStatus("Apertura dello Studio...",99,false);
try{
await new EngineHost(root).OpenEditor(cancellation.Token);pendingEditor=false;Diagnostics.Event(root,"launcher_studio_open_completed");
}
catch(OperationCanceledException)when(closing){throw;}
catch(Exception ex){
Diagnostics.Event(root,"studio_open_failed_"+ex.GetType().Name);
Failure(true);return;
}
// When visible, waits briefly so the ready state is seen before hiding to the tray.
SetStatus("Teltedor è pronto.",100,false);if(Visible)await Task.Delay(250,cancellation.Token);if(!closing)Background();
}
else if(!closing){SetStatus("Teltedor è pronto.",100,false);Background();}
}catch(OperationCanceledException)when(closing){}catch(Exception ex){acceptingProgress=false;string? failed=resumeTransaction;if(failed is not null){ApplicationUpdate.ValidationFailed(root,failed);Diagnostics.Event(root,"post_validation_failed_"+ex.GetType().Name);ready=false;bridge?.State("error");SetStatus("Ripristino della versione precedente...",0,true);Reveal();try{await ApplicationUpdate.WaitForRecoveryWorker(root,cancellation!.Token);}catch(OperationCanceledException)when(closing){return;}catch(Exception wait){Diagnostics.Event(root,"recovery_wait_failed_"+wait.GetType().Name);}if(closing)return;
// Clears both transaction ids so Retry runs a full pass from the update gate.
resumeTransaction=null;updateTransaction=null;Failure(false);SetStatus("Ripristino non riuscito.",0,false);percent.Text="I tuoi progetti sono conservati. Premi Riprova o chiudi Teltedor.";Diagnostics.Event(root,"recovery_failed_visible");return;}Diagnostics.Event(root,"launcher_preparation_failed_"+ex.GetType().Name);bridge?.State("error");ready=false;Failure(false);}
finally{acceptingProgress=false;busy=false;cancellation!.Dispose();cancellation=null;if(closing)Close();else if(pendingEditor&&!errorVisible&&ready)BeginInvoke(()=>Open(true));}
}
/// <summary>
/// The tray icon is hidden before disposal so it does not linger in the notification area.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){tray.Visible=false;tray.Dispose();menu.Dispose();bridge?.Dispose();timer.Dispose();Icon?.Dispose();}base.Dispose(disposing);}
}
