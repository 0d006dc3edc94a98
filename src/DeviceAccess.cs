/*
 * Rules for the device key that links this PC to an account. Only the endpoints that act for a
 * linked PC can reject the key; a 401 from a login or version endpoint says nothing about it.
 * VerifyStoredLink decides at start whether a stored key is still accepted.
 */
using System;
using System.Collections.Generic;
using System.Net;

/// <summary>
/// The service no longer accepts this PC's key; the link must be made again.
/// </summary>
internal sealed class DeviceRejectedException : Exception {
 public DeviceRejectedException() : base("401: Dieser PC ist nicht mehr verbunden. Bitte PC erneut verbinden.") {}
}

internal static class DeviceAccess {
 static readonly string[] Protected = { "connectorImportSh3", "connectorPortraitSync", "sh3Orders" };
 internal static void CheckResponse(string endpoint, string key, HttpStatusCode status) {
  if (status == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(key) && Array.IndexOf(Protected, endpoint) >= 0) throw new DeviceRejectedException();
 }
 /// <summary>
 /// The version response names the device only when it accepted the key; without a label, verify
 /// asks a protected endpoint, whose rejection or failure propagates.
 /// </summary>
 internal static bool VerifyStoredLink(Dictionary<string, object> status, string key, Func<Dictionary<string, object>> verify) {
  object ok, label;
  if (string.IsNullOrEmpty(key) || !status.TryGetValue("ok", out ok) || !true.Equals(ok)) return false;
  if (status.TryGetValue("device_label", out label) && !string.IsNullOrEmpty(Convert.ToString(label))) return true;
  return verify() != null;
 }
}
