/*
 * Decides when the save data is read and uploaded. An outside clock drives Step, which samples a
 * fingerprint of the save root, waits until it has stayed unchanged for 30 seconds and the files
 * are free, then captures a text packet, hashes it and sends it unless the hash matches the last
 * confirmed one. GameGuard gates every phase through its epoch and Demand check, and its
 * Interrupted event cancels the running token. Configure and Request may run on other threads, so
 * they share the settings, the active token and the manual flag under a lock.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Configure replaces the whole object, and the engine detects a new configuration only by
/// reference, so changing fields of the current instance is not seen as a reconfiguration.
/// </summary>
internal sealed class SyncSettings {
 public bool Enabled; public string Root = "", Token = "", PortraitRoot = "", PortraitMap = ""; }

internal sealed class AutoSync : IDisposable {
 readonly object sync = new object();
 readonly GameGuard guard;
 readonly ISnapshotSource source;
 readonly System.Func<long> now;
 readonly System.Func<string,string,CancellationToken,Task> send;
 readonly System.Action<string> report, onPacket;
 readonly System.Action<string> persistHash;
 CancellationTokenSource active;
 SyncSettings settings=new SyncSettings();
 SourceManifest candidate;
 string confirmedHash;
 /// <summary>
 /// These are clock values in milliseconds, matching the thresholds below. Because lastEpoch starts
 /// at -1, the first pass always resets the stability tracking.
 /// </summary>
 long stableSince, nextSample, nextRun, lastEpoch=-1;
 int stepRunning, failures, manualPending;
 public AutoSync(GameGuard guard, ISnapshotSource source, System.Func<long> now,
  System.Func<string,string,CancellationToken,Task> send, System.Action<string> report,
  System.Action<string> onPacket, string confirmedHash, System.Action<string> persistHash) {
  this.guard=guard; this.source=source; this.now=now; this.send=send; this.report=report;
  this.onPacket=onPacket; this.confirmedHash=confirmedHash; this.persistHash=persistHash;
  guard.Interrupted+=Interrupt;
 }
 internal event Action<string> DeviceRejected;
 /// <summary>
 /// Swapping the reference makes the check delegate of any running pass throw. Setting nextRun to 0
 /// lets the next Step run at once.
 /// </summary>
 public void Configure(SyncSettings value){ lock(sync){ settings=value; Interlocked.Exchange(ref manualPending,0); if(active!=null) active.Cancel(); } Interlocked.Exchange(ref nextRun,0); }
 public void Request(){ Interlocked.Exchange(ref manualPending,1); Interlocked.Exchange(ref nextRun,0); }
 void Interrupt(){ lock(sync){ if(active!=null) active.Cancel(); } }
 void Reset(){ candidate=null; stableSince=0; nextSample=0; }
 public void Dispose(){ guard.Interrupted-=Interrupt; Interrupt(); }
 /// <summary>
 /// A generic failure backs off by doubling: the first failure waits 120000*2 = 240000 ms, and the
 /// count is capped at 7, giving 15360000 ms. Cancellation only resets the sampling state.
 /// </summary>
 public async Task Step(CancellationToken lifetime){
  // The short-circuit means a call made before nextRun never takes the flag. An overlapping call
  // returns at once rather than waiting.
  long time=now(); if(time<nextRun||Interlocked.Exchange(ref stepRunning,1)==1) return;
  CancellationTokenSource cancel=null;
  SyncSettings cfg=null;
  try {
   long generation;
   if(guard.Dangerous) { Reset(); return; }
   cancel=CancellationTokenSource.CreateLinkedTokenSource(lifetime);
   lock(sync) {
    if((!settings.Enabled && Volatile.Read(ref manualPending)!=1) || settings.Root.Length==0 || settings.Token.Length==0) { Reset(); return; }
    // A new guard epoch discards samples taken before the game ran, so the stability window starts
    // over.
    cfg=settings; active=cancel; generation=guard.Epoch; if(lastEpoch!=generation) { lastEpoch=generation; Reset(); }
   }
   // This runs between every phase. It throws when the guard rejects the epoch or token, or when
   // Configure has swapped the settings.
   Action check=delegate {
    guard.Demand(generation, cancel.Token);
    lock(sync) { if(!ReferenceEquals(cfg, settings)) throw new OperationCanceledException(); }
   };
   check();
   // nextSample is set before Inspect, so a failing Inspect still waits 2000 ms before the next
   // attempt.
   if(time<nextSample) return; nextSample=time+2000;
   SourceManifest sample=source.Inspect(cfg.Root, check);
   // Example: the first sample at 30000 sets stableSince to 30000. Samples at 40000 and 50000
   // return early, and the one at 60000 proceeds. Any change in fingerprint restarts the window.
   if(candidate==null || candidate.Root!=sample.Root || candidate.Fingerprint!=sample.Fingerprint) { candidate=sample; stableSince=time; return; }
   if(time-stableSince<30000) return;
   if(!source.Free(sample, check)) { Reset(); return; }
   check();
   string packet=source.Capture(sample, check, cancel.Token);
   packet=CrewPortraits.Enrich(packet, cfg.PortraitRoot, cfg.PortraitMap, check, cancel.Token);
   string hash=Daten.Hash(Encoding.UTF8.GetBytes(packet));
   // An identical packet counts as a success without being sent.
   if(hash==confirmedHash) { guard.CommitSuccess(); Reset(); nextRun=time+300000; failures=0; Interlocked.Exchange(ref manualPending,0); return; }
   check();
   await send(packet, cfg.Token, cancel.Token).ConfigureAwait(false);
   // This check makes an upload that finishes after a game restart or a reconfiguration leave no
   // persisted hash.
   check();
   confirmedHash=hash; persistHash(hash); onPacket(packet); guard.CommitSuccess(); Reset(); nextRun=time+300000; failures=0; Interlocked.Exchange(ref manualPending,0);
   report("Enthalten ist alles, was Alritra für Persönlichkeit, Dokumente, Medaillen, Beförderungen, Aufträge, Papiere und Bild braucht. Alritra verändert nur Spieldaten von dieser Kampagne.");
  } catch(OperationCanceledException) { Reset(); }
  catch(DeviceRejectedException) {
   bool current; string key;
   lock(sync) {
    current=ReferenceEquals(cfg, settings); key=cfg==null?"":cfg.Token;
    // This branch runs only if the rejected settings are still current, so a login made during the
    // upload stays active. The shared settings object is modified in place, and it stays disabled
    // until Configure is called.
    if(current) { settings.Enabled=false; settings.Token=""; nextRun=time+900000; failures=0; Interlocked.Exchange(ref manualPending,0); }
    Reset();
   }
   // The event is raised outside the lock and carries the rejected token.
   Action<string> reject=DeviceRejected; if(current && reject!=null) reject(key);
  }
  catch(Exception e) { failures=Math.Min(failures+1,7); nextRun=time+120000L*(1<<failures); guard.CommitSuccess(); report(LocalFiles.NeedsAccess(e)?"SH3 konnte nicht lesen. Sh3Connector braucht Zugriff auf den Spieleordner.":"Automatische Synchronisierung wartet auf die nächste Lücke."); }
  finally { Interlocked.Exchange(ref stepRunning,0); if(cancel!=null){ lock(sync) { if(active==cancel) active=null; } cancel.Dispose(); } }
 }
}
