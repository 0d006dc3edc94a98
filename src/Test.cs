/*
 * Self-test that builds a fake Careers tree with two careers in a temporary folder and checks the
 * reader's output. It covers content, repeatability, hiding of the local root, ignored unsupported
 * files, Windows-1252 decoding and change detection. It then drives one Daten.Reader through its
 * file cache, rejection of recently changed files, cancellation, deletion, unknown keys and
 * unreadable bytes, before running the other self-tests. Lauf returns 0 on success, 2 if corrupt
 * data was accepted and 1 on any exception, and the finally block removes the tree.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Threading;

// Test mode: self-test of the reader without SH3.
internal class Test {
 /// <summary>
 /// Gives every file a fixed old UTC time so it passes the 30-second stability check; it is called
 /// again after each write.
 /// </summary>
 static void Age(string root) { foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) File.SetLastWriteTimeUtc(f, new DateTime(2020,1,1,0,0,0,DateTimeKind.Utc)); }
 static void Check(bool value) { if (!value) throw new Exception("Selbsttest fehlgeschlagen."); }
 internal static int Lauf() {
  string root = Path.Combine(Path.GetTempPath(), "ff-sh3-" + Guid.NewGuid().ToString("N"));
  try {
   Check(ConnectorVersion.Display == "1.8.87-N.D-H.S-V." + ConnectorVersion.Build);
   Check(ConnectorVersion.Technical == "1.8.87." + ConnectorVersion.Build);
   Check(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() == ConnectorVersion.Technical);
   string careers = Path.Combine(root, "OneDrive", "Dokumente", "VOK", "data", "cfg", "Careers"),
          kaeptn = Path.Combine(careers, "Käptn"), polle = Path.Combine(careers, "Polle");
   Directory.CreateDirectory(kaeptn); Directory.CreateDirectory(polle);
   // Written as Windows-1252 bytes, so "Ö" is a single byte in the file.
   string log = Path.Combine(kaeptn, "Log_0.cfg"); string raw = "[Log 0]\r\nText=Öl\r\nText=Öl\r\n"; byte[] bytes = System.Text.Encoding.GetEncoding(1252).GetBytes(raw);
   File.WriteAllBytes(log, bytes); File.WriteAllText(Path.Combine(polle, "Patrols_0.cfg"), "[Patrol 1]\nTonnage=123\nName=A=B");
   File.WriteAllText(Path.Combine(kaeptn, "privat.cfg"), "Geheim=1"); // unsupported file is ignored
   Directory.CreateDirectory(Path.Combine(kaeptn, "0"));
   File.WriteAllText(Path.Combine(kaeptn, "Careers.cfg"), "[CAREER]\nSubType=1\nSubVersion=1");
   File.WriteAllText(Path.Combine(kaeptn, "0", "crew_config_save.cfg"), "[CREW_MEMBER_0]\nName=Hans Müller\nExperience=400\nQualification0=1");
   Age(careers);
   string full = Daten.Lesen(careers);
   // Relative paths appear with forward slashes, as in "0/crew_config_save.cfg".
   Check(full.Contains("Hans Müller") && full.Contains("0/crew_config_save.cfg") && full.Contains("Careers.cfg"));
   // Repeated reads, and a root with a trailing separator, must give identical output.
   Check(full == Daten.Lesen(careers) && full == Daten.Lesen(careers + Path.DirectorySeparatorChar));
   // The temporary root path must not leak into the output, and "A=B" shows that a value is split
   // only at its first '='.
   Check(!full.Contains(root) && !full.Contains("Geheim") && full.Contains("A=B"));
   var parsed = Daten.Json.Deserialize<Dictionary<string,object>>(full); Check(((ICollection)parsed["careers"]).Count == 2);
   // The source has "Öl" twice, so three parts mean each occurrence is decoded exactly once.
   Check(Daten.Lesen(kaeptn).Split(new[] { "Öl" }, StringSplitOptions.None).Length == 3); // umlaut once
   Check(Daten.Hash(bytes) == Daten.Hash(File.ReadAllBytes(log))); // raw bytes
   // The appended line changes the file size, so the output must change even after re-aging.
   File.AppendAllText(log, "Datum=1939\n"); Age(careers); Check(full != Daten.Lesen(careers));

   // Sequential reader: cold disk pass, then unchanged-file cache hits.
   Daten.Reader reader = new Daten.Reader(); string cold = reader.Read(careers, CancellationToken.None);
   Check(reader.LastDiskReads > 0);
   // Zero disk reads on the second pass means unchanged files came from the reader's cache.
   Check(cold == reader.Read(careers, CancellationToken.None) && reader.LastDiskReads == 0);
   string current = Path.Combine(kaeptn, "crew_config_current.cfg");
   File.WriteAllText(current, "[CREW_MEMBER_1]\nName=Otto\nMedalsInx0=2\nMedalsCant0=1\nHealth=100\nMorale=80");
   Age(careers); string next = reader.Read(careers, CancellationToken.None);
   // Only the newly added file may be read from disk.
   Check(next.Contains("Otto") && reader.LastDiskReads == 1);
   File.WriteAllText(Path.Combine(kaeptn, "0", "crew_config_older.cfg"), "[CREW_MEMBER_2]\nName=Historisch");
   Age(careers); Check(reader.Read(careers, CancellationToken.None).Contains("Historisch"));
   File.SetLastWriteTimeUtc(current, DateTime.UtcNow); // changed within the last 30 seconds -> wait, no partial data
   try { reader.Read(careers, CancellationToken.None); throw new Exception("unstable file accepted"); } catch (IOException) {}
   // Re-aging first ensures that only cancellation can make the next read fail.
   Age(careers);
   using (CancellationTokenSource cancel = new CancellationTokenSource()) { cancel.Cancel();
    try { reader.Read(careers, cancel.Token); throw new Exception("cancel ignored"); } catch (OperationCanceledException) {}
   }
   File.Delete(current);
   // A deleted file's data must disappear from the cached reader's output.
   Check(!reader.Read(careers, CancellationToken.None).Contains("Otto"));
   // Unknown values are kept.
   File.WriteAllText(Path.Combine(kaeptn, "Realism.cfg"), "[Settings]\nRealismPercent=100\nUnknownModFlag=true");
   Age(careers); Check(Daten.Lesen(kaeptn).Contains("UnknownModFlag"));
   // Unreadable data is rejected.
   File.WriteAllBytes(log, new byte[3]);
   Age(careers);
   try { Daten.Lesen(kaeptn); return 2; } catch (IOException) {}
   AutoSyncTests.Run();
   CrewPortraits.SelfTest();
   ConnectorUpdater.SelfTest();
   PacketTransportTests.Run();
   return 0;
  } catch(Exception e) { Console.Error.WriteLine(e); File.WriteAllText(Path.Combine(Path.GetTempPath(),"Alritra-SH3-Selbsttest.txt"), e.ToString()); return 1; }
  finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
 }
}
