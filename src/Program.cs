/*
 * Runs self-checks for the sync engine, the device-access rules, snapshot copying and game-process
 * matching, stopping at the first failed check and printing pass lines. Rig connects a real
 * GameGuard and AutoSync to a fake clock, a scripted game state, FakeSource and a counting send
 * delegate, so each At call moves time forward and completes one Step. Every scenario uses a fresh
 * Rig that is disposed at the end. TestCopies works on real files in a unique temporary folder and
 * deletes them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class AutoSyncTests {
 /// <summary>
 /// Any failed check throws a plain exception carrying its message, which ends Run.
 /// </summary>
 static void Check(bool ok, string message){ if(!ok) throw new Exception(message); }
 internal static void Run(){
  TestDeviceRecovery();
  using(Rig rig=new Rig()) {
   // While the game reports Running, 100 steps spanning 500 seconds must neither inspect nor send.
   rig.State=GameState.Running;
   for(int step=0;step<100;step++) rig.At(step*5000);
   Check(rig.Source.Inspects==0 && rig.Sent==0, "Running game touched source");
   // An unknown game state must block reading just as a running game does.
   rig.State=GameState.Unknown;
   rig.At(600000);
   Check(rig.Source.Inspects==0, "Unknown detection touched source");
   // The first step after the state turns Stopped must still not inspect, because of the guard's
   // exit grace set in Rig.
   rig.State=GameState.Stopped;
   rig.At(620000);
   Check(rig.Source.Inspects==0, "Exit grace skipped");
   rig.At(630000); rig.At(640000); rig.At(650000); rig.At(660000);
   Check(rig.Sent==1 && rig.Saved==1, "Did not upload after exit and stable window");
   // This step falls inside the five minutes set by the upload, so nextRun blocks any capture.
   rig.At(700000);
   Check(rig.Source.Captures==1, "5 minute interval skipped");
   // After nextRun has passed, the same packet hashes to the confirmed hash, so no second send
   // happens.
   rig.At(960000); rig.At(970000); rig.At(980000); rig.At(990000);
   Check(rig.Sent==1, "Unchanged packet uploaded twice");
  }

  using(Rig rig=new Rig()) {
   // The fingerprint changes before the step at 50000, which resets stableSince to 50000. Steps at
   // 60000 and 70000 are too early, and the one at 80000 reaches 30000.
   rig.At(30000); rig.At(40000); rig.Source.Fingerprint="changed";
   rig.At(50000); rig.At(60000); rig.At(70000);
   Check(rig.Sent==0, "Changing files did not reset stability");
   rig.At(80000);
   Check(rig.Sent==1, "Stable update not sent");
  }

  using(Rig rig=new Rig()) {
   // When Free returns false, the step resets. The later steps sample again at 90000 and upload at
   // 120000.
   rig.Source.Available=false; rig.Stable();
   Check(rig.Source.Captures==0, "Busy file was opened");
   rig.Source.Available=true;
   rig.At(90000); rig.At(100000); rig.At(110000); rig.At(120000);
   Check(rig.Sent==1, "Busy file never retried");
  }

  using(Rig rig=new Rig()) {
   // The IOException from Free ends up in the generic catch, so capture never runs.
   rig.Source.ThrowFree=true; rig.Stable();
   Check(rig.Source.Captures==0, "Uncertain file usage was ignored");
  }

  using(Rig rig=new Rig()) {
   // Changing the game state inside capture makes the check after capture throw, so nothing is
   // sent. The next step must not inspect while the game runs.
   rig.Source.DuringCapture=delegate{ rig.State=GameState.Running; rig.Guard.ObserveStart(); };
   rig.Stable();
   Check(rig.Source.Captures==1 && rig.Sent==0 && rig.Saved==0, "Game restart during snapshot was uploaded");
   int inspects=rig.Source.Inspects; rig.At(100000);
   Check(rig.Source.Inspects==inspects, "Source inspected after restart");
  }

  using(Rig rig=new Rig()) {
   // The first Step is left pending inside its 10-second upload. A second Step hits the running
   // flag, and a game start before awaiting must leave no saved hash.
   rig.Sending=delegate(CancellationToken c){ return Task.Delay(10000, c); };
   rig.At(30000); rig.At(40000); rig.At(50000); rig.Time=60000;
   Task first=rig.Engine.Step(CancellationToken.None);
   Check(rig.Sent==1, "Upload not started");
   rig.Engine.Step(CancellationToken.None).GetAwaiter().GetResult();
   Check(rig.Sent==1, "Overlapping syncs");
   rig.State=GameState.Running; rig.Guard.ObserveStart(); first.GetAwaiter().GetResult();
   Check(rig.Saved==0, "Aborted request acknowledged");
  }

  using(Rig rig=new Rig()) {
   // The failed send sets failures to 1, so nextRun becomes 60000+240000 = 300000 and the step at
   // 61000 does nothing.
   rig.Sending=delegate(CancellationToken c){ throw new IOException("offline"); };
   rig.Stable();
   Check(rig.Sent==1 && rig.Saved==0, "Failed request persisted");
   rig.At(61000);
   Check(rig.Sent==1, "Retry storm");
  }

  using(Rig rig=new Rig()) {
   // With sync disabled and no manual request, each step resets before any inspection.
   SyncSettings off=new SyncSettings(); off.Root="root"; off.Token="t"; off.Enabled=false;
   rig.Engine.Configure(off);
   rig.Stable();
   Check(rig.Source.Inspects==0, "Disabled sync reads files");
   // An already cancelled lifetime token is linked into the pass, which must end before Inspect.
   using(CancellationTokenSource quit=new CancellationTokenSource()) {
    quit.Cancel();
    SyncSettings on=new SyncSettings(); on.Root="root"; on.Token="t"; on.Enabled=true;
    rig.Engine.Configure(on);
    rig.Engine.Step(quit.Token).GetAwaiter().GetResult();
    Check(rig.Source.Inspects==0, "Shutdown reads files");
   }
  }

  using(Rig rig=new Rig()) {
   // Reconfiguring during capture swaps the settings reference, so the following check throws
   // before sending.
   rig.Source.DuringCapture=delegate{ rig.Engine.Configure(new SyncSettings(){Root="new",Token="other",Enabled=true}); };
   rig.Stable();
   Check(rig.Sent==0, "Configuration change uploaded stale data");
  }

  using(Rig rig=new Rig()) {
   SyncSettings off=new SyncSettings(); off.Root="root"; off.Token="t"; off.Enabled=false;
   rig.Engine.Configure(off);
   // Request allows one pass while sync is disabled. Success clears the manual flag, so the step
   // at 400000 sends nothing.
   rig.Engine.Request(); rig.Stable();
   Check(rig.Sent==1, "Manual request ignored with auto disabled");
   rig.At(400000);
   Check(rig.Sent==1, "Manual request became permanent automatic sync");
  }

  Check(LocalFiles.CloudTag(0x9000001A) && LocalFiles.CloudTag(0x9000F01A) && !LocalFiles.CloudTag(0xA000000C), "OneDrive tag / symlink distinction");

  TestCopies();
  // Matching ignores case. SetExecutable replaces the default name, and the connector's own
  // executable must never match.
  Check(new WindowsGameProcesses().Matches("SH3.exe"), "SH3 matching");
  Check(new WindowsGameProcesses().Matches("sh3.EXE"), "Case-insensitive matching");
  WindowsGameProcesses custom=new WindowsGameProcesses(); custom.SetExecutable("CustomSH.exe");
  Check(custom.Matches("customsh.exe"), "Custom game matching");
  Check(!custom.Matches("Alritra-Connector.exe"), "Connector mistaken for game");
  Console.WriteLine("AutoSync tests: game running/unknown, grace/stability, changes, busy/unknown file users, restart in capture/upload, no overlap, dedupe, backoff, disabled/cancel, copy integrity: PASS");
 }

 static void TestDeviceRecovery(){
  // Only a 401 with a non-empty key throws DeviceRejectedException for protected endpoints. The
  // 403, 422 and 503 responses, and a 401 without a key, return normally.
  foreach(string protectedEndpoint in new string[]{"connectorImportSh3","connectorPortraitSync","sh3Orders"}) {
   bool rejected=false;
   try{ DeviceAccess.CheckResponse(protectedEndpoint,"key",HttpStatusCode.Unauthorized); }catch(DeviceRejectedException) {rejected=true;}
   Check(rejected,"protected 401 was ignored");
   DeviceAccess.CheckResponse(protectedEndpoint,"key",HttpStatusCode.Forbidden);
   DeviceAccess.CheckResponse(protectedEndpoint,"key",(HttpStatusCode)422);
   DeviceAccess.CheckResponse(protectedEndpoint,"key",HttpStatusCode.ServiceUnavailable);
   DeviceAccess.CheckResponse(protectedEndpoint,"",HttpStatusCode.Unauthorized);
  }
  // Login and version endpoints ignore a 401 even when a session key is given.
  foreach(string loginEndpoint in new string[]{"auth/login","registerSh3Desktop","getConnectorVersion","connectorPairSh3"})
   DeviceAccess.CheckResponse(loginEndpoint,"session",HttpStatusCode.Unauthorized);

  Dictionary<string,object> status=new Dictionary<string,object>();
  status["ok"]=true; status["device_label"]=null;
  // The counter shows whether VerifyStoredLink contacts the service.
  int checks=0; Func<Dictionary<string,object>> verify=delegate { checks++; return new Dictionary<string,object>{{"orders",new object[0]}}; };
  // The expected cases: an empty key gives false with no call, and a key without a label calls
  // once and gives true. A remote rejection propagates, and an IOException propagates unchanged. A
  // label present gives true with no call, and ok=false gives false with no call.
  Check(!DeviceAccess.VerifyStoredLink(status,"",verify) && checks==0,"public version response authenticated a PC");
  Check(DeviceAccess.VerifyStoredLink(status,"key",verify) && checks==1,"valid device without label lost");
  bool remoteReject=false; try{ DeviceAccess.VerifyStoredLink(status,"key",delegate{ throw new DeviceRejectedException(); }); }catch(DeviceRejectedException) {remoteReject=true;}
  Check(remoteReject,"revoked PC looked connected at startup");
  bool offline=false; try{ DeviceAccess.VerifyStoredLink(status,"key",delegate{ throw new IOException("timeout"); }); }catch(DeviceRejectedException) {throw new Exception("timeout signed a user out");}catch(IOException) {offline=true;}
  Check(offline,"offline status treated as verified");
  status["device_label"]="PC"; Check(DeviceAccess.VerifyStoredLink(status,"key",verify) && checks==1,"duplicate startup lookup");
  status["ok"]=false; Check(!DeviceAccess.VerifyStoredLink(status,"key",verify) && checks==1,"update blocked by device probe");

  using(Rig rig=new Rig()) {
   int prompts=0;
   rig.Engine.DeviceRejected+=delegate(string key){ Check(key=="account-one","wrong connection"); prompts++; };
   rig.Sending=delegate(CancellationToken c){ throw new DeviceRejectedException(); };
   rig.Stable();
   Check(prompts==1 && rig.Saved==0 && rig.Sent==1,"401 was not suspended");
   int inspects=rig.Source.Inspects;
   // Request resets nextRun, but the token cleared by the rejection still ends each pass before
   // Inspect.
   rig.Engine.Request(); rig.At(90000); rig.At(500000); rig.At(560000);
   Check(rig.Sent==1 && rig.Source.Inspects==inspects && prompts==1,"revoked key kept retrying");
   // Configure clears nextRun, so the step at 570000 samples and the one at 600000 uploads the
   // pending data.
   rig.Sending=null; rig.Engine.Configure(new SyncSettings(){Root="root",Token="fresh-device",Enabled=true});
   rig.At(570000); rig.At(600000);
   Check(rig.Sent==2 && rig.Saved==1,"reconnected device did not retry pending data");
   // nextRun is 900000. The step at 910000 samples and the one at 940000 captures the already
   // confirmed hash, so nothing is sent.
   rig.At(910000); rig.At(940000);
   Check(rig.Sent==2 && rig.Saved==1,"retry sent twice");
  }

  using(Rig rig=new Rig()) {
   int prompts=0;
   rig.Engine.DeviceRejected+=delegate{ prompts++; };
   // The new settings replace the rejected ones before the throw, so the rejection is stale. No
   // event fires, and the retry at 90000 and 120000 uploads with the new token.
   rig.Sending=delegate(CancellationToken c){ rig.Engine.Configure(new SyncSettings{Root="root",Token="new",Enabled=true}); throw new DeviceRejectedException(); };
   rig.Stable(); rig.Sending=null; rig.At(90000); rig.At(120000);
   Check(prompts==0 && rig.Sent==2 && rig.Saved==1,"late 401 broke newer login");
  }
  Console.WriteLine("PASS: stored grant, true device 401, no retry until relink, stale rejection, transient errors, deduplication");
 }

 static void TestCopies(){
  string root=Path.Combine(Path.GetTempPath(),"ff-source-test-"+Guid.NewGuid().ToString("N"));
  string save=Path.Combine(root,"Careers"), career=Path.Combine(save,"Test-Kaleun");
  Directory.CreateDirectory(Path.Combine(career,"0"));
  try {
   File.WriteAllText(Path.Combine(career,"Crew.cfg"),"[Crew]\nName=Hans\nExperience=500\nQualification0=2");
   File.WriteAllText(Path.Combine(career,"Realism.cfg"),"[Settings]\nRealism=100");
   File.WriteAllText(Path.Combine(career,"0","crew_config_saved.cfg"),"[Crew]\nName=Otto\nMedalsInx0=2");
   string[] originals=Directory.GetFiles(save,"*",SearchOption.AllDirectories);
   // With old fixed timestamps, any write by the snapshot would show up as a changed write time.
   foreach(string sourceFile in originals) File.SetLastWriteTimeUtc(sourceFile,new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc));
   string[] hashes=originals.Select(f=>Daten.Hash(File.ReadAllBytes(f))).ToArray();
   DateTime[] stamps=originals.Select(File.GetLastWriteTimeUtc).ToArray();
   SafeSnapshot safe=new SafeSnapshot(delegate(string[] paths){ return true; });
   Action noCheck=delegate{};
   SourceManifest manifest=safe.Inspect(save,noCheck);
   string json=safe.Capture(manifest,noCheck,CancellationToken.None);
   // The packet must hold the file contents with paths relative to the save root, such as
   // 0/crew_config_saved.cfg, and never the absolute root, neither plain nor JSON-escaped.
   Check(json.Contains("Hans") && json.Contains("Otto") && json.Contains("Realism") && json.Contains("0/crew_config_saved.cfg"),"Snapshot lost crew/realism");
   Check(!json.Contains(root) && !json.Contains(Daten.Json.Serialize(root).Trim('"')),"Uploaded absolute paths");
   Check(hashes.SequenceEqual(originals.Select(f=>Daten.Hash(File.ReadAllBytes(f)))) && stamps.SequenceEqual(originals.Select(File.GetLastWriteTimeUtc)),"Originals changed");
   // A check that throws on its fifth call must abort Capture partway through.
   int checks=0; Action cancelLater=delegate { if(++checks>4) throw new OperationCanceledException(); };
   try{ safe.Capture(manifest,cancelLater,CancellationToken.None); throw new Exception("Capture ignored interruption"); }catch(OperationCanceledException) {}
   // A file one byte over 2 MiB must make Inspect throw an IOException.
   string tooBig=Path.Combine(career,"Log_9.cfg"); File.WriteAllBytes(tooBig,new byte[2*1024*1024+1]); File.SetLastWriteTimeUtc(tooBig,new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc));
   try{ safe.Inspect(save,noCheck); throw new Exception("Oversized source accepted"); }catch(IOException) {}
   File.Delete(tooBig);
   // Changing a file after Inspect must make Capture of the old manifest fail.
   File.AppendAllText(originals[0],"\nChanged=1");
   try{ safe.Capture(manifest,noCheck,CancellationToken.None); throw new Exception("Changed snapshot accepted"); }catch(IOException) {}
  } finally { Directory.Delete(root,true); }
 }

 sealed class FakeSource : ISnapshotSource {
  public int Inspects,Captures,FreeChecks; public bool ThrowFree; public Action DuringCapture;
  public string Fingerprint="one", Packet="packet"; public bool Available=true;
  /// <summary>
  /// Each member calls check before counting, so a cancelled pass is never counted.
  /// </summary>
  public SourceManifest Inspect(string root, Action check){ check(); Inspects++; return new SourceManifest{Root=root,Fingerprint=Fingerprint,Files=new SourceFile[0]}; }
  public bool Free(SourceManifest m, Action check){ check(); FreeChecks++; if(ThrowFree) throw new IOException("Windows query failed"); return Available; }
  /// <summary>
  /// Calling check again after DuringCapture lets a state change made inside capture abort it.
  /// </summary>
  public string Capture(SourceManifest m, Action check, CancellationToken cancel){ check(); Captures++; if(DuringCapture!=null) DuringCapture(); check(); return Packet; }
 }

 sealed class Rig : IDisposable {
  public long Time; public int Sent,Saved;
  public GameState State=GameState.Stopped;
  public FakeSource Source=new FakeSource();
  public GameGuard Guard; public AutoSync Engine;
  public Func<CancellationToken,Task> Sending;
  public Rig(){
   Guard=new GameGuard(delegate{ return State; }, delegate{ return Time; }, 30000);
   // A send is counted before Sending is awaited, and each persisted hash counts as Saved. The
   // confirmed hash starts empty, so the first packet is always sent.
   Engine=new AutoSync(Guard,Source,delegate{ return Time; },
    async delegate(string packet,string token,CancellationToken c){ Sent++; if(Sending!=null) await Sending(c); },
    delegate(string e){}, delegate(string packet){}, "", delegate(string packetHash){ Saved++; });
   Engine.Configure(new SyncSettings{Root="root",Token="account-one",Enabled=true});
  }
  /// <summary>
  /// This runs one step to completion on the caller's thread.
  /// </summary>
  public void At(long time){ Time=time; Engine.Step(CancellationToken.None).GetAwaiter().GetResult(); }
  /// <summary>
  /// These four steps, 10 seconds apart, sample at 30000 and reach the 30-second stability window
  /// at 60000.
  /// </summary>
  public void Stable(){ At(30000); At(40000); At(50000); At(60000); }
  /// <summary>
  /// The engine is disposed first, which unsubscribes it from the guard's Interrupted event.
  /// </summary>
  public void Dispose(){ Engine.Dispose(); Guard.Dispose(); }
 }
}

static class Program {
 /// <summary>
 /// A second start only signals the named handle, which makes the running window show itself.
 /// </summary>
 [STAThread]
 static int Main(string[] args){
  string flag=args.Length>0?args[0]:"";
  if(flag=="--selftest") return Test.Lauf();
  if(flag=="--uitest") return UiTest.Run();
  if(flag=="--windows-test") return WindowsTests.Run();
  if(flag=="--test-game") { Thread.Sleep(Timeout.Infinite); return 0; }
  bool created;
  using(EventWaitHandle wait=new EventWaitHandle(false,EventResetMode.AutoReset,"Alritra-SH3-Connector",out created)) {
   if(!created) { wait.Set(); return 0; }
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   Application.Run(new Connector(flag=="--hidden",wait,false));
  }
  return 0;
 }
}
