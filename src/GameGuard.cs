/*
 * Tells the sync engine when the game may be writing its save files. Any state other than Stopped
 * is dangerous, and so is the grace time after the game was last seen running or undetermined.
 * Every game start seen opens a new epoch and raises Interrupted, so a pass of an older epoch is
 * refused by Demand. While a pass is open, between its first Demand and CommitSuccess, a timer
 * probes the game every second, so a start during a long read or upload interrupts it at once.
 */
using System;
using System.Threading;

internal sealed class GameGuard : IDisposable {
 readonly object gate = new object();
 readonly Func<GameState> probe;
 readonly Func<long> now;
 readonly int graceMs;
 readonly Timer watch;
 long epoch, lastUnsafe;
 bool running, watching;
 public event Action Interrupted;
 /// <summary>
 /// The connector's own start counts as unsafe, so the grace also covers a game that ended just
 /// before.
 /// </summary>
 public GameGuard(Func<GameState> probe, Func<long> now, int graceMs) {
  this.probe = probe; this.now = now; this.graceMs = graceMs; lastUnsafe = now();
  watch = new Timer(delegate { Observe(); });
 }
 public long Epoch { get { lock (gate) return epoch; } }
 public bool Dangerous { get { return Observe(); } }
 /// <summary>
 /// The time is read before the state, so a state that turns Stopped in between is never stamped
 /// with a later time.
 /// </summary>
 bool Observe() {
  long time = now(); GameState state = probe(); bool started;
  lock (gate) {
   started = state != GameState.Stopped && !running; running = state != GameState.Stopped;
   if (running) lastUnsafe = Math.Max(lastUnsafe, time);
  }
  if (started) ObserveStart();
  lock (gate) return running || time - lastUnsafe < graceMs;
 }
 public void ObserveStart() {
  lock (gate) { epoch++; lastUnsafe = Math.Max(lastUnsafe, now()); }
  Action interrupted = Interrupted; if (interrupted != null) interrupted();
 }
 public void Demand(long generation, CancellationToken token) {
  token.ThrowIfCancellationRequested();
  lock (gate) if (!watching) { watching = true; watch.Change(1000, 1000); }
  if (Dangerous || generation != Epoch) throw new OperationCanceledException("Spiel läuft oder wurde neu gestartet.");
 }
 /// <summary>
 /// Ends the open pass and its watch. The engine calls it after a failed pass as well; the guard
 /// keeps no result, the engine's back-off does.
 /// </summary>
 public void CommitSuccess() { lock (gate) { watching = false; watch.Change(Timeout.Infinite, Timeout.Infinite); } }
 public void Dispose() { watch.Dispose(); }
}
