/*
 * Reads SH3 career save files into the JSON packet that the connector shows and uploads. A folder
 * named Careers holds one career per subfolder; any other folder is one career. Each career gives
 * its supported .cfg files and those in all-digit subfolders, with names relative to the career
 * and written with '/', so the local root never appears. Files are decoded as Windows-1252 (or
 * UTF-8 where valid) and split into section and key records. Reader keeps the parsed files of its
 * last pass and reads only files whose length or write time changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Daten {
 internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
 internal static string Hash(byte[] bytes) {
  using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
 }
 /// <summary>
 /// Career, realism, crew, log and patrol files; anything else in the folder stays private.
 /// </summary>
 internal static bool Supported(string fileName) {
  return Regex.IsMatch(fileName ?? "", @"^(Careers?|Realism|Crew(_\d+)?|crew_config_.+|Log(_\d+)?|Patrols?(_\d+)?)\.cfg$", RegexOptions.IgnoreCase);
 }
 internal static string Lesen(string root) { return new Reader().Read(root, CancellationToken.None); }

 internal sealed class Reader {
  sealed class Entry { public long Length; public DateTime Stamp; public Dictionary<string, object> File; }
  Dictionary<string, Entry> cache = new Dictionary<string, Entry>(StringComparer.Ordinal);
  /// <summary>
  /// Files read from disk in the last pass; the others came from the cache.
  /// </summary>
  public int LastDiskReads;

  public string Read(string dir, CancellationToken cancel) {
   cancel.ThrowIfCancellationRequested();
   string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
   string[] starts = string.Equals(Path.GetFileName(root), "Careers", StringComparison.OrdinalIgnoreCase) ? Directory.GetDirectories(root) : new[] { root };
   // The cache is rebuilt on every pass, so deleted files leave it.
   Dictionary<string, Entry> seen = new Dictionary<string, Entry>(StringComparer.Ordinal);
   List<object> careers = new List<object>(); int reads = 0;
   foreach (string start in starts.OrderBy(s => Path.GetFileName(s), StringComparer.OrdinalIgnoreCase)) {
    List<string> folders = new List<string> { start };
    folders.AddRange(Directory.GetDirectories(start).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d+$")));
    List<string> paths = folders.SelectMany(f => Directory.GetFiles(f, "*.cfg")).Where(p => Supported(Path.GetFileName(p))).ToList();
    List<object> files = new List<object>();
    foreach (string path in paths.OrderBy(p => Relative(start, p), StringComparer.OrdinalIgnoreCase)) {
     cancel.ThrowIfCancellationRequested();
     FileInfo fi = new FileInfo(path); Entry entry;
     if ((DateTime.UtcNow - fi.LastWriteTimeUtc) < TimeSpan.FromSeconds(30)) throw new IOException("Spielstand wurde gerade geändert. Warte auf stabile Dateien.");
     if (!cache.TryGetValue(path, out entry) || entry.Length != fi.Length || entry.Stamp != fi.LastWriteTimeUtc) {
      entry = new Entry { Length = fi.Length, Stamp = fi.LastWriteTimeUtc, File = Parse(Relative(start, path), File.ReadAllBytes(path), fi.LastWriteTimeUtc) }; reads++;
     }
     seen[path] = entry; files.Add(entry.File);
    }
    careers.Add(new Dictionary<string, object> { { "name", Path.GetFileName(start) }, { "files", files } });
   }
   cancel.ThrowIfCancellationRequested();
   cache = seen; LastDiskReads = reads;
   return Json.Serialize(new Dictionary<string, object> { { "schema", "alritra.sh3.v1" }, { "careers", careers } });
  }

  static string Relative(string start, string path) { return path.Substring(start.Length + 1).Replace('\\', '/'); }

  /// <summary>
  /// "[X]" opens section X and "k=v" is split at its first '='; a line without '=' is kept as a key
  /// with an empty value. Control bytes other than tab and line breaks mean the file is damaged.
  /// </summary>
  static Dictionary<string, object> Parse(string name, byte[] bytes, DateTime stamp) {
   if (bytes.Any(b => b < 0x20 && b != 9 && b != 10 && b != 13)) throw new IOException("Spielstand enthält unlesbare Daten: " + name);
   List<object> records = new List<object>();
   // The game writes Windows-1252; a file that is valid UTF-8, as edited by tools, stays UTF-8.
   string text; try { text = new UTF8Encoding(false, true).GetString(bytes); } catch (DecoderFallbackException) { text = Encoding.GetEncoding(1252).GetString(bytes); }
   foreach (string raw in text.Split('\n')) {
    string line = raw.Trim();
    if (line.Length == 0) continue;
    if (line.StartsWith("[") && line.EndsWith("]")) { records.Add(new Dictionary<string, object> { { "section", line.Substring(1, line.Length - 2) } }); continue; }
    int i = line.IndexOf('=');
    records.Add(new Dictionary<string, object> { { "key", i < 0 ? line : line.Substring(0, i) }, { "value", i < 0 ? "" : line.Substring(i + 1) } });
   }
   return new Dictionary<string, object> { { "name", name }, { "sha256", Hash(bytes) }, { "modified_utc", stamp.ToString("o") }, { "records", records } };
  }
 }
}
