/*
 * Finds the game among the running processes by its executable's file name, and asks Windows'
 * Restart Manager whether any process holds save files open. Probe answers Unknown when the
 * process list cannot be read, so the sync engine waits instead of guessing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class WindowsGameProcesses {
 static readonly string own = Path.GetFileName(typeof(WindowsGameProcesses).Assembly.Location);
 string executable = "SH3.exe";
 public void SetExecutable(string fileName) { executable = Path.GetFileName(fileName); }
 /// <summary>
 /// The connector's own executable never counts as the game, whatever the user chose.
 /// </summary>
 public bool Matches(string fileName) {
  return string.Equals(fileName, executable, StringComparison.OrdinalIgnoreCase) && !string.Equals(fileName, own, StringComparison.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Windows gives process names without ".exe"; a game run under Wine keeps it.
 /// </summary>
 public GameState Probe() {
  Process[] all = new Process[0];
  try {
   all = Process.GetProcesses();
   return all.Select(Name).Any(n => Matches(n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".exe")) ? GameState.Running : GameState.Stopped;
  } catch (Exception) { return GameState.Unknown; }
  finally { foreach (Process p in all) p.Dispose(); }
 }
 /// <summary>
 /// Mono reads the name only when asked; a process that ended since the list was taken is not the game.
 /// </summary>
 static string Name(Process p) {
  try { return p.ProcessName; } catch (InvalidOperationException) { return ""; } catch (ArgumentException) { return ""; }
 }
}

internal static class WindowsFileUsers {
 [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] static extern int RmStartSession(out uint session, int flags, StringBuilder key);
 [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] static extern int RmRegisterResources(uint session, uint files, string[] names, uint applications, IntPtr uniqueProcesses, uint services, string[] serviceNames);
 [DllImport("rstrtmgr.dll")] static extern int RmGetList(uint session, out uint needed, ref uint count, IntPtr processes, ref uint reasons);
 [DllImport("rstrtmgr.dll")] static extern int RmEndSession(uint session);
 /// <summary>
 /// Any open handle counts, this process's own included. A failed query throws, because free
 /// files must not be assumed.
 /// </summary>
 internal static bool AreFree(string[] paths) {
  uint session; StringBuilder key = new StringBuilder(33);
  if (RmStartSession(out session, 0, key) != 0) throw new IOException("Dateinutzung nicht prüfbar.");
  try {
   uint needed, count = 0, reasons = 0;
   if (RmRegisterResources(session, (uint)paths.Length, paths, 0, IntPtr.Zero, 0, null) != 0) throw new IOException("Dateinutzung nicht prüfbar.");
   int result = RmGetList(session, out needed, ref count, IntPtr.Zero, ref reasons);
   // ERROR_MORE_DATA (234) means at least one process uses the files.
   if (result != 0 && result != 234) throw new IOException("Dateinutzung nicht prüfbar.");
   return result == 0 && needed == 0;
  } finally { RmEndSession(session); }
 }
}
