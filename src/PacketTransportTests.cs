/*
 * Tests the packet encoder around its 8 MiB UTF-8 limit. A string of exactly the limit must come
 * back as the same instance. One byte more must produce a gzip envelope that fits under the limit,
 * is identical for both values of the boolean argument, and decompresses to the input with a
 * matching hash. Two more checks cover cancellation and the larger local limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Threading;

internal static class PacketTransportTests {
 static void Check(bool ok) { if (!ok) throw new Exception("Test der Paketgröße fehlgeschlagen."); }
 internal static void Run() {
  const int limit = 8 * 1024 * 1024;
  string prefix = "{\"schema\":\"alritra.sh3.v1\",\"test\":\"Ö"; // two-byte UTF-8 at the boundary.
  string suffix = "\"}";
  // The fill is sized in bytes, not characters, because "Ö" encodes as two UTF-8 bytes, so the
  // string has one fewer character than it has bytes.
  string exact = prefix + new string('a', limit - Encoding.UTF8.GetByteCount(prefix + suffix)) + suffix;
  Check(Encoding.UTF8.GetByteCount(exact) == limit);
  Check(object.ReferenceEquals(exact, PacketTransport.Encode(exact, false, CancellationToken.None)));
  // Inserting one ASCII "b" right after the prefix makes the text exactly limit + 1 bytes.
  string over = exact.Insert(prefix.Length, "b");
  string wire = PacketTransport.Encode(over, false, CancellationToken.None);
  Check(Encoding.UTF8.GetByteCount(wire) < limit);
  Check(wire == PacketTransport.Encode(over, true, CancellationToken.None));
  Dictionary<string, object> envelope = Daten.Json.Deserialize<Dictionary<string, object>>(wire);
  // The "bytes" field records the uncompressed UTF-8 size, here 8388609.
  Check((string)envelope["schema"] == "alritra.sh3.gzip.v1" && (int)envelope["bytes"] == limit + 1);
  using (MemoryStream input = new MemoryStream(Convert.FromBase64String((string)envelope["gzip"])))
  using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
  using (MemoryStream output = new MemoryStream()) {
      gzip.CopyTo(output); byte[] raw = output.ToArray();
      Check(Encoding.UTF8.GetString(raw) == over && Daten.Hash(raw) == (string)envelope["sha256"]);
  }
  try { PacketTransport.Encode(over, false, new CancellationToken(true)); throw new Exception("Abbruch ignoriert."); } catch (OperationCanceledException) {}
  // A 16 MiB + 1 character input must raise an IOException with the career-size message, not an
  // OperationCanceledException.
  try { PacketTransport.Encode(new string('x', 16 * 1024 * 1024 + 1), false, CancellationToken.None); throw new Exception("Lokale Grenze ignoriert."); }
  catch (IOException e) { Check(e.Message.Contains("einzelne Karriere ist zu groß")); }
  Console.WriteLine("PacketTransport: 8 MiB UTF-8, +1 byte, round trip, hash, deterministic retries, cancellation and limit: PASS");
 }
}
