/*
 * Turns a root into a manifest, checks it with Free, then captures it as text.
 */
using System;
using System.Threading;

internal interface ISnapshotSource {
  SourceManifest Inspect(string root, Action check);
  bool Free(SourceManifest manifest, Action check);
  string Capture(SourceManifest manifest, Action check, CancellationToken cancel);
}
