/*
 * Tests the Windows process and file-usage detectors against real processes and handles. It
 * returns 0 on success, 1 at the first failed check and 2 off Windows. A copy of the running
 * assembly named SH3.exe is started twice, then each instance is killed in turn. The finally block
 * kills any instance still alive and deletes the temporary directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

internal static class WindowsTests {
  static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
  internal static int Run() {
    if (Environment.OSVersion.Platform != PlatformID.Win32NT) { Console.WriteLine("SKIP: Windows-native APIs require Windows."); return 2; }
    string directory = Path.Combine(Path.GetTempPath(), "ff-windows-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(directory);
    Process[] instances = new Process[2];
    try {
      var games = new WindowsGameProcesses();
      // No game may be running beforehand, otherwise the test could not tell its own instances
      // apart from a real game.
      Check(games.Probe() == GameState.Stopped, "SH3 muss vor diesem Test geschlossen sein; Spielerkennung muss verfügbar sein.");

      string copy = Path.Combine(directory, "SH3.exe");
      File.Copy(Assembly.GetExecutingAssembly().Location, copy);
      instances[0] = Process.Start(new ProcessStartInfo(copy, "--test-game") { UseShellExecute = false, CreateNoWindow = true });
      instances[1] = Process.Start(new ProcessStartInfo(copy, "--test-game") { UseShellExecute = false, CreateNoWindow = true });
      // Polls up to 60 times 50 ms, about 3 s, for detection to see the new processes.
      for (int i = 0; i < 60 && games.Probe() != GameState.Running; i++) Thread.Sleep(50);
      Check(games.Probe() == GameState.Running, "Native Erkennung fehlgeschlagen.");
      instances[0].Kill(); instances[0].WaitForExit(3000);
      // With one instance gone, the remaining one must still count as running.
      Check(games.Probe() == GameState.Running, "Zweite Spielinstanz wurde übersehen.");
      instances[1].Kill(); instances[1].WaitForExit(3000);
      Check(games.Probe() == GameState.Stopped, "Spielende wurde nicht erkannt.");
      Console.WriteLine("PASS: Windows erkennt laufende Prozesse, mehrere Instanzen und Spielende.");

      string target = Path.Combine(directory, "Crew.cfg");
      File.WriteAllText(target, "[Crew]\nName=Test");
      using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite,
          FileShare.ReadWrite | FileShare.Delete)) {
        // A single open handle, even one allowing full sharing, must make AreFree report the file
        // as busy.
        Check(!WindowsFileUsers.AreFree(new[] { target }), "Offener Dateizugriff wurde nicht erkannt.");
        // The write stream opens while a read stream is open only because both allow ReadWrite
        // sharing; an IOException here fails the test.
        using (new FileStream(target, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
          using (new FileStream(target, FileMode.Open, FileAccess.Write,
              FileShare.ReadWrite | FileShare.Delete)) {}
      }
      // Once every handle is disposed, the file must be reported free.
      Check(WindowsFileUsers.AreFree(new[] { target }), "Geschlossene Datei wird weiterhin als belegt gemeldet.");
      Console.WriteLine("PASS: Dateinutzung erkannt; Lesezugriff verbietet keinen Schreibzugriff; Freigabe erkannt.");
      Console.WriteLine("Der echte SH3-Speicher-/Ladetest bleibt zusätzlich erforderlich.");
      return 0;
    } catch (Exception error) { Console.Error.WriteLine("FAIL: " + error.Message); return 1; }
    finally {
      foreach (Process instance in instances) {
        if (instance != null) { try { if (!instance.HasExited) { instance.Kill(); instance.WaitForExit(3000); } } catch (Exception) {} instance.Dispose(); }
      }
      // An IOException or a denied access (a copy still locked) during cleanup is ignored so it
      // cannot replace the returned result.
      try { Directory.Delete(directory, true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
  }
}
