/*
 * Prepares a packet for upload. Up to 8 MiB of UTF-8 it is sent as it is; a larger packet, up to
 * 16 MiB, is gzipped into an envelope carrying its byte count and SHA-256, which must itself stay
 * under the limit. Anything larger is refused with a message that tells the user what to do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

internal static class PacketTransport {
 internal const int Limit = 8 * 1024 * 1024;
 internal static IOException Oversize(bool multipleCareers) {
  return new IOException(multipleCareers ? "Die Karrieren sind zusammen zu groß. Bitte eine einzelne Karriere auswählen." : "Diese einzelne Karriere ist zu groß. Bitte dem Support melden. Keine Dateien löschen.");
 }
 internal static string Encode(string text, bool multipleCareers, CancellationToken cancel) {
  int count = Encoding.UTF8.GetByteCount(text);
  if (count <= Limit) return text;
  if (count > 2 * Limit) throw Oversize(multipleCareers);
  cancel.ThrowIfCancellationRequested();
  byte[] raw = Encoding.UTF8.GetBytes(text);
  using (MemoryStream output = new MemoryStream()) {
   using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal, true))
    for (int offset = 0; offset < raw.Length; offset += 65536) { cancel.ThrowIfCancellationRequested(); gzip.Write(raw, offset, Math.Min(65536, raw.Length - offset)); }
   cancel.ThrowIfCancellationRequested();
   string wire = Daten.Json.Serialize(new Dictionary<string, object> { { "schema", "alritra.sh3.gzip.v1" }, { "bytes", raw.Length }, { "sha256", Daten.Hash(raw) }, { "gzip", Convert.ToBase64String(output.ToArray()) } });
   if (Encoding.UTF8.GetByteCount(wire) > Limit) throw Oversize(multipleCareers);
   return wire;
  }
 }
}
