/*
 * Lists the supported save files under a single career folder or a Careers folder, then reads them
 * only from a private temporary copy. Inspect checks that every path is local, enforces count,
 * size and stability limits, and fingerprints the sorted list of relative path, length and write
 * time. Capture takes that manifest and compares each file's length and stamp with it before and
 * after copying. It then reruns Inspect and the free check, and discards the copy if the
 * fingerprint changed or the files are busy. The check delegate is invoked between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal sealed class SourceFile { public string Path, Relative; public long Length; public DateTime Stamp; }
internal sealed class SourceManifest { public string Root, RootName, Fingerprint; public SourceFile[] Files; }

// Stable source check -> private temporary copy -> check again -> verified read.
internal sealed class SafeSnapshot : ISnapshotSource {
 /// <summary>
 /// Receives the full paths of all manifest files; when it returns false, Capture discards its
 /// copy.
 /// </summary>
 readonly Func<string[], bool> free;
 internal SafeSnapshot(Func<string[], bool> free) { this.free = free; }
 static void Local(string path) { LocalFiles.DemandLocal(path); }

 public SourceManifest Inspect(string root, Action check) {
  check();
  // Trimming the trailing separator gives "X\Careers\" and "X\Careers" the same Root, the same
  // relative paths and the same fingerprint.
  root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
  if (root.StartsWith(@"\\")) throw new IOException("Bitte einen lokalen Karriereordner verwenden.");
  // Every ancestor up to the drive root must pass DemandLocal, not only the folder itself.
  for (DirectoryInfo parent = new DirectoryInfo(root); parent != null; parent = parent.Parent) { check(); Local(parent.FullName); }
  string name = Path.GetFileName(root);
  List<SourceFile> list = new List<SourceFile>();
  string[] starts;
  // A folder named Careers, in any case, is treated as a container with one career per subfolder;
  // any other folder is one career.
  if (string.Equals(name, "Careers", StringComparison.OrdinalIgnoreCase)) {
   // Take(257) stops enumerating one entry past the limit, so more than 256 careers are detected
   // without listing them all.
   check(); starts = Directory.EnumerateDirectories(root).Take(257).ToArray();
   if (starts.Length > 256) throw new IOException("Zu viele Karrieren. Bitte eine einzelne Karriere auswählen.");
  } else starts = new[] { root };
  long totalBytes = 0;
  foreach (string start in starts) {
   check(); Local(start);
   List<string> folders = new List<string> { start }; check();
   foreach (string dir in Directory.EnumerateDirectories(start)) { check();
    // Besides the career folder, only subfolders with all-digit names such as "0" are scanned,
    // which allows the career folder plus 1500 of them.
    if (!Regex.IsMatch(Path.GetFileName(dir), @"^\d+$")) continue; Local(dir); folders.Add(dir);
    if (folders.Count > 1501) throw new IOException("Zu viele Spielstandordner.");
   }
   int count = 0;
   foreach (string folder in folders) { check(); foreach (string cfg in Directory.EnumerateFiles(folder, "*.cfg")) { check();
    if (!Daten.Supported(Path.GetFileName(cfg))) continue; Local(cfg); FileInfo fi = new FileInfo(cfg);
    // One recently written file rejects the whole inspection rather than being skipped, so the
    // result never mixes old and new save data.
    if ((DateTime.UtcNow - fi.LastWriteTimeUtc) < TimeSpan.FromSeconds(30)) throw new IOException("Spielstand wurde gerade geändert. Warte auf stabile Dateien.");
    totalBytes += fi.Length; if (fi.Length > 2097152) throw new IOException("Eine einzelne CFG-Datei ist größer als 2 MiB. Bitte dem Support melden. Keine Dateien löschen.");
    // The 4 MiB total spans all careers, while each file may be at most 2 MiB; Oversize is told
    // whether several careers were scanned.
    if (totalBytes > 4 * 1024 * 1024) throw PacketTransport.Oversize(starts.Length > 1);
    // count limits one career to 1500 files, and list.Count limits all careers together to 2000.
    if (++count > 1500 || list.Count >= 2000) throw new IOException("Zu viele Karrieredateien. Bitte dem Support melden. Keine Dateien löschen.");
    // Stripping the root and its separator turns ...\Careers\Käptn\0\x.cfg into Käptn\0\x.cfg.
    list.Add(new SourceFile { Path = cfg, Relative = cfg.Substring(root.Length + 1), Length = fi.Length, Stamp = fi.LastWriteTimeUtc });
   } }
  }
  check(); if (list.Count == 0) throw new IOException("Keine unterstützten SH3-Karrieredateien gefunden.");
  // The case-insensitive ordinal sort makes the fingerprint independent of enumeration order.
  SourceFile[] files = list.OrderBy(f => f.Relative, StringComparer.OrdinalIgnoreCase).ToArray();
  StringBuilder text = new StringBuilder(root + "\n");
  // A root line followed by one line per file means any change to the root, the set of files, a
  // size or a stamp changes the hash.
  foreach (SourceFile f in files) text.Append(f.Relative).Append('|').Append(f.Length).Append('|').Append(f.Stamp.Ticks).Append('\n');
  return new SourceManifest { Root = root, RootName = name, Files = files, Fingerprint = Daten.Hash(Encoding.UTF8.GetBytes(text.ToString())) };
 }
 public bool Free(SourceManifest manifest, Action check) { check(); bool result = free(manifest.Files.Select(f => f.Path).ToArray()); check(); return result; }

 public string Capture(SourceManifest manifest, Action check, CancellationToken cancel) {
  // The GUID gives each capture its own folder; the copy keeps the root's name beneath it.
  check(); string snap = Path.Combine(Path.GetTempPath(), "Alritra-AutoSnapshot-" + Guid.NewGuid().ToString("N"));
  string copy = Path.Combine(snap, manifest.RootName); Directory.CreateDirectory(copy);
  try {
   foreach (SourceFile f in manifest.Files) { check(); Local(f.Path); FileInfo fi = new FileInfo(f.Path);
    // The file is compared with the manifest before it is opened.
    if (fi.Length != f.Length || fi.LastWriteTimeUtc != f.Stamp) throw new IOException("Spielstand verändert. Abgleich wird verschoben.");
    string target = Path.Combine(copy, f.Relative); Directory.CreateDirectory(Path.GetDirectoryName(target)); check();
    // Inspect's 2 MiB per-file limit keeps this cast within int range.
    byte[] bytes = new byte[(int)f.Length];
    // The sharing flags let other processes keep writing or deleting the file; the registration
    // disposes the stream on cancellation so that a pending read ends.
    using (FileStream input = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.Asynchronous))
    using (CancellationTokenRegistration unregister = cancel.Register(() => input.Dispose())) { check(); int offset = 0;
     while (offset < bytes.Length) { cancel.ThrowIfCancellationRequested();
      int read = input.ReadAsync(bytes, offset, Math.Min(65536, bytes.Length - offset), cancel).GetAwaiter().GetResult();
      // Reaching end of file before the buffer is full means the file shrank since Inspect.
      if (read == 0) throw new IOException("Spielstand unvollständig."); offset += read; }
    }
    // Final source identity check before revealing/writing the copied bytes.
    check(); fi.Refresh();
    if (!fi.Exists || fi.Length != f.Length || fi.LastWriteTimeUtc != f.Stamp) throw new IOException("Spielstand während des Lesens verändert.");
    // The copy gets the source's old stamp, because a fresh write time would fail the reader's
    // 30-second stability check shown in the self-test.
    File.WriteAllBytes(target, bytes); File.SetLastWriteTimeUtc(target, f.Stamp);
   }
   check();
   // Refuses a changed root even if per-file timestamps were restored.
   if (Inspect(manifest.Root, check).Fingerprint != manifest.Fingerprint || !Free(manifest, check)) throw new IOException("Dateien erneut in Benutzung oder geändert. Kopie verworfen.");
   // The reader sees only the copy, and the finally block deletes the snapshot folder after the
   // result is built.
   string result = new Daten.Reader().Read(copy, cancel); check(); return result;
  } finally { if (Directory.Exists(snap)) Directory.Delete(snap, true); }
 }
}
